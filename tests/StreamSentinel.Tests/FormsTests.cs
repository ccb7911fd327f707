/*
 * Checks the message filter of GlobalHotKey, and checks that the Properties dialog gives back,
 * unchanged, the settings it was given.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Xunit;

namespace StreamSentinel.Tests
{
	/// <summary>
	/// These create Windows Forms objects and need a display.
	/// </summary>
	public class FormsTests
	{
		[Fact]
		public void HotkeyMessageRaisesItsIdAndIsSwallowed()
		{
			using (GlobalHotKey hotkeys = new GlobalHotKey())
			{
				int pressed = 0;
				hotkeys.HotKeyPressed += id => pressed = id;
				// Registers id 2. The filter reports that id when the hotkey message below carries
				// 2 in its WParam.
				hotkeys.AddHotkey(2, 0x30000, 50);
				Message hotkey = Message.Create(IntPtr.Zero, 0x0312, (IntPtr)2, IntPtr.Zero);
				Message other = Message.Create(IntPtr.Zero, 0x0100, (IntPtr)2, IntPtr.Zero);
				// True from PreFilterMessage means the message is taken out and is not dispatched
				// any further.
				Assert.True(hotkeys.PreFilterMessage(ref hotkey));
				Assert.Equal(2, pressed);
				pressed = 0;
				// A message of another kind with the same WParam passes through (false) and raises
				// no event.
				Assert.False(hotkeys.PreFilterMessage(ref other));
				Assert.Equal(0, pressed);
				hotkeys.ClearHotkeys();
			}
		}

		[Fact]
		public void SettingsDialogGivesBackWhatItWasGivenInNewLineEntries()
		{
			ApplicationSettings settings = new ApplicationSettings();
			// Fields the test does not set keep their default values, such as Colors.FontError.
			// This checks that untouched values also survive the dialog.
			settings.SetDefaultValues();
			settings.panelShowStyle = ShowStyle.TopLeft;
			settings.opacityIndex = 0.5f;
			settings.queueLength = 3;
			settings.Colors.Error = Color.FromArgb(255, 1, 2, 3);
			settings.hotkeyCheckAddress = true;
			settings.hkCheckAddressModifiers = (int)(Keys.Control | Keys.Alt);
			settings.hkCheckAddressKey = (int)Keys.F5;
			settings.updateUrl = "http://127.0.0.1:8000/zones.xml";
			// The entries are out of order and one is unchecked, so the loop below checks both the
			// order and the flag of each entry.
			settings.outputInfo = new CheckedIndex[] { new CheckedIndex(3, true), new CheckedIndex(0, false),
				new CheckedIndex(2, true), new CheckedIndex(1, true) };

			using (Properties dialog = new Properties())
			{
				// Setting the property loads the values into the dialog, and reading it builds the
				// settings back from the dialog.
				dialog.Settings = settings;
				ApplicationSettings edited = dialog.Settings;
				Assert.Equal(ShowStyle.TopLeft, edited.panelShowStyle);
				Assert.Equal(0.5f, edited.opacityIndex);
				Assert.Equal(3, edited.queueLength);
				Assert.Equal(Color.FromArgb(255, 1, 2, 3), edited.Colors.Error);
				Assert.Equal(settings.Colors.FontError, edited.Colors.FontError);
				Assert.True(edited.hotkeyCheckAddress);
				Assert.Equal(settings.hkCheckAddressModifiers, edited.hkCheckAddressModifiers);
				Assert.Equal(settings.hkCheckAddressKey, edited.hkCheckAddressKey);
				Assert.Equal(settings.updateUrl, edited.updateUrl);
				// The dialog returns its own array, not the one it was given.
				Assert.NotSame(settings.outputInfo, edited.outputInfo);
				for (int i = 0; i < settings.outputInfo.Length; i++)
				{
					Assert.Equal(settings.outputInfo[i].Index, edited.outputInfo[i].Index);
					Assert.Equal(settings.outputInfo[i].Checked, edited.outputInfo[i].Checked);
				}
			}
		}
	}
}
