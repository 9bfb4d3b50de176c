using System;
using System.Collections;
using System.IO;
using System.Threading;

using Lucene.Net.Analysis.Standard;
using Lucene.Net.Documents;
using Lucene.Net.Index;
using Lucene.Net.QueryParsers;
using Lucene.Net.Search;
using Melsatia.Settings;
using Melsatia.Store;
using Melsatia.Subscriptions;
using Melsatia.XMLStore;
using SylaRio;
using Tests.Shared;

// The tests share the device manager, the spooler and the data store of the process: one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace DeviceManager.Tests
{
	/// <summary>
	/// Runs each test in the output folder (Config.xml, db.xsd, language files are opened relative
	/// to it) with a fresh data folder; memory cards are folders under CardRoot and the device
	/// link listens on a free port. A service named as the status window records what the sync
	/// spooler reports.
	/// </summary>
	public abstract class DeviceEnvironment : IDisposable
	{
		public static readonly string DataFolder;
		public static readonly string CardRoot;
		public static readonly string BinFolder = Path.GetDirectoryName(typeof(DeviceEnvironment).Assembly.Location);
		public static readonly ArrayList StatusMessages = new ArrayList();
		private static bool started;
		private readonly string savedDirectory;

		static DeviceEnvironment()
		{
			DataFolder = Path.Combine(Path.GetTempPath(), "melsatia-devices-" + Guid.NewGuid().ToString("N"));
			CardRoot = Path.Combine(DataFolder, "cardslots");
			Directory.CreateDirectory(CardRoot);
			if (Environment.GetEnvironmentVariable("MELSATIA_DATA_PATH") == null)
				Environment.SetEnvironmentVariable("MELSATIA_DATA_PATH", DataFolder);
			string config = Path.Combine(BinFolder, "Config.xml");
			TestSetup.Configure(config, "memorycardroot", CardRoot, "devicedownloadport", TestSetup.FreePort().ToString());
			// An ordinary comment ahead of the settings, as one edited by hand may have; they still load.
			const string note = "<!-- memory cards are folders under the test's data folder -->";
			string text = File.ReadAllText(config);
			if (!text.Contains(note))
				File.WriteAllText(config, text.Replace("<appSettings>", "<appSettings>" + note));
		}

		private class StatusWindow : IMessageSubscriber
		{
			public bool Receive(IMessage message)
			{
				lock (StatusMessages)
					StatusMessages.Add(message);
				return true;
			}
		}

		protected DeviceEnvironment()
		{
			savedDirectory = Directory.GetCurrentDirectory();
			Directory.SetCurrentDirectory(BinFolder);
			if (started)
				return;
			started = true;
			// The language the installer's first run keeps in the database.
			MelsatiaAppSettingArgs args = MetaDataStore.Instance.GetMelsatiaAppSettings();
			if (args.LanguageCultureInfo == null)
			{
				args.Language = "en";
				args.LanguageCultureInfo = "en-GB";
				MetaDataStore.Instance.SetMelsatiaAppSettings(args);
			}
			new MessageServiceImpl("Melsatia.StatusWindow", null, new StatusWindow()).RegisterService();
			RemoteDeviceManager.Instance.ToString();
		}

		public void Dispose()
		{
			Directory.SetCurrentDirectory(savedDirectory);
		}

		public static string TempFolder()
		{
			string path = Path.Combine(DataFolder, Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(path);
			return path;
		}

		public static bool WaitUntil(Func<bool> condition)
		{
			for (int i = 0; i < 600; i++)
			{
				if (condition())
					return true;
				Thread.Sleep(100);
			}
			return false;
		}

		public static int CountStatus(int messageId)
		{
			int n = 0;
			lock (StatusMessages)
			{
				foreach (IMessage m in StatusMessages)
				{
					if (m.MessageId == messageId)
						n++;
				}
			}
			return n;
		}

		/// <summary>
		/// An installed pack: a subscription with one package per page text, each with its page
		/// and its own Lucene index under the folder.
		/// </summary>
		public static Subscription AddPack(string folder, string name, params string[] pageTexts)
		{
			Subscription sub = TestPacks.AddSubscription("pack:" + name + Guid.NewGuid().ToString("N").Substring(0, 6), name, folder);
			for (int i = 0; i < pageTexts.Length; i++)
			{
				Package pkg = new Package();
				pkg.Number = sub.Id.Replace(':', '-') + "-" + i;
				pkg.PackageSubscription = sub.Id;
				pkg.CreationTime = 1000 + i;
				pkg.DataPath = Path.Combine(folder, Path.Combine(pkg.Number, "Data"));
				pkg.IndexPath = Path.Combine(folder, Path.Combine(pkg.Number, "Index"));
				Directory.CreateDirectory(pkg.DataPath);
				File.WriteAllText(Path.Combine(pkg.DataPath, "page.html"), "<html><body>" + pageTexts[i] + "</body></html>");
				Directory.CreateDirectory(pkg.IndexPath);
				IndexWriter writer = new IndexWriter(pkg.IndexPath, new StandardAnalyzer(), true);
				Document doc = new Document();
				doc.Add(Field.Text("contents", pageTexts[i]));
				writer.AddDocument(doc);
				writer.Close();
				MetaDataStore.Instance.AddPackage(pkg);
			}
			return sub;
		}

		public static int Search(string indexPath, string word)
		{
			IndexSearcher searcher = new IndexSearcher(indexPath);
			try
			{
				return searcher.Search(QueryParser.Parse(word, "contents", new StandardAnalyzer())).Length();
			}
			finally
			{
				searcher.Close();
			}
		}
	}
}
