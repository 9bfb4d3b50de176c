/*
 * Tests that drive the desktop web server over raw loopback HTTP through the fixture's Get,
 * covering search, page reading, topics, library views, subscription editing, preferences, the
 * licence flow, page capture, utility routes, helper tools and error answers. Every test shares
 * one fixture, and so one server and one store. Tests that change global state put it back or
 * remove what they add, so that other tests still see the store the fixture built.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using Melsatia.MySites;
using Melsatia.Settings;
using Melsatia.Store;
using Melsatia.Subscriptions;
using Melsatia.Utilities;
using Melsatia.XMLStore;
using Xunit;

namespace WebServer.Tests
{
	/// <summary>
	/// IClassFixture makes xUnit build one WebServerFixture for the whole class and dispose it
	/// after the last test.
	/// </summary>
	public class WebServerTests : IClassFixture<WebServerFixture>
	{
		private readonly WebServerFixture server;

		public WebServerTests(WebServerFixture server)
		{
			this.server = server;
		}

		[Fact]
		public void SearchFindsCrawledPagesInTheSiteAndThePack()
		{
			string home = server.Get("/searchhome");
			Assert.Contains("Harbour Pack", home);
			Assert.Contains("Harbour", home);

			// Only the beacon page holds "marmalade", so the home page must not appear; the
			// highlight wraps the word in the page's own capitalised spelling.
			string results = server.Get("/searchresult?txtSearch=marmalade");
			Assert.Contains("Beacon Tower", results);
			Assert.Contains("<span class=\"search_term_highlight\">Marmalade</span>", results);
			Assert.Contains("/page?", results);
			Assert.DoesNotContain("Harbour Home", results);

			// Get's one-result overload asserts status 200, so searchit must answer with a page,
			// not a redirect, and that page carries the query on as txtSearch.
			Assert.Contains("txtSearch=marmalade", server.Get("/searchit?query=marmalade"));
			Assert.Contains("<form", server.Get("/search"));
		}

		[Fact]
		public void PagesAreReadFromThePackageStoreAndStaticFilesFromTheWebRoot()
		{
			string results = server.Get("/searchresult?txtSearch=marmalade");
			// Get puts Utils.MELSATIA_TOKEN in front of every path, so only the /page? part of the
			// result link is kept. Its "&amp;" separators are turned back into "&" to give a
			// usable query string.
			string page = Regex.Match(results, "/melsatia/e29f1fe6(/page\\?[^\"']*)").Groups[1].Value.Replace("&amp;", "&");
			// the beacon page ends in a bare "&"; it is highlighted all the same
			Assert.Contains("<span class=\"term_0\">Marmalade</span> sandwiches", server.Get(page));
			// a page larger than one piece arrives whole
			Assert.EndsWith("closes at dusk.</p></body></html>", server.Get("/page?name=pack-ledger-1&chunkid=" + server.LedgerChunk + "&searcherid=pack-ledger&url=x"));
			// a page whose type names its charset in quotes is read in that charset: its Greek word is highlighted
			Assert.Contains("\u03B3\u03BB\u03AC\u03C1\u03BF\u03C2</span>", server.Get("/page?name=pack-ledger-1&chunkid=" + server.GullsChunk + "&searcherid=pack-ledger&url=x&txtSearch=" + UrlUtility.DoubleEncode("\u03B3\u03BB\u03AC\u03C1\u03BF\u03C2")));
			int status;
			// The rewrite may serve the site's page or redirect to it. On a 302 the Location comes
			// back as the body and is fetched with "!" so no prefix is added.
			string site = server.Get("/rewrite?type=site&subid=" + server.SiteId, out status);
			Assert.Contains("lighthouse keeper", status == 302 ? server.Get("!" + site) : site);

			// Static script and icon files come from the server's web root, not from any package
			// store.
			Assert.Contains("function sendSubs", server.Get("/js/melsatia.js"));
			Assert.NotEmpty(server.Get("/favicon.ico"));
		}

		[Fact]
		public void TopicsAndEditorPicksComeFromThePacksBrowseUi()
		{
			// These names come from the TOPICS block of the browseUI.xml that the fixture wrote
			// into the pack's PackageStore.
			string topics = server.Get("/topics?searcherid=" + WebServerFixture.PACK);
			Assert.Contains("Lights", topics);
			Assert.Contains("Shore", topics);

			// The pick title was added to the pack's index by EditorPicks.Add, and the message
			// comes from the EPMSG element.
			string picks = server.Get("/editorpick?searcherid=" + WebServerFixture.PACK);
			Assert.Contains("Beacon Pick", picks);
			Assert.Contains("Keeper's picks", picks);

			// Topics are chosen by the hash of their display name. That hash is computed in this
			// process, which is the one the server runs in. Shore searches "cove", which only the
			// beacon page holds.
			int shore = "Shore".GetHashCode();
			string qr = server.Get("/topicqr?searcherid=" + WebServerFixture.PACK + "&flt=" + shore + "&slt=" + shore);
			Assert.Contains("Beacon Tower", qr);
		}

		[Fact]
		public void LibraryViewsListThePackAndTheSite()
		{
			Assert.Contains("Harbour Pack", server.Get("/allwebpacks"));
			Assert.Contains("Harbour", server.Get("/allwebsites"));
			Assert.Contains("id=\"places\"", server.Get("/content"));
			Assert.Contains("sea", server.Get("/gettags"));
			// the local store's block holds its id, and the type that card blocks hold
			Assert.Contains("<ID>" + StoreManager.Instance.GetLocalStore().Id + "</ID><Type>melsatia</Type>", server.Get("/xml?request=leftmenu"));
			// An empty storeID and cardName still list the local store's subscriptions: the pack
			// by name and the site by its id.
			string library = server.Get("/myplaces?resourceType=storeSubFavJSON&storeID=&cardName=");
			Assert.Contains("Harbour Pack", library);
			Assert.Contains(server.SiteId, library);
			Assert.Contains("<SiteName>", server.Get("/mysites?edit=" + server.SiteId));
		}

		[Fact]
		public void SubscriptionsAreAddedEditedAndDeletedThroughSaveMySubs()
		{
			// The id comes from the URL by the same rule the fixture used, so the saved site can
			// be looked up by that id.
			string url = server.Web.Root + "c.html";
			string id = Utils.GenerateSiteId(url);
			// Slot {0} takes an ID element (empty on add) and slot {1} takes the name; the URLs
			// are escaped as the form sends them.
			string site = "<Favorites><Favorite>{0}<SiteName>{1}</SiteName><SiteURL>" + Uri.EscapeDataString(url)
				+ "</SiteURL><DisplayUrl>" + Uri.EscapeDataString(url) + "</DisplayUrl><SiteLinkLevel>1</SiteLinkLevel>"
				+ "<UpdateTime>-1</UpdateTime><TAG>shore</TAG></Favorite></Favorites>";
			Save("add", string.Format(site, "", "Cove"));
			Assert.Equal("Cove", StoreManager.Instance.GetSubscription(id).Name);

			// The name is sent escaped as "Quiet%20Cove" and stored unescaped.
			Save("edit", string.Format(site, "<ID>" + id + "</ID>", "Quiet%20Cove"));
			Assert.Equal("Quiet Cove", StoreManager.Instance.GetSubscription(id).Name);

			// The site as /mysites?edit= gives it goes back through an edit unchanged.
			Site stored = (Site)StoreManager.Instance.GetSubscription(id);
			// These fields are set straight in the store so the next edit can prove they survive a
			// round trip through /mysites?edit.
			stored.ImageCopyFlag = true;
			stored.UpdateTime = 15;
			stored.SiteFilterType = FILTER_TYPE.EXACT_DOMAIN;
			stored.FileTypes = "1";
			Assert.True(StoreManager.Instance.UpdateSubscription(stored));
			string fav = Regex.Match(server.Get("/mysites?edit=" + id), "<Favorite>(.*)</Favorite>", RegexOptions.Singleline).Groups[1].Value;
			// The Favorite body from /mysites?edit is wrapped with the ID and DisplayUrl elements
			// and then saved back as an edit.
			Save("edit", "<Favorites><Favorite><ID>" + id + "</ID><DisplayUrl>" + Uri.EscapeDataString(url) + "</DisplayUrl>" + fav + "</Favorite></Favorites>");
			stored = (Site)StoreManager.Instance.GetSubscription(id);
			Assert.True(stored.ImageCopyFlag);
			Assert.Equal(15, stored.UpdateTime);
			Assert.Equal(FILTER_TYPE.EXACT_DOMAIN, stored.SiteFilterType);
			Assert.Equal("shore", stored.Tags);

			// Deleting also keeps the shared store as the other tests expect it.
			Assert.Contains("1 web site deleted.", Save("delete", string.Format(site, "<ID>" + id + "</ID>", "Quiet%20Cove")));
			Assert.Null(StoreManager.Instance.GetSubscription(id));
		}

		private string Save(string request, string list)
		{
			// The XML is posted unescaped as the form field XMLData, and the reply must still come
			// with status 200.
			string reply = server.Get("/savemysubs?request=" + request, "XMLData=<XmlData><Response>" + list + "</Response></XmlData>");
			Assert.Contains("<Response", reply);
			return reply;
		}

		[Fact]
		public void PreferencesAreReadAndSetFromThePreferencesPage()
		{
			Assert.Contains("<form", server.Get("/preferences"));
			Assert.Contains("<Response><ProxyName", server.Get("/settings?request=get"));

			// The set request answers with a redirect back to the referring preferences page. The
			// out-status overload does not demand 200, and it returns that Location.
			string referer = "http://127.0.0.1:" + server.Port + Utils.MELSATIA_TOKEN + "/preferences";
			string xml = "<XmlData><Response><ProxyName>proxy.harbour.example</ProxyName><ProxyPort>3128</ProxyPort></Response></XmlData>";
			int status;
			Assert.Contains("/preferences", server.Get("/settings?request=set&XMLData=" + Uri.EscapeDataString(xml), out status, null, referer));
			MelsatiaAppSettingArgs args = MetaDataStore.Instance.GetMelsatiaAppSettings();
			Assert.Equal("http://proxy.harbour.example", args.ProxyHost);
			Assert.Equal(3128, args.ProxyPort);
		}

		[Fact]
		public void FirstRunShowsTheLicenceUntilItIsAccepted()
		{
			// The value "0" marks the licence as not accepted. The finally block restores the
			// installed version so later tests on the shared server are not redirected.
			DiskConfigurationManager.Instance.SetCUValue("eulasigned", "0");
			try
			{
				int status;
				// Home leads to the tour, and both the tour and search lead to the licence page
				// until it is accepted.
				Assert.EndsWith("/tour", server.Get("/home", out status));
				Assert.Equal(302, status);
				Assert.EndsWith("/eula", server.Get("/tour", out status));
				Assert.EndsWith("/eula", server.Get("/searchhome", out status));
				Assert.Contains("eulasigned", server.Get("/eula"));

				// Accepting the licence redirects to search and marks it signed.
				Assert.EndsWith("/searchhome", server.Get("/eula?eulasigned=1", out status));
				Assert.True(Utils.IsEulaSigned());
			}
			finally
			{
				DiskConfigurationManager.Instance.SetCUValue("eulasigned", Utils.GetInstalledVersion());
			}
			Assert.Contains("Harbour Pack", server.Get("/searchhome"));
			Assert.Contains("<html", server.Get("/welcome"));
			Assert.Contains("<html", server.Get("/licensehtml"));
		}

		// Two captured addresses that differ only in their Chinese characters are cached apart.
		[Fact]
		public void CapturedAddressesKeepTheirOwnPageCache()
		{
			// Captured pages are written here, one file per distinct address.
			string cache = Path.Combine(MelsatiaAppSettings.Instance.AbsDataPath, "MySites/PageCache");
			foreach (string word in new string[] { "\u6E2F", "\u706F" })
				server.Get("/capture_page?save_only=true&url=" + Uri.EscapeDataString("http://harbour.example/" + word + ".html")
					+ "&content=" + Uri.EscapeDataString("<html><body><p>" + word + "</p></body></html>"));
			// The files can appear after the reply, so the loop polls up to 100 times at 100 ms
			// each, about ten seconds, before counting them.
			for (int wait = 0; wait < 100 && (!Directory.Exists(cache) || Directory.GetFiles(cache).Length < 2); wait++)
				System.Threading.Thread.Sleep(100);
			Assert.Equal(2, Directory.GetFiles(cache).Length);
		}

		[Fact]
		public void LanguagePackStatusAnswersInJson()
		{
			Assert.Contains("\"Response\"", server.Get("/langpackstatus"));
		}

		[Fact]
		public void UtilityRoutesAnswer()
		{
			Assert.Contains("<BehindProxy>", server.Get("/isbehindproxy"));
			Assert.Contains("<location>", server.Get("/location").ToLower());
			Assert.NotEmpty(server.Get("/jsping?code=1"));
			Assert.Contains("<news", server.Get("/news"));
			// Answering the popup with showagain=on leaves ShowMelsatiaContentBrowseFolder false.
			Assert.Contains("<Response", server.Get("/contentbrowsepopup?showagain=on"));
			Assert.False(MetaDataStore.Instance.GetMelsatiaAppSettings().ShowMelsatiaContentBrowseFolder);
		}

		[Fact]
		public void HelperToolsServeTheirStaticFilesAndScriptOutput()
		{
			// A tool is a folder under the binaries' tools folder. Files in its static folder are
			// served by name, and scripts in its cgi-bin folder are run, with their output as the
			// body.
			string tool = Path.Combine(WebServerFixture.BinFolder, "tools/tides");
			Directory.CreateDirectory(Path.Combine(tool, "static"));
			Directory.CreateDirectory(Path.Combine(tool, "cgi-bin"));
			File.WriteAllText(Path.Combine(tool, "static/table.txt"), "high water at noon");
			string script = Path.Combine(tool, "cgi-bin/now.sh");
			File.WriteAllText(script, "#!/bin/sh\necho low water at six\n");
			// The script must be executable to run, and chmod exists only on Unix-like systems.
			System.Diagnostics.Process.Start("chmod", "+x " + script).WaitForExit();

			Assert.Contains("tides", server.Get("/tools"));
			Assert.Equal("high water at noon", server.Get("/tool/tides/table.txt"));
			Assert.Equal("low water at six\n", server.Get("/tool/tides/cgi-bin/now.sh"));
		}

		[Fact]
		public void ErrorPaths()
		{
			int status;
			// A path without the token prefix gets status 200 with an empty body.
			Assert.Equal("", server.Get("!/elsewhere/page", out status));
			Assert.Equal(200, status);
			Assert.Contains("Invalid request", server.Get("/nosuchroute"));
			// A page request naming a chunk that the site's store lacks gets the same
			// invalid-request page as an unknown route.
			string missing = server.Get("/page?name=nothing&chunkid=nothing&searcherid=" + server.SiteId + "&url=x");
			Assert.Contains("Invalid request", missing);
			// An XMLData value whose elements are left open gets the server's error page rather
			// than a Response.
			Assert.Contains("Melsatia cannot go on", server.Get("/savemysubs?request=add", "XMLData=<XmlData><Response>"));
		}
	}
}
