/*
 * Holds one TCP table row: the state, local and remote addresses and ports as raw uints, and the
 * owning process id.
 */
namespace System.Net.NetworkInformation
{
    internal struct MIB_TCPEXROW
    {
        public uint dwState;
        public uint dwLocalAddr;
        public uint dwLocalPort;
        public uint dwRemoteAddr;
        public uint dwRemotePort;
        public uint dwProcessId;
    }
}
