using System;
using System.Collections;
using System.IO;
using System.Net.Sockets;
using System.Text;
using DeviceClientCommunicator;
using DeviceManager;
using Lucene.Net.Analysis.Languages;
using Lucene.Net.Documents;
using Lucene.Net.Index;
using Lucene.Net.Search;
using Melsatia.Settings;
using Melsatia.Store;
using Melsatia.Subscriptions;
using Melsatia.XMLStore;
using SylaRio;
using PStore = Melsatia.PackageStore.PackageStore;

namespace DeviceLink.Tests
{
	/// <summary>
	/// The desktop's device manager, in an application domain of its own (the other test
	/// assemblies of the run share the default one and its singletons): data in a temp folder, the
	/// device link and its discovery daemon on free ports, a service named as the status window records what the sync
	/// spooler reports.
	/// </summary>
	public class Desktop : MarshalByRefObject
	{
		public static readonly string Id = Environment.MachineName;
		private static readonly string DataFolder = Path.Combine(Path.GetTempPath(), "devicelink-desktop-" + Guid.NewGuid().ToString("N"));
		private static readonly ArrayList Status = new ArrayList();

		public static Desktop Start()
		{
			string bin = Path.GetDirectoryName(typeof(Desktop).Assembly.Location);
			AppDomainSetup setup = new AppDomainSetup();
			setup.ApplicationBase = bin;
			AppDomain domain = AppDomain.CreateDomain("desktop", null, setup);
			return (Desktop)domain.CreateInstanceAndUnwrap(typeof(Desktop).Assembly.FullName, typeof(Desktop).FullName);
		}

		private class StatusWindow : IMessageSubscriber
		{
			public bool Receive(IMessage message)
			{
				lock (Status)
					Status.Add(message.MessageId);
				return true;
			}
		}

		public Desktop()
		{
			if (Environment.GetEnvironmentVariable("MELSATIA_DATA_PATH") == null)
				Environment.SetEnvironmentVariable("MELSATIA_DATA_PATH", DataFolder);
			Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
			MelsatiaAppSettingArgs args = MetaDataStore.Instance.GetMelsatiaAppSettings();
			args.Language = "en";
			args.LanguageCultureInfo = "en-GB";
			MetaDataStore.Instance.SetMelsatiaAppSettings(args);
			new MessageServiceImpl("Melsatia.StatusWindow", null, new StatusWindow()).RegisterService();
			MelsatiaSettings.Instance.MemoryCardRoot = string.Empty;
			MelsatiaSettings.Instance.DeviceDownloadPort = DeviceProgram.FreePort(SocketType.Stream, ProtocolType.Tcp);
			MelsatiaSettings.Instance.DeviceDiscoveryPort = DeviceProgram.FreePort(SocketType.Dgram, ProtocolType.Udp);
			RemoteDeviceManager.Instance.ToString();
		}

		public int DiscoveryPort
		{
			get { return MelsatiaSettings.Instance.DeviceDiscoveryPort; }
		}

		public override object InitializeLifetimeService()
		{
			return null;
		}

		private static Device Linked(string id)
		{
			foreach (IDevice d in RemoteDeviceManager.Instance.RepopulateRemoteObjects())
			{
				if (d is Device && d.ID == id)
					return (Device)d;
			}
			return null;
		}

		public void AddKey(string deviceId, string key)
		{
			KeyManager.Instance.AddKey(deviceId, key, false, true);
		}

		public bool WaitForDevice(string id, int tries)
		{
			return DeviceProgram.WaitUntil(() => Linked(id) != null, tries);
		}

		/// <summary>The device's cards: name and store id of each.</summary>
		public string[] Cards(string id)
		{
			ArrayList cards = new ArrayList();
			foreach (CardInfo card in Linked(id).getStorageCardsInfo())
				cards.Add(card.cardname + "|" + card.storeid);
			return (string[])cards.ToArray(typeof(string));
		}

		/// <summary>The device log the desktop keeps for the card's store.</summary>
		public string DeviceLog(string storeId)
		{
			IStore store = null;
			if (!DeviceProgram.WaitUntil(() => (store = StoreManager.Instance.GetStore(new Guid(storeId))) != null
				&& File.Exists(Path.Combine(store.ProfilePath, "DeviceLog.txt"))))
				return null;
			return File.ReadAllText(Path.Combine(store.ProfilePath, "DeviceLog.txt"));
		}

		public string[] Subscriptions(string id, string storeId)
		{
			ArrayList ids = new ArrayList();
			Subscription[] subs = Linked(id).populateSubscriptions(storeId);
			if (subs != null)
				foreach (Subscription s in subs)
					ids.Add(s.Id);
			return (string[])ids.ToArray(typeof(string));
		}

		public bool AddToDevice(string id, string subId, string storeId)
		{
			return Linked(id).addSubscriptionToMobileStore(subId, storeId);
		}

		/// <summary>
		/// Queues the copy (or removal) with the sync spooler and waits for the status window to
		/// hear that it ended.
		/// </summary>
		public bool Sync(string subId, string storeId, bool add)
		{
			int end = add ? (int)PredefinedMessages.ActionCompleted : (int)SyncMessageType.SYNC_DELETE_COMPLETED;
			int before = Count(end);
			bool busy = false;
			return SyncSpooler.Instance.Enqueue(subId, storeId, add, false, ref busy)
				&& DeviceProgram.WaitUntil(() => Count(end) > before);
		}

		public int Count(int messageId)
		{
			lock (Status)
			{
				int n = 0;
				foreach (int id in Status)
					if (id == messageId)
						n++;
				return n;
			}
		}

		/// <summary>
		/// An installed pack on the desktop: one package, its page in a package store and its
		/// Lucene index, in the package's PackageStore and Index folders.
		/// </summary>
		public string AddPack(string name, string number, string title, string text)
		{
			string folder = Path.Combine(DataFolder, name);
			Subscription sub = new Subscription();
			sub.Id = "pack:" + name;
			sub.Name = name;
			sub.Type = Subscription.SubscriptionType.Subscription;
			sub.SubscribedStore = new Guid[0];
			sub.DataPath = folder;
			sub.Categories = "5:News";
			sub.LastUpdatedTime = DateTime.Now;
			MetaDataStore.Instance.AddSubscription(sub);

			Package pkg = new Package();
			pkg.Number = number;
			pkg.PackageSubscription = sub.Id;
			pkg.CreationTime = 1000;
			pkg.DataPath = Path.Combine(folder, number, "PackageStore");
			pkg.IndexPath = Path.Combine(folder, number, "Index");
			Directory.CreateDirectory(pkg.DataPath);
			PStore pages = PStore.CreatePackageStore(pkg.DataPath, PStore.TYPE.HTML, PStore.PACKAGETYPE.Raw, PStore.COMPRESSIONTYPE.None, PStore.ACCESS.WRITE);
			string chunk = pages.addFile("text/html", Encoding.UTF8.GetBytes("<html><head><title>" + title + "</title></head><body>" + text + "</body></html>"));
			pages.close();
			File.WriteAllText(Path.Combine(pkg.DataPath, "browseUI.xml"), "<BROWSEUI/>");
			IndexWriter writer = new IndexWriter(pkg.IndexPath, new ManageAnalyzers().getAnalyzer("en"), true);
			Document doc = new Document();
			doc.Add(new Field(LuceneFieldConstants.TEXT, title + " " + text, false, true, true, true));
			doc.Add(Field.Text(LuceneFieldConstants.TITLE, title));
			doc.Add(Field.UnIndexed(LuceneFieldConstants.STORE_ID, chunk + LuceneFieldConstants.PACKAGE_NUMBER_DELIMITER + number));
			doc.Add(new Field(LuceneFieldConstants.URL, "http://www.example.com/" + number + ".html", true, true, false, false));
			writer.AddDocument(doc);
			writer.Close();
			MetaDataStore.Instance.AddPackage(pkg);
			return sub.Id;
		}
	}
}
