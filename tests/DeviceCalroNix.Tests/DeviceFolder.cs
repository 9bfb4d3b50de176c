using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Lucene.Net.Analysis.Languages;
using Lucene.Net.Documents;
using Lucene.Net.Index;
using Lucene.Net.Search;
using Melsatia.Store;
using Melsatia.Utilities;
using Tests.Shared;
using PStore = Melsatia.PackageStore.PackageStore;

namespace DeviceCalroNix.Tests
{
	/// <summary>
	/// A device on this machine: a temp folder holding Program Files/CalroNix (a copy of the built device
	/// program with its own Config.xml: a free port, GPS on COM4:), a GPS port file, the build output's
	/// Windows/Start Menu folders, and
	/// a storage card whose store has an installed pack (pages, excerpts, index, browseUI.xml) and a site.
	/// </summary>
	public class DeviceFolder : IDisposable
	{
		/// <summary>
		/// Each instance gets its own folder, so devices built side by side share no files.
		/// </summary>
		public readonly string Root = Path.Combine(Path.GetTempPath(), "device-" + Guid.NewGuid().ToString("N"));
		/// <summary>
		/// Written into the copied Config.xml in place of the quoted 9768, and used by Get for
		/// every request.
		/// </summary>
		public readonly int Port = TestSetup.FreePort();
		public string CalroNix { get { return Path.Combine(Root, "Program Files", "CalroNix"); } }
		public string Cards { get { return Path.Combine(Root, "Storage Cards"); } }
		private Process program;

		public DeviceFolder()
		{
			// Walks up from the test assembly's folder to the one holding Melsatia.sln, under
			// which the build output lies; the solution file must be somewhere above the assembly.
			string dir = Path.GetDirectoryName(typeof(DeviceFolder).Assembly.Location);
			while (!File.Exists(Path.Combine(dir, "Melsatia.sln")))
				dir = Path.GetDirectoryName(dir);
			string device = Path.Combine(dir, "build", "DeviceCalroNix", "bin", "Debug");
			Copy(Path.Combine(device, "Program Files", "CalroNix"), CalroNix);
			Copy(Path.Combine(device, "Windows"), Path.Combine(Root, "Windows"));
			string config = File.ReadAllText(Path.Combine(CalroNix, "Config.xml"));
			// Each Replace matches the quoted text anywhere in Config.xml, so every attribute with
			// exactly that value changes, not only one setting.
			File.WriteAllText(Path.Combine(CalroNix, "Config.xml"), config.Replace("\"9768\"", "\"" + Port + "\"").Replace("\"5\"", "\"1\""));
			Directory.CreateDirectory(Path.Combine(Root, "Ports"));
			// a receiver's first sentences: no fix yet, then a fix near Paris
			File.WriteAllLines(Path.Combine(Root, "Ports", "COM4"), new string[] {
				Nmea("GPGGA,120000.00,,,,,0,00,,,M,,M,,"), Nmea("GPGGA,120001.00,4851.000,N,00221.000,E,1,08,0.9,35.0,M,47.0,M,,") });
			MakeCard("SD Card", "news-77", "World News", "501", "Ocean tides", "The ocean tides rise twice a day along the coast.");
		}

		static void Copy(string from, string to)
		{
			Directory.CreateDirectory(to);
			foreach (string f in Directory.GetFiles(from))
				File.Copy(f, Path.Combine(to, Path.GetFileName(f)));
			foreach (string d in Directory.GetDirectories(from))
				Copy(d, Path.Combine(to, Path.GetFileName(d)));
		}

		/// <summary>
		/// The checksum is the XOR of every character of the body, written as two hex digits: for
		/// the body AB, 0x41 XOR 0x42 is 0x03, giving $AB*03.
		/// </summary>
		static string Nmea(string body)
		{
			int sum = 0;
			foreach (char c in body)
				sum ^= c;
			return "$" + body + "*" + sum.ToString("X2");
		}

		/// <summary>
		/// A card with a store holding one pack (subscription subId, package number) with a page and its
		/// index, laid out as the desktop's sync leaves it (MelsatiaStore/Root/&lt;package&gt; and
		/// Index/&lt;package&gt;): 008 PackageStore files and a Lucene index with the fields 027's Indexer
		/// writes; and a site with its mysitesbrowseui.xml.
		/// </summary>
		public void MakeCard(string name, string subId, string packName, string number, string title, string text)
		{
			// made aside and then put in place, as a card is inserted whole
			string card = Path.Combine(Root, name);
			Directory.CreateDirectory(card);
			DeviceStore.createMelsatiaFiles(card, 0, 0);
			DeviceStore store = new DeviceStore();
			store.initialize(card);

			string data = Path.Combine(card, "MelsatiaStore", "Root", number);
			string index = Path.Combine(card, "MelsatiaStore", "Index", number);
			Directory.CreateDirectory(data);
			string url = "http://www.example.com/" + number + ".html";
			// Two package stores share the data folder, one of HTML pages and one of text
			// excerpts; the ids addFile returns are what the index document stores, linking a hit
			// to its page and excerpt.
			PStore pages = PStore.CreatePackageStore(data, PStore.TYPE.HTML, PStore.PACKAGETYPE.Raw, PStore.COMPRESSIONTYPE.None, PStore.ACCESS.WRITE);
			string chunk = pages.addFile("text/html", Encoding.UTF8.GetBytes("<html><head><title>" + title + "</title></head><body><p>" + text + "</p></body></html>"));
			pages.close();
			PStore excerpts = PStore.CreatePackageStore(data, PStore.TYPE.TEXT, PStore.PACKAGETYPE.Raw, PStore.COMPRESSIONTYPE.None, PStore.ACCESS.WRITE);
			string excerpt = excerpts.addFile("text/plain", Encoding.UTF8.GetBytes(text));
			excerpts.close();
			File.WriteAllText(Path.Combine(data, "browseUI.xml"), "<BROWSEUI><CHANNEL NAME=\"News\"><EPMSG>Picks of " + packName + "</EPMSG></CHANNEL>"
				+ "<TOPICS><TITLE DISPLAY=\"" + title + "\" SEARCH=\"" + title.ToLower() + "\"/></TOPICS></BROWSEUI>");

			// The final true makes Lucene create the index afresh, overwriting any index already
			// in that folder.
			IndexWriter writer = new IndexWriter(index, new ManageAnalyzers().getAnalyzer("en"), true);
			Document doc = new Document();
			// This Field constructor's flags are store, index, tokenize and term vector: KEYWORD
			// and TEXT are searchable but not stored, URL is stored and untokenized, and URL_INDEX
			// is tokenized but not stored.
			doc.Add(new Field(LuceneFieldConstants.KEYWORD, "www.example.com", false, true, true, true));
			doc.Add(new Field(LuceneFieldConstants.TEXT, title + " " + text, false, true, true, true));
			doc.Add(Field.Text(LuceneFieldConstants.TITLE, title));
			doc.Add(Field.UnIndexed(LuceneFieldConstants.EXCERPTID, excerpt));
			doc.Add(Field.UnIndexed(LuceneFieldConstants.STORE_ID, chunk));
			doc.Add(new Field(LuceneFieldConstants.URL, url, true, true, false, false));
			doc.Add(new Field(LuceneFieldConstants.URL_INDEX, url, false, true, true, false));
			writer.AddDocument(doc);
			writer.Close();

			Site pack = new Site();
			pack.Type = Subscription.SubscriptionType.Subscription;
			pack.Id = subId;
			pack.Name = packName;
			pack.Categories = "5:News";
			pack.LastUpdatedTime = DateTime.Now;
			store.AddSubscription(pack);
			store.AddPackage(NewPackage(number, data, index, subId));

			Site site = new Site();
			site.Type = Subscription.SubscriptionType.MySites;
			site.SiteURL = "http://travel.example.org/";
			site.Name = "Travel notes " + name;
			site.Tags = "travel";
			site.LastUpdatedTime = DateTime.Now;
			// The site's package number is the pack's with 9 appended, so 501 gives 5019; the site
			// package reuses the pack's index folder.
			string siteData = Path.Combine(card, "MelsatiaStore", "Root", number + "9");
			Directory.CreateDirectory(siteData);
			File.WriteAllText(Path.Combine(siteData, "mysitesbrowseui.xml"), "<browseui><sitename>" + site.Name + "</sitename><url>" + site.SiteURL
				+ "</url><linklevel>1</linklevel><cachedurl>" + url + "</cachedurl><tags>travel</tags></browseui>");
			store.AddSubscription(site);
			store.AddPackage(NewPackage(number + "9", siteData, index, site.Id));
			// The Cards folder is made on first use, so the first card creates it.
			Directory.CreateDirectory(Cards);
			Directory.Move(card, Path.Combine(Cards, name));
		}

		static Package NewPackage(string number, string data, string index, string subId)
		{
			Package p = new Package();
			p.Number = number;
			p.DataPath = data;
			p.DependenciesPath = data;
			p.IndexPath = index;
			p.CreationTime = DateTime.Now.Ticks;
			p.PackageSubscription = subId;
			return p;
		}

		/// <summary>
		/// Runs the exe under mono without the shell, so the environment variables apply;
		/// MONO_IOMAP=all lets mono resolve Windows-style paths regardless of case and backslashes.
		/// DEVICE_BROWSER is set only when a browser file is given.
		/// </summary>
		public static ProcessStartInfo Mono(string exe, string browserFile)
		{
			ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + exe + "\"");
			psi.UseShellExecute = false;
			psi.EnvironmentVariables["MONO_IOMAP"] = "all";
			if (browserFile != null)
				psi.EnvironmentVariables["DEVICE_BROWSER"] = browserFile;
			return psi;
		}

		/// <summary>Starts DeviceCalroNix.exe as a user does and waits until it answers.</summary>
		public void Start()
		{
			program = Process.Start(Mono(Path.Combine(CalroNix, "DeviceCalroNix.exe"), null));
			WaitUntil(() => Answers());
		}

		public bool Exited(int ms)
		{
			return program.WaitForExit(ms);
		}

		public bool Answers()
		{
			try
			{
				// Any answer to /search counts as ready; a WebException, such as a refused
				// connection or an error status, counts as not ready yet.
				Get("/search");
				return true;
			}
			catch (WebException)
			{
				return false;
			}
		}

		private int[] ProgramIds()
		{
			System.Collections.Generic.List<int> ids = new System.Collections.Generic.List<int>();
			// Each numeric folder under /proc is a process, and its cmdline holds the
			// NUL-separated arguments. Searching it for this device's exe path finds the copies
			// started from this folder, whichever launcher started them.
			foreach (string proc in Directory.GetDirectories("/proc"))
			{
				int id;
				if (!int.TryParse(Path.GetFileName(proc), out id))
					continue;
				// A process that ends between listing and reading is skipped.
				try
				{
					if (File.ReadAllText(Path.Combine(proc, "cmdline")).Contains(Path.Combine(CalroNix, "DeviceCalroNix.exe")))
						ids.Add(id);
				}
				catch (IOException) { }
			}
			return ids.ToArray();
		}

		public static void WaitUntil(Func<bool> done)
		{
			// Polls every 100 ms, up to 300 times (about 30 seconds), then checks once more and
			// throws TimeoutException if done is still false.
			for (int i = 0; i < 300 && !done(); i++)
				Thread.Sleep(100);
			if (!done())
				throw new TimeoutException();
		}

		public string Get(string route)
		{
			using (WebClient wc = new WebClient())
			{
				wc.Encoding = Encoding.UTF8;
				// The route follows the port and Utils.MELSATIA_TOKEN, so callers pass it with its
				// leading slash, as in /search.
				return wc.DownloadString("http://127.0.0.1:" + Port + Utils.MELSATIA_TOKEN + route);
			}
		}

		public void Dispose()
		{
			// the program may have been started by DeviceMelsatiaStart: it is found by its path
			if (Answers())
				Get("/shutdown");
			// Waits up to 100 times 100 ms, about 10 seconds, for the programs to leave after
			// /shutdown, then kills any still running before the folder is deleted.
			for (int i = 0; i < 100 && ProgramIds().Length > 0; i++)
				Thread.Sleep(100);
			foreach (int id in ProgramIds())
				Process.GetProcessById(id).Kill();
			// An IOException from the delete is ignored, leaving the folder behind.
			try { Directory.Delete(Root, true); } catch (IOException) { }
		}
	}
}
