/*
 * Holds the program's user settings and their defaults, and stores them as one fixed sequence of
 * primitive values through BinaryWriter and BinaryReader. ApplicationSettings.Save writes its
 * fields in a set order and hands the colour block to ColorConstants.Save partway through. Load
 * reads the values back in exactly that order, so a field that is added or moved must change in
 * both methods at the same spot. Load treats everything after the colours as optional: if reading
 * there fails, the fields not yet read keep their previous values.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace StreamSentinel
{
	/// <summary>
	/// A value type, so SetDefaultValues and Load change only the instance they are called on;
	/// calling them on a copy leaves the original untouched.
	/// </summary>
	struct ColorConstants
	{
		public Color AreaFree;
		public Color AreaPartlyFree;
		public Color AreaInternet;
		public Color Error;
		public Color Standart;
		public Color FontAreaFree;
		public Color FontAreaPartlyFree;
		public Color FontAreaInternet;
		public Color FontError;
		public Color FontStandart;

		public void SetDefaultValues()
		{
			AreaFree = Color.FromArgb( 0, 160, 0 );
			AreaPartlyFree = Color.FromArgb( 200, 200, 0 );
			AreaInternet = Color.FromArgb( 200, 0, 0 );
			Error = Color.FromArgb( 120, 0, 0 );
			Standart = Color.FromArgb( 0, 128, 192 );
			FontAreaFree = Color.White;
			FontAreaInternet = Color.White;
			FontAreaPartlyFree = Color.White;
			FontStandart = Color.White;
			FontError = Color.White;
		}

		/// <summary>
		/// Writes one colour as four bytes in A, R, G, B order, so the ten colours take 40 bytes.
		/// </summary>
		private void SaveColor( BinaryWriter bw, Color clr )
		{
			bw.Write( clr.A );
			bw.Write( clr.R );
			bw.Write( clr.G );
			bw.Write( clr.B );
		}

		/// <summary>
		/// This write order is the stored format and must match Load field for field.
		/// </summary>
		public void Save( BinaryWriter bw )
		{
			SaveColor( bw, AreaFree );
			SaveColor( bw, AreaPartlyFree );
			SaveColor( bw, AreaInternet );
			SaveColor( bw, Error );
			SaveColor( bw, Standart );
			SaveColor( bw, FontAreaFree );
			SaveColor( bw, FontAreaPartlyFree );
			SaveColor( bw, FontAreaInternet );
			SaveColor( bw, FontError );
			SaveColor( bw, FontStandart );
		}

		private Color LoadColor( BinaryReader br )
		{
			// C# evaluates arguments left to right, so the four reads return alpha, red, green and
			// blue in the order SaveColor wrote them.
			return Color.FromArgb( 
				br.ReadByte(), 
				br.ReadByte(), 
				br.ReadByte(), 
				br.ReadByte() );
		}

		public void Load( BinaryReader br )
		{
			AreaFree = LoadColor( br );
			AreaPartlyFree = LoadColor( br );
			AreaInternet = LoadColor( br );
			Error = LoadColor( br );
			Standart = LoadColor( br );
			FontAreaFree = LoadColor( br );
			FontAreaPartlyFree = LoadColor( br );
			FontAreaInternet = LoadColor( br );
			FontError = LoadColor( br );
			FontStandart = LoadColor( br );
		}
	}

	/// <summary>
	/// Copying this struct copies its bool and int fields, but the Font objects and the outputInfo
	/// array stay shared between the copies.
	/// </summary>
	struct ApplicationSettings
	{
		public bool displayAllConnections;
		public bool resolveHosts;
		public bool exclusiveWindow;
		public bool manualMode;
		public bool autohidePanel;
		public bool hotkeyShowConnections;
		public int hkShowConnectionsModifiers;
		public int hkShowConnectionsKey;
		public bool hotkeyCheckAddress;
		public int hkCheckAddressModifiers;
		public int hkCheckAddressKey;
		public int panelWidth;
		public int displayTime;
		public bool queueLimit;
		public int queueLength;
		public float opacityIndex;
		public Font panelFont;
		public Font panelTextFont;
		public bool autoUpdate;
		public int refreshPeriodHours;
		public ShowStyle panelShowStyle;
		public bool displayInboundConnections;
		public ColorConstants Colors;
		public string SaveDirPath;
		public string updateUrl;
		public bool useXmlAreaList;
		public CheckedIndex[] outputInfo;
		public bool checkForUpdates;
		public DateTime lastUpdateCheck;
		public bool useVariableInterval;
		public bool logging;
		public string logFilename;
		public bool UseGetSize;
		public bool WatchClipboard;

		/// <summary>
		/// Call this before Load, because Load merges the stored list into the current outputInfo
		/// and leaves any fields it cannot read at their current values.
		/// </summary>
		public void SetDefaultValues()
		{
			// общие настройки
			this.displayAllConnections = true;
			this.resolveHosts = true;
			this.exclusiveWindow = true;
			this.manualMode = false;
			this.autohidePanel = true;
			this.displayInboundConnections = false;

			this.hotkeyShowConnections = false;
			// Both hotkeys default to Ctrl+Shift plus a digit, stored as int values of Keys, and
			// both start disabled.
			this.hkShowConnectionsModifiers = (int)( Keys.Control | Keys.Shift );
			this.hkShowConnectionsKey = (int)Keys.D1;

			this.hotkeyCheckAddress = false;
			this.hkCheckAddressModifiers = (int)( Keys.Control | Keys.Shift );
			this.hkCheckAddressKey = (int)Keys.D2;

			// Панель
			this.panelWidth = 220; // ширина панели
			this.displayTime = 10; // время смены отображаемых значений
			this.queueLimit = false; // органичение количества записей
			this.queueLength = 10; // количество записей
			this.opacityIndex = 0.8f; // прозрачность основного окна
			this.panelFont = new Font( "Arial", 12, FontStyle.Bold );
			this.panelTextFont = new Font( "Arial", 8, FontStyle.Bold );
			this.autoUpdate = true;
			this.refreshPeriodHours = 24;
			this.panelShowStyle = ShowStyle.BottomRight;
			this.Colors = new ColorConstants();
			// Colors is a field rather than a property, so this call changes the struct's own
			// copy.
			Colors.SetDefaultValues();
			this.updateUrl =
@"http://service.isp.example/pls/startip/isp_htm.aggregate_zones_list?p_ln=TMP&p_chksum=TMP";
			this.useXmlAreaList = false;
			// log
			this.SaveDirPath = Environment.GetFolderPath( Environment.SpecialFolder.Personal );
			this.outputInfo = new CheckedIndex[] {
							   new CheckedIndex( 0, false ),
							   new CheckedIndex( 1, true ),
							   new CheckedIndex( 2, true ),
							   new CheckedIndex( 3, true ) };

			this.checkForUpdates = false;
			this.lastUpdateCheck = new DateTime();
			this.useVariableInterval = true;
			this.logging = false;
			this.logFilename = "ssentinelLog.txt";
			this.UseGetSize = false;
			this.WatchClipboard = true;
		}

		/// <summary>
		/// BinaryWriter writes a bool as one byte, an int or float as four bytes and a string with
		/// a length prefix. A null font, string or outputInfo throws here.
		/// </summary>
		public void Save( BinaryWriter bw )
		{
			// Общие настройки

			bw.Write( displayAllConnections );
			bw.Write( resolveHosts );
			bw.Write( manualMode );
			bw.Write( autohidePanel );
			bw.Write( exclusiveWindow );
			bw.Write( autoUpdate );
			bw.Write( refreshPeriodHours );
			bw.Write( displayInboundConnections );

			//Панель
			bw.Write( panelWidth );
			bw.Write( displayTime );
			bw.Write( opacityIndex );
			bw.Write( queueLimit );
			bw.Write( queueLength );
			// Enums are stored as their Int32 value, so renumbering ShowStyle members would change
			// the meaning of saved data.
			bw.Write( (Int32)panelShowStyle );

			// Each font is saved as name, size and style flags, and Load builds a new Font from
			// these three values.
			bw.Write( panelFont.Name );
			bw.Write( panelFont.Size );
			bw.Write( (Int32)panelFont.Style );
			bw.Write( panelTextFont.Name );
			bw.Write( panelTextFont.Size );
			bw.Write( (Int32)panelTextFont.Style );

			Colors.Save( bw );

			// общие
			bw.Write( SaveDirPath );

			// Hotkeys
			bw.Write( hotkeyShowConnections );
			bw.Write( hkShowConnectionsModifiers );
			bw.Write( hkShowConnectionsKey );
			bw.Write( hotkeyCheckAddress );
			bw.Write( hkCheckAddressModifiers );
			bw.Write( hkCheckAddressKey );

			// updater
			bw.Write( updateUrl );
			bw.Write( useXmlAreaList );
			
			// outputInfo
			bw.Write( outputInfo.Length );
			// The count is written first, then one Index/Checked pair per entry.
			for ( int i = 0; i < outputInfo.Length; ++ i )
			{
				bw.Write( outputInfo[i].Index );
				bw.Write( outputInfo[i].Checked );
			}
			// check for updates
			bw.Write( checkForUpdates );
			// ToBinary keeps the DateTimeKind along with the ticks, so FromBinary in Load restores
			// the same value.
			bw.Write( lastUpdateCheck.ToBinary() );
			bw.Write( useVariableInterval );
			bw.Write( logging );
			bw.Write( logFilename );
			bw.Write( UseGetSize );
			bw.Write( WatchClipboard );
		}

		/// <summary>
		/// Everything up to and including the colours must be present, because an exception there
		/// passes to the caller.
		/// </summary>
		public void Load( BinaryReader br )
		{
			// Общие настройки

			displayAllConnections =	br.ReadBoolean();
			resolveHosts =			br.ReadBoolean();
			manualMode =			br.ReadBoolean();
			autohidePanel =			br.ReadBoolean();
			exclusiveWindow =		br.ReadBoolean();
			autoUpdate =			br.ReadBoolean();
			refreshPeriodHours =	br.ReadInt32();
			displayInboundConnections = br.ReadBoolean();

			//Панель
			panelWidth =			br.ReadInt32();
			displayTime =			br.ReadInt32();
			opacityIndex =			br.ReadSingle();
			queueLimit =			br.ReadBoolean();
			queueLength =			br.ReadInt32();
			panelShowStyle =		(ShowStyle)br.ReadInt32();

			panelFont =	new Font( br.ReadString(), br.ReadSingle(), (FontStyle)br.ReadInt32() );
			panelTextFont =	new Font( br.ReadString(), br.ReadSingle(), (FontStyle)br.ReadInt32() );

			Colors.Load( br );

			// Any exception from here on, such as reaching the end of the stream, ends reading.
			// Values already read stay assigned and the rest keep what they held before.
			try
			{
				// общие
				SaveDirPath = br.ReadString();

				// Hotkeys
				hotkeyShowConnections = br.ReadBoolean();
				hkShowConnectionsModifiers = br.ReadInt32();
				hkShowConnectionsKey = br.ReadInt32();
				hotkeyCheckAddress = br.ReadBoolean();
				hkCheckAddressModifiers = br.ReadInt32();
				hkCheckAddressKey = br.ReadInt32();

				// updater
				updateUrl = br.ReadString();
				useXmlAreaList = br.ReadBoolean();

				int checkedCount = br.ReadInt32();
				// If there is no current list, or the stored one has at least as many entries, the
				// stored entries replace it as they are.
				if ( ( outputInfo == null ) || ( outputInfo.Length <= checkedCount ) )
				{
					outputInfo = new CheckedIndex[checkedCount];
					for ( int i = 0; i < checkedCount; ++ i )
					{
						outputInfo[i] = new CheckedIndex(
							br.ReadInt32(),
							br.ReadBoolean() );
					}

				}
				else
				{
					// The shorter stored list comes first, then the current entries whose Index
					// was not stored, in their own order. Example: current 0,1,2,3 and stored
					// (2,true),(0,false) give 2,0,1,3, with 1 and 3 keeping their current flags.
					CheckedIndex[] c = outputInfo;
					outputInfo = new CheckedIndex[c.Length];
					int l = 0;
					for ( ; l < checkedCount; ++ l )
					{
						outputInfo[l] = new CheckedIndex(
							br.ReadInt32(),
							br.ReadBoolean() );
						// c is the old array itself, not a copy, so nulling the first matching
						// entry in place marks it as used for the append loop.
						for ( int j = 0; j < c.Length; ++ j )
						{
							if ( c[j] != null )
							{
								if ( c[j].Index == outputInfo[l].Index )
								{
									c[j] = null;
									break;
								}
							}
						}
					}
					// l carries on from the stored count and fills the remaining slots.
					for ( int k = 0; k < c.Length; ++ k )
					{
						if ( c[k] != null )
						{
							outputInfo[l ++] = c[k];
						}
					}
					
				}

				checkForUpdates = br.ReadBoolean();
				lastUpdateCheck = DateTime.FromBinary( br.ReadInt64() );
				useVariableInterval = br.ReadBoolean();
				logging = br.ReadBoolean();
				logFilename = br.ReadString();
				UseGetSize = br.ReadBoolean();
				WatchClipboard = br.ReadBoolean();
			}
			catch{}
		}
	}

	/// <summary>
	/// It is a class, so its references can be null, which the merge in Load uses to mark matched
	/// entries.
	/// </summary>
	class CheckedIndex
	{
		private int index;
		private bool check;

		public int Index
		{
			get
			{
				return index;
			}
		}
		public bool Checked
		{
			get
			{
				return check;
			}
		}

		public CheckedIndex( int index, bool check )
		{
			this.index = index;
			this.check = check;
		}
	}
} // end of StreamSentinel.ApplicationSettings.cs
