/*
 * Runs TCPMonitor against live loopback sockets. A new connection is reported once from each end,
 * with its direction and process, and closing reports both ends closed. Excluded addresses stay
 * out of the list, and the list survives Save and Load. A name lookup runs in the background and
 * reaches HostResolved once the test pumps the message queue.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace StreamSentinel.Tests
{
	/// <summary>
	/// Runs on this machine's real connection table, through the iphlpapi and kernel32 stand-ins.
	/// </summary>
	public class TCPMonitorTests
	{
		/// <summary>
		/// Both ends of a loopback connection are separate rows in the table. Filtering on the test
		/// port on either side leaves them and drops the machine's other connections.
		/// </summary>
		private static List<TcpExConnectionInformation> OnPort(List<TcpExConnectionInformation> list, int port)
		{
			return list.FindAll(c => c.LocalEndPoint.Port == port || c.RemoteEndPoint.Port == port);
		}

		[Fact]
		public void NewLoopbackConnectionIsReportedOnceInEachDirectionThenClosed()
		{
			TCPMonitor monitor = new TCPMonitor();
			// The monitor starts with no connections, so this first poll would report every open
			// connection as new. Subscribing after it keeps those out of the lists.
			monitor.Refresh();
			List<TcpExConnectionInformation> created = new List<TcpExConnectionInformation>();
			List<TcpExConnectionInformation> closed = new List<TcpExConnectionInformation>();
			monitor.ConnectionCreated += (s, info) => created.Add((TcpExConnectionInformation)info);
			monitor.ConnectionClosed += (s, info) => closed.Add((TcpExConnectionInformation)info);

			// Port 0 lets the system choose a free port.
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			TcpClient client = new TcpClient();
			client.Connect(IPAddress.Loopback, port);
			TcpClient server = listener.AcceptTcpClient();
			// The second poll finds both connections from the first poll and does not report them
			// again. That is why the count below must be exactly 2.
			monitor.Refresh();
			monitor.Refresh();

			List<TcpExConnectionInformation> mine = OnPort(created, port);
			Assert.Equal(2, mine.Count);
			// The client end has a local port no one listens on, so Refresh marks it outbound. The
			// server end's local port is the listening port, so it is inbound.
			TcpExConnectionInformation outbound = mine.Find(c => c.RemoteEndPoint.Port == port);
			TcpExConnectionInformation inbound = mine.Find(c => c.LocalEndPoint.Port == port);
			Assert.True(monitor.IsOutboundConnection(outbound));
			Assert.False(monitor.IsOutboundConnection(inbound));
			Assert.Equal((uint)Process.GetCurrentProcess().Id, outbound.ProcessId);
			Assert.Contains(outbound, monitor.GetActiveConnectionList());
			Assert.True(monitor.CountSimilarConnectionsEx(outbound) >= 2);

			client.Close();
			server.Close();
			listener.Stop();
			// The pause lets the sockets leave the Established state. The next poll then misses
			// both rows and raises ConnectionClosed for each.
			Thread.Sleep(200);
			monitor.Refresh();
			Assert.Equal(2, OnPort(closed, port).Count);
			Assert.DoesNotContain(outbound, monitor.GetActiveConnectionList());
		}

		[Fact]
		public void ExcludedAddressIsNotReportedAndTheListSurvivesTheFile()
		{
			TCPMonitor monitor = new TCPMonitor();
			monitor.excludeList.Add(IPAddress.Loopback);
			MemoryStream file = new MemoryStream();
			monitor.Save(new BinaryWriter(file));
			// RestoreExclusionList empties the list, and Load then fills it again from the saved
			// count and address strings.
			monitor.RestoreExclusionList();
			Assert.False(monitor.inExcludeList(IPAddress.Loopback));
			monitor.Load(new BinaryReader(new MemoryStream(file.ToArray())));
			Assert.True(monitor.inExcludeList(IPAddress.Loopback));

			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			TcpClient client = new TcpClient();
			client.Connect(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
			// Refresh skips rows whose remote address is excluded, so this loopback connection
			// never enters the list.
			monitor.Refresh();
			foreach (TcpConnectionInformation info in monitor.GetActiveConnectionList())
				Assert.NotEqual(IPAddress.Loopback, info.RemoteEndPoint.Address);
			client.Close();
			listener.Stop();
		}

		[Fact]
		public void HostNameIsLookedUpInTheBackgroundAndHandedOnThroughTheMessageQueue()
		{
			TCPMonitor monitor = new TCPMonitor();
			string resolved = null;
			monitor.HostResolved += (s, address, entry) => resolved = address + " " + entry.HostName;
			MessageEnqueue.ClearCalback();
			// As in the application, the message leads to Refresh_CheckResolvedHosts, which raises
			// HostResolved on this thread.
			MessageEnqueue.AddCalback(MessageType.HostAddressResolved, m => monitor.Refresh_CheckResolvedHosts());

			// The first call has nothing cached. It returns null and starts the lookup thread.
			Assert.Null(monitor.TryToResolve(IPAddress.Loopback));
			// Waits up to 500 polls at 10 ms, about five seconds.
			for (int i = 0; i < 500 && resolved == null; i++)
			{
				Thread.Sleep(10);
				MessageEnqueue.CheckMessageEnqueue();
			}
			MessageEnqueue.ClearCalback();
			Assert.Equal("127.0.0.1 localhost", resolved);
			Assert.Equal("localhost", monitor.LookInCache(IPAddress.Loopback));
			// The name is now cached, so it is returned at once and no new lookup starts.
			Assert.Equal("localhost", monitor.TryToResolve(IPAddress.Loopback));
			// Dispose aborts any lookup threads still running.
			monitor.Dispose();
		}
	}
}
