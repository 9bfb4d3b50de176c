using System.IO;
using DeviceClientCommunicator;
using DeviceManager;
using Melsatia.Utilities;
using Xunit;

namespace DeviceLink.Tests
{
	/// <summary>
	/// The desktop's device manager runs in the test (Desktop); the device program runs as its own
	/// process and finds it over loopback.
	/// </summary>
	public class LinkTests
	{
		// The device half of the link: the device finds the desktop, which takes the device's usage log,
		// reads its card and subscriptions, adds a pack and syncs it (the files land on the card,
		// the device's notifications reach the desktop, the device's pages and search find the
		// pack's page, DeviceMelsatiaStart opens the device's search page), and removes it again
		// (files gone).
		[Fact]
		public void TheDesktopSyncsAPackToTheDeviceAndRemovesIt()
		{
			string sub = Desktop.AddPack("harbour", "301", "Harbour lights", "The harbour lights guide ships at night.");
			using (DeviceProgram program = new DeviceProgram(Desktop.DiscoveryPort, Desktop.Id, "s3cret"))
			{
				KeyManager.Instance.AddKey(program.Id, "s3cret", false, true);
				program.Start();
				Device device = null;
				Assert.True(DeviceProgram.WaitUntil(() => (device = Desktop.Linked(program.Id)) != null));
				CardInfo[] cards = device.getStorageCardsInfo();
				Assert.Equal("SD Card", cards[0].cardname);
				Assert.Equal(program.StoreId, cards[0].storeid);
				Assert.Contains("search|ocean tides", Desktop.DeviceLog(program.StoreId));
				Assert.False(File.Exists(program.Log));
				Assert.Null(device.populateSubscriptions(program.StoreId));

				Assert.True(device.addSubscriptionToMobileStore(sub, program.StoreId));
				Assert.Equal(sub, device.populateSubscriptions(program.StoreId)[0].Id);
				Assert.True(Desktop.Sync(device, sub, program.StoreId, true));
				Assert.Equal(new object[] { "start", "progress" }, Desktop.Events.GetRange(0, 2).ToArray());
				string pages = Path.Combine(program.Card, "MelsatiaStore", "Root", "301");
				Assert.True(File.Exists(Path.Combine(pages, "browseUI.xml")));
				// the pack's page, as another page of the pack links it, before any search was made
				string rewrite = "/rewrite?type=html&url=" + UrlUtility.UrlEncodeForCalroNix("http://www.example.com/301.html");
				Assert.True(DeviceProgram.WaitUntil(() => program.Get(rewrite).Contains("guide ships at night")));
				Assert.True(DeviceProgram.WaitUntil(() => program.Get("/searchresult?main=1&txtSearch=harbour").Contains("page?name=301")));
				// DeviceMelsatiaStart: the sync left the device's Melsatia registry key without a port
				Assert.Equal("http://127.0.0.1:" + program.Port + "/melsatia/e29f1fe6/search", program.StartProgramOpens());

				Assert.True(Desktop.Sync(device, sub, program.StoreId, false));
				Assert.False(Directory.Exists(pages));
				Assert.Null(device.populateSubscriptions(program.StoreId));
			}
		}

		// A device whose key for the desktop is not the desktop's key for it fails the handshake and
		// is not added.
		[Fact]
		public void ADeviceWithAWrongKeyIsNotAdded()
		{
			using (DeviceProgram program = new DeviceProgram(Desktop.DiscoveryPort, Desktop.Id, "wrong"))
			{
				KeyManager.Instance.AddKey(program.Id, "s3cret", false, true);
				program.Start();
				Assert.False(DeviceProgram.WaitUntil(() => Desktop.Linked(program.Id) != null, 100));
			}
		}
	}
}
