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
using System.Threading;
using Tests.Shared;
using PStore = Melsatia.PackageStore.PackageStore;

namespace DeviceLink.Tests
{
	/// <summary>
	/// The desktop's device manager as the client runs it: data in a temp folder (unless the
	/// process has one already), the device link and its discovery daemon on free ports. The sync
	/// callbacks a Device reports to (as the sync spooler's do) record what the device tells.
	/// </summary>
	public static class Desktop
	{
		public static readonly string Id = Environment.MachineName;
		private static readonly string DataFolder = Path.Combine(Path.GetTempPath(), "devicelink-desktop-" + Guid.NewGuid().ToString("N"));
		public static readonly ArrayList Events = new ArrayList();
		private static readonly AutoResetEvent ended = new AutoResetEvent(false);

		static Desktop()
		{
			if (Environment.GetEnvironmentVariable("MELSATIA_DATA_PATH") == null)
				Environment.SetEnvironmentVariable("MELSATIA_DATA_PATH", DataFolder);
			Directory.SetCurrentDirectory(Path.GetDirectoryName(typeof(Desktop).Assembly.Location));
			// The device manager starts on free ports, read from the Config.xml of the program folder.
			TestSetup.Configure("Config.xml", "devicedownloadport", TestSetup.FreePort().ToString(), "devicediscoveryport", DiscoveryPort.ToString());
			MelsatiaAppSettingArgs args = MetaDataStore.Instance.GetMelsatiaAppSettings();
			if (args.LanguageCultureInfo == null)
			{
				args.Language = "en";
				args.LanguageCultureInfo = "en-GB";
				MetaDataStore.Instance.SetMelsatiaAppSettings(args);
			}
			RemoteDeviceManager.Instance.ToString();
		}

		public static readonly int DiscoveryPort = TestSetup.FreePort(SocketType.Dgram, ProtocolType.Udp);

		public static Device Linked(string id)
		{
			foreach (IDevice d in RemoteDeviceManager.Instance.RepopulateRemoteObjects())
			{
				if (d is Device && d.ID == id)
					return (Device)d;
			}
			return null;
		}

		/// <summary>The device log the desktop keeps for the card's store.</summary>
		public static string DeviceLog(string storeId)
		{
			IStore store = null;
			if (!DeviceProgram.WaitUntil(() => (store = StoreManager.Instance.GetStore(new Guid(storeId))) != null
				&& File.Exists(Path.Combine(store.ProfilePath, "DeviceLog.txt"))))
				return null;
			return File.ReadAllText(Path.Combine(store.ProfilePath, "DeviceLog.txt"));
		}

		/// <summary>
		/// Copies (or removes) the subscription on the device and waits until the device says it
		/// ended; the result is the success the device reports.
		/// </summary>
		public static bool Sync(Device device, string subId, string storeId, bool add)
		{
			bool success = false, busy;
			syncStart start = delegate(bool a, string name, string drive, long total, CardType type) { Record("start"); };
			syncProgress progress = delegate(bool a, long done, CardType type) { Record("progress"); };
			syncEnd end = delegate(bool a, string drive, string name, bool ok, bool outOfSpace, bool someException, CardType type)
			{
				success = ok;
				Record("end");
				ended.Set();
			};
			ended.Reset();
			if (add)
				device.SyncSubscription(new string[] { subId }, storeId, start, progress, end);
			else
				device.removeAndDeleteSubscription(subId, storeId, out busy, start, progress, end);
			return ended.WaitOne(60000) && success;
		}

		private static void Record(string e)
		{
			lock (Events)
				Events.Add(e);
		}

		/// <summary>
		/// An installed pack on the desktop: one package, its page and excerpt in package stores and
		/// its Lucene index with the fields 027's Indexer writes, in the package's PackageStore and
		/// Index folders.
		/// </summary>
		public static string AddPack(string name, string number, string title, string text)
		{
			string folder = Path.Combine(DataFolder, name);
			Subscription sub = TestPacks.AddSubscription("pack:" + name, name, folder);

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
			PStore excerpts = PStore.CreatePackageStore(pkg.DataPath, PStore.TYPE.TEXT, PStore.PACKAGETYPE.Raw, PStore.COMPRESSIONTYPE.None, PStore.ACCESS.WRITE);
			string excerpt = excerpts.addFile("text/plain", Encoding.UTF8.GetBytes(text));
			excerpts.close();
			File.WriteAllText(Path.Combine(pkg.DataPath, "browseUI.xml"), "<BROWSEUI/>");
			IndexWriter writer = new IndexWriter(pkg.IndexPath, new ManageAnalyzers().getAnalyzer("en"), true);
			Document doc = new Document();
			doc.Add(new Field(LuceneFieldConstants.TEXT, title + " " + text, false, true, true, true));
			doc.Add(Field.Text(LuceneFieldConstants.TITLE, title));
			doc.Add(Field.UnIndexed(LuceneFieldConstants.EXCERPTID, excerpt));
			doc.Add(Field.UnIndexed(LuceneFieldConstants.STORE_ID, chunk));
			doc.Add(new Field(LuceneFieldConstants.URL, "http://www.example.com/" + number + ".html", true, true, false, false));
			writer.AddDocument(doc);
			writer.Close();
			MetaDataStore.Instance.AddPackage(pkg);
			return sub.Id;
		}
	}
}
