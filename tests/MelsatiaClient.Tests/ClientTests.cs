using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Tests.Shared;
using Xunit;

namespace MelsatiaClient.Tests
{
	/// <summary>
	/// MelsatiaClient.exe run as a user runs it (through ClientDriver.exe) from a copy of this output
	/// folder, with its data, registry and home in a temporary folder, its ports free ones and its
	/// update server the stand-in, which serves a small site and some news.
	/// </summary>
	public sealed class Client : IDisposable
	{
		public const string TOKEN = "tk9";
		public readonly string Root = Path.Combine(Path.GetTempPath(), "mcl-" + Guid.NewGuid().ToString("N"));
		public readonly int Port = TestSetup.FreePort();
		public readonly UpdateServer.Server Server;
		private Process driver;
		private readonly System.Collections.Concurrent.BlockingCollection<string> answers = new System.Collections.Concurrent.BlockingCollection<string>();

		public Client()
		{
			string bin = Path.GetDirectoryName(typeof(Client).Assembly.Location);
			string install = Path.Combine(Root, "Melsatia"), served = Path.Combine(Root, "served");
			Copy(bin, install);
			Directory.CreateDirectory(Path.Combine(served, "site"));
			File.WriteAllText(Path.Combine(served, "site/index.html"), "<html><head><title>Harbour</title></head><body><p>Lighthouse notes.</p><a href=\"b.html\">Beacon</a></body></html>");
			File.WriteAllText(Path.Combine(served, "site/b.html"), "<html><head><title>Beacon Tower</title></head><body><p>Marmalade sandwiches.</p></body></html>");
			File.WriteAllText(Path.Combine(served, "catalog.xml"), "<catalog><news id='7' type='news' title='Tides' url='http://example.invalid/tides'>"
				+ "<excerpt>Spring tides</excerpt><details>High water at noon</details></news><language id='en' name='English'/></catalog>");
			Server = new UpdateServer.Server(TestSetup.FreePort(), served);
			Server.Start();
			TestSetup.Configure(Path.Combine(install, "Config.xml"), "serverport", Port.ToString(), "devicecommport", TestSetup.FreePort().ToString(),
				"devicedownloadport", TestSetup.FreePort().ToString(), "devicediscoveryport", TestSetup.FreePort(System.Net.Sockets.SocketType.Dgram, System.Net.Sockets.ProtocolType.Udp).ToString(), "memorycardroot", Path.Combine(Root, "cards"), "updateserverurl", Server.ServiceUrl);
			// What the installer leaves in the registry, ActiveSync's sync program and the desktop's
			// page opener (scripts that note their arguments)
			string sync = Path.Combine(Root, "wcesmgr.sh"), browser = Path.Combine(Root, "bin/xdg-open");
			Directory.CreateDirectory(Path.Combine(Root, "bin"));
			File.WriteAllText(sync, "#!/bin/sh\necho \"$@\" > " + Path.Combine(Root, "synced.txt") + "\n");
			File.WriteAllText(browser, "#!/bin/sh\necho \"$@\" >> " + Path.Combine(Root, "opened.txt") + "\n");
			Process.Start("chmod", "+x " + sync + " " + browser).WaitForExit();
			RegistryValues(@"LocalMachine/software/melsatiainstall", "<value name=\"Token\" type=\"string\">" + TOKEN + "</value>"
				+ "<value name=\"Port\" type=\"string\">" + Port + "</value><value name=\"BuildTracker\" type=\"string\">1234567</value>");
			RegistryValues(@"LocalMachine/software/microsoft/windows/currentversion/app paths/wcesmgr.exe", "<value name=\"\" type=\"string\">" + sync + "</value>");
			Start();
		}

		/// <summary>Starts the client (again, once it has exited) over the same folders.</summary>
		public void Start()
		{
			ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + Path.Combine(Root, "Melsatia/ClientDriver.exe") + "\" en-GB DONT_OPEN_HOME_PAGE");
			start.UseShellExecute = false;
			start.RedirectStandardInput = true;
			start.RedirectStandardOutput = true;
			start.EnvironmentVariables["HOME"] = Path.Combine(Root, "home");
			start.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(Root, "registry");
			start.EnvironmentVariables["MELSATIA_DATA_PATH"] = Path.Combine(Root, "data");
			start.EnvironmentVariables["MONO_IOMAP"] = "all";
			start.EnvironmentVariables["PATH"] = Path.Combine(Root, "bin") + ":" + Environment.GetEnvironmentVariable("PATH");
			driver = Process.Start(start);
			Thread reader = new Thread(delegate()
			{
				string line;
				while ((line = driver.StandardOutput.ReadLine()) != null)
					if (line.StartsWith("> "))
						answers.Add(line.Substring(2));
			});
			reader.IsBackground = true;
			reader.Start();
			if (!Until(() => Get("/jsping") != null && (Ask("forms") ?? "starting") != "starting", 90))
			{
				Dispose();
				Assert.True(false, "the client did not start");
			}
		}

		public bool Exited
		{
			get { return driver.WaitForExit(20000); }
		}

		/// <summary>A driver command's answer (see ClientDriver), or null after 20 seconds.</summary>
		public string Ask(string command)
		{
			driver.StandardInput.WriteLine(command);
			string answer;
			return answers.TryTake(out answer, 20000) ? answer : null;
		}

		/// <summary>The body of a route of the client's server, or null when it does not answer.</summary>
		public string Get(string route)
		{
			try
			{
				using (WebClient web = new WebClient())
					return web.DownloadString("http://127.0.0.1:" + Port + "/melsatia/e29f1fe6" + route);
			}
			catch (WebException e)
			{
				return e.Response != null ? string.Empty : null;
			}
		}

		public string Post(string route, string body)
		{
			using (WebClient web = new WebClient())
			{
				web.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
				return web.UploadString("http://127.0.0.1:" + Port + "/melsatia/e29f1fe6" + route, body);
			}
		}

		/// <summary>Adds a site to My Sites as the library page does (/savemysubs).</summary>
		public string AddSite(string name, string url)
		{
			url = Uri.EscapeDataString(url);
			return Post("/savemysubs?request=add", "XMLData=<XmlData><Response><Favorites><Favorite><SiteName>" + name + "</SiteName><SiteURL>"
				+ url + "</SiteURL><DisplayUrl>" + url + "</DisplayUrl><SiteLinkLevel>2</SiteLinkLevel><UpdateTime>-1</UpdateTime></Favorite></Favorites></Response></XmlData>");
		}

		public static bool Until(Func<bool> condition, int seconds)
		{
			DateTime end = DateTime.Now.AddSeconds(seconds);
			while (!condition())
			{
				if (DateTime.Now > end)
					return false;
				Thread.Sleep(300);
			}
			return true;
		}

		internal void RegistryValues(string key, string values)
		{
			string folder = Path.Combine(Path.Combine(Root, "registry"), key);
			Directory.CreateDirectory(folder);
			File.WriteAllText(Path.Combine(folder, "values.xml"), "<values>" + values + "</values>");
		}

		internal static void Copy(string from, string to)
		{
			Directory.CreateDirectory(to);
			foreach (string file in Directory.GetFiles(from))
				File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
			foreach (string dir in Directory.GetDirectories(from))
				Copy(dir, Path.Combine(to, Path.GetFileName(dir)));
		}

		public void Dispose()
		{
			if (!driver.HasExited)
				driver.Kill();
			Server.Stop();
			try { Directory.Delete(Root, true); } catch (Exception) { }
		}
	}

#if !CLIENT_ONLY // Toolbar.Tests compiles this file for Client alone
	public class ClientTests
	{
		// The started client serves its pages, has registered and logged in with the
		// update server and fetched its news; /showstatus opens the status window; /shutdown with
		// the installer's token (and only with it) ends the program.
		[Fact]
		public void StartStatusAndShutdown()
		{
			using (Client client = new Client())
			{
				Assert.True(Client.Until(() => (client.Get("/news") ?? "").Contains("Tides"), 30));
				Assert.DoesNotContain("MelsatiaStatus:", client.Ask("forms"));
				client.Get("/showstatus");
				Assert.True(Client.Until(() => client.Ask("forms").Contains("MelsatiaStatus:"), 10));
				client.Get("/shutdown?token=wrong");
				Assert.NotNull(client.Get("/showstatus"));
				client.Get("/shutdown?token=" + Client.TOKEN);
				Assert.True(client.Exited);
				Assert.Null(client.Get("/showstatus"));
			}
		}

		// A site added from the library page is crawled by the running client; the status
		// window follows the crawl and a tray notice tells when it is done. Its package, as a pack of
		// the update server with an editor pick added, is then subscribed to: from a slow host the
		// status window's bar moves and its cancel link stops the download, nothing installed; from the
		// server it is downloaded and installed, with the same notices, found at once in all content and
		// in its own search, and a second check finds nothing new; the news popup (UpdateTray) of a
		// default pack's category shows the pick.
		[Fact]
		public void MySiteAndPackUpdates()
		{
			using (Client client = new Client())
			{
				client.Get("/showstatus");
				client.Get("/eula?eulasigned=1&showalert=on");
				Assert.Contains("1 web site added", client.AddSite("Harbour", client.Server.ServiceUrl.Replace("/service", "/files/site/index.html")));
				Assert.True(Client.Until(() =>
				{
					string forms = client.Ask("forms");
					return forms.Contains("[Harbour is up to date.]") && forms.Contains("[The web site Harbour has been updated.]");
				}, 60), client.Ask("forms"));
				Assert.True(Client.Until(() => Results(client.Get("/searchresult?txtSearch=tower")) == 1, 10));

				string package = Path.Combine(client.Root, "pack");
				Client.Copy(Directory.GetDirectories(Path.Combine(client.Root, "data/Melsatia/Packages"))[0], package);
				EditorPicks.Add(Path.Combine(package, "Index"), "beacon", "Beacon Pick");
				string served = client.Server.Folder;
				Directory.CreateDirectory(Path.Combine(served, "packs"));
				Process.Start("tar", "-czf " + Path.Combine(served, "packs/harbour_package.tar.gz") + " -C " + package + " PackageStore Index").WaitForExit();
				byte[] pack = File.ReadAllBytes(Path.Combine(served, "packs/harbour_package.tar.gz"));
				using (HttpListener slow = new HttpListener())
				{
					string root = Listen(slow);
					ThreadPool.QueueUserWorkItem(delegate
					{
						try
						{
							HttpListenerContext context = slow.GetContext();
							context.Response.ContentLength64 = pack.Length;
							for (int sent = 0, part = pack.Length / 50 + 1; sent < pack.Length; sent += part)
							{
								Thread.Sleep(300);
								context.Response.OutputStream.Write(pack, sent, Math.Min(part, pack.Length - sent));
							}
							context.Response.Close();
						}
						catch (Exception)
						{
							// the client stopped reading
						}
					});
					PublishPack(served, "file='" + root + "harbour_package.tar.gz' size='" + pack.Length + "'");
					Assert.Contains("1 web pack added", client.Post("/savemysubs?request=add", "XMLData=<XmlData><Response><Subscriptions><Subscription>"
						+ "<Subscription-id>pack-harbour</Subscription-id><Name>Harbour Pack</Name><Updateserver-uri>" + client.Server.ServiceUrl
						+ "</Updateserver-uri><Categories>7:Harbour</Categories></Subscription></Subscriptions></Response></XmlData>"));
					Assert.True(Client.Until(() => Regex.IsMatch(client.Ask("forms"), @"MelsatiaStatus:.*\[bar [1-9][0-9]?\]"), 30), client.Ask("forms"));
					Assert.Equal("clicked", client.Ask("click Cancel"));
					Assert.True(Client.Until(() => client.Ask("click Yes") == "clicked", 10));
					Assert.True(Client.Until(() => client.Ask("forms").Contains("[The update of Harbour Pack was cancelled.]"), 30), client.Ask("forms"));
				}
				Assert.Equal(1, Results(client.Get("/searchresult?txtSearch=tower")));

				PublishPack(served, "file='packs/harbour_package.tar.gz'");
				string update = "/update?XMLData=" + Uri.EscapeDataString("<XmlData><Response><ID>pack-harbour</ID></Response></XmlData>");
				client.Get(update);
				Assert.True(Client.Until(() =>
				{
					string forms = client.Ask("forms");
					return forms.Contains("[Web packs] [Harbour Pack has been updated.]") && forms.Contains("[Web pack updated]");
				}, 60), client.Ask("forms"));
				string all = client.Get("/searchresult?txtSearch=tower"), own = client.Get("/searchresult?txtSearch=tower&searcherid=pack-harbour");
				Assert.Equal(2, Results(all));
				Assert.Equal(1, Results(own));
				client.Get(update);
				Assert.True(Client.Until(() => client.Ask("forms").Contains("No updates are available for Harbour Pack."), 30), client.Ask("forms"));
				Assert.True(Client.Until(() => Regex.IsMatch(client.Ask("forms"), @"UpdateTray:[^|]*\[Harbour Pack\][^|]*\[Beacon Pick\]"), 30), client.Ask("forms"));
			}
		}

		// A site of four pages with an image, a stylesheet and a broken link is crawled and found at
		// once, in all content and in its own search (there also by a word that stemming changes); its
		// stylesheet is served offline; crawled again after an edit, it still finds every page.
		[Fact]
		public void MySiteWithAStylesheetCrawledAgain()
		{
			using (Client client = new Client())
			{
				client.Get("/eula?eulasigned=1&showalert=on");
				string served = client.Server.Folder, cove = Path.Combine(served, "cove"), url = client.Server.ServiceUrl.Replace("/service", "/files/cove/");
				Directory.CreateDirectory(cove);
				File.WriteAllText(Path.Combine(cove, "index.html"), "<html><head><title>Cove</title><link rel=\"stylesheet\" href=\"style.css\"></head><body><p>Shingle beach, loaves.</p>"
					+ "<img src=\"gull.png\"><a href=\"b.html\">B</a> <a href=\"c.html\">C</a> <a href=\"d.html\">D</a> <a href=\"gone.html\">Gone</a></body></html>");
				foreach (string page in new string[] { "b", "c", "d" })
					File.WriteAllText(Path.Combine(cove, page + ".html"), "<html><head><title>Cove " + page + "</title></head><body><p>Beach " + page + ".</p></body></html>");
				File.WriteAllText(Path.Combine(cove, "style.css"), "p { color: navy; }");
				File.WriteAllBytes(Path.Combine(cove, "gull.png"), Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNk+M9QDwADhgGAWjR9awAAAABJRU5ErkJggg=="));
				Assert.Contains("1 web site added", client.AddSite("Cove", url + "index.html"));
				Assert.True(Client.Until(() => client.Ask("forms").Contains("[The web site Cove has been updated.]"), 60), client.Ask("forms"));
				string site = Melsatia.Utilities.Utils.GenerateSiteId(url + "index.html");
				// a site's notice shows while the searchers are rebuilt
				Assert.True(Client.Until(() => Results(client.Get("/searchresult?txtSearch=beach")) == 4, 10));
				string own = client.Get("/searchresult?txtSearch=beach&searcherid=" + site);
				Assert.Equal(4, Results(own));
				Assert.Equal(1, Results(client.Get("/searchresult?txtSearch=loaves&searcherid=" + site)));
				HttpWebRequest css = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + client.Port + "/melsatia/e29f1fe6/rewrite?type=html&url=" + Uri.EscapeDataString(url + "style.css"));
				css.AllowAutoRedirect = false;
				using (HttpWebResponse answer = (HttpWebResponse)css.GetResponse())
				using (StreamReader body = new StreamReader(answer.GetResponseStream()))
				{
					Assert.Equal(HttpStatusCode.OK, answer.StatusCode);
					Assert.Contains("navy", body.ReadToEnd());
				}
				// an edit saved queues a new crawl
				client.Post("/savemysubs?request=edit", "XMLData=<XmlData><Response><Favorites><Favorite><ID>" + site + "</ID><SiteName>Cove</SiteName><SiteURL>"
					+ Uri.EscapeDataString(url + "index.html") + "</SiteURL><DisplayUrl>" + Uri.EscapeDataString(url + "index.html")
					+ "</DisplayUrl><SiteLinkLevel>3</SiteLinkLevel><UpdateTime>-1</UpdateTime></Favorite></Favorites></Response></XmlData>");
				string crawled = Regex.Match(own, "/page\\?name=([^&]*)").Groups[1].Value;
				Assert.True(Client.Until(() =>
				{
					own = client.Get("/searchresult?txtSearch=beach&searcherid=" + site);
					return Results(own) > 0 && !own.Contains("name=" + crawled);
				}, 60), client.Ask("forms"));
				Assert.Equal(4, Results(own));
			}
		}

		// Two sites whose addresses Mono's Uri hashes alike (it has about 2,047 values) are both kept:
		// listed and found; an address differing only in its fragment is the same site.
		[Fact]
		public void SitesOfLikeUriHashesBothKept()
		{
			using (Client client = new Client())
			{
				client.Get("/eula?eulasigned=1&showalert=on");
				string root = client.Server.ServiceUrl.Replace("/service", "/files/site/"), first = null, second = null;
				System.Collections.Generic.Dictionary<int, string> seen = new System.Collections.Generic.Dictionary<int, string>();
				for (int i = 0; first == null; i++)
				{
					second = root + "p" + i + ".html";
					if (!seen.TryGetValue(new Uri(second).GetHashCode(), out first))
						seen.Add(new Uri(second).GetHashCode(), second);
				}
				File.WriteAllText(Path.Combine(client.Server.Folder, "site/" + Path.GetFileName(first)), "<html><head><title>Kestrel</title></head><body><p>Kestrel.</p></body></html>");
				File.WriteAllText(Path.Combine(client.Server.Folder, "site/" + Path.GetFileName(second)), "<html><head><title>Plover</title></head><body><p>Plover.</p></body></html>");
				Assert.Contains("1 web site added", client.AddSite("Kestrel", first));
				Assert.Contains("1 web site added", client.AddSite("Plover", second));
				Assert.True(Client.Until(() => Results(client.Get("/searchresult?txtSearch=kestrel")) == 1 && Results(client.Get("/searchresult?txtSearch=plover")) == 1, 60));
				// the first address again with a fragment is the same site
				Assert.Contains("1 web site added", client.AddSite("Kestrel", first + "#nest"));
				string listed = client.Get("/nvstatus");
				Assert.Single(Regex.Matches(listed, "\"title\":\"Kestrel\""));
				Assert.Contains("\"title\":\"Plover\"", listed);
				Assert.Equal(1, Results(client.Get("/searchresult?txtSearch=kestrel")));
			}
		}

		private static void PublishPack(string served, string file)
		{
			File.WriteAllText(Path.Combine(served, "catalog.xml"), "<catalog><subscription id='pack-harbour' title='Harbour Pack' categories='7:Harbour' language='en' updatefreq='24'>"
				+ "<pack id='harbour-1' created='" + DateTime.Now.AddDays(-1).Ticks + "' " + file + "/></subscription></catalog>");
		}

		// Starts a slow local host on a free port and gives its root address.
		private static string Listen(HttpListener slow)
		{
			string root = "http://127.0.0.1:" + TestSetup.FreePort() + "/";
			slow.Prefixes.Add(root);
			slow.Start();
			return root;
		}

		/// <summary>
		/// Serves one page at a time on a new loopback listener, each after the delay: the n-th
		/// request gets page(n).
		/// </summary>
		private static string ServeSlowly(HttpListener slow, int delay, Func<int, string> page)
		{
			string root = Listen(slow);
			ThreadPool.QueueUserWorkItem(delegate
			{
				try
				{
					for (int n = 0; ; n++)
					{
						HttpListenerContext context = slow.GetContext();
						Thread.Sleep(delay);
						byte[] body = Encoding.UTF8.GetBytes(page(n));
						context.Response.ContentType = "text/html";
						context.Response.OutputStream.Write(body, 0, body.Length);
						context.Response.Close();
					}
				}
				catch (Exception)
				{
					// the listener is closed when the test ends
				}
			});
			return root;
		}

		private static int Results(string page)
		{
			return Regex.Matches(page, "/melsatia/e29f1fe6/page\\?").Count;
		}

		// A crawl of a slow site (a page a second) is cancelled from the status window, the user
		// answering that the pages fetched so far need not be kept.
		[Fact]
		public void CancelSiteCrawl()
		{
			using (Client client = new Client())
			using (HttpListener slow = new HttpListener())
			{
				string root = ServeSlowly(slow, 1000, page => "<html><body><a href=\"a" + page + ".html\">a</a><a href=\"b" + page + ".html\">b</a></body></html>");
				client.Get("/showstatus");
				client.AddSite("Slow", root + "index.html");
				Assert.True(Client.Until(() => client.Ask("forms").Contains("[Updating Slow...]"), 30));
				Assert.Equal("clicked", client.Ask("click Cancel"));
				Assert.True(Client.Until(() => client.Ask("click No") == "clicked", 10));
				Assert.True(Client.Until(() => client.Ask("forms").Contains("[The update of Slow was cancelled.]"), 30));
			}
		}

		// The user answers the save question of a site's cancel only after the site is done: the
		// sites added afterwards are all still crawled.
		[Fact]
		public void SaveCancelAnsweredAfterTheSiteFinishedKeepsLaterSites()
		{
			using (Client client = new Client())
			using (HttpListener slow = new HttpListener())
			{
				string root = ServeSlowly(slow, 1500, page => "<html><body><p>Sandbar</p></body></html>");
				client.Get("/showstatus");
				client.AddSite("Dune", root + "dune.html");
				Assert.True(Client.Until(() => client.Ask("forms").Contains("[Updating Dune...]"), 30));
				Assert.Equal("clicked", client.Ask("click Cancel"));
				Assert.True(Client.Until(() => client.Ask("forms").Contains("[Dune is up to date.]"), 30), client.Ask("forms"));
				Assert.True(Client.Until(() => client.Ask("click Yes") == "clicked", 10));
				// the sites come a moment later, as a user adds them
				Thread.Sleep(2000);
				client.AddSite("Reef", root + "reef.html");
				client.AddSite("Shoal", root + "shoal.html");
				Assert.True(Client.Until(() => client.Ask("forms").Contains("[Shoal is up to date.]"), 60), client.Ask("forms"));
			}
		}

		// A crawled site added to a fresh memory card gives the card its store and is copied onto it at
		// once; deleting it under the id the left menu now gives answers with its kind and "deleted"
		// and takes it off the card, as deleting a pack from the card answers.
		[Fact]
		public void FirstAddToAFreshCardIsCopiedAtOnce()
		{
			using (Client client = new Client())
			{
				Directory.CreateDirectory(Path.Combine(client.Root, "cards/slot"));
				string card = null;
				Func<bool> listed = () => (card = Regex.Match(client.Get("/xml?request=leftmenu") ?? "", "slot[^<]*</Name><ID>([^<]*)</ID>").Groups[1].Value) != "";
				Assert.True(Client.Until(listed, 30));
				Assert.Contains("1 web pack deleted.", client.Post("/savemysubs?request=delete", "XMLData=<XmlData><StoreID>" + card + "</StoreID><Response>"
					+ "<Subscriptions><Subscription><Subscription-id>harbour-pack</Subscription-id><Name>Harbour</Name></Subscription></Subscriptions></Response></XmlData>"));

				string url = client.Server.ServiceUrl.Replace("/service", "/files/site/index.html"), site = "<Favorites><Favorite><ID>" + Melsatia.Utilities.Utils.GenerateSiteId(url) + "</ID><SiteName>Cove</SiteName><DisplayUrl>"
					+ Uri.EscapeDataString(url) + "</DisplayUrl></Favorite></Favorites>";
				client.Get("/showstatus");
				Assert.Contains("1 web site added", client.AddSite("Cove", url));
				Assert.True(Client.Until(() => client.Ask("forms").Contains("[Cove is up to date.]"), 60), client.Ask("forms"));
				Assert.DoesNotContain("No device", client.Post("/savemysubs?request=add", "XMLData=<XmlData><StoreID>" + card + "</StoreID><CardName>"
					+ Uri.EscapeDataString(card) + "</CardName><Response>" + site + "</Response></XmlData>"));
				Func<int> copied = () => Directory.GetFiles(Path.Combine(client.Root, "cards/slot/MelsatiaStore/Root"), "*", SearchOption.AllDirectories).Length;
				Assert.True(Client.Until(() => copied() > 0, 30));
				Assert.True(listed());
				Assert.Contains("1 web site deleted.", client.Post("/savemysubs?request=delete", "XMLData=<XmlData><StoreID>" + card + "</StoreID><CardName>"
					+ Uri.EscapeDataString(card) + "</CardName><Response>" + site + "</Response></XmlData>"));
				Assert.True(Client.Until(() => copied() == 0, 30));
			}
		}

		// The tray menu's search page (in the browser), status window, about box and sync now
		// (ActiveSync's program from the registry, with /SYNCNOW), then exit.
		[Fact]
		public void TrayMenu()
		{
			using (Client client = new Client())
			{
				Assert.Equal("clicked", client.Ask("menu Open Melsatia"));
				string opened = Path.Combine(client.Root, "opened.txt");
				Assert.True(Client.Until(() => File.Exists(opened), 10));
				Assert.Equal("http://127.0.0.1:" + client.Port + "/melsatia/e29f1fe6/search", File.ReadAllText(opened).Trim());
				Assert.DoesNotContain("MelsatiaStatus:", client.Ask("forms"));
				Assert.Equal("clicked", client.Ask("menu Status"));
				Assert.True(Client.Until(() => client.Ask("forms").Contains("MelsatiaStatus:"), 10));
				Assert.Equal("clicked", client.Ask("menu About Melsatia"));
				Assert.True(Client.Until(() => client.Ask("forms").Contains("[Build 1.0.0.0]"), 10));
				Assert.Equal("clicked", client.Ask("menu Sync Now"));
				string synced = Path.Combine(client.Root, "synced.txt");
				Assert.True(Client.Until(() => File.Exists(synced) && File.ReadAllText(synced).Trim() == "/SYNCNOW", 10));
				Assert.Equal("clicked", client.Ask("menu Exit"));
				Assert.True(client.Exited);
				Assert.Null(client.Get("/showstatus"));
			}
		}

		// The preferences page's Browse (/showbrowsefolder) shows the folder window, whose folders
		// expand, and answers with the folder chosen there (and Melsatia's folder in it); the program's
		// own folder chosen is refused with a notice and the folder kept (the data folder); a content
		// location with capitals is kept as given, so the data in it stay found.
		[Fact]
		public void ContentLocationFromTheFolderWindow()
		{
			using (Client client = new Client())
			{
				Assert.Equal("<FolderName>" + Path.Combine(client.Root, "home/melsatia") + "</FolderName>", Browse(client, false));
				client.RegistryValues("LocalMachine/software/melsatiainstall", "<value name=\"TargetDir\" type=\"string\">" + Path.Combine(client.Root, "home/melsatia") + "</value>");
				Assert.Equal("<FolderName>" + Path.Combine(client.Root, "data/Melsatia") + "</FolderName>", Browse(client, true));

				string shelf = Path.Combine(client.Root, "Shelf/Melsatia");
				Directory.CreateDirectory(Path.Combine(shelf, "Packages/pack"));
				File.WriteAllBytes(Path.Combine(shelf, "Packages/pack/page.html"), new byte[2048]);
				using (WebClient web = new WebClient())
				{
					web.Headers[HttpRequestHeader.Referer] = "http://127.0.0.1:" + client.Port + "/melsatia/e29f1fe6/preferences";
					web.DownloadString("http://127.0.0.1:" + client.Port + "/melsatia/e29f1fe6/settings?request=set&XMLData="
						+ Uri.EscapeDataString("<XmlData><Response><ContentLocation>" + shelf + "</ContentLocation></Response></XmlData>"));
				}
				Assert.Contains("<ContentLocations>" + shelf + "?2.0 KB</ContentLocations><CurrentContentLocation>" + shelf + "</CurrentContentLocation>",
					client.Get("/settings?request=get"));
			}
		}

		// Chooses the home folder in the folder window of /showbrowsefolder, once it and a folder in it
		// are expanded (answering the notice when it is refused), and gives the route's answer.
		private static string Browse(Client client, bool refused)
		{
			string answer = null;
			Directory.CreateDirectory(Path.Combine(client.Root, "home/Documents/Notes"));
			Thread browse = new Thread(delegate() { answer = client.Get("/showbrowsefolder"); });
			browse.Start();
			Assert.True(Client.Until(() => client.Ask("forms").Contains("[Make New Folder]"), 20), client.Ask("forms"));
			Assert.Equal("selected", client.Ask("select Personal"));
			Assert.Equal("expanded", client.Ask("expand Personal"));
			Assert.True(Client.Until(() => client.Ask("expand Documents") == "expanded", 10));
			Assert.Equal("clicked", client.Ask("click OK"));
			if (refused)
			{
				Assert.True(Client.Until(() => client.Ask("forms").Contains("MessageBoxForm: [OK]"), 10), client.Ask("forms"));
				Assert.Equal("clicked", client.Ask("click OK"));
			}
			Assert.True(browse.Join(20000));
			return answer;
		}

		// A pack id the update server does not know gets the not-added reply.
		[Fact]
		public void UnknownPackIsNotAdded()
		{
			using (Client client = new Client())
				Assert.Contains("1 web pack could not be added.", client.Post("/savemysubs?request=add", "XMLData=<XmlData><Response><Subscriptions>"
					+ "<Subscription><Subscription-id>pack-nowhere</Subscription-id><Name>Nowhere</Name></Subscription></Subscriptions></Response></XmlData>"));
		}

		// /preferences offers the update server's second language; choosing it downloads its
		// pack, the pages then come from the pack and a tray notice tells it was downloaded.
		[Fact]
		public void LanguagePack()
		{
			using (Client client = new Client())
			{
				// The pack: the English pages with a French about page (no UI strings: those are
				// loaded at the client's start)
				string french = Path.Combine(client.Root, "lang/fr-FR");
				Client.Copy(Path.Combine(client.Root, "Melsatia/LanguageResources/en-GB"), french);
				File.Delete(Path.Combine(french, "Globalization.resources.dll"));
				File.WriteAllText(Path.Combine(french, "about_melsatia.html"), "<h2>A propos de Melsatia</h2>");
				Process.Start("tar", "-czf " + Path.Combine(client.Server.Folder, "fr-FR.tar.gz") + " -C " + Path.Combine(client.Root, "lang") + " fr-FR").WaitForExit();
				File.WriteAllText(Path.Combine(client.Server.Folder, "catalog.xml"), "<catalog><language id='en-GB' name='English'/><language id='fr-FR' name='French' pack='fr-FR.tar.gz'/></catalog>");

				// The licence accepted as its page sends it, alerts kept on (off, the tray shows no notices)
				client.Get("/eula?eulasigned=1&showalert=on");
				Assert.True(Client.Until(() => (client.Get("/settings?request=get") ?? "").Contains("<LanguageList>English;French</LanguageList>"), 30));
				using (WebClient web = new WebClient())
				{
					web.Headers[HttpRequestHeader.Referer] = "http://127.0.0.1:" + client.Port + "/melsatia/e29f1fe6/preferences";
					web.DownloadString("http://127.0.0.1:" + client.Port + "/melsatia/e29f1fe6/settings?request=set&XMLData="
						+ Uri.EscapeDataString("<XmlData><Response><CurrentLanguage>French</CurrentLanguage></Response></XmlData>"));
				}
				Assert.True(Client.Until(() => client.Ask("forms").Contains("[The French language pack has been downloaded.]"), 60), client.Ask("forms"));
				Assert.Contains("A propos de Melsatia", client.Get("/about"));
			}
		}

		// A search is logged and, at the next start of the client, uploaded to the update server.
		[Fact]
		public void UsageLogUploadedAtNextStart()
		{
			using (Client client = new Client())
			{
				string log = Path.Combine(client.Server.LogFolder, Environment.UserName + ".log");
				Assert.True(Client.Until(() => (client.Get("/news") ?? "").Contains("Tides"), 30));
				client.Get("/eula?eulasigned=1");
				client.Get("/searchresult?txtSearch=lighthouse");
				client.Get("/shutdown?token=" + Client.TOKEN);
				Assert.True(client.Exited);
				Assert.False(File.Exists(log) && File.ReadAllText(log).Contains("lighthouse"));
				client.Start();
				Assert.True(Client.Until(() => File.Exists(log) && File.ReadAllText(log).Contains("lighthouse"), 60));
			}
		}
	}
#endif
}
