using System;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using Xunit;

namespace DeviceCalroNix.Tests
{
	/// <summary>The device program started once from its device folder, with a card holding a pack and a site.</summary>
	public class RunningDevice : DeviceFolder
	{
		public RunningDevice()
		{
			Start();
		}
	}

	[Collection("DeviceCalroNix")]
	public class DeviceProgramTests : IClassFixture<RunningDevice>
	{
		private readonly RunningDevice device;

		public DeviceProgramTests(RunningDevice device)
		{
			this.device = device;
		}

		// A search finds the pack's page; the page opens from the pack with the words highlighted.
		[Fact]
		public void SearchFindsPageThatOpensHighlighted()
		{
			string results = device.Get("/searchresult?main=1&txtSearch=tides");
			Match link = Regex.Match(results, "href=\"http://[^\"]*(/page\\?name=501[^\"]*)\"");
			Assert.True(link.Success, results);
			string page = device.Get(WebUtility.HtmlDecode(link.Groups[1].Value));
			Assert.Contains("rise twice a day", page);
			Assert.Matches("<span class=\"term_0\">\\s*tides", page);
		}

		// The pack's id as its link on the pack list carries it.
		private string PackLink()
		{
			Match link = Regex.Match(device.Get("/allwebpacks"), "/topics\\?searcherid=([^']*)'");
			Assert.True(link.Success);
			return link.Groups[1].Value;
		}

		// The pack's browse UI (its topics from browseUI.xml find their pages; without a topic, its
		// entry page), the pack, site and tag lists, the main page.
		[Fact]
		public void MobileRoutesAnswerFromTheCard()
		{
			string id = PackLink();
			Match topic = Regex.Match(device.Get("/topics?searcherid=" + id), "flt=(-?[0-9]+)&slt=(-?[0-9]+)'>Ocean tides<");
			Assert.True(topic.Success);
			Assert.Contains("page?name=501", device.Get("/browseui?main=1&searcherid=" + id + "&flt=" + topic.Groups[1] + "&slt=" + topic.Groups[2]));
			string entry = device.Get("/browseui?searcherid=" + id);
			Assert.Contains("<h1>World News</h1>", entry);
			Assert.Contains(">Ocean tides<", entry);
			Assert.Contains("World News", device.Get("/allwebpacks"));
			Assert.Contains("Travel notes SD Card", device.Get("/allwebsites"));
			Assert.Contains("travel", device.Get("/alltags"));
			string main = device.Get("/mainpage");
			Assert.Contains("World News", main);
			Assert.Contains("Travel notes", main);
			Assert.Contains("Pocket PC", device.Get("/cssfordevice"));
		}

		// The search form of the pack's page, sent as a browser sends it, searches inside the pack.
		[Fact]
		public void SearchInsideThePackFindsItsPage()
		{
			Match field = Regex.Match(device.Get("/topics?searcherid=" + PackLink()), "name=\"searcherid\" value=\"' \\+ '([^']*)'");
			Assert.True(field.Success);
			string results = device.Get("/searchresult?searcherid=" + Uri.EscapeDataString(field.Groups[1].Value) + "&main=1&txtSearch=tides");
			Match link = Regex.Match(results, "href=\"http://[^\"]*(/page\\?name=501[^\"]*)\"");
			Assert.True(link.Success, results);
			Assert.Contains("rise twice a day", device.Get(WebUtility.HtmlDecode(link.Groups[1].Value)));
		}

		// The GPS fix read from the port file is logged on the card with the nearest capital.
		[Fact]
		public void GpsFixIsLoggedWithNearestCapital()
		{
			string log = Path.Combine(device.Cards, "SD Card", "MelsatiaStore", "DeviceLog", "location_" + DateTime.Now.ToString("ddMMyyyy") + ".txt");
			DeviceFolder.WaitUntil(() => File.Exists(log) && new FileInfo(log).Length > 0);
			Assert.Contains("Paris", File.ReadAllText(log));
		}

		// Error paths: a chunk the pack lacks, an unknown route, a file path leaving the web root, an empty search.
		[Fact]
		public void BadRequestsGetErrorPages()
		{
			Assert.Contains("could not be found", device.Get("/page?name=501&chunkid=999999&searcherid=news-77"));
			Assert.Contains("Invalid request", device.Get("/nosuchroute"));
			Assert.Contains("Cannot proceed", device.Get("/html?filePath=../Config.xml"));
			Assert.Contains("Nothing to search in.", device.Get("/searchresult?main=1&txtSearch="));
		}
	}
}
