/*
 * Lists the machine's TCP connections together with their owning process ids. The static
 * constructor tries AllocateAndGetTcpExTableFromStack once; if that call throws, GetTcpConnections
 * uses IPGlobalProperties instead and stores process id 0. Each connection becomes a
 * TcpExConnectionInformation, which looks up the process file name and a 16x16 icon on first use
 * and caches both.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;

namespace System.Net.NetworkInformation
{
	class TcpAdvancedInfo
	{
		private static IPGlobalProperties ipGlobal;
		private static TcpConnectionInformation[] tcpInfoList;
		private static bool useExFunction = true;
		private static MIB_TCPEXROW table = new MIB_TCPEXROW();

		static TcpAdvancedInfo()
		{
			try
			{
				useExFunction = true;
				IntPtr h = GetProcessHeap();
				IntPtr pAdr = IntPtr.Zero;

				// The return value is ignored, and only an exception switches to the fallback. The
				// probe table is freed at once.
				AllocateAndGetTcpExTableFromStack(ref pAdr, true, h, 0, 2 );
				if (pAdr != IntPtr.Zero) HeapFree(h, 0, pAdr);
			}
			catch
			{
				useExFunction = false;
			}
			if ( !useExFunction )
			{
				ipGlobal = IPGlobalProperties.GetIPGlobalProperties();
			}
		}

		[DllImport( "iphlpapi.dll", SetLastError=true)]
		private static extern int AllocateAndGetTcpExTableFromStack(ref IntPtr pTable, bool bOrder, IntPtr heap, int zero, int flags);

		[DllImport("kernel32", SetLastError=true)]
		private static extern IntPtr GetProcessHeap();

		[DllImport("kernel32", SetLastError=true)]
		private static extern bool HeapFree(IntPtr heap, int flags, IntPtr block);
		
		/// <summary>
		/// Swaps the two bytes of the low 16 bits, from network to host order: 0x5000 (20480)
		/// becomes 0x0050, port 80.
		/// </summary>
		private static int ntohs(uint port)
		{
			uint realPort = port & 0xFFFF;
			realPort = ((realPort >> 8) + ((realPort & 0x00FF) << 8));
			return (int)realPort;
		}

		public TcpAdvancedInfo()
		{

		}

		public static TcpExConnectionInformation[] GetTcpConnections()
		{
			TcpExConnectionInformation[] cnList = null;
			IntPtr h = GetProcessHeap();
			int sizeOfTableRow = 6 * sizeof(uint);//sizeOf(MIB_TCPEXROW);

			IntPtr pAdr = IntPtr.Zero;
			if ( useExFunction )
			{
				// The buffer holds a 32-bit row count followed by rows of six 32-bit values, 24
				// bytes each. It is freed once every row has been copied.
				AllocateAndGetTcpExTableFromStack(ref pAdr, true, h, 0, 2 );
				uint count = (uint)Marshal.ReadInt32(pAdr);
				cnList = new TcpExConnectionInformation[count];
				long currLPtr = pAdr.ToInt64() + sizeof(uint);
				for (int i = 0; i < count; i++)
				{
					table = (MIB_TCPEXROW)
						Marshal.PtrToStructure(new IntPtr(currLPtr), typeof(MIB_TCPEXROW));
					cnList[i] = new TcpExConnectionInformation(
						new IPEndPoint(
						table.dwLocalAddr,
						ntohs( table.dwLocalPort )),
						new IPEndPoint(
						table.dwRemoteAddr,
						ntohs( table.dwRemotePort )),
						(TcpState)table.dwState,
						table.dwProcessId );
					currLPtr += sizeOfTableRow;
				}
				HeapFree(h, 0, pAdr);
			}
			else
			{
				tcpInfoList = ipGlobal.GetActiveTcpConnections();
				cnList = new TcpExConnectionInformation[tcpInfoList.Length];
				for ( int i = 0; i < cnList.Length; ++ i )
				{
					cnList[i] = new TcpExConnectionInformation( 
						tcpInfoList[i].LocalEndPoint, 
						tcpInfoList[i].RemoteEndPoint,
						tcpInfoList[i].State,
						0);
				}
			}
			return cnList;
		}
	}

	class TcpExConnectionInformation: TcpConnectionInformation
	{
		private IPEndPoint remote;
		private IPEndPoint local;
		private TcpState state;
		private uint procId;
		private string nameCache;
		private Bitmap iconCache;
		private bool iconCached;
		public bool Outbound;
		private static Bitmap NoIcon;

		[DllImport("shell32.dll")]
		private static extern UInt32 ExtractIconEx([MarshalAs(UnmanagedType.LPStr)]string lpszFile, int nIconIndex, out IntPtr phiconLarge, out IntPtr phiconSmall, UInt32 nIcons);

		[DllImport("user32.dll")]
		private static extern bool DestroyIcon (IntPtr hIcon);

		public override IPEndPoint LocalEndPoint
		{
			get
			{
				return local;
			}
		}

		public override IPEndPoint RemoteEndPoint
		{
			get
			{
				return remote;
			}
		}

		public override TcpState State
		{
			get
			{
				return state;
			}
		}

		public uint ProcessId
		{
			get
			{
				return procId;
			}
		}

		public TcpExConnectionInformation(IPEndPoint local, IPEndPoint remote, TcpState state, uint procId)
		{
			this.local = local;
			this.remote = remote;
			this.state = state;
			this.procId = procId;
		}

		/// <summary>
		/// Looks up the executable path once. If the process cannot be read, a fixed placeholder is
		/// cached instead and the lookup is not retried.
		/// </summary>
		public string GetProcessName()
		{
			if ( nameCache == null )
			{
				try
				{
					nameCache = System.Diagnostics.Process.GetProcessById( (int)procId ).MainModule.FileName;
				}
				catch
				{
					nameCache = "Неизвестное приложение";
				}
			}
			return nameCache;
		}

		/// <summary>
		/// The iconCached flag, not a null check, marks that the lookup already ran, so a null
		/// result is cached too.
		/// </summary>
		public Bitmap GetProcessSmallIcon()
		{
			if ( iconCached ) return iconCache;
			string fn = GetProcessName();
			IntPtr iconLarge, iconSmall;
			Bitmap bmp = null;
			try
			{
				// Icon.FromHandle does not own the handle, so each extracted handle is destroyed
				// after its bitmap is made.
				if ( ExtractIconEx( fn, 0, out iconLarge, out iconSmall, 1 ) > 0 )
				{
					Icon ic = null;
					if ( iconSmall != IntPtr.Zero )
					{
						ic = Icon.FromHandle( iconSmall );
						if ( iconLarge != IntPtr.Zero ) DestroyIcon( iconLarge );
						bmp = ic.ToBitmap();
						DestroyIcon( iconSmall );
					}
					else if ( iconLarge != IntPtr.Zero )
					{
						ic = Icon.FromHandle( iconLarge );
						// Only a large icon exists here, so it is drawn scaled into a new 16x16
						// bitmap.
						bmp = new Bitmap( 16, 16 );
						using ( Graphics g = Graphics.FromImage( bmp ) )
						using ( Bitmap large = ic.ToBitmap() )
							g.DrawImage( large, 0, 0, bmp.Width, bmp.Height );
						DestroyIcon( iconLarge );
					}
				}
			}
			catch
			{
				bmp = null;
			}
			try
			{
				if ( bmp == null )
				{
					// One NoIcon bitmap is loaded from resources and shared by every instance.
					if ( NoIcon == null )
						NoIcon = StreamSentinel.Res.NoIcon;
					bmp = NoIcon;
				}
			}
			catch
			{
				bmp = null;
			}
			iconCached = true;
			return iconCache = bmp;
		}

		public override string ToString()
		{
			return System.IO.Path.GetFileName( GetProcessName() );
		}

	}
}
