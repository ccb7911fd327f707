/*
 * Tests PriceAreas on zone lists read from an XML string and from the test web server's HTML and
 * XML pages. It checks address lookup with GetArea, building a range from its first and last
 * address, and saving to a binary file, XML and CSV.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using Xunit;

namespace StreamSentinel.Tests
{
	public class PriceAreasTests
	{
		private const string Xml =
			"<arealist generated=\"2026-12-01 00:00:00\">" +
			"<area name=\"Free\" price=\"0.00\"><net address=\"10.0.0.0\" mask=\"255.0.0.0\" /></area>" +
			"<area name=\"Partly\" price=\"0.50\"><net address=\"10.1.2.0\" mask=\"255.255.255.0\" /></area>" +
			"</arealist>";

		private static PriceAreas ParseXml(string xml)
		{
			PriceAreas areas = new PriceAreas();
			areas.ParseXml(new StreamReader(new MemoryStream(Encoding.UTF8.GetBytes(xml))));
			return areas;
		}

		/// <summary>
		/// Gives null when no zone holds the address.
		/// </summary>
		private static string ZoneOf(PriceAreas areas, string address)
		{
			AreaInformation area = areas.GetArea(IPAddress.Parse(address));
			return area == null ? null : area.Name;
		}

		[Fact]
		public void XmlListGivesTheZoneOfAnAddressAndTheNarrowerOfTwoNestedZones()
		{
			PriceAreas areas = ParseXml(Xml);
			Assert.Equal("Free", ZoneOf(areas, "10.200.0.1"));
			Assert.Equal("Partly", ZoneOf(areas, "10.1.2.77"));
			Assert.Null(ZoneOf(areas, "11.0.0.1"));
			Assert.Null(areas.GetArea(IPAddress.IPv6Loopback));
		}

		[Fact]
		public void HtmlListFromTheZoneServerSkipsZonesNotYetStartedAndReadsRanges()
		{
			using (WwwServer server = new WwwServer())
			{
				PriceAreas areas = new PriceAreas();
				// The second argument is false for the HTML page and true for the XML page below.
				areas.Download(server.Url + "zones.html", false);
				Assert.Equal("Бесплатная зона", ZoneOf(areas, "127.0.0.1"));
				Assert.Equal("0.00", areas.GetArea(IPAddress.Loopback).Price);
				// The second zone ends at .127, so .128, the next address, has no zone.
				Assert.Equal("Льготная зона", ZoneOf(areas, "198.51.100.127"));
				Assert.Null(ZoneOf(areas, "198.51.100.128"));
				// The third zone starts in the future.
				Assert.Null(ZoneOf(areas, "203.0.113.1"));
			}
		}

		[Fact]
		public void XmlListFromTheZoneServerAndAMissingPageThrows()
		{
			using (WwwServer server = new WwwServer())
			{
				PriceAreas areas = new PriceAreas();
				areas.Download(server.Url + "zones.xml", true);
				Assert.Equal("Льготная зона", ZoneOf(areas, "127.0.0.3"));
				Assert.Equal("Бесплатная зона", ZoneOf(areas, "127.0.0.4"));
				// Any exception type is accepted for the missing page.
				Assert.ThrowsAny<Exception>(() => areas.Download(server.Url + "missing.html", false));
			}
		}

		[Fact]
		public void RangeGivenByFirstAndLastAddressGetsTheSmallestNetworkHoldingBoth()
		{
			AreaAddress range = new AreaAddress("192.168.4.0", "192.168.7.255");
			Assert.Equal("255.255.252.0", range.Mask.ToString());
			Assert.Equal("192.168.7.255", range.GetLastAddress().ToString());
			Assert.True(range.Belongs(IPAddress.Parse("192.168.5.9")));
			Assert.False(range.Belongs(IPAddress.Parse("192.168.8.0")));
			// An empty first address fails, and so does an IPv6 address given with an IPv4 mask.
			Assert.ThrowsAny<Exception>(() => new AreaAddress("", "192.168.7.255"));
			Assert.ThrowsAny<Exception>(() => new AreaAddress("::1", "255.0.0.0"));
		}

		[Fact]
		public void ZonesSurviveTheBinaryFileAndSaveAsXmlAndCsv()
		{
			PriceAreas areas = ParseXml(Xml);
			MemoryStream binary = new MemoryStream();
			// Round trip through Save and Load. The nested zone must still be found after it.
			areas.Save(new BinaryWriter(binary));
			PriceAreas loaded = new PriceAreas();
			loaded.Load(new BinaryReader(new MemoryStream(binary.ToArray())));
			Assert.Equal("Partly", ZoneOf(loaded, "10.1.2.3"));

			MemoryStream xml = new MemoryStream();
			StreamWriter writer = new StreamWriter(xml, new UTF8Encoding(false));
			loaded.SaveXML(writer);
			writer.Flush();
			// SaveXML adds a last attribute. Its output parses back with ParseXml, as the next
			// line shows.
			Assert.Contains("<net address=\"10.1.2.0\" mask=\"255.255.255.0\" last=\"10.1.2.255\" />",
				Encoding.UTF8.GetString(xml.ToArray()));
			Assert.Equal("Free", ZoneOf(ParseXml(Encoding.UTF8.GetString(xml.ToArray())), "10.9.9.9"));

			MemoryStream csv = new MemoryStream();
			writer = new StreamWriter(csv, new UTF8Encoding(false));
			loaded.SaveCSV(writer);
			writer.Flush();
			// CSV fields are quoted and split by semicolons: name, price, first address, last
			// address, mask.
			Assert.Contains("\"Free\";\"0.00\";\"10.0.0.0\";\"10.255.255.255\";\"255.0.0.0\";",
				Encoding.UTF8.GetString(csv.ToArray()));
		}
	}
}
