using System.IO;
using DeviceManager;
using SylaRio;
using Xunit;

namespace DeviceLink.Tests
{
	/// <summary>
	/// The desktop's device manager runs in the test (Desktop); the device program runs as its own
	/// process and finds it over loopback.
	/// </summary>
	public class LinkTests
	{
		static readonly Desktop desktop = Desktop.Start();

		// C17 device half, D4, D5: the device finds the desktop, which takes the device's usage log,
		// reads its card and subscriptions, adds a pack and syncs it (the files land on the card,
		// the notifications reach the status window, the device's search finds the page), and
		// removes it again (files gone).
		[Fact]
		public void TheDesktopSyncsAPackToTheDeviceAndRemovesIt()
		{
			string sub = desktop.AddPack("harbour", "301", "Harbour lights", "The harbour lights guide ships at night.");
			using (DeviceProgram program = new DeviceProgram(desktop.DiscoveryPort, Desktop.Id, "s3cret"))
			{
				desktop.AddKey(program.Id, "s3cret");
				program.Start();
				Assert.True(desktop.WaitForDevice(program.Id, 600));
				Assert.Equal(new string[] { "SD Card|" + program.StoreId }, desktop.Cards(program.Id));
				Assert.Contains("search|ocean tides", desktop.DeviceLog(program.StoreId));
				Assert.False(File.Exists(program.Log));
				Assert.Empty(desktop.Subscriptions(program.Id, program.StoreId));

				Assert.True(desktop.AddToDevice(program.Id, sub, program.StoreId));
				Assert.Equal(new string[] { sub }, desktop.Subscriptions(program.Id, program.StoreId));
				Assert.True(desktop.Sync(sub, program.StoreId, true));
				Assert.True(desktop.Count((int)PredefinedMessages.ActionStarted) > 0);
				Assert.True(desktop.Count((int)PredefinedMessages.ActionProgress) > 0);
				string pages = Path.Combine(program.Card, "MelsatiaStore", "Root", "301");
				Assert.True(File.Exists(Path.Combine(pages, "browseUI.xml")));
				Assert.True(DeviceProgram.WaitUntil(() => program.Get("/searchresult?main=1&txtSearch=harbour").Contains("page?name=301")));

				Assert.True(desktop.Sync(sub, program.StoreId, false));
				Assert.False(Directory.Exists(pages));
				Assert.Empty(desktop.Subscriptions(program.Id, program.StoreId));
			}
		}

		// A device whose key for the desktop is not the desktop's key for it fails the handshake and
		// is not added.
		[Fact]
		public void ADeviceWithAWrongKeyIsNotAdded()
		{
			using (DeviceProgram program = new DeviceProgram(desktop.DiscoveryPort, Desktop.Id, "wrong"))
			{
				desktop.AddKey(program.Id, "s3cret");
				program.Start();
				Assert.False(desktop.WaitForDevice(program.Id, 100));
			}
		}
	}
}
