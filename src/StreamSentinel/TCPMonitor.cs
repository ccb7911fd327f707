using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;

namespace StreamSentinel
{
	/// <summary>
	/// Следит за TCP соединениями машины: сообщает о новых и закрытых соединениях,
	/// ведёт список исключаемых адресов и кэш имён узлов.
	/// </summary>
	class TCPMonitor : IDisposable
	{
		public event MonitorEventHandler ConnectionCreated;
		public event MonitorEventHandler ConnectionClosed;
		public event ResolvingEventHandler HostResolved;

		/// <summary>
		/// Исключаемые адреса; окно ExcludeForm меняет этот же список
		/// </summary>
		public List<IPAddress> excludeList = new List<IPAddress>();

		/// <summary>
		/// Узлы, найденные по имени
		/// </summary>
		public List<ResolvedHostEntry> resolvedNameHosts = new List<ResolvedHostEntry>();

		/// <summary>
		/// Имена, найденные фоновыми запросами и ещё не разосланные
		/// </summary>
		private List<ResolvedHostEntry> resolvedAddresses = new List<ResolvedHostEntry>();

		/// <summary>
		/// Кэш имён узлов; null - имя запрошено, но не найдено
		/// </summary>
		private Dictionary<IPAddress, string> hostNames = new Dictionary<IPAddress, string>();

		private List<Thread> resolvingThreads = new List<Thread>();

		/// <summary>
		/// Соединения последнего опроса
		/// </summary>
		private TcpExConnectionInformation[] connections = new TcpExConnectionInformation[0];

		public int ConnectionsCount
		{
			get { return connections.Length; }
		}

		/// <summary>
		/// Connections are matched by their local and remote end points, so a connection keeps its
		/// object, its direction and its cached process data from one poll to the next.
		/// </summary>
		private static string GetKey( TcpConnectionInformation info )
		{
			return info.LocalEndPoint.ToString() + "-" + info.RemoteEndPoint.ToString();
		}

		/// <summary>
		/// Опросить таблицу соединений
		/// </summary>
		public void Refresh()
		{
			TcpExConnectionInformation[] table = TcpAdvancedInfo.GetTcpConnections();
			List<int> listenPorts = new List<int>();
			foreach ( TcpExConnectionInformation info in table )
			{
				if ( info.State == TcpState.Listen ) listenPorts.Add( info.LocalEndPoint.Port );
			}

			Dictionary<string, TcpExConnectionInformation> previous = new Dictionary<string, TcpExConnectionInformation>();
			foreach ( TcpExConnectionInformation info in connections ) previous[GetKey( info )] = info;

			List<TcpExConnectionInformation> current = new List<TcpExConnectionInformation>();
			List<TcpExConnectionInformation> created = new List<TcpExConnectionInformation>();
			foreach ( TcpExConnectionInformation info in table )
			{
				if ( info.State != TcpState.Established || inExcludeList( info.RemoteEndPoint.Address ) ) continue;
				string key = GetKey( info );
				TcpExConnectionInformation known;
				if ( previous.TryGetValue( key, out known ) )
				{
					previous.Remove( key );
					current.Add( known );
					continue;
				}
				// The listening side of a connection keeps the port it listens on.
				info.Outbound = !listenPorts.Contains( info.LocalEndPoint.Port );
				current.Add( info );
				created.Add( info );
			}
			connections = current.ToArray();

			// What is left of the previous poll has closed.
			foreach ( TcpExConnectionInformation info in previous.Values )
			{
				if ( ConnectionClosed != null ) ConnectionClosed( this, info );
			}
			foreach ( TcpExConnectionInformation info in created )
			{
				if ( ConnectionCreated != null ) ConnectionCreated( this, info );
			}
		}

		public TcpConnectionInformation[] GetActiveConnectionList()
		{
			return connections;
		}

		public bool IsOutboundConnection( TcpConnectionInformation info )
		{
			return ((TcpExConnectionInformation)info).Outbound;
		}

		/// <summary>
		/// Количество соединений с тем же адресом в том же направлении
		/// </summary>
		public int CountSimilarConnections( TcpConnectionInformation info, bool outbound )
		{
			int count = 0;
			foreach ( TcpExConnectionInformation c in connections )
			{
				if ( c.RemoteEndPoint.Address.Equals( info.RemoteEndPoint.Address ) && c.Outbound == outbound ) count++;
			}
			return count;
		}

		/// <summary>
		/// Количество соединений с тем же адресом от той же программы
		/// </summary>
		public int CountSimilarConnectionsEx( TcpConnectionInformation info )
		{
			uint processId = ((TcpExConnectionInformation)info).ProcessId;
			int count = 0;
			foreach ( TcpExConnectionInformation c in connections )
			{
				if ( c.RemoteEndPoint.Address.Equals( info.RemoteEndPoint.Address ) && c.ProcessId == processId ) count++;
			}
			return count;
		}

		#region * Host names *
		/// <summary>
		/// Возвращает имя узла из кэша, иначе запускает его поиск и возвращает null
		/// </summary>
		public string TryToResolve( IPAddress address )
		{
			lock ( hostNames )
			{
				string name;
				if ( hostNames.TryGetValue( address, out name ) ) return name;
				// Each address is looked up once; until the answer comes, and after a failed
				// lookup, its name stays null.
				hostNames[address] = null;
			}
			Thread thread = new Thread( ResolveThread );
			thread.IsBackground = true;
			lock ( resolvingThreads )
			{
				resolvingThreads.RemoveAll( delegate( Thread t ) { return !t.IsAlive; } );
				resolvingThreads.Add( thread );
			}
			thread.Start( address );
			return null;
		}

		/// <summary>
		/// Возвращает имя узла из кэша, не запуская поиск
		/// </summary>
		public string LookInCache( IPAddress address )
		{
			lock ( hostNames )
			{
				string name;
				hostNames.TryGetValue( address, out name );
				return name;
			}
		}

		/// <summary>
		/// Runs on a worker thread; the result reaches the UI thread through the
		/// HostAddressResolved message and Refresh_CheckResolvedHosts.
		/// </summary>
		private void ResolveThread( object input )
		{
			IPAddress address = (IPAddress)input;
			try
			{
				IPHostEntry entry = Dns.GetHostEntry( address );
				lock ( hostNames ) hostNames[address] = entry.HostName;
				lock ( resolvedAddresses ) resolvedAddresses.Add( new ResolvedHostEntry( address, entry ) );
				MessageEnqueue.SendMessage( MessageType.HostAddressResolved );
			}
			catch {}
		}

		/// <summary>
		/// Сообщает о найденных именах узлов
		/// </summary>
		public void Refresh_CheckResolvedHosts()
		{
			ResolvedHostEntry[] entries;
			lock ( resolvedAddresses )
			{
				entries = resolvedAddresses.ToArray();
				resolvedAddresses.Clear();
			}
			foreach ( ResolvedHostEntry entry in entries )
			{
				if ( HostResolved != null ) HostResolved( this, entry.Address, entry.HostEntry );
			}
		}
		#endregion

		#region * Exclusion list *
		public bool inExcludeList( IPAddress address )
		{
			return excludeList.Contains( address );
		}

		/// <summary>
		/// The list is emptied in place, since ExcludeForm may hold it.
		/// </summary>
		public void RestoreExclusionList()
		{
			excludeList.Clear();
		}

		public void Save( BinaryWriter bw )
		{
			bw.Write( excludeList.Count );
			foreach ( IPAddress address in excludeList ) bw.Write( address.ToString() );
		}

		public void Load( BinaryReader br )
		{
			excludeList.Clear();
			int count = br.ReadInt32();
			for ( int i = 0; i < count; ++ i ) excludeList.Add( IPAddress.Parse( br.ReadString() ) );
		}
		#endregion

		public void Dispose()
		{
			lock ( resolvingThreads )
			{
				foreach ( Thread thread in resolvingThreads )
				{
					if ( thread.IsAlive ) thread.Abort();
				}
				resolvingThreads.Clear();
			}
		}
	}
}
