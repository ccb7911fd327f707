using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace StreamSentinel
{
	/// <summary>
	/// Регистрирует глобальные горячие клавиши и сообщает об их нажатии.
	/// Сообщения WM_HOTKEY приходят в окно, которым владеет класс.
	/// </summary>
	class GlobalHotKey : IMessageFilter, IDisposable
	{
		#region P/Invoke
		[DllImport("user32.dll")]
		[return : MarshalAs( UnmanagedType.Bool )]
		static extern bool RegisterHotKey( IntPtr hWnd, int id, uint fsModifiers, uint vk );

		[DllImport("user32.dll")]
		[return : MarshalAs( UnmanagedType.Bool )]
		static extern bool UnregisterHotKey( IntPtr hWnd, int id );
		#endregion P/Invoke

		#region Constants
		const int WM_HOTKEY = 0x0312;
		const uint MOD_ALT = 1;
		const uint MOD_CONTROL = 2;
		const uint MOD_SHIFT = 4;
		#endregion Constants

		/// <summary>
		/// Окно, которому приходят сообщения WM_HOTKEY; его описатель создаётся при первой регистрации
		/// </summary>
		private Control window = new Control();
		private List<int> registered = new List<int>();

		public event HotKeyEventHandler HotKeyPressed;

		/// <summary>
		/// Регистрирует клавишу
		/// </summary>
		/// <param name="id">номер клавиши</param>
		/// <param name="modifiers">модификаторы Keys (Shift, Control, Alt)</param>
		/// <param name="key">виртуальный код клавиши</param>
		public void AddHotkey( int id, int modifiers, int key )
		{
			uint mod = 0;
			if ( ( modifiers & (int)Keys.Alt ) != 0 ) mod |= MOD_ALT;
			if ( ( modifiers & (int)Keys.Control ) != 0 ) mod |= MOD_CONTROL;
			if ( ( modifiers & (int)Keys.Shift ) != 0 ) mod |= MOD_SHIFT;
			if ( RegisterHotKey( window.Handle, id, mod, (uint)key ) )
			{
				registered.Add( id );
			}
		}

		public void ClearHotkeys()
		{
			foreach ( int id in registered )
			{
				UnregisterHotKey( window.Handle, id );
			}
			registered.Clear();
		}

		public bool PreFilterMessage( ref Message m )
		{
			if ( m.Msg != WM_HOTKEY ) return false;
			if ( HotKeyPressed != null ) HotKeyPressed( (int)m.WParam );
			return true;
		}

		public void Dispose()
		{
			ClearHotkeys();
			window.Dispose();
		}
	}
}
