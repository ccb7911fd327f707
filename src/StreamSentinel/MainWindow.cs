using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace StreamSentinel
{
	/// <summary>
	/// Form that joins the clipboard viewer chain and raises ClipboardChanged for each clipboard
	/// change while registered.
	/// </summary>
	class MainWindow : Form
	{
		#region P/Invoke

		/// <summary>
		/// Adds the <paramref name="hWndNewViewer"/> handle to the
		/// clipboard chain
		/// </summary>
		/// <param name="hWndNewViewer">handle of the window to add</param>
		/// <returns>the next window in the clipboard chain</returns>
		[DllImport("user32.dll")]
		static extern IntPtr SetClipboardViewer(IntPtr hWndNewViewer);

		/// <summary>
		/// Determines whether <paramref name="hWnd"/> is a valid
		/// windows handle
		/// </summary>
		[DllImport("user32.dll")]
		[return : MarshalAs( UnmanagedType.Bool )]
		static extern bool IsWindow( IntPtr hWnd);

		/// <summary>
		/// Passes a message to <paramref name="hWnd"/> without waiting
		/// for it to be processed
		/// </summary>
		[DllImport("user32.dll")]
		[return : MarshalAs( UnmanagedType.Bool )]
		static extern bool PostMessage(
			IntPtr hWnd, int Msg, IntPtr wParam, IntPtr lParam);

		[DllImport("user32.dll")]
		[return : MarshalAs( UnmanagedType.Bool )]
		static extern bool ChangeClipboardChain(
			IntPtr hWndRemove, IntPtr hWndNewNext);

		#endregion P/Invoke

		#region Constants

		/// <summary>
		/// A clipboard change occurred
		/// </summary>
		const int WM_DRAWCLIPBOARD = 0x0308;
		/// <summary>
		/// The window <paramref name="wParam"/> is getting
		/// removed from the clipboard chain
		/// </summary>
		const int WM_CHANGECBCHAIN = 0x030D;
		#endregion Constants

		#region Member variables

		/// <summary>
		/// Whether this window is registered in the clipboard chain
		/// (<c>true</c>) or not
		/// </summary>
		private bool registered = false;
		/// <summary>
		/// The next window handle in the clipboard chain
		/// </summary>
		private IntPtr hNextViewer = IntPtr.Zero;

		#endregion //MemberVariables

		#region Events

		public event EventHandler ClipboardChanged;

		#endregion Events

		#region Constructor

		/// <summary>
		/// Subscribing a handler here keeps ClipboardChanged non-null, so WndProc can raise it
		/// without a null check.
		/// </summary>
		public MainWindow()
		{
			this.ClipboardChanged += 
				new EventHandler(this.OnClipboardChanged);
		}

		#endregion Constructor

		#region Event handling

		/// <summary>
		/// Allow inheritors to override whatever happens
		/// when the event is called
		/// </summary>
		protected virtual void OnClipboardChanged(
			object sender, EventArgs e)
		{
			// Default implementation does nothing
		}

		#endregion Event handling

		#region Methods

		public void RegisterClipboardViewer()
		{
			// Registering twice would overwrite hNextViewer with this window's own successor and
			// break the chain.
			if (registered == true) return;

			// The returned handle must be kept: every chain message has to be forwarded to it.
			hNextViewer = SetClipboardViewer(this.Handle);
			registered = true;
		}

		public void UnregisterClipboardViewer()
		{
			if (registered == false) return;

			// Unregistering hands our successor to our predecessor so the chain stays linked after
			// this window leaves.
			ChangeClipboardChain(this.Handle, hNextViewer);
			registered = false;
		}

		protected override void WndProc(ref Message m)
		{
			if (m.Msg == WM_DRAWCLIPBOARD)
			{
				// The next viewer may already be gone; posting to a dead handle is skipped.
				if( IsWindow( hNextViewer ) )
				{
					// Forwarding comes before our own handler so a slow or throwing handler does
					// not block the rest of the chain.
					PostMessage(hNextViewer, m.Msg, m.WParam, m.LParam);
				}
				this.ClipboardChanged(this, new EventArgs());
			}
			else if (m.Msg == WM_CHANGECBCHAIN)
			{
				// When our own successor leaves, its successor from lParam becomes the next
				// viewer; other removals are only forwarded.
				if (m.WParam == hNextViewer)
				{
					// the next window in the chain is closing
					// update the next handle
					hNextViewer = m.LParam;
				}
				else if( IsWindow( hNextViewer ) )
				{
					// pass on the message
					PostMessage(hNextViewer, m.Msg, m.WParam, m.LParam);
				}
			}
			else base.WndProc (ref m);
		}

		#endregion Methods
	}
}
