using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Lucene.Net.Analysis.Standard;
using Lucene.Net.Documents;
using Lucene.Net.Index;
using Lucene.Net.QueryParsers;
using Lucene.Net.Search;
using Melsatia.MySites;
using Melsatia.Settings;
using Melsatia.Store;
using Melsatia.Subscriptions;
using Melsatia.Tests;
using Melsatia.Update;
using Melsatia.Users;
using Melsatia.Utilities;
using Melsatia.WebServer;
using Melsatia.XMLStore;
using MySites.Tests;
using SylaRio;
using Tests.Shared;
using Xunit;

namespace WebServer.Tests
{
	/// <summary>
	/// The desktop web server (WebInvoker) on a free loopback port, over a store holding a site My
	/// Sites crawled from a small loopback web site and a pack made from the same crawl: an added
	/// editor-pick page in its index and a browseUI.xml with topics in its package store.
	/// </summary>
	public class WebServerFixture : CoreEnvironment, IDisposable
	{
		public const string PACK = "pack-harbour";
		public readonly TestSite Web = new TestSite();
		public readonly WebInvoker Invoker = new WebInvoker();
		public readonly ManualResetEvent Running = new ManualResetEvent(false);
		public readonly ManualResetEvent Stopped = new ManualResetEvent(false);
		public readonly int Port;
		public string SiteId;
		public string LedgerChunk;
		public string GullsChunk;

		public WebServerFixture()
		{
			MetaDataStore mds = MetaDataStore.Instance;
			MelsatiaAppSettingArgs args = mds.GetMelsatiaAppSettings();
			args.Language = "en";
			args.LanguageCultureInfo = "en-GB";
			args.ProxyHost = string.Empty;
			Assert.True(mds.SetMelsatiaAppSettings(args));
			MelsatiaLocalStore local = new MelsatiaLocalStore();
			local.setStoreType(StoreType.Local);
			local.Id = Guid.NewGuid();
			local.Name = "C:";
			local.UserName = "reader";
			Assert.True(mds.AddStore(local));
			User user = new User();
			user.Name = "reader";
			user.Password = new byte[0];
			user.RememberMeAsActiveUser = true;
			Assert.True(mds.AddUser(user));
			DiskConfigurationManager.Instance.SetCUValue("eulasigned", Utils.GetInstalledVersion());

			Web.Add("index.html", "<html><head><title>Harbour Home</title></head><body><p>The lighthouse keeper writes here.</p>"
				+ "<a href=\"b.html\">Beacon</a></body></html>");
			// the beacon page stops after an ordinary "&", as a page cut short can; served with a
			// search term it is still highlighted
			Web.Add("b.html", "<html><head><title>Beacon Tower</title></head><body><p>Marmalade sandwiches by the quartz cove.</p><p>Fish &");
			string url = Web.Root + "index.html";
			Site site = new Site();
			site.Name = "Harbour";
			site.SiteURL = url;
			site.DisplayUrl = url;
			site.Id = SiteId = Utils.GenerateSiteId(url);
			site.SiteLinkLevel = 2;
			site.SiteFilterType = FILTER_TYPE.SUB_DOMAIN;
			site.Tags = "sea";
			site.Type = Subscription.SubscriptionType.MySites;
			MySitesManager.RegisterService();
			MySitesManager crawler = new MySitesManager(UpdateType.Manual);
			string chunk;
			int pages;
			long bytes;
			crawler.InitFrontierAndStartUpdate(new Site[] { site }, 4000, out chunk, out pages, out bytes);
			Assert.Equal(2, pages);
			crawler.CreateBrowseUI(site.Id + "-1", DateTime.Now.ToString("MM/dd/yyyy"), chunk);
			string sitePackage = Install(crawler.PackagePath, site);
			crawler.Close();

			Subscription pack = new Subscription();
			pack.Id = PACK;
			pack.Name = "Harbour Pack";
			pack.Type = Subscription.SubscriptionType.Subscription;
			string packData = Install(sitePackage, pack);
			File.WriteAllText(Path.Combine(packData, "PackageStore/browseUI.xml"),
				"<BROWSEUI><CHANNEL NAME='Harbour'><EPMSG>Keeper's picks</EPMSG><EPORDER ORDER='RANKED'/></CHANNEL>"
				+ "<TOPICS><TITLE DISPLAY='Lights' SEARCH='lighthouse'/>"
				+ "<SUBTOPIC DISPLAY='Shore' SEARCH='cove'><TITLE DISPLAY='Pebbles' SEARCH='quartz'/></SUBTOPIC></TOPICS></BROWSEUI>");
			// the editor pick: the beacon page marked with the pick keyword
			EditorPicks.Add(Path.Combine(packData, "Index"), "beacon", "Beacon Pick");

			// a pack whose uncompressed store holds a page larger than the piece the server sends
			// at a time, and a page whose type names its charset in quotes
			string ledger = Path.Combine(TempFolder(), "ledger/PackageStore");
			Directory.CreateDirectory(ledger);
			Directory.CreateDirectory(Path.Combine(ledger, "../Index"));
			Melsatia.PackageStore.PackageStore raw = Melsatia.PackageStore.PackageStore.CreatePackageStore(ledger, Melsatia.PackageStore.PackageStore.TYPE.HTML,
				Melsatia.PackageStore.PackageStore.PACKAGETYPE.Raw, Melsatia.PackageStore.PackageStore.COMPRESSIONTYPE.None, Melsatia.PackageStore.PackageStore.ACCESS.APPEND);
			LedgerChunk = raw.addFile("text/html<url>" + Web.Root + "ledger.html</url><frames>no</frames>", Encoding.UTF8.GetBytes("<html><head><title>Ledger</title></head><body><p>"
				+ new StringBuilder().Insert(0, "tide ", 150000) + "</p><p>The ledger closes at dusk.</p></body></html>"));
			GullsChunk = raw.addFile("text/html; charset=\"utf-8\"<url>" + Web.Root + "gulls.html</url><frames>no</frames>",
				Encoding.UTF8.GetBytes("<html><head><title>Gulls</title></head><body><p>Gulls \u03B3\u03BB\u03AC\u03C1\u03BF\u03C2 wheel.</p></body></html>"));
			raw.close();
			Subscription ledgerPack = new Subscription();
			ledgerPack.Id = "pack-ledger";
			ledgerPack.Name = "Ledger Pack";
			ledgerPack.Type = Subscription.SubscriptionType.Subscription;
			Install(Path.GetDirectoryName(ledger), ledgerPack);

			Port = FreePort();
			MelsatiaSettings.Instance.Port = Port;
			SubscriptionBUI.Instance.RegisterService();
			Invoker.CalroNixEvent += delegate (object o, EventArgs e)
			{
				WebStatusEnum ws = ((WebStatusInfo)o).ws;
				if (ws == WebStatusEnum.WS_RUNNING)
					Running.Set();
				else if (ws == WebStatusEnum.WS_STOPPED)
					Stopped.Set();
			};
			Invoker.StartWebServer();
			Assert.True(Running.WaitOne(TimeSpan.FromSeconds(30)), "the web server did not start");
		}

		/// <summary>
		/// Copies a crawl's Index and PackageStore into the data folder and adds the subscription
		/// and its package to the store, as the update managers do after a download.
		/// </summary>
		private static string Install(string crawl, Subscription sub)
		{
			// the folder is named after the package, as the searchers name their results' stores
			string folder = Path.Combine(TempFolder(), sub.Id + "-1");
			Assert.True(Utils.CopyRecursively(crawl, folder));
			sub.DataPath = Path.GetDirectoryName(folder);
			sub.SubscribedStore = new Guid[0];
			sub.LastUpdatedTime = DateTime.Now;
			Assert.True(StoreManager.Instance.AddSubscription(sub));
			Assert.True(StoreManager.Instance.SubscribeStore(StoreManager.Instance.GetLocalStore().Id, sub.Id));
			Package p = new Package();
			p.Number = sub.Id + "-1";
			p.PackageSubscription = sub.Id;
			p.IndexPath = Path.Combine(folder, "Index");
			p.DataPath = Path.Combine(folder, "PackageStore");
			p.CreationTime = DateTime.Now.Ticks;
			Assert.True(StoreManager.Instance.AddPackage(p));
			return folder;
		}

		public static int FreePort()
		{
			TcpListener l = new TcpListener(IPAddress.Loopback, 0);
			l.Start();
			int port = ((IPEndPoint)l.LocalEndpoint).Port;
			l.Stop();
			return port;
		}

		/// <summary>
		/// One request under the path token (or at path itself when it starts with "!"), sent as a
		/// browser sends it (no escaping): the status and body; a redirect's Location is the body.
		/// </summary>
		public string Get(string path, out int status, string post = null, string referer = null)
		{
			string target = path.StartsWith("!") ? path.Substring(1) : Utils.MELSATIA_TOKEN + path;
			byte[] body = Encoding.UTF8.GetBytes(post ?? string.Empty);
			string head = (post == null ? "GET " : "POST ") + target + " HTTP/1.0\r\nHost: 127.0.0.1:" + Port + "\r\n"
				+ (referer == null ? "" : "Referer: " + referer + "\r\n")
				+ (post == null ? "" : "Content-Type: application/x-www-form-urlencoded\r\nContent-Length: " + body.Length + "\r\n") + "\r\n";
			using (TcpClient client = new TcpClient("127.0.0.1", Port))
			{
				client.ReceiveTimeout = 60000;
				NetworkStream stream = client.GetStream();
				byte[] h = Encoding.ASCII.GetBytes(head);
				stream.Write(h, 0, h.Length);
				stream.Write(body, 0, body.Length);
				MemoryStream reply = new MemoryStream();
				stream.CopyTo(reply);
				string text = Encoding.UTF8.GetString(reply.ToArray());
				int split = text.IndexOf("\r\n\r\n");
				string headers = split < 0 ? text : text.Substring(0, split);
				// a reply that names its length holds just that many bytes
				Match length = Regex.Match(headers, "Content-Length: (\\d+)");
				if (length.Success)
					Assert.Equal(long.Parse(length.Groups[1].Value), reply.Length - headers.Length - 4);
				status = int.Parse(headers.Split(' ')[1]);
				if (status == 302)
					return Regex.Match(headers, "Location: (.*)").Groups[1].Value.Trim();
				return split < 0 ? string.Empty : text.Substring(split + 4);
			}
		}

		public string Get(string path, string post = null, string referer = null)
		{
			int status;
			string body = Get(path, out status, post, referer);
			Assert.Equal(200, status);
			return body;
		}

		public new void Dispose()
		{
			Invoker.StopWebServer();
			Stopped.WaitOne(TimeSpan.FromSeconds(20));
			Web.Dispose();
			base.Dispose();
		}
	}
}
