/*
 * Collects messages posted from any thread and delivers them only when CheckMessageEnqueue runs.
 * Each queued message goes to every registered callback whose type matches, in registration order,
 * and then the queue is emptied.
 */
using System.Collections;
using System.Windows.Forms;

namespace StreamSentinel
{
	/// <summary>
	/// Класс, реализующий очередь сообщений. Используется для информирования
	/// основного окна нотификатора о необходимости произвести обновление
	/// списка соединений.
	/// </summary>
	static class MessageEnqueue
	{
		private static ArrayList callbacks = new ArrayList();
		private static ArrayList messageEnqueue = new ArrayList();

		public static void CheckMessageEnqueue()
		{
			// The count is read without a lock to skip quickly; a message added just after this
			// check is handled on a later call.
			if ( messageEnqueue.Count > 0 )
			{
				// Locks are taken queue first, then callbacks. Handlers run while both are held,
				// so other threads calling SendMessage or AddCalback wait.
				lock ( messageEnqueue )
				{
					lock ( callbacks )
					{
						foreach ( Message msg in messageEnqueue )
						{
							foreach ( MessageFilterCallback mfc in callbacks )
							{
								mfc.CheckAndExecute( msg );
							}
						}
					}
					messageEnqueue.Clear();
				}
			}
		}

		public static void SendMessage( MessageType Msg )
		{
			Message m = new Message();
			m.Msg = (int)Msg;
			lock ( messageEnqueue )
			{
				messageEnqueue.Add( m );
			}
		}

		public static void SendMessage( MessageType Msg, int lParam, int wParam )
		{
			Message m = new Message();
			m.Msg = (int)Msg;
			m.LParam = (System.IntPtr)lParam;
			m.WParam = (System.IntPtr)wParam;
			lock ( messageEnqueue )
			{
				messageEnqueue.Add( m );
			}
		}

		public static void AddCalback( MessageType type, MessageEventHandler Handler )
		{
			lock ( callbacks )
			{
				callbacks.Add( new MessageFilterCallback( type, Handler) );
			}
		}

		public static void RemoveCalback( MessageType type, MessageEventHandler Handler )
		{
			lock ( callbacks )
			{
				// Remove compares struct fields by value, both type and delegate, so it removes
				// the first entry added with the same pair.
				callbacks.Remove( new MessageFilterCallback( type, Handler ) );
			}
		}

		public static void ClearCalback()
		{
			lock ( callbacks )
			{
				callbacks.Clear();
			}
		}
	}

	struct MessageFilterCallback
	{
		private int msg;
		private MessageEventHandler handler;

		public MessageFilterCallback( MessageType type, MessageEventHandler Handler )
		{
			msg = (int)type;
			this.handler = Handler;
		}

		public void CheckAndExecute( Message m )
		{
			if ( ( msg == m.Msg ) && ( handler != null ) )
				handler( m );
		}
	}
}
