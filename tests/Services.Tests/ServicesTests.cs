/*
 * Integration tests for pack updates, bundled-pack install and package removal against the update
 * server fixture. The first instance in the process adds a local store and a user if they are
 * missing, starts the update services and subscribes a static Recorder to the pack manager's
 * status messages; later instances reuse it. Tests wait on Recorder for completion messages
 * carrying their own subscription id.
 */
using System;
using System.Collections;
using System.IO;
using System.Text;
using System.Threading;
using Melsatia.Settings;
using Melsatia.SessionManager;
using Melsatia.Store;
using Melsatia.Subscriptions;
using Melsatia.Update;
using Melsatia.Users;
using Melsatia.Utilities;
using Melsatia.XMLStore;
using Melsatia.Tests;
using SylaRio;
using Tests.Shared;
using Xunit;

namespace Services.Tests
{
	public class ServicesTests : CoreEnvironment, IClassFixture<UpdateServerFixture>
	{
		private class Recorder : IMessageSubscriber
		{
			/// <summary>
			/// Synchronized because status messages are added from the update threads while tests
			/// read the list.
			/// </summary>
			public readonly ArrayList Done = ArrayList.Synchronized(new ArrayList());

			public bool Receive(IMessage message)
			{
				UpdateStatusMsgState state = message.State as UpdateStatusMsgState;
				// Only ActionCompleted messages are recorded; other status messages are ignored.
				if (state != null && message.MessageId == (int)PredefinedMessages.ActionCompleted)
					Done.Add(state);
				return true;
			}

			/// <summary>
			/// The ends of the updates of one pack so far (the scheduler may update other packs).
			/// </summary>
			public ArrayList Ends(string subId)
			{
				ArrayList ends = new ArrayList();
				foreach (UpdateStatusMsgState state in Done.ToArray())
				{
					if (state.SubscriptionID == subId)
						ends.Add(state);
				}
				return ends;
			}

			/// <summary>
			/// Waits up to 60 seconds (600 × 100 ms) for the pack to have at least count ends, then
			/// returns the count-th one. Callers pass their earlier count plus one, so an end
			/// recorded before the test cannot be taken for the new one.
			/// </summary>
			public UpdateStatusMsgState Next(string subId, int count)
			{
				for (int i = 0; i < 600 && Ends(subId).Count < count; i++)
					Thread.Sleep(100);
				Assert.True(Ends(subId).Count >= count, "the pack update did not end");
				return (UpdateStatusMsgState)Ends(subId)[count - 1];
			}
		}

		private static Recorder recorder;
		private readonly UpdateServerFixture server;

		public ServicesTests(UpdateServerFixture server)
		{
			this.server = server;
			// Every instance sets the URL back to the fixture's, which undoes a test that pointed
			// it elsewhere.
			ServiceManager.W2G.Url = server.Server.ServiceUrl;
			// recorder is static, so this setup runs once per process even though xUnit creates a
			// new instance for each test.
			if (recorder == null)
			{
				MetaDataStore mds = MetaDataStore.Instance;
				if (mds.GetLocalStore() == null)
				{
					MelsatiaLocalStore store = new MelsatiaLocalStore();
					store.setStoreType(StoreType.Local);
					store.Id = Guid.NewGuid();
					store.Name = "C:";
					store.UserName = "reader";
					Assert.True(mds.AddStore(store));
				}
				if (mds.GetTheUser() == null)
				{
					User user = new User();
					user.Name = "reader";
					user.Password = Encoding.UTF8.GetBytes("secret");
					user.Language = "en";
					user.RememberMeAsActiveUser = true;
					Assert.True(mds.AddUser(user));
				}

				recorder = new Recorder();
				PackUpdateManager packs = ServiceManager.Updates.PackManager;
				Assert.True(ServiceManager.Updates.Start());
				Assert.True(MessageController.Instance.Subscribe(new MessageServiceImpl("Tests.PackStatus", null, recorder), packs, MessageCategory.Status));
			}
		}

		private static Subscription AddPack(string id)
		{
			Subscription sub = new Subscription();
			sub.Id = id;
			sub.Name = id;
			sub.Type = Subscription.SubscriptionType.Subscription;
			sub.SubscribedStore = new Guid[0];
			sub.DataPath = TempFolder();
			Assert.True(MetaDataStore.Instance.AddSubscription(sub));
			// Links the new pack to the local store that the constructor made sure exists.
			Assert.True(MetaDataStore.Instance.SubscribeStore(MetaDataStore.Instance.GetLocalStore().Id, sub.Id));
			return sub;
		}

		private static void Login()
		{
			UserProfileManager.Instance.Login();
			// After login, the session must belong to the stored user.
			Assert.Equal(MetaDataStore.Instance.GetTheUser().Name, SessionService.Instance.Username);
		}

		[Fact]
		public void UpdateFailsWithTheReasonWhenTheServerIsNotThere()
		{
			Login();
			Subscription sub = AddPack("pack-unreachable");
			// Counts the ends so far, so Next waits for the end this test causes.
			int done = recorder.Ends(sub.Id).Count;
			// A free port with nothing listening on it makes the update server unreachable.
			ServiceManager.W2G.Url = "http://127.0.0.1:" + TestSetup.FreePort() + "/service";
			UpdateManager.Instance.AddSubscription(sub.Id, UpdateType.Manual);

			UpdateStatusMsgState end = recorder.Next(sub.Id, done + 1);
			// The end reports NOUPDATESERVER with the WebException as its cause, and no package is
			// stored for the pack.
			Assert.Equal(UpdateStatusMsgState.StateEnum.NOUPDATESERVER, end.State);
			Assert.IsAssignableFrom<System.Net.WebException>(end.Exception);
			Assert.Empty(StoreManager.Instance.GetPackages(sub.Id));
		}

		[Fact]
		public void PackInstallerInstallsTheBundledPackOfTheContentFolder()
		{
			string drive = TempFolder();
			string content = Path.Combine(drive, "Melsatia_e29f1fe6_Content");
			// Unpacks the fixture's pack into a folder named bundled-1, matching the package
			// number in the XML below.
			Assert.True(new Inflator().UnTarGz(Path.Combine(server.Folder, "packs/harbour_package.tar.gz"), Path.Combine(content, "bundled-1")));
			// The content list is named with the current language and country code.
			File.WriteAllText(Path.Combine(content, "content-" + Melsatia.LanguageSetting.LanguageOptions.CurrentLanguageCountrtyCode + ".xml"),
				"<DataStore><subscription><id>pack-bundled</id><Name>Bundled</Name></subscription>"
				+ "<package><number>bundled-1</number><datapath>x</datapath><indexpath>x</indexpath><creationtime>5</creationtime>"
				+ "<packagesubscription>pack-bundled</packagesubscription></package></DataStore>");
			// SystemDrive points the installer at the temp drive; it is cleared in finally so
			// later tests do not see it.
			Environment.SetEnvironmentVariable("SystemDrive", drive);
			try
			{
				Assert.True(new PackInstaller().Install());
			}
			finally
			{
				Environment.SetEnvironmentVariable("SystemDrive", null);
			}

			Assert.Equal("Bundled", StoreManager.Instance.GetSubscription("pack-bundled").Name);
			Package[] installed = StoreManager.Instance.GetPackages("pack-bundled");
			Assert.Single(installed);
			Assert.True(Directory.Exists(installed[0].IndexPath));
			// A successful install also removes the content folder.
			Assert.False(Directory.Exists(content));
		}

		[Fact]
		public void RemovingAPackageStopsSeedingAndDropsItsCachedDownloads()
		{
			Subscription sub = AddPack("pack-removed");
			Package p = new Package();
			p.Number = "removed-1";
			p.PackageSubscription = sub.Id;
			p.MetadataPath = "removed";
			// TorrentPolicy gives the pack's download cache folder; the file placed there is named
			// after the package's MetadataPath.
			string cache = new TorrentPolicy(sub.Id).CachePath;
			File.WriteAllText(Path.Combine(cache, "removed_package.tar.gz"), "x");
			string folder = Path.Combine(sub.DataPath, "Packages/removed-1");
			Directory.CreateDirectory(folder);

			// Removal must delete both the cached download and the package folder under the pack's
			// data path.
			Assert.True(PackageManager.Instance.RemovePackage(p));
			Assert.False(File.Exists(Path.Combine(cache, "removed_package.tar.gz")));
			Assert.False(Directory.Exists(folder));
		}
	}
}
