/*
 * Tests call MonitorApp.CheckAddress for a literal address, a host name, an unknown name and a URL
 * whose file size is asked for, and also check how GetSize writes sizes. The Check helper waits
 * for the AddressChecked message, then takes the single result from the application's private
 * result list.
 */
using System.Collections.Generic;
using System.Net;
using System.Reflection;
using System.Threading;
using Xunit;

namespace StreamSentinel.Tests
{
	public class CheckAddressTests
	{
		/// <summary>
		/// Runs MonitorApp.CheckAddress and takes the result the way OnAddressChecked does, after
		/// the AddressChecked message.
		/// </summary>
		private static CheckAddressResult Check(string input)
		{
			// The result list is a private static field, so it is read by reflection. It is locked
			// while read and then emptied, so the next Check call finds only its own result.
			List<CheckAddressResult> results = (List<CheckAddressResult>)typeof(MonitorApp)
				.GetField("checkedAddresses", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
			bool arrived = false;
			// Clearing first drops callbacks left by other tests, so only this flag is set when
			// the message comes.
			MessageEnqueue.ClearCalback();
			MessageEnqueue.AddCalback(MessageType.AddressChecked, m => arrived = true);
			MonitorApp.CheckAddress(input);
			// Polls up to 1000 times at 10 ms, about ten seconds. Each CheckMessageEnqueue runs
			// the callbacks of queued messages on this thread.
			for (int i = 0; i < 1000 && !arrived; i++)
			{
				Thread.Sleep(10);
				MessageEnqueue.CheckMessageEnqueue();
			}
			MessageEnqueue.ClearCalback();
			lock (results)
			{
				Assert.Single(results);
				CheckAddressResult result = results[0];
				results.Clear();
				return result;
			}
		}

		[Fact]
		public void AddressUrlAndHostNameGiveAnAddressAndAnUnknownNameGivesTheError()
		{
			Assert.Equal(IPAddress.Parse("127.0.0.2"), Check("127.0.0.2").Address);
			Assert.True(IPAddress.IsLoopback(Check("localhost").Address));

			// A name under the reserved .invalid domain cannot be looked up. The error title
			// repeats the input as given.
			CheckAddressResult unknown = Check("nosuchhost.invalid");
			Assert.True(unknown.ErrorFlag);
			Assert.Equal("nosuchhost.invalid", unknown.ErrorTitle);
			Assert.Equal("Неизвестный Адрес", unknown.ErrorString);
		}

		[Fact]
		public void UrlGetsTheSizeOfItsFileWhenAskedFor()
		{
			// The finally block puts the earlier settings back, so other tests do not run with
			// UseGetSize on.
			ApplicationSettings saved = MonitorApp.Settings;
			ApplicationSettings settings = saved;
			settings.UseGetSize = true;
			MonitorApp.Settings = settings;
			try
			{
				using (WwwServer server = new WwwServer())
				{
					CheckAddressResult result = Check(server.Url + "zones.html");
					Assert.Equal(IPAddress.Loopback, result.Address);
					Assert.Equal(new string[] { "Размер: 1.1 КБ" }, result.extratext);
					// A page the server does not have gives -1 instead of a size.
					Assert.Equal(-1, GetSize.Execute(server.Url + "missing.html"));
				}
			}
			finally
			{
				MonitorApp.Settings = saved;
			}
		}

		[Fact]
		public void SizesAreWrittenInTheirUnits()
		{
			// 1536 bytes is 1.5 KB and 3355443 bytes is 3.2 MB. int.MaxValue is shown rounded to 2
			// GB.
			Assert.Equal("512 байт", GetSize.FormatSize(512));
			Assert.Equal("1.5 КБ", GetSize.FormatSize(1536));
			Assert.Equal("3.2 МБ", GetSize.FormatSize(3355443));
			Assert.Equal("2 ГБ", GetSize.FormatSize(int.MaxValue));
		}
	}
}
