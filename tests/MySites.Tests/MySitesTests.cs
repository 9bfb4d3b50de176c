/*
 * Crawls small sites served by TestSite (and one local folder) through MySitesManager, then checks
 * what the crawl leaves in its package: the Lucene index, the HTML and image stores, language.xml,
 * progress messages and how the searcher treats copied packages. Env holds the shared steps. Each
 * test calls Env.Enter first and restores the returned working directory in a finally block.
 * Env.Run runs the crawl on a background thread while an optional callback cancels or pauses it,
 * then reads the package path and closes the manager. CrawledSite crawls one site once as a class
 * fixture that MySitesTests share. Test parallelization is off for the assembly, so the shared
 * working directory, data path and settings are never changed by two tests at once.
 */
using System;
using System.Collections;
using System.IO;
using System.Text;
using System.Threading;
using Searcher = AccessLucene.Searcher;
using Lucene.Net.Analysis.Standard;
using Lucene.Net.Documents;
using Lucene.Net.QueryParsers;
using Lucene.Net.Search;
using Melsatia.MySites;
using Melsatia.Store;
using Melsatia.Update;
using Melsatia.Utilities;
using Melsatia.Settings;
using Melsatia.XMLStore;
using Melsatia.Users;
using Melsatia.LanguageSetting;
using SylaRio;
using Xunit;
using Store = Melsatia.PackageStore.PackageStore;
using Parser = _HTMLParser;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MySites.Tests
{
	/// <summary>
	/// The process-wide data folder (MELSATIA_DATA_PATH, a temp folder unless another test assembly
	/// set it first) and the output folder as working directory (db.xsd is opened relative to it).
	/// </summary>
	public static class Env
	{
		/// <summary>
		/// Folder of the test assembly; Enter makes it the working directory so that db.xsd, opened
		/// by a relative path, is found.
		/// </summary>
		public static readonly string Bin = Path.GetDirectoryName(typeof(Env).Assembly.Location);
		/// <summary>
		/// Static flag, so the settings, the user and the service registration below happen at most
		/// once per process however many tests call Enter.
		/// </summary>
		private static bool registered;

		/// <summary>
		/// Returns the working directory it replaces; callers must put it back, which every test
		/// here does in finally.
		/// </summary>
		public static string Enter()
		{
			// Only fills the variable when it is unset, so a folder chosen earlier by another
			// assembly in this process is kept and all stores share it.
			if (Environment.GetEnvironmentVariable("MELSATIA_DATA_PATH") == null)
				Environment.SetEnvironmentVariable("MELSATIA_DATA_PATH", Temp());
			string saved = Directory.GetCurrentDirectory();
			Directory.SetCurrentDirectory(Bin);
			if (!registered)
			{
				// as a first run leaves it: English, no proxy, one user
				MelsatiaAppSettingArgs args = MetaDataStore.Instance.GetMelsatiaAppSettings();
				args.Language = "en";
				args.LanguageCultureInfo = "en-GB";
				args.ProxyHost = string.Empty;
				Assert.True(MetaDataStore.Instance.SetMelsatiaAppSettings(args));
				LanguageOptions.refreshResource();
				// The data folder may already hold a user from an earlier run in this process, so
				// one is added only when GetTheUser finds none.
				if (MetaDataStore.Instance.GetTheUser() == null)
				{
					User user = new User();
					user.Name = "mysites";
					user.Password = new byte[0];
					Assert.True(MetaDataStore.Instance.AddUser(user));
				}
				// Runs after the settings and user exist, once, guarded by the flag.
				MySitesManager.RegisterService();
				registered = true;
			}
			return saved;
		}

		/// <summary>
		/// Each call makes a new uniquely named folder under the temp path; nothing here deletes
		/// it.
		/// </summary>
		public static string Temp()
		{
			string path = Path.Combine(Path.GetTempPath(), "mysites-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(path);
			return path;
		}

		/// <summary>
		/// The id comes from GenerateSiteId of the URL, so two sites built from the same URL share
		/// an id; the searcher test relies on this to find the fixture's pages.
		/// </summary>
		public static Site NewSite(string url, FILTER_TYPE filter)
		{
			Site site = new Site();
			site.Name = "Harbour";
			site.SiteURL = url;
			site.DisplayUrl = url;
			site.Id = Utils.GenerateSiteId(url);
			site.SiteLinkLevel = 2;
			site.SiteFilterType = filter;
			site.ImageCopyFlag = true;
			return site;
		}

		public static string Page(string title, string body)
		{
			return "<html><head><title>" + title + "</title></head><body>" + body + "</body></html>";
		}

		/// <summary>
		/// A site whose home page ("Lighthouse log.") links to eight pages that are each answered
		/// slowly.
		/// </summary>
		public static Site SlowSite(TestSite web)
		{
			// The home page text holds "lighthouse"; the cancel test expects exactly one indexed
			// hit for it and none for "slow".
			StringBuilder links = new StringBuilder("<p>Lighthouse log.</p>");
			for (int i = 0; i < 8; i++)
			{
				web.Add("s" + i + ".html", Page("Slow " + i, "<p>slow</p>"));
				// Slow is keyed by page name, so s0.html to s7.html are each answered slowly while
				// index.html is not.
				web.Slow["s" + i + ".html"] = true;
				links.Append("<a href=\"s" + i + ".html\">s</a>");
			}
			web.Add("index.html", Page("Log", links.ToString()));
			return NewSite(web.Root + "index.html", FILTER_TYPE.SUB_DOMAIN);
		}

		/// <summary>Cancels the crawl, keeping its pages, once its second page is being fetched.</summary>
		public static void CancelOnceFetching(MySitesManager manager, TestSite web)
		{
			// Polls up to 300 times at 100 ms (30 s) until two requests, the home page and one
			// slow page, have arrived; it cancels after 30 s even if they have not.
			for (int wait = 0; wait < 300 && web.Requested.Count < 2; wait++)
				Thread.Sleep(100);
			manager.CancelUpdateAndSave();
		}

		/// <summary>
		/// A crawl as SiteUpdateManager runs it, on its own thread, bounded; during() runs meanwhile.
		/// </summary>
		public static Crawl Run(MySitesManager manager, Site site, ThreadStart during)
		{
			// Wraps the single site in an array so both overloads share one crawl path.
			return Run(manager, new Site[] { site }, during);
		}

		/// <summary>An update of several sites in one call, run as Run runs one.</summary>
		public static Crawl Run(MySitesManager manager, Site[] sites, ThreadStart during)
		{
			Crawl c = new Crawl();
			Thread t = new Thread(delegate ()
			{
				// The out arguments write straight into the Crawl's public fields, so the result
				// is complete once the thread ends.
				c.Status = manager.InitFrontierAndStartUpdate(sites, 4000, out c.ChunkId, out c.Pages, out c.Bytes);
			});
			// A background thread does not keep the process alive, so a crawl still running after
			// the Join below gives up cannot block the end of the test run.
			t.IsBackground = true;
			t.Start();
			// The callback runs on the test thread while the crawl thread is working, which is how
			// cancel and pause reach a crawl in progress.
			if (during != null)
				during();
			// Fails the test if the crawl has not ended within 120 seconds.
			Assert.True(t.Join(TimeSpan.FromSeconds(120)), "the crawl did not end");
			// The package path is read from the manager before Close is called on it.
			c.PackagePath = manager.PackagePath;
			manager.Close();
			return c;
		}

		/// <summary>
		/// Parses the words with StandardAnalyzer against one field and returns every hit as a
		/// document; no hits gives an empty array.
		/// </summary>
		public static Document[] Find(string indexPath, string field, string words)
		{
			IndexSearcher searcher = new IndexSearcher(indexPath);
			try
			{
				Hits hits = searcher.Search(QueryParser.Parse(words, field, new StandardAnalyzer()));
				Document[] docs = new Document[hits.Length()];
				for (int i = 0; i < docs.Length; i++)
					docs[i] = hits.Doc(i);
				return docs;
			}
			finally
			{
				// Closes the searcher even when parsing or searching throws, so the index folder
				// is not left open.
				searcher.Close();
			}
		}

		/// <summary>
		/// Copies a crawl's package into a new temp folder named after number, so tests can change
		/// the copy without touching the fixture's shared package; the Package points at its Index
		/// and PackageStore subfolders.
		/// </summary>
		public static Package CopyPackage(string packagePath, string number, long creationTime)
		{
			string dir = Path.Combine(Temp(), number);
			Assert.True(Utils.CopyRecursively(packagePath, dir));
			Package p = new Package();
			p.Number = number;
			p.IndexPath = Path.Combine(dir, "Index");
			p.DataPath = Path.Combine(dir, "PackageStore");
			p.CreationTime = creationTime;
			return p;
		}
	}

	/// <summary>
	/// Plain holder for one run's results, filled by Env.Run.
	/// </summary>
	public class Crawl
	{
		public UpdateStatusDetails Status;
		public string ChunkId;
		public int Pages;
		public long Bytes;
		public string PackagePath;
	}

	/// <summary>
	/// One crawl of a small site: four linked pages (one sent without a length, which the chunked
	/// download manager takes), an image, a stylesheet, an off-site link and a broken link; the
	/// site's filter keeps the crawl on its own server.
	/// </summary>
	public class CrawledSite
	{
		/// <summary>
		/// Served as pic.png here and written as pic.gif by the local-site test; both compare the
		/// stored image byte for byte with this array.
		/// </summary>
		public static readonly byte[] PNG = Convert.FromBase64String(
			"iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8DwHwAFBQIAX8jx0gAAAABJRU5ErkJggg==");
		public readonly TestSite Web = new TestSite();
		public readonly Crawl Result;
		/// <summary>
		/// Synchronized because the listener adds states on the download thread while a test reads
		/// them.
		/// </summary>
		public readonly ArrayList Progress = ArrayList.Synchronized(new ArrayList());

		/// <summary>
		/// Listens to the crawler's progress messages as the status window does; for the site named
		/// slowSite it takes half a second over each page after the first (listeners run on the
		/// download thread).
		/// </summary>
		internal class Listener : IMessageSubscriber
		{
			private readonly ArrayList progress;
			private readonly string slowSite;

			public Listener(ArrayList progress, string slowSite = null)
			{
				this.progress = progress;
				this.slowSite = slowSite;
			}

			/// <summary>
			/// Keeps only MySiteMessageState payloads and returns true for every message.
			/// </summary>
			public bool Receive(IMessage message)
			{
				MySiteMessageState state = message.State as MySiteMessageState;
				if (state != null)
					progress.Add(state);
				// For the named site, each message after its first page is done blocks the
				// download thread for half a second; with three pages that is every message once
				// pagesDone reaches 2.
				if (state != null && state.siteName == slowSite && state.pagesDone > 1)
					Thread.Sleep(500);
				return true;
			}
		}

		/// <summary>
		/// The whole crawl runs here, once per class, so every test in MySitesTests reads the same
		/// package.
		/// </summary>
		public CrawledSite()
		{
			string saved = Env.Enter();
			try
			{
				Web.Add("index.html", Env.Page("Harbour Home", "<p>The lighthouse keeper writes here.</p>"
					+ "<a href=\"a.html\">Anchor</a> <a href=\"b.html\">Beacon</a> <a href=\"missing.html\">gone</a>"
					+ " <a href=\"http://offsite.invalid/x.html\">elsewhere</a>"));
				Web.Add("a.html", "<html><head><title>Anchor Page</title><link rel=\"stylesheet\" type=\"text/css\" href=\"style.css\"></head>"
					+ "<body><p>A zeppelin floats over the bay.</p><img src=\"pic.png\"><a href=\"index.html\">home</a></body></html>");
				Web.Add("b.html", Env.Page("Beacon Tower", "<p>Marmalade sandwiches.</p><a href=\"c.html\">next</a>"));
				Web.Add("c.html", Env.Page("Cove", "<p>Quartz pebbles.</p>"));
				// Unsized marks c.html, so it is served without a length.
				Web.Unsized["c.html"] = true;
				Web.Add("style.css", "text/css", Encoding.ASCII.GetBytes("p { color: navy; }"));
				Web.Add("pic.png", "image/png", PNG);
				// SUB_DOMAIN keeps the crawl off offsite.invalid; the first test checks that
				// x.html was never requested.
				Site site = Env.NewSite(Web.Root + "index.html", FILTER_TYPE.SUB_DOMAIN);
				// Subscribes before the crawl starts so no progress message is missed.
				Assert.True(MessageController.Instance.Subscribe(new MessageServiceImpl("MySites.Tests.Progress", null, new Listener(Progress)),
					MessageController.Instance.GetMessageService("Melsatia.MySiteManager"), (int)PredefinedMessages.ActionProgress));
				Result = Env.Run(new MySitesManager(UpdateType.Manual), site, null);
			}
			finally
			{
				Directory.SetCurrentDirectory(saved);
			}
		}
	}

	/// <summary>
	/// Gets the CrawledSite fixture through the constructor; no test here changes the crawled
	/// package itself.
	/// </summary>
	public class MySitesTests : IClassFixture<CrawledSite>
	{
		private readonly CrawledSite site;

		public MySitesTests(CrawledSite site)
		{
			this.site = site;
		}

		[Fact]
		public void CrawlStoresTheSiteWithLinksRewrittenToTheLocalServer()
		{
			Crawl c = site.Result;
			Assert.Equal(UpdateStatus.DONE, c.Status.status);
			Assert.Equal(4, c.Pages);
			Assert.True(c.Bytes > 0);
			int pagesDone = 0;
			long bytesDone = 0;
			// Polls up to 50 times at 100 ms, taking the largest pagesDone and bytesDone seen so
			// far, and stops early once pagesDone reaches 4.
			for (int wait = 0; wait < 50 && pagesDone < 4; wait++, Thread.Sleep(100))
			{
				foreach (MySiteMessageState state in site.Progress.ToArray())
				{
					pagesDone = Math.Max(pagesDone, state.pagesDone);
					bytesDone = Math.Max(bytesDone, state.bytesDone);
				}
			}
			Assert.Equal(4, pagesDone);
			Assert.True(bytesDone > 0);
			Assert.DoesNotContain("x.html", site.Web.Requested.ToArray());

			string index = Path.Combine(c.PackagePath, "Index");
			Document[] anchor = Env.Find(index, LuceneFieldConstants.TEXT, "zeppelin");
			Assert.Single(anchor);
			Assert.Equal(site.Web.Root + "a.html", anchor[0].Get(LuceneFieldConstants.URL));

			string stores = Path.Combine(c.PackagePath, "PackageStore");
			Store pages = Store.CreatePackageStore(stores, Store.TYPE.HTML, Store.ACCESS.READ);
			string html = Encoding.UTF8.GetString(pages.getContent(anchor[0].Get(LuceneFieldConstants.STORE_ID)).getContent());
			pages.close();
			// Links in the stored page point at the local server's rewrite route instead of the
			// raw relative targets.
			Assert.Contains("/melsatia/e29f1fe6/rewrite?type=html&url=", html);
			Assert.DoesNotContain("href=\"style.css\"", html);

			int img = html.IndexOf("/melsatia/e29f1fe6/rewrite?type=img&id=");
			Assert.True(img > 0, html);
			// 39 is the length of the searched prefix, so the substring starts at the image id,
			// which ends at the closing quote.
			string chunk = html.Substring(img + 39).Split('"')[0];
			Store images = Store.CreatePackageStore(stores, Store.TYPE.IMAGES, Store.ACCESS.READ);
			Assert.Equal(CrawledSite.PNG, images.getContent(chunk).getContent());
			images.close();
		}

		[Fact]
		public void SearcherFindsCrawledPagesByTextAndTitleAndNamesThePackage()
		{
			// Searches a copy, so adding it to the searcher's table cannot touch the fixture's own
			// package.
			Package p = Env.CopyPackage(site.Result.PackagePath, "pkg-search", DateTime.Now.Ticks);
			string id = Utils.GenerateSiteId(site.Web.Root + "index.html");
			Searcher.Instance.AddToSearcherHash(new Package[] { p }, id);

			Hits text = Searcher.Instance.MultiIndexSort("zeppelin", id, string.Empty, false);
			Assert.Equal(1, text.Length());
			Assert.Equal(site.Web.Root + "a.html", text.Doc(0).Get(LuceneFieldConstants.URL));
			// GetSearcherName maps the hit back to the package it came from, named by the number
			// given to CopyPackage.
			Assert.Equal("pkg-search", Searcher.Instance.GetSearcherName(text.Id(0), id));

			// "Cove" appears only in c.html's title, so this checks title matches.
			Hits title = Searcher.Instance.MultiIndexSort("cove", id, string.Empty, false);
			Assert.Equal(1, title.Length());
			Assert.Equal(site.Web.Root + "c.html", title.Doc(0).Get(LuceneFieldConstants.URL));
		}

		[Fact]
		public void DeleteDuplicateUrlDropsTheOlderCopy()
		{
			// Creation times 100 and 200 make pkg-new the newer copy; afterwards the older index
			// has no page URLs left and the newer keeps all four.
			Package older = Env.CopyPackage(site.Result.PackagePath, "pkg-old", 100);
			Package newer = Env.CopyPackage(site.Result.PackagePath, "pkg-new", 200);
			Searcher.Instance.DeleteDuplicteURL(newer, new Package[] { older });

			Assert.Empty(Env.Find(older.IndexPath, LuceneFieldConstants.URL_INDEX, "html"));
			Assert.Equal(4, Env.Find(newer.IndexPath, LuceneFieldConstants.URL_INDEX, "html").Length);
		}
	}

	public class MySitesCancelAndFilterTests
	{
		[Fact]
		public void CancelledCrawlStopsAndKeepsThePagesItReports()
		{
			string saved = Env.Enter();
			try
			{
				using (TestSite web = new TestSite())
				{
					MySitesManager manager = new MySitesManager(UpdateType.Manual);
					// Set by the callback after cancelling, so the check below measures how soon
					// the crawl ended after the cancel.
					DateTime cancelled = DateTime.MaxValue;
					Crawl c = Env.Run(manager, Env.SlowSite(web), delegate ()
					{
						Env.CancelOnceFetching(manager, web);
						cancelled = DateTime.Now;
					});

					Assert.True(DateTime.Now - cancelled < TimeSpan.FromSeconds(20));
					// A cancelled crawl reports MOSTLYDONE and counts only the home page it
					// finished.
					Assert.Equal(UpdateStatus.MOSTLYDONE, c.Status.status);
					Assert.Equal(1, c.Pages);
					// The home page and eight slow pages would make nine requests if the cancel
					// had not stopped the crawl.
					Assert.True(web.Requested.Count < 9);
					Assert.Single(Env.Find(Path.Combine(c.PackagePath, "Index"), LuceneFieldConstants.TEXT, "lighthouse"));
					Assert.Empty(Env.Find(Path.Combine(c.PackagePath, "Index"), LuceneFieldConstants.TEXT, "slow"));
				}
			}
			finally
			{
				Directory.SetCurrentDirectory(saved);
			}
		}

		// The home page links to two pages and a progress listener takes a moment over each page:
		// the crawl waits for both pages that finish meanwhile, and both are indexed.
		[Fact]
		public void PagesFinishedTogetherAreAllIndexed()
		{
			string saved = Env.Enter();
			try
			{
				using (TestSite web = new TestSite())
				{
					web.Add("index.html", Env.Page("Bakery", "<p>Ovens.</p><a href=\"a.html\">a</a> <a href=\"b.html\">b</a>"));
					web.Add("a.html", Env.Page("Loaf", "<p>Rye.</p>"));
					web.Add("b.html", Env.Page("Bun", "<p>Currant.</p>"));
					Site site = Env.NewSite(web.Root + "index.html", FILTER_TYPE.SUB_DOMAIN);
					site.Name = "Bakery";
					// This listener's list is never read; it is there only to slow the download
					// thread for the site named Bakery.
					Assert.True(MessageController.Instance.Subscribe(new MessageServiceImpl("MySites.Tests.SlowProgress", null, new CrawledSite.Listener(new ArrayList(), "Bakery")),
						MessageController.Instance.GetMessageService("Melsatia.MySiteManager"), (int)PredefinedMessages.ActionProgress));

					Crawl c = Env.Run(new MySitesManager(UpdateType.Manual), site, null);
					// All three pages count, including the two finished while the listener was
					// sleeping.
					Assert.Equal(3, c.Pages);
					foreach (string word in new string[] { "ovens", "rye", "currant" })
						Assert.Single(Env.Find(Path.Combine(c.PackagePath, "Index"), LuceneFieldConstants.TEXT, word));
				}
			}
			finally
			{
				Directory.SetCurrentDirectory(saved);
			}
		}

		// A crawled site's language comes from its first page: Hangul syllables are Korean, Han
		// ideographs (one of them from Extension A) Chinese, and so is a page declared in Big5.
		[Fact]
		public void PageLanguageComesFromItsScriptOrCharset()
		{
			string saved = Env.Enter();
			try
			{
				// Each row is the expected language code, the charset the page is encoded and
				// served in, and the text used as title and body.
				foreach (string[] page in new string[][] { new string[] { "kr", "utf-8", "\uD56D\uAD6C\uC758 \uB4F1\uB300" },
					new string[] { "zh", "utf-8", "\u6E2F\u53E3\u7684\u706F\u5854\u35CE" }, new string[] { "zh", "big5", "Harbour lights" } })
				{
					using (TestSite web = new TestSite())
					{
						// The content type names the charset, and the bytes are encoded with it,
						// so both agree.
						web.Add("index.html", "text/html; charset=" + page[1], Encoding.GetEncoding(page[1]).GetBytes(Env.Page(page[2], "<p>" + page[2] + "</p>")));
						Crawl c = Env.Run(new MySitesManager(UpdateType.Manual), Env.NewSite(web.Root + "index.html", FILTER_TYPE.SUB_DOMAIN), null);
						Assert.Equal(1, c.Pages);
						Assert.Contains("<language>" + page[0] + "</language>", File.ReadAllText(Path.Combine(c.PackagePath, "PackageStore/language.xml")));
					}
				}
			}
			finally
			{
				Directory.SetCurrentDirectory(saved);
			}
		}

		// A site on the local disk: its page is stored as a page and the image it shows as an image.
		[Fact]
		public void ALocalSitesImageIsStoredAsAnImage()
		{
			string saved = Env.Enter();
			try
			{
				string dir = Env.Temp();
				File.WriteAllText(Path.Combine(dir, "index.html"), Env.Page("Moor", "<p>Curlews call.</p><img src=\"pic.gif\">"));
				File.WriteAllBytes(Path.Combine(dir, "pic.gif"), CrawledSite.PNG);
				// A file URI of the temp folder's index.html, so the crawl reads from the local
				// disk.
				Crawl c = Env.Run(new MySitesManager(UpdateType.Manual), Env.NewSite(new Uri(Path.Combine(dir, "index.html")).AbsoluteUri, FILTER_TYPE.SUB_DOMAIN), null);
				Document page = Assert.Single(Env.Find(Path.Combine(c.PackagePath, "Index"), LuceneFieldConstants.TEXT, "curlews"));
				string stores = Path.Combine(c.PackagePath, "PackageStore");
				Store pages = Store.CreatePackageStore(stores, Store.TYPE.HTML, Store.ACCESS.READ);
				string html = Encoding.UTF8.GetString(pages.getContent(page.Get(LuceneFieldConstants.STORE_ID)).getContent());
				pages.close();
				int img = html.IndexOf("/melsatia/e29f1fe6/rewrite?type=img&id=");
				Assert.True(img > 0, html);
				Store images = Store.CreatePackageStore(stores, Store.TYPE.IMAGES, Store.ACCESS.READ);
				Assert.Equal(CrawledSite.PNG, images.getContent(html.Substring(img + 39).Split('"')[0]).getContent());
				images.close();
			}
			finally
			{
				Directory.SetCurrentDirectory(saved);
			}
		}

		// Two sites in one update: the first one's download is cancelled (its pages kept), and the
		// second is downloaded all the same.
		[Fact]
		public void ACancelledSiteDoesNotStopTheNextSite()
		{
			string saved = Env.Enter();
			try
			{
				using (TestSite slow = new TestSite())
				using (TestSite small = new TestSite())
				{
					Site first = Env.SlowSite(slow);
					small.Add("index.html", Env.Page("Pelican", "<p>Pelicans nest here.</p>"));
					Site second = Env.NewSite(small.Root + "index.html", FILTER_TYPE.SUB_DOMAIN);

					MySitesManager manager = new MySitesManager(UpdateType.Manual);
					// The cancel watches only the slow site's requests, so the second site's
					// download runs after it.
					Crawl c = Env.Run(manager, new Site[] { first, second }, delegate () { Env.CancelOnceFetching(manager, slow); });
					Assert.Equal(1, c.Pages);
					Assert.Single(Env.Find(Path.Combine(c.PackagePath, "Index"), LuceneFieldConstants.TEXT, "pelicans"));
				}
			}
			finally
			{
				Directory.SetCurrentDirectory(saved);
			}
		}

		// The first of two sites drops its three big pages at its size limit; the second site's
		// own pages all come, so the update is done.
		[Fact]
		public void PagesDroppedByOneSitesLimitDoNotCountForTheNext()
		{
			string saved = Env.Enter();
			try
			{
				using (TestSite big = new TestSite())
				using (TestSite small = new TestSite())
				{
					big.Add("index.html", Env.Page("Dunes", "<a href=\"d0.html\">0</a><a href=\"d1.html\">1</a><a href=\"d2.html\">2</a>"));
					for (int i = 0; i < 3; i++)
						big.Add("d" + i + ".html", Env.Page("Dune", "<p>" + new string('x', 30000) + "</p>"));
					Site first = Env.NewSite(big.Root + "index.html", FILTER_TYPE.SUB_DOMAIN);
					first.SiteSizeLimit = 2000;
					small.Add("index.html", Env.Page("Pelican", "<p>Pelicans nest here.</p>"));
					Crawl c = Env.Run(new MySitesManager(UpdateType.Manual), new Site[] { first, Env.NewSite(small.Root + "index.html", FILTER_TYPE.SUB_DOMAIN) }, null);
					// The status is DONE, so pages the first site dropped are not counted as
					// missing from the second site's update.
					Assert.Equal(UpdateStatus.DONE, c.Status.status);
				}
			}
			finally
			{
				Directory.SetCurrentDirectory(saved);
			}
		}

		// An update paused while it downloads leaves the site's previous package as it was. The
		// home page, kept from the first update, links to a page that is missing then and slow
		// the second time.
		[Fact]
		public void APausedUpdateKeepsTheSitesPreviousPackage()
		{
			string saved = Env.Enter();
			try
			{
				using (TestSite web = new TestSite())
				{
					web.Add("index.html", Env.Page("Log", "<p>Gannets dive.</p><a href=\"s0.html\">s</a>"));
					Site site = Env.NewSite(web.Root + "index.html", FILTER_TYPE.SUB_DOMAIN);
					// First update: the home page links to s0.html, which does not exist yet.
					Env.Run(new MySitesManager(UpdateType.Manual), site, null);
					// Adds s0.html to s7.html as slow pages, so at the second update s0.html is
					// served slowly; the returned Site is not used.
					Env.SlowSite(web);
					MySitesManager manager = new MySitesManager(UpdateType.Manual);
					Crawl c = Env.Run(manager, site, delegate ()
					{
						// Waits up to 30 s for three requests, so the second update is inside a
						// download when it is paused.
						for (int wait = 0; wait < 300 && web.Requested.Count < 3; wait++)
							Thread.Sleep(100);
						manager.Pause();
					});
					// The previous package still holds the home page, so "gannets" is found once.
					Assert.Single(Env.Find(Path.Combine(c.PackagePath, "Index"), LuceneFieldConstants.TEXT, "gannets"));
				}
			}
			finally
			{
				Directory.SetCurrentDirectory(saved);
			}
		}

		[Fact]
		public void FilterKeepsOrDropsOffDomainLinksAsTheSiteSays()
		{
			string saved = Env.Enter();
			try
			{
				Assert.Equal(new string[] { "http://www.example-a.com/", "http://news.example-a.com/n.html" },
					Frontier(FILTER_TYPE.TOP_LEVEL_DOMAIN));
				Assert.Equal(new string[] { "http://www.example-a.com/", "http://news.example-a.com/n.html", "http://www.other.org/o.html" },
					Frontier(FILTER_TYPE.NO_FILTER));
			}
			finally
			{
				Directory.SetCurrentDirectory(saved);
			}
		}

		/// <summary>
		/// Builds a frontier straight from the site, queues two outlinks at depth 1, asks for up to
		/// 10 next fetch objects and returns their URLs in order, the seed URL first.
		/// </summary>
		private static string[] Frontier(FILTER_TYPE filter)
		{
			Site site = Env.NewSite("http://www.example-a.com/", filter);
			// The argument depends on the filter, so each filter type gets its own configuration
			// value.
			ConfigurationManager config = new ConfigurationManager(-(int)filter - 7000);
			QueueManager queues = new QueueManager(config);
			Frontier frontier = new Frontier(new Site[] { site }, 100, queues, config);
			foreach (string url in new string[] { "http://news.example-a.com/n.html", "http://www.other.org/o.html" })
			{
				FetchObject fo = new FetchObject();
				fo.OutlinkObj = new Parser.OutlinkObject();
				fo.OutlinkObj.FullUrl = fo.OutlinkObj.PartialUrl = url;
				fo.OutlinkObj.BaseUrl = site.SiteURL;
				fo.OutlinkObj.Type = Parser.OutlinkType.HTML;
				fo.Url = new Uri(url);
				fo.CurDepth = 1;
				fo.MaxDepth = 3;
				fo.FilterType = filter;
				fo.FileType = site.FileTypes;
				fo.SizeLimit = site.SiteSizeLimit;
				fo.PageLimit = -1;
				queues.FetchObjectQ.Enqueue(fo);
			}
			FetchObjectReturnType type;
			ArrayList next = frontier.getNextFetchObjects(10, 0, 0, out type);
			// Closes the queue files and cleans the configuration before the URLs are read from
			// the fetched objects.
			queues.CloseFiles(false);
			config.CleanAll(false);
			ArrayList urls = new ArrayList();
			foreach (FetchObject fo in next)
				urls.Add(fo.Url.AbsoluteUri);
			return (string[])urls.ToArray(typeof(string));
		}
	}
}
