using System;
using System.Reflection;
using Xunit;

namespace StreamSentinel.Tests
{
	public class NewVersionTests
	{
		/// <summary>
		/// Runs MonitorApp.CheckNewVersion against the given address, as the main loop's thread
		/// does, and tells whether it handed the saving on through the message queue.
		/// </summary>
		private static bool Check(string url)
		{
			typeof(MonitorApp).GetField("UpdateCheckUrl", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, url);
			bool handedOn = false;
			MessageEnqueue.ClearCalback();
			MessageEnqueue.AddCalback(MessageType.UpdateChecked, m => handedOn = true);
			typeof(MonitorApp).GetMethod("CheckNewVersion", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
			MessageEnqueue.CheckMessageEnqueue();
			MessageEnqueue.ClearCalback();
			return handedOn;
		}

		[Fact]
		public void CheckTimeIsRecordedForAnyAnswerAndSetBackAfterAFailure()
		{
			ApplicationSettings saved = MonitorApp.Settings;
			ApplicationSettings settings = saved;
			settings.lastUpdateCheck = new DateTime(2000, 1, 1);
			MonitorApp.Settings = settings;
			try
			{
				using (WwwServer server = new WwwServer())
				{
					// The first line of this page is not the check word.
					Assert.True(Check(server.Url + "zones.html"));
					Assert.InRange((DateTime.Now - MonitorApp.Settings.lastUpdateCheck).TotalMinutes, 0, 1);

					Assert.True(Check(server.Url + "missing"));
					Assert.InRange((DateTime.Now - MonitorApp.Settings.lastUpdateCheck).TotalHours, 17.9, 18.1);
				}
			}
			finally
			{
				MonitorApp.Settings = saved;
			}
		}
	}
}
