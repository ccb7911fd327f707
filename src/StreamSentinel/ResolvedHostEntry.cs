using System.Net;

namespace StreamSentinel
{
	/// <summary>
	/// Адрес и найденная для него запись об узле
	/// </summary>
	class ResolvedHostEntry
	{
		public IPAddress Address;
		public IPHostEntry HostEntry;

		public ResolvedHostEntry( IPAddress address, IPHostEntry hostEntry )
		{
			this.Address = address;
			this.HostEntry = hostEntry;
		}
	}
}
