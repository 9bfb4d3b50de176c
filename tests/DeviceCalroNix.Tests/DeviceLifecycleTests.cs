using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using Xunit;

namespace DeviceCalroNix.Tests
{
	// one device program at a time: a second one on this machine only opens the first one's page
	[Collection("DeviceCalroNix")]
	public class DeviceLifecycleTests
	{
		// A card put in reloads the packs, /cleanup answers, /shutdown stops the program, and the
		// usage log is then on a card, renamed for reading.
		[Fact]
		public void CardChangeReloadsShutdownStopsAndUsageLogIsLeftForReading()
		{
			using (DeviceFolder device = new DeviceFolder())
			{
				device.Start();
				Match link = Regex.Match(device.Get("/searchresult?main=1&txtSearch=tides"), "href=\"http://[^\"]*(/page\\?name=501[^\"]*)\"");
				device.Get(WebUtility.HtmlDecode(link.Groups[1].Value));
				Assert.DoesNotContain("Mountain Guide", device.Get("/allwebpacks"));
				device.MakeCard("CF Card", "guide-88", "Mountain Guide", "601", "Alpine passes", "Alpine passes open in June.");
				DeviceFolder.WaitUntil(() => device.Get("/allwebpacks").Contains("Mountain Guide"));
				Assert.Contains("Cleaned up", device.Get("/cleanup"));

				Assert.Contains("shut down", device.Get("/shutdown"));
				Assert.True(device.Exited(20000));
				string[] logs = Directory.GetFiles(device.Cards, "DeviceLogRead.txt", SearchOption.AllDirectories);
				Assert.Single(logs);
				string log = File.ReadAllText(logs[0]);
				Assert.Contains("MelsatiaStart", log);
				Assert.Contains("tides", log);
				Assert.Contains("MelsatiaStop", log);
			}
		}

		// DeviceMelsatiaStart starts the device program, makes its shortcuts, and once the program
		// runs opens its search page in the device's browser (so does a second start of the program).
		[Fact]
		public void StartProgramStartsServerThenOpensSearchPage()
		{
			using (DeviceFolder device = new DeviceFolder())
			{
				string opened = Path.Combine(device.Root, "opened.txt");
				string browser = Path.Combine(device.Root, "browser.sh");
				File.WriteAllText(browser, "#!/bin/sh\necho \"$1\" >> \"" + opened + "\"\n");
				Process.Start("chmod", "+x \"" + browser + "\"").WaitForExit();
				ProcessStartInfo start = DeviceFolder.Mono(Path.Combine(device.CalroNix, "DeviceMelsatiaStart.exe"), browser);

				Assert.True(Process.Start(start).WaitForExit(20000));
				DeviceFolder.WaitUntil(device.Answers);
				foreach (string folder in new string[] { "Start Menu", "Start Menu/Programs" })
					Assert.EndsWith("CalroNix\\DeviceMelsatiaStart.exe\"", File.ReadAllText(Path.Combine(device.Root, "Windows", folder, "Melsatia.lnk")));
				Assert.False(File.Exists(opened));

				Assert.True(Process.Start(start).WaitForExit(20000));
				DeviceFolder.WaitUntil(() => File.Exists(opened));
				Assert.Equal("http://127.0.0.1:" + device.Port + "/melsatia/e29f1fe6/search", File.ReadAllText(opened).Trim());

				// A second DeviceCalroNix.exe opens the same page and leaves
				Assert.True(Process.Start(DeviceFolder.Mono(Path.Combine(device.CalroNix, "DeviceCalroNix.exe"), browser)).WaitForExit(20000));
				DeviceFolder.WaitUntil(() => File.ReadAllLines(opened).Length == 2);
			}
		}
	}
}
