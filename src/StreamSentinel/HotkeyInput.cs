using System;
using System.Windows.Forms;
using System.Text;

namespace StreamSentinel
{
	/// <summary>
	/// TextBox that records a hotkey from the next key press and shows it as text such as "Ctrl +
	/// Alt + 1".
	/// </summary>
	public class HotkeyInput : TextBox
	{
		private Keys modifiers;
		private Keys vkKey;

		public Keys Modifiers
		{
			get
			{
				return modifiers;
			}
		}

		public Keys Key
		{
			get
			{
				return vkKey;
			}
		}

		public HotkeyInput()
		{
		}

		/// <summary>
		/// Maps a virtual-key code to a display name; returns null for codes with no entry, which
		/// the caller shows as "[code]".
		/// </summary>
		private string GetKeyName( int value )
		{
			// Digits 48-57 and letters 65-90 have virtual-key codes equal to their ASCII codes, so
			// the byte is the character itself.
			if ((value >= 48) && (value <= 57) || ((value >= 65) && (value <= 90)))
				return Encoding.ASCII.GetString( new Byte[]{ (byte)(value) } );

			// F1-F12 are 112-123, so 112 gives "F1" and 123 gives "F12".
			if ( (value >= 112) && (value <= 123) )
				return string.Format("F{0}", value - 111);

			// Numpad 0-9 are 96-105, so 101 gives "NumPad 5".
			if ((value >= 96) && (value <= 105))
				return string.Format("NumPad {0}", value - 96);

			// These literals are decimal, not hex, despite the leading zero: 033 is 33 (0x21).
			if (value == 033)//VK_PRIOR                          0x21
				return "Page Up";
			if (value == 034)//VK_NEXT                          0x22
				return "Page Down";
			if (value == 035)//VK_END                           0x23
				return "End";
			if (value == 036)//VK_HOME                          0x24
				return "Home";
			if (value == 037)//VK_LEFT                          0x25
				return "Arrow Left";
			if (value == 038)//VK_UP                            0x26
				return "Arrow Up";
			if (value == 039)//VK_RIGHT                         0x27
				return "Arrow Right";
			if (value == 040)//VK_DOWN                          0x28
				return "Arrow Down";

			if (value == 045)//VK_INSERT                        0x2D
				return "Insert";
			if (value == 046)//VK_DELETE                        0x2E
				return "Delete";

			if (value == 106)//VK_MULTIPLY                      0x6A   '*'
				return "Gray *";
			if (value == 107)//VK_ADD                           0x6B   '+'
				return "Gray +";
			if (value == 109)//VK_SUBTRACT                      0x6D   '-'
				return "Gray -";
			if (value == 110)//VK_DECIMAL                       0x6E   '.'
				return "Gray .";
			if (value == 111)//VK_DIVIDE                        0x6F   '/'
				return "Gray /";

			if (value == 219)//VK_OEM_4                         0xDB  //  '[{' for US
				return "[";
			if (value == 220)//VK_OEM_5                         0xDC  //  '\|' for US
				return "\\";
			if (value == 221)//VK_OEM_6                         0xDD  //  ']}' for US
				return "]";
			if (value == 222)//VK_OEM_7                         0xDE  //  ''"' for US
				return "'";
			if (value == 186)//VK_OEM_1                         0xBA   //   ';:' for US
				return ";";
			// The names show the unshifted key: the plus key shows "=", while the comma and period
			// keys show "<" and ">".
			if (value == 187)//VK_OEM_PLUS                      0xBB   //   '+' any country
				return "=";
			if (value == 188)//VK_OEM_COMMA                     0xBC   //   ',' any country
				return "<";
			if (value == 189)//VK_OEM_MINUS                     0xBD   //   '-' any country
				return "-";
			if (value == 190)//VK_OEM_PERIOD                    0xBE   //   '.' any country
				return ">";
			if (value == 191)//VK_OEM_2                         0xBF   //   '/?' for US
				return "/";
			if (value == 192)//VK_OEM_3                         0xC0   //   '`~' for US
				return "~";
			if (value == 95)//VK_SLEEP                         0x5F
				return "Sleep";
			if (value == 20)//VK_CAPITAL                       0x14
				return "Caps Lock";
			if (value == 144)//VK_NUMLOCK                       0x90
				return "Num Lock";
			if (value == 145)//VK_SCROLL                        0x91
				return "Scroll Lock";
			if (value == 19)//VK_PAUSE                         0x13
				return "Pause";
			if (value == 8)//VK_BACK                          0x08
				return "Backspace";
			if (value == 166)//VK_BROWSER_BACK                   0xA6
				return "Browser Back";
			if (value == 167)//VK_BROWSER_FORWARD                0xA7
				return "Browser Forward";
			if (value == 168)//VK_BROWSER_REFRESH                0xA8
				return "Browser Refresh";
			if (value == 169)//VK_BROWSER_STOP                   0xA9
				return "Browser Stop";
			if (value == 170)//VK_BROWSER_SEARCH                 0xAA
				return "Browser Search";
			if (value == 171)//VK_BROWSER_FAVORITES              0xAB
				return "Browser Favorites";
			if (value == 172)//VK_BROWSER_HOME                   0xAC
				return "Browser Start";
			if (value == 173)//VK_VOLUME_MUTE                    0xAD
				return "Mute";
			if (value == 174)//VK_VOLUME_DOWN                    0xAE
				return "Volume Down";
			if (value == 175)//VK_VOLUME_UP                      0xAF
				return "Volume Up";
			if (value == 176)//VK_MEDIA_NEXT_TRACK               0xB0
				return "Next";
			if (value == 177)//VK_MEDIA_PREV_TRACK               0xB1
				return "Previuos";
			if (value == 178)//VK_MEDIA_STOP                     0xB2
				return "Stop";
			if (value == 179)//VK_MEDIA_PLAY_PAUSE               0xB3
				return "Play/Pause";
			if (value == 180)//VK_LAUNCH_MAIL                    0xB4
				return "E-Mail";
			if (value == 182)//VK_LAUNCH_MEDIA_SELECT            0xB6
				return "Media";
			if (value == 183)//VK_LAUNCH_APP1                    0xB7
				return "My Computer";
			return null;
		}

		/// <summary>
		/// A lone modifier cannot be a hotkey, so pressing only Alt, Ctrl or Shift clears the
		/// stored value and the text.
		/// </summary>
		public void SetValue( Keys modifiers, Keys vkKey )
		{
			int value = (int)vkKey;
			if (
				(vkKey == Keys.Menu)||		// is ALT  (VK_ALT)
				(vkKey == Keys.ControlKey)||	// is CTRL (VK_CONTROL)
				(vkKey == Keys.ShiftKey)		// is SHIFT(VK_SHIFT)
				)
			{
				this.Text = "";
				this.modifiers = Keys.None;
				this.vkKey = Keys.None;
				return;
			}

			this.modifiers = modifiers;
			this.vkKey = vkKey;
			
			this.Text = "";
			// Modifiers are always listed in the order Ctrl, Alt, Shift, whatever order they were
			// pressed in.
			if ((modifiers & Keys.Control) == Keys.Control)
				this.Text += "Ctrl + ";
			if ((modifiers & Keys.Alt) == Keys.Alt)
				this.Text += "Alt + ";
			if ((modifiers & Keys.Shift) == Keys.Shift)
				this.Text += "Shift + ";
			
			string key = GetKeyName( value );
			if (key != null)
				this.Text += string.Format("{0}", key);
			else
				this.Text += string.Format("[{0}]", value);
		}

		protected override void OnKeyDown(KeyEventArgs e)
		{
			// Suppressing the key press keeps the TextBox from inserting the typed character into
			// the text set here.
			e.SuppressKeyPress = true;
			e.Handled = true;
			SetValue( e.Modifiers, e.KeyCode );
		}
	}
}
