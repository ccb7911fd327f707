/*
 * Serves files from the stubs/www folder over HTTP on a loopback port for tests, with test
 * parallelization off for the whole assembly. The constructor binds the listener and starts a
 * background thread that answers requests until Dispose closes the listener.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace StreamSentinel.Tests
{
	/// <summary>
	/// Serves stubs/www on a free loopback port for the length of a test, as the zone-list
	/// stand-in does for the running program.
	/// </summary>
	sealed class WwwServer : IDisposable
	{
		private readonly HttpListener listener = new HttpListener();
		public readonly string Url;

		public static string Root
		{
			get
			{
				DirectoryInfo dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
				// Climbs parent folders from the test's base folder until one contains a stubs
				// folder.
				while (!Directory.Exists(Path.Combine(dir.FullName, "stubs")))
					dir = dir.Parent;
				return Path.Combine(dir.FullName, "stubs", "www");
			}
		}

		public WwwServer()
		{
			// Port 0 lets the system pick a free port, and stopping the probe frees it for the
			// HttpListener to bind.
			TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			int port = ((IPEndPoint)probe.LocalEndpoint).Port;
			probe.Stop();
			Url = string.Format("http://127.0.0.1:{0}/", port);
			listener.Prefixes.Add(Url);
			listener.Start();
			new Thread(Serve) { IsBackground = true }.Start();
		}

		private void Serve()
		{
			while (listener.IsListening)
			{
				HttpListenerContext context;
				// GetContext throws once Dispose closes the listener, which ends this thread.
				try { context = listener.GetContext(); }
				catch { return; }
				string file = Path.Combine(Root, context.Request.Url.AbsolutePath.TrimStart('/'));
				if (File.Exists(file))
				{
					byte[] data = File.ReadAllBytes(file);
					context.Response.ContentLength64 = data.Length;
					// HEAD requests get the Content-Length without the body.
					if (context.Request.HttpMethod != "HEAD")
						context.Response.OutputStream.Write(data, 0, data.Length);
				}
				else
					context.Response.StatusCode = 404;
				// Closing sends the status and ends the response, whether the file was found or
				// not.
				context.Response.Close();
			}
		}

		public void Dispose()
		{
			listener.Close();
		}
	}
}
