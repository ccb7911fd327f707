/*
 * Declares the callback signatures and enums shared across the program: handlers receive a window
 * Message, a TCPMonitor with its connection info or a resolved address and host entry, or a hot
 * key id.
 */
using System.Windows.Forms;
using System.Net;
using System.Net.NetworkInformation;
namespace StreamSentinel
{
    delegate void MessageEventHandler(Message m);
    delegate void MonitorEventHandler(TCPMonitor sender, TcpConnectionInformation tcpInfo);
    delegate void ResolvingEventHandler(TCPMonitor sender, IPAddress address, IPHostEntry entry);
    delegate void HotKeyEventHandler(int id);

    enum PanelStyle { Standart, Error, AreaFree, AreaPartlyFree, AreaInternet };
    /// <summary>
    /// Most kinds come in pairs of a success value and its matching error value.
    /// </summary>
    enum MessageType { HostAddressResolved, HostAddressResolvedError, 
        HostNameResolved, HostNameResolvedError, 
        AreaListUpdated, AreaListUpdateError, NewVersionAvailible, AddressChecked, UpdateChecked }
}
