/*
 * Answers the server's fixed routes: Process stores the query string, headers, url and lower-cased
 * request type, and SendResponse then switches on that type. Each branch does one of three things:
 * it writes a page built from an HTML template plus SubscriptionBUI output, it picks a file under
 * the web root or language resources, or it streams a stored item out of the package store. Stored
 * items go through SendData, which locks the package, reads it in pieces of at most
 * STREAM_THRESHOLD bytes, runs an optional ProcessDelegate over each piece and writes it to the
 * connection. The two delegates, ProcessPageRequest and ProcessHtmlRewrite, splice the package
 * name into embedded rewrite links through AddPackageInfoToHTML and can prepend a header banner.
 * Process must be called before SendResponse, because SendResponse reads the per-request fields it
 * sets; Clear resets them and drops the reusable page buffer.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Web;
using System.Text;
using System.Runtime.CompilerServices;
using Melsatia.PackageStore;
using Melsatia.Globalization;
using Melsatia.Settings;
using Melsatia.Store;
using Melsatia.Utilities;
using log4net;
using Lucene.Net.Analysis;
using Lucene.Net.Search;
using Lucene.Net.QueryParsers;
using OpenNETCF.Net;
using SylaRio;

namespace Melsatia.WebServer.Requests.Handler
{
	/// <summary>
	/// Answers a request in two calls: Process records the request state in instance fields and
	/// SendResponse writes the answer on the connection from that state.
	/// </summary>
	public class StaticPageRH : IRequestHandler
	{
		#region fields
		private const string LOGIN_HTML_TEMPLATE = "login.html";
		/// <summary>
		/// Fallback banner used by CreateCopyrightHeader when the localized header does not survive
		/// a round trip through the page's encoding; {0} receives the HTML-encoded original URL as
		/// the Online Link target.
		/// </summary>
		private const string DEFUALT_COPYRIGHT_HEADER = "<table border=1 bgcolor=#FFFFFF width=100%>" +
			"<tr><td style=\"font-family:arial,sans-serif;font-size:xx-small;color:#000;background-color:#fff;\">" +
			" <a href=\"javascript:history.go(-1)\" style=\"color:#00f\">Back</a> " +
            " <a href=\"/melsatia/e29f1fe6/mainpage\" style=\"color:#00f\" >Home</a> " +
			"<span style=\"text-align:right;\">Cached Version. " +
			"<a href=\"{0}\" style=\"color:#00f\" >Online Link</a>" +
			"</span>" +
			"</td></tr></table>";

        // All Webpackage HTML Template
        public const string ALL_PACKS_HTML_TEMPLATE = "allWebPacks_mobile.html";
        // All Websites HTML Template
        public const string ALL_SITES_HTML_TEMPLATE = "allWebSites_mobile.html";
        // All Tags HTML Template
        public const string ALL_TAGS_HTML_TEMPLATE = "alltags_mobile.html";
        // Mainpage HTML Template
        public const string MAINPAGE_HTML_TEMPLATE = "main_mobile.html";
        // In Package Navigation Bar HTML Template
        public const string BROWSEUI_HTML_TEMPLATE = "browseui_mobile.html";
        // Search HTML Template
        public const string SEARCH_HTML_TEMPLATE = "search_mobile.html";
        // Search HTML Path
        public const string SEARCH_HTML_PATH = @"browseui\";
        /// <summary>
        /// Same folder as SEARCH_HTML_PATH, without the trailing separator.
        /// </summary>
        public const string SEARCH_HTML_DIR = "browseui";
        // Search result HTML Template
        public const string SEARCH_RESULT_TEMPLATE = "searchresult_mobile.html";
        // no Melsatia stores HTML template
        public const string NO_MELSATIA_STORAGE = "nomelsatia_mobile.html";
        /// <summary>
        /// Static readonly, so it is set before the instance byte patterns below that are built
        /// from it.
        /// </summary>
        private static readonly string MELSATIA_TOKEN = WebServer.MELSATIA_TOKEN;
        // size limit on how much of a file we suck into memory before streaming the results
        private const int STREAM_THRESHOLD = 128 * 1024;
        public const string TAGROWTEXT = "MELSATIA_TAG_ROW_TEXT";
        private const string ERROR_HTML_TEMPLATE = "melsatiaerr.html";
        private const string SEARCH_JS = "search.js";
        private const string SEARCH_CSS = "bs.css";
        //Server name
        private const string CALRONIX = "CalroNix";
        //Melsatia rewrite info
        private readonly byte[] REWRITE_HTML = Encoding.ASCII.GetBytes(MELSATIA_TOKEN + "/rewrite?type=html&id=");
        private readonly byte[] REWRITE_IMAGE = Encoding.ASCII.GetBytes(MELSATIA_TOKEN + "/rewrite?type=img&id=");
        /// <summary>
        /// NAME and CHUNKID are spliced in that order, so a link ending "type=html&amp;id=X"
        /// becomes "type=html&amp;name=PKG&amp;chunkid=X".
        /// </summary>
        private readonly byte[] NAME = Encoding.ASCII.GetBytes("name=");
        private readonly byte[] CHUNKID = Encoding.ASCII.GetBytes("&chunkid=");

        //Logger
        private static readonly ILog LOG = LogManager.GetLogger(
            System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        //resource module
        Resource rm = Resource.Instance.GetResource();

		//needed parameters to Process and SendRespose functions
		private QueryString _qs;
		/// <summary>
		/// Set by Process; used for the 404 and cleanup replies written with WriteErrorAndClose.
		/// </summary>
		private HttpHeaders _headers;
		private string _url;
		/// <summary>
		/// Lower-cased path selector that SendResponse switches on.
		/// </summary>
		private string _requestType;
		/// <summary>
		/// Scratch output buffer for AddPackageInfoToHTML, reused across calls and only ever grown;
		/// Clear sets it back to null.
		/// </summary>
		private byte[] m_pageBuffer = null;
		#endregion

		// delegate for post processing
		private delegate void ProcessDelegate(ref byte[] data, string packagename, string chunkid, ref string content_type, bool addheader, string url, string originalURL, PackageStoreContent psContent);

		// global event to trigger shutdown of webserver object
		public delegate void ShutDownEvent(bool mesgFromDevMelsatiaInfo);
		/// <summary>
		/// Backing delegate for shutDownEvent; the /shutdown branch invokes it after the shutdown
		/// page has been written.
		/// </summary>
		private static ShutDownEvent shutDownHandler;
		public static event ShutDownEvent shutDownEvent 
		{
            // Synchronized on a static accessor locks on the type, so concurrent subscribe and
            // unsubscribe calls are serialized.
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                shutDownHandler += new ShutDownEvent(value);
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                shutDownHandler -= new ShutDownEvent(value);
            }
		}

        /// <summary>
        /// Resets every per-request field so that the instance can serve another request; dropping
        /// m_pageBuffer makes the next rewrite allocate a buffer sized for its own data.
        /// </summary>
        public void Clear()
        {
            _qs = null;
            _headers = null;
            _url = null;
            _requestType = null;
            m_pageBuffer = null;
        }

        /// <summary>
        /// Only records the arguments and always returns true; path is not used. requestType is
        /// lower-cased, so the switch in SendResponse matches regardless of case, and a null
        /// requestType throws here.
        /// </summary>
        public bool Process(QueryString qs, HttpHeaders hh, string url, string path, string requestType)
        {
            _qs = qs;
            _headers = hh;
            _url = url;
            _requestType = requestType.ToLower();

            return true;
        }

        /// <summary>
        /// Branches either write a complete reply and return, or set page to a file path and break
        /// out to the shared file write at the end. Every return yields true except the /rewrite
        /// html branch, which returns SendData's result. The /rewrite site branch can throw out of
        /// this method.
        /// </summary>
        public bool SendResponse(Connection conn)
        {
            string page = string.Empty;
			switch(_requestType)
			{
                case "/about":
			        // The fixed pages are combined from constant names, so page is never empty for
			        // these routes.
			        page = System.IO.Path.Combine(MelsatiaSettings.Instance.WebRoot, @"about_melsatia_mobile.html");
			        break;
                case "/help":
			        page = System.IO.Path.Combine(MelsatiaSettings.Instance.WebRoot, @"help_mobile.html");
			        break;
                case "/sysreq":
			        page = System.IO.Path.Combine(MelsatiaSettings.Instance.WebRoot, @"sysreq.html");
			        break;
                case "/nomelsatiastore":
                case "/search":
					// /nomelsatiastore and /search share this code; a missing searcherID becomes
					// an empty string before it is passed to searchOptionDisplay.
					string existenceOfNP = _qs["searcherID"];

					//Displays NoMelsatiaStore Page
                    existenceOfNP = (existenceOfNP == null) ? string.Empty : existenceOfNP;

					// do any initializations here need for html
                    string htmlText = SearchHtml.strHtml;
                    // Replaces the options placeholder in the search template with the markup
                    // SubscriptionBUI builds for this searcher.
                    htmlText = htmlText.Replace(SearchHtml.ReplaceSearchOptions, 
                        SubscriptionBUI.Instance.searchOptionDisplay(existenceOfNP, true));

					conn.WriteEntireResponseFromString(200, Connection.HTMLCONTENTTYPE, htmlText, false);

	                return true;
				
				// main page
                case "/mainpage":
					// Builds the main page from the first 6 packs and the first 10 sites;
					// pageStart and pageEnd stay null for the first page.
					string html = MainpageHtml.strHtml;

                    string pageStart, pageEnd;
                    int iMax = 0;
                    int siteCount = 0;
                    string selection = "0", perpage = "6";
                    string linkSelection = "0";
                    string perpageLK = "10"; 
                    string tagText = "";
                    string displayString;
                    pageStart = null; pageEnd = null;

                    //initialise the category
                    SubscriptionBUI.Instance.FillCategoryInfo();

                    // do any initializations here need for html
                    displayString = SubscriptionBUI.Instance.GetAllWebpacks(selection, perpage, pageStart, pageEnd, 
                        ref iMax);

                    // Pack markup is written first; the "see all" flag depends on the total that
                    // GetAllWebpacks returns through iMax.
                    html = html.Replace(MainpageHtml.packsContent, displayString);
                    // The flag becomes "true" only when more packs exist than fit on the page:
                    // with iMax 9 it is "true" because 6 < 9, and with iMax 6 it is "false".
                    if (Int32.Parse(perpage) < iMax)
                    {
                        html = html.Replace(MainpageHtml.seeAllPacksLink, "true");
                    }
                    else
                    {
                        html = html.Replace(MainpageHtml.seeAllPacksLink, "false");
                    }

                    // siteCount receives the total number of sites; it also controls the tags link
                    // below, which is hidden when the count is 0.
                    displayString = SubscriptionBUI.Instance.GetAllWebsites(tagText, linkSelection, perpageLK, 
                        pageEnd, ref siteCount);
                    html = html.Replace(MainpageHtml.sitesContent, displayString);
                    // Same rule as for packs, with a page size of 10: siteCount 12 gives "true"
                    // and siteCount 10 gives "false".
                    if (Int32.Parse(perpageLK) < siteCount)
                        html = html.Replace(MainpageHtml.seeAllSitesLink, "true");
                    else
                        html = html.Replace(MainpageHtml.seeAllSitesLink, "false");

                    //Hide AllTagsLink displayed in MainPage
                    if (siteCount == 0)
                        html = html.Replace(MainpageHtml.seeAllTagsLink, "false");
                    else
                        html = html.Replace(MainpageHtml.seeAllTagsLink, "true");

                    // The page is written before the searchers are created, so the creation below
                    // runs after the reply is already on the connection.
                    conn.WriteEntireResponseFromString(200, Connection.HTMLCONTENTTYPE, html, false);

					// create the searchers
                    Utils.DevicePlatform devPlatform = Utils.GetPlatformType();
                    // On the SmartPhone platform this route creates no searchers.
                    if (devPlatform != Utils.DevicePlatform.SmartPhone)
                    {
                        SubscriptionBUI.Instance.CreateSearchers(null, true);
                    }
                    return true;

                // serve js file
                case "/js":
				// The static-file routes share one pattern: a missing filePath yields a blank
				// page; otherwise CombineUnderBase joins the path to the route's folder, and a
				// rejected path leaves page empty, which ends in the CannotProceed page.
				string jsPath = _qs["filePath"];
				if(null == jsPath)
				{
					conn.WriteBlankPage();
					return true;
				}

                // Example: filePath "lib/a.js" gives WebRoot\js\lib/a.js, while "../a.js" gives an
                // empty string and the error page.
                page = CombineUnderBase(System.IO.Path.Combine(MelsatiaSettings.Instance.WebRoot, @"js"), jsPath);
                break;

                // serve resource file
                case "/resources":
				string resourcePath = _qs["filePath"];
				if(null == resourcePath)
				{
					conn.WriteBlankPage();
					return true;
				}
                // Resources come from the program files path, under CALRONIX\LanguageResources\
                // plus the current language-country code, with filePath appended below that.
                string ProgPath = Utils.GetProgramFilesPathOnDevice();
                string resourcePathOnDevice = 
                    System.IO.Path.Combine(ProgPath,CALRONIX);
                page = CombineUnderBase(
                           System.IO.Path.Combine(
                           System.IO.Path.Combine(resourcePathOnDevice,"LanguageResources"),
                           LanguageOptions.GetLanguageCountryCode()
                           ),resourcePath);
                
                break;

                // serve css file
                case "/css":
				string cssPath = _qs["filePath"];
				if(null == cssPath)
				{
					conn.WriteBlankPage();
					return true;
				}

                page = CombineUnderBase(System.IO.Path.Combine(MelsatiaSettings.Instance.WebRoot, @"css"), cssPath);
                break;

                // serve flash files .. different file type but Melsatia directory
                case "/flash":
             
				// Flash files are resolved directly under the web root, not under a subfolder.
				string flashPath = _qs["filePath"];
				if(null == flashPath)
				{
					conn.WriteBlankPage();
					return true;
				}

                page = CombineUnderBase(MelsatiaSettings.Instance.WebRoot, flashPath);
                break;

                // Package Thumbnail
                // Makes sure you are sent proper thumbnails if it exists
                // You can extend this logic to send different thumbanils
                // based on if the package is updateable and if its downloaded
                // or not.
                case "/packimg":
                // The thumbnail is chosen in order: the package's own thumbnail-small.jpg;
                // otherwise WebPackBeforeUpdate.jpg if the subscription has a LastUpdatedTime
                // after DateTime.MinValue; otherwise WebPackNotDownloaded.jpg. Any exception
                // during the lookup is swallowed and leads to the last choice.
                string pngPath = null;
                // Remains true unless one of the first two images was chosen; it is the only thing
                // that selects the fallback image.
                bool sentPacknotDownloaded = true;
                try
                {
                    string packId = _qs["packid"];
                    if (packId != null)
                    {
                        // The pack id arrives double-encoded and is decoded before the UI handler
                        // lookup.
                        packId = UrlUtility.DoubleDecode(packId);
                        RooPackUIHandler uihandler = UIHandlerFactory.Instance.GetUIHandler(packId) 
                            as RooPackUIHandler;
                        if (uihandler != null)
                        {
                            if ((uihandler.LatestPath != null) && (uihandler.LatestPath.Trim() != string.Empty))
                            {
                                string thumbnailSmallPath = Path.Combine(uihandler.LatestPath, 
                                    "thumbnail-small.jpg");
                                if (File.Exists(thumbnailSmallPath))
                                {
                                    pngPath = thumbnailSmallPath;
                                    sentPacknotDownloaded = false;
                                }
                                else
                                {
                                    //not present in the package itself
                                    //try the DeviceMelsatia location
                                    Subscription packageInfo = DeviceStoreManager.Instance.GetSubscriptionById(packId);
                                    // Reached only when the package folder has no small thumbnail
                                    // of its own.
                                    if (packageInfo.LastUpdatedTime > DateTime.MinValue)
                                    {
                                        pngPath = Path.Combine(Path.Combine(MelsatiaSettings.Instance.WebRoot, "images"),
                                                           "WebPackBeforeUpdate.jpg");
                                        sentPacknotDownloaded = false;
                                    }
                                }
                            }
                        }
                    }
                }
                catch
                {
                }
				
                if (sentPacknotDownloaded)
                {
                    pngPath = Path.Combine(
                        Path.Combine(MelsatiaSettings.Instance.WebRoot, @"images"),
                        "WebPackNotDownloaded.jpg");
                }
                // page always holds a path here, because the fallback image fills in every case
                // where nothing else was chosen.
                page = pngPath;
                break;

                // serve images
                case "/images":
				// Images are served from WebRoot\images through the same checked combine as the
				// other file routes.
				string imagePath = _qs["filePath"];
				if(null == imagePath)
				{
					conn.WriteBlankPage();
					return true;
				}

                page = CombineUnderBase(System.IO.Path.Combine(MelsatiaSettings.Instance.WebRoot, @"images"), imagePath);
                break;

                // serve html.
                case "/html":
				// HTML files are resolved directly under the web root.
				string htmlPath = _qs["filePath"];
				if(null == htmlPath)
				{
					conn.WriteBlankPage();
					return true;
				}
				page = CombineUnderBase(MelsatiaSettings.Instance.WebRoot, htmlPath);
                break;

                // serve ActiveX
                case "/activex":
				// ActiveX files are served from WebRoot\activex.
				string activeXPath = _qs["filePath"];
				if(null == activeXPath)
				{
					conn.WriteBlankPage();
					return true;
				}
				page = CombineUnderBase( System.IO.Path.Combine(MelsatiaSettings.Instance.WebRoot, "activex"), activeXPath);
                break;

                // serve non - html web page
                case "/page":
				// Streams a stored item through ProcessPageRequest and records a PageMsg tracker
				// event whose Found flag shows whether SendData completed.
				string name = _qs["name"];
				string searcherid = _qs["searcherid"];
				string chunkid = _qs["chunkid"];
                string url = _qs["url"];
                // url and searcherid arrive double-encoded; name and chunkid are used exactly as
                // received.
                url = UrlUtility.DoubleDecode(url);
                searcherid = UrlUtility.DoubleDecode(searcherid);

				// A blank page is written only when both name and chunkid are missing; if just one
				// of them is present, the request still goes on to SendData.
				if(null == name && null == chunkid)
				{
					conn.WriteBlankPage();
					return true;
				}
                // The subscription lookup uses the decoded searcherid before the "all" rule below
                // can clear it.
                Subscription subInfo = DeviceStoreManager.Instance.GetSubscriptionById(searcherid);
                
                string allStr = _qs["all"];
                // searcherid "0" together with all=true becomes null; if no subscription was
                // found, the event then carries a null pack name.
                if (searcherid == "0" && allStr == "true")
                    searcherid = null;

                MessageImpl pageMessage = new MessageImpl("Melsatia.MiscTrackerEvent", (int)MiscMessageType.PageMsg);
                pageMessage.Description = "Page message";
                pageMessage.CheckStateEquality = true;

                string currentPackrName;
                if (subInfo != null)
                    currentPackrName = subInfo.Name;
                else
                    currentPackrName = searcherid;

                // Event state is the current UTC tick count as a string, the pack name or searcher
                // id, and the original query string.
                PageMsgState pageState = new PageMsgState(DateTime.UtcNow.Ticks.ToString(), currentPackrName, _qs.OriginalQueryString);
                pageMessage.State = pageState;

                // HTML is the fallback content type when the stored item has none; originalURL is
                // null for this route.
                if (SendData(name, chunkid, conn, Connection.HTMLCONTENTTYPE, url, null, 
							new ProcessDelegate(ProcessPageRequest)))
                {
                    pageState.Found = true;
                    MiscTrackerEventService.Instance.Send(pageMessage);
					 return true;
                }
                
				// unable to send any data, write error and return
				conn.WriteErrorAndClose(404, rm.GetString("noPage", Resource.Instance.CurrentCulture), _headers);
                pageState.Found = false;
                MiscTrackerEventService.Instance.Send(pageMessage);
                return true;

                // rewritten html.
                case "/rewrite":
                // A missing type yields a blank page; a type that is present but unknown falls to
                // the inner default error page.
                if (_qs["type"] == null)
				{
					conn.WriteBlankPage();
					return true;
				}
				switch (_qs["type"])
				{
                    // image from package store
					case "img":
					// Images are stored under the item name plus "_image"; they are streamed
					// without post-processing, with IMGCONTENTTYPE as the fallback type.
					string nm = _qs["name"];
					string chunk_id = _qs["chunkid"];
					if(!SendData(nm + "_image", chunk_id, conn, Connection.IMGCONTENTTYPE, null, null, null))
					{
						conn.WriteErrorAndClose(404, rm.GetString("noPage", Resource.Instance.CurrentCulture), _headers);
					}
					return true;

                    // html from package store
					case "html":

                    // Holds the UTF-8 decoded url; it links to the online page in the
                    // not-available-offline reply and is the banner's original URL.
                    string messageWillNotBePosted = string.Empty;              

					nm = _qs["name"];
					chunk_id = _qs["chunkid"];
					url = _qs["url"];
					byte[] b = null;

					// decode the url
					if (null != url)
					{
						messageWillNotBePosted = UrlUtility.UrlDecode(url, Encoding.UTF8);
					}
					else
					{
						messageWillNotBePosted = string.Empty;
					}

                    // A state is attached to this event only on the click-through path below, and
                    // only when the url lookup returned a non-null url.
                    MessageImpl rwMessage = new MessageImpl("Melsatia.MiscTrackerEvent", (int)MiscMessageType.RewriteMsg); ;
                    rwMessage.Description = "Rewrite message";


                    // internal content clickthrough case
					// clickthroughs within packages call rewriter with just url
					if (nm == null && chunk_id == null)
					{
						// if no url, then we have nothing
						if (url == null)
						{
							conn.WriteBlankPage();
							return true;
						}

                        // Looks up the chunk id and package name from the URL index; the url
                        // returned is the decoded, anchor-stripped and query-escaped form, not the
                        // raw parameter.
                        url = HandleInternalClickThroughs(url, out chunk_id, out nm);
                        if (url != null)
                        {

                            rwMessage.State = new RewriteMsgState(DateTime.UtcNow.Ticks.ToString(), _qs.OriginalQueryString);
                        }

					}

					// send the actual melsatia data.
					if (nm != null && chunk_id != null)
					{
						// Uses the external content type as the fallback; the caller receives
						// SendData's result directly.
						return SendData(nm, chunk_id, conn, Connection.EXTERNAL_CONTENT_TYPE, url, 
							messageWillNotBePosted, new ProcessDelegate(ProcessHtmlRewrite));
					}

					// not able to go internall and could not find the page, so flip to online 	
					if(b == null && messageWillNotBePosted != string.Empty)	
					{
						// Reached when no package item was identified but a url was supplied:
						// shows the offline error with a link to it, and sends the rewrite event
						// with Found false only if a state was attached.
						SendErrorResponse(conn, messageWillNotBePosted);
                        if(null != rwMessage.State)
                        {
                            RewriteMsgState msgState = rwMessage.State as RewriteMsgState;
                            msgState.Found = false;
                            MiscTrackerEventService.Instance.Send(rwMessage);
                        }
					}
					else
					{
                        // No url was given, so an invalid-request page is written with status 200.
                        conn.WriteEntireResponseFromString(200, Connection.HTMLCONTENTTYPE, new MelsatiaErrorRH().GetErrorPage(200,
                            rm.GetString("InvalidRequestHeading", Resource.Instance.CurrentCulture),
                            String.Format(rm.GetString("InvalidRequest", Resource.Instance.CurrentCulture))), false);
					}
					return true;

                    // form action
					case "action":
                        // Form actions inside cached pages only produce an informational page with
                        // status 200.
                        conn.WriteEntireResponseFromString(200, Connection.HTMLCONTENTTYPE, new MelsatiaErrorRH().GetErrorPage(200,
                            String.Format(rm.GetString("FormActionRequest", Resource.Instance.CurrentCulture))), false);
					return true;

                    //browse in application links
                    case "site":
                        // subid is double-decoded and used to look up a cached browse URL; a
                        // missing id or URL throws, and the exception leaves SendResponse.
                        string subId = _qs["subid"];
                        if (null == subId)
                            throw (new Exception("invalid request"));

                        string subidDecode = UrlUtility.DoubleDecode(subId);
                        string redirectURL = BrowseUICache.Instance.GetBrowseUIUrl(subidDecode);
                        if (redirectURL == null || redirectURL == string.Empty)
                            throw (new Exception("not found"));

                        // Searchers for this subscription are created before the client is
                        // redirected to its browse URL.
                        SubscriptionBUI.Instance.CreateSearchers(subidDecode, false);
                        conn.WriteRedirect(redirectURL);
                        return true;
                    // Unknown rewrite types get the same invalid-request page as unknown routes.
                    default:
                        // invalid request
                        conn.WriteEntireResponseFromString(200, Connection.HTMLCONTENTTYPE, new MelsatiaErrorRH().GetErrorPage(200,
                        rm.GetString("InvalidRequestHeading", Resource.Instance.CurrentCulture),
                            String.Format(rm.GetString("InvalidRequest", Resource.Instance.CurrentCulture))), false);
					return true;
				}

            // serve up favicon
            case "/favicon.ico":
                // The favicon path is fixed, so this route never reaches the empty-page error.
                page = System.IO.Path.Combine(System.IO.Path.Combine(MelsatiaSettings.Instance.WebRoot, @"images"), @"melsatia.ico");
                break;

            // cleanup . used when simulator starts, to cleanup residual state
            case "/cleanup":
                // The DeviceWebServer.Cleanup result is reported with WriteErrorAndClose: 200 on
                // success and 500 on failure.
                if (DeviceWebServer.Cleanup() == true)
                    conn.WriteErrorAndClose(200, "Cleaned up", _headers);
                else
                    conn.WriteErrorAndClose(500, "Error in cleaning up", _headers);
                return true;

                // Shutdown . resets the server.
            case "/shutdown":
                // The shutdown page is read completely into memory so it can be written before the
                // event fires.
                page = System.IO.Path.Combine(MelsatiaSettings.Instance.WebRoot, @"shutdown_mobile.html");
                StreamReader tr = new StreamReader(page);
                string temp = tr.ReadToEnd();
                tr.Close();

                // ops is true whenever an "ops" parameter is present, whatever its value; handlers
                // receive it as their only argument.
                bool ops = false;
                if (_qs["ops"] != null)
                    ops = true;

                conn.WriteEntireResponseFromString(200, Connection.HTMLCONTENTTYPE, temp, false); // will shutdown browser
                // we need to send the page, then send a message that will shut us down
                if (shutDownHandler != null)
                    shutDownHandler(ops);
                return true;

            //All Tags Listing Page
            case "/alltags":
                // tsi and ttd are passed to GetAllTags unchanged and may be null.
                string tagSelection = _qs["tsi"];
                string tagPageDirection = _qs["ttd"];

                //initialise the category
                SubscriptionBUI.Instance.FillCategoryInfo();
                // do any initializations here needed for html
                html = AllTagsHtml.strHtml;
                iMax = 0;
                displayString = SubscriptionBUI.Instance.GetAllTags(tagSelection, tagPageDirection, ref iMax);

                //Replace all placeholders in template with actual content
                html = html.Replace(AllTagsHtml.tagsContent, displayString);

                //Get Paginationtext
                if (iMax > 0)
                {
                    // Pagination is filled in only when GetAllTags reports a positive count;
                    // otherwise the template keeps its placeholder text.
                    pageStart = SubscriptionBUI.Instance.GetPaginationText("tag", ""); //For all packs display no tagtext
                    html = html.Replace(AllTagsHtml.ReplacePaginationText, pageStart);
                }
                
                conn.WriteEntireResponseFromString(200, Connection.HTMLCONTENTTYPE, html, false);
                return true;

            //All Websites Listing Page
            case "/allwebsites":
                // The tag filter is double-decoded when present; an empty tag lists all sites and
                // hides the show-websites link.
                string tag = "";
                if (_qs["tagText"] != null)
                {
                    tag = _qs["tagText"];
                    tag = UrlUtility.DoubleDecode(tag);
                }

                // ssi, std and ssrt are passed through unchanged and may be null, unlike the fixed
                // values the main page uses.
                linkSelection = _qs["ssi"];
                perpageLK = _qs["std"];
                pageEnd = _qs["ssrt"];

                //initialise the category
                SubscriptionBUI.Instance.FillCategoryInfo();
                
                // do any initializations here needed for html
                html = AllWebSitesHtml.strHtml;
                iMax = 0;
                displayString = SubscriptionBUI.Instance.GetAllWebsites(tag, linkSelection, perpageLK, pageEnd, 
                    ref iMax);

                //Replace all placeholders in template with actual content
                html = html.Replace(AllWebSitesHtml.sitesContent, displayString);
                if (tag == null || tag == "")
                    html = html.Replace(AllWebSitesHtml.showWebsitesLink, "false");//not required while viewing all
                else
                    html = html.Replace(AllWebSitesHtml.showWebsitesLink, "true");

                //Get Paginationtext
                if (iMax > 0)
                {
                    pageStart = SubscriptionBUI.Instance.GetPaginationText("site", tag);
                    html = html.Replace(AllWebSitesHtml.ReplacePaginationText, pageStart);
                    // The all-tags link is shown only when at least one site was listed.
                    html = html.Replace(AllWebSitesHtml.seeAllTagsLink, "true"); 
                }
                else
                    html = html.Replace(AllWebSitesHtml.seeAllTagsLink, "false");
                
                conn.WriteEntireResponseFromString(200, Connection.HTMLCONTENTTYPE, html, false);
                return true;
            //proxy
            //CASE OBSOLETED
            case "/proxy":
                // Always answers with a blank page, whatever the query.
                conn.WriteBlankPage();
                return true;
                //serve static full pages
            case "/license":
                // License files are resolved directly under the web root through the checked
                // combine.
                string filePath = _qs["filePath"];
                if (null == filePath)
                {
                    conn.WriteBlankPage();
                    return true;
                }
                page = CombineUnderBase(MelsatiaSettings.Instance.WebRoot, filePath);
                break;
                //All Webpackages Listing Page
            case "/allwebpacks":
                // do any initializations here needed for html
                html = AllWebPacksHtml.strHtml;

                // psi, ptd, cat and psrt are passed through unchanged; cat also keys the
                // pagination text.
                selection = _qs["psi"];
                perpage = _qs["ptd"];
                string categoryId = _qs["cat"];
                pageEnd = _qs["psrt"];

                //initialise the category
                SubscriptionBUI.Instance.FillCategoryInfo();
                // do any initializations here needed for html
                iMax = 0;
                displayString = SubscriptionBUI.Instance.GetAllWebpacks(selection, perpage, categoryId, pageEnd, 
                    ref iMax);

                //Replace all placeholders in template with actual content
                html = html.Replace(AllWebPacksHtml.packsContent, displayString);

                //Get Paginationtext
                if (iMax > 0)
                {
                    // As on the other listing pages, pagination text is added only for a positive
                    // count.
                    pageStart = SubscriptionBUI.Instance.GetPaginationText("pack", categoryId);
                    html = html.Replace(AllWebPacksHtml.ReplacePaginationText, pageStart);
                }
                conn.WriteEntireResponseFromString(200, Connection.HTMLCONTENTTYPE, html, false);
                return true;
                //Device specific css request
            case "/cssfordevice":
                // Picks smartphone.css on the SmartPhone platform and pocketpc.css on every other
                // platform, from WebRoot\css.
                Utils.DevicePlatform platform = Utils.GetPlatformType();
                
                if (platform == Utils.DevicePlatform.SmartPhone)
                {
                   cssPath = "smartphone.css";
                }
                else 
                {
                   cssPath = "pocketpc.css";
                }

                page = System.IO.Path.Combine(System.IO.Path.Combine(MelsatiaSettings.Instance.WebRoot,
                    @"css"), cssPath);
                break;

            // Unknown routes get an invalid-request error page written with status 200, not 404.
            default:
                conn.WriteEntireResponseFromString(200, Connection.HTMLCONTENTTYPE, new MelsatiaErrorRH().GetErrorPage(200,
                    rm.GetString("InvalidRequestHeading", Resource.Instance.CurrentCulture),
                    String.Format(rm.GetString("InvalidRequest", Resource.Instance.CurrentCulture))), false);
                return true;
			}

			// write the page back
			if (page == string.Empty)
			{
                // page is empty only when CombineUnderBase rejected the requested path; the error
                // page is written with an empty content type.
                conn.WriteEntireResponseFromString(200, string.Empty, new MelsatiaErrorRH().GetErrorPage(200,
                    rm.GetString("CannotProceedHeader", Resource.Instance.CurrentCulture),
                    rm.GetString("CannotProceed", Resource.Instance.CurrentCulture)), false);
                return true;
			}

			// Every route that breaks out of the switch ends here with a non-empty path.
			conn.WriteEntireResponseFromFile(page, false);
			return true;
		}

		#region utility methods
		// Combines a requested relative path with its base folder; returns string.Empty
		// when the path is rooted or would leave the base folder.
		private static string CombineUnderBase(string baseDir, string relativePath)
		{
			// Rejects rooted paths and any path containing a colon, which rules out drive letters
			// and stream names; a null path would throw, which is why callers test for null first.
			if (Path.IsPathRooted(relativePath) || relativePath.IndexOf(':') != -1)
				return string.Empty;
			// depth counts the folders entered so far; dropping below zero means ".." would climb
			// above baseDir.
			int depth = 0;
			// Both separators are split on. Example: "a/../b" goes 1, 0, 1 and is accepted;
			// "a/../../b" goes 1, 0, -1 and is rejected.
			foreach (string part in relativePath.Split('\\', '/'))
			{
				if (part == "..")
				{
					if (--depth < 0)
						return string.Empty;
				}
				else if (part.Length > 0 && part != ".")
				{
					depth++;
				}
			}
			// Empty parts and "." leave depth unchanged, so "./x" and "a//b" are accepted and the
			// original text is combined as given.
			return System.IO.Path.Combine(baseDir, relativePath);
		}

		/// <summary>
		/// Reads the whole file, replaces every occurrence of findWhat and returns the result; the
		/// file on disk is not changed.
		/// </summary>
		private string ChangeFileContents(string fileName, string findWhat, string replaceWith)
		{
			System.IO.StreamReader sr = new StreamReader(fileName);
			string r = sr.ReadToEnd();
			sr.Close();
			r = r.Replace(findWhat, replaceWith);
            return r;
		}

		// used for error page
		private bool SendErrorResponse(Connection conn, string url)
		{
			//send deviceweb error page msg
            MelsatiaErrorRH errorRH = new MelsatiaErrorRH();
            // The link text is the url passed through TruncateString with 50 and then
            // HTML-encoded, while the href uses the full encoded url.
            string siteName = url;
            siteName = HttpUtility.HtmlEncode(Utils.TruncateString(url, 50));
            string errMsg = new StringBuilder(errorRH.GetErrorPage(200, 
                rm.GetString("PageNotFound", Resource.Instance.CurrentCulture),
                String.Format(rm.GetString("NotAvailableOffline", Resource.Instance.CurrentCulture), " <a href=\"" + HttpUtility.HtmlEncode(url) + "\" >" + siteName + "</a>"))).ToString();
            // Encoded as UTF-8 and sent with status 200 and the HTML content type.
            byte[] errBytes = Encoding.UTF8.GetBytes(errMsg);
            conn.WriteEntireResponseFromBytes(200, Connection.HTMLCONTENTTYPE, errBytes, false);

			// Always returns true; callers never see a failure from it.
			return true;
		}

        /// <summary>
        /// Formats a header line such as "Content-Type: text/html" from the given type.
        /// </summary>
        private string CreateContentTypeHeader(string contentType)
        {
            return string.Format("Content-Type: {0}", contentType);
        }

        // Since packagenames can be embedded in the query string and needed for future URL handling 
        // we add it to the HTML
        private byte[] AddPackageInfoToHTML(byte[] data, string packageName)
        {
            // Copies data into m_pageBuffer one byte at a time and splices name=PKG&chunkid= in
            // after each rewrite prefix; counter is the write position in the output.
            int counter = 0;
            bool replaced = false;

            // ASCII encoding replaces any non-ASCII character of the package name with '?'.
            byte[] packName = Encoding.ASCII.GetBytes(packageName);
            // The most bytes a single splice can write, used to grow the buffer before copying.
            int replaceStringLength = REWRITE_HTML.Length + CHUNKID.Length + NAME.Length + packName.Length + 1;
            int replaceSrcImageLength = REWRITE_IMAGE.Length + CHUNKID.Length + NAME.Length + packName.Length + 1;

            // allocate a buffer to hold the result. Since we are only changing a bit we just need to add
            // a bit extra
            if (m_pageBuffer == null)
            {
                // The first allocation is 1.2 times the input, e.g. 10,000 bytes gives 12,000; a
                // buffer kept from an earlier call is reused as it is and grown below when needed.
                m_pageBuffer = new byte[(long)(data.Length * 1.2)];
            }

            // careful with the loop boundary conditions. don't want to go off the end of the array
            for (int i = 0; i < data.Length - 1; i++)
            {
                // The prefixes are only tested at positions holding '/' followed by 'w', so they
                // are found only where they begin with those two bytes.
                char c1 = (char)data[i];
                char c2 = (char)data[i + 1];
                if (c1 == '/' && c2 == 'w')
                {
                    if (Utils.ByteArrayStartsWith(data, i, REWRITE_HTML))
                    {
                        replaced = true;
                        // Grows to 1.2 times the needed size and copies the bytes written so far,
                        // keeping room for the whole splice.
                        if (counter + replaceStringLength > m_pageBuffer.Length)
                        {
                            byte[] tempbuffer = new byte[(int)((counter + replaceStringLength) * 1.2)];
                            Array.Copy(m_pageBuffer, 0, tempbuffer, 0, m_pageBuffer.Length);
                            m_pageBuffer = tempbuffer;
                        }

                        Array.Copy(data, i, m_pageBuffer, counter, REWRITE_HTML.Length);
                        // Trace: after the prefix, counter moves back three so "id=" is
                        // overwritten, giving "...type=html&name=PKG&chunkid=" followed by the
                        // original id value.
                        counter += REWRITE_HTML.Length - 3; // dont include id= 
                        Array.Copy(NAME, 0, m_pageBuffer, counter, NAME.Length);
                        counter += NAME.Length;
                        Array.Copy(packName, 0, m_pageBuffer, counter, packName.Length);
                        counter += packName.Length;
                        Array.Copy(CHUNKID, 0, m_pageBuffer, counter, CHUNKID.Length);
                        counter += CHUNKID.Length;
                        // Skips the rest of the matched prefix; the loop's i++ then lands on the
                        // first byte of the id value, which is copied normally.
                        i += (REWRITE_HTML.Length - 1);
                    }
                    else if (Utils.ByteArrayStartsWith(data, i, REWRITE_IMAGE))
                    {
                        replaced = true;
                        if (counter + replaceSrcImageLength > m_pageBuffer.Length)
                        {
                            byte[] tempbuffer = new byte[(int)((counter + replaceSrcImageLength) * 1.2)];
                            Array.Copy(m_pageBuffer, 0, tempbuffer, 0, m_pageBuffer.Length);
                            m_pageBuffer = tempbuffer;
                        }

                        Array.Copy(data, i, m_pageBuffer, counter, REWRITE_IMAGE.Length);
                        counter += REWRITE_IMAGE.Length - 3;// dont include id=
                        Array.Copy(NAME, 0, m_pageBuffer, counter, NAME.Length);
                        counter += NAME.Length;
                        Array.Copy(packName, 0, m_pageBuffer, counter, packName.Length);
                        counter += packName.Length;
                        Array.Copy(CHUNKID, 0, m_pageBuffer, counter, CHUNKID.Length);
                        counter += CHUNKID.Length;

                        i += (REWRITE_HTML.Length - 2);
                    }
                }

                // Bytes outside a match are copied as they are; the buffer grows right after a
                // write that fills it, so the next write always has room.
                if (!replaced)
                {
                    m_pageBuffer[counter++] = (byte)c1;
                    if (counter >= m_pageBuffer.Length)
                    {
                        byte[] tempbuffer = new byte[(int)(counter * 1.2)];
                        Array.Copy(m_pageBuffer, 0, tempbuffer, 0, m_pageBuffer.Length);
                        m_pageBuffer = tempbuffer;
                    }
                }
                else
                {
                    // Clears the flag so that only the byte that started a match is left uncopied.
                    replaced = false;
                }
            }

            // The loop stops one byte early to keep data[i + 1] in range, so the final byte is
            // copied here; data must therefore be non-empty.
            m_pageBuffer[counter] = data[data.Length - 1];
            counter++;

            // Returns a copy exactly counter bytes long, because m_pageBuffer is kept for reuse
            // and is usually longer.
            byte[] returnBuffer = new byte[counter];
            Buffer.BlockCopy(m_pageBuffer, 0, returnBuffer, 0, counter);
            return returnBuffer;
        }

        // If the request is within a package, we use this to determine the chunkid and package-
        // name that it belongs to. This has to hit disk to parse the URL
        string HandleInternalClickThroughs(string url, out string chunkid, out string packagename)
        {
            // Both outputs start as null and stay null when nothing is found or an exception
            // occurs before they are set.
            packagename = null;
            chunkid = null;
            try
            {
                // Decoding is followed by cutting off the '#' anchor, but only when '#' is not the
                // first character, and by escaping query syntax so the url is searched as literal
                // text.
                url = UrlUtility.UrlDecode(url, Encoding.UTF8);
                // get rid of anchors to start with.
                int pos = url.IndexOf('#');
                if (pos > 0)
                {
                    url = url.Substring(0, pos);
                }
                url = QueryParser.Escape(url);
                // the searcher of all packages, which only the main page makes otherwise
                SubscriptionBUI.Instance.CreateSearchers(null, false);
                // Searches the URL index across all packages; an empty hit list makes Doc(0)
                // throw, and the catch below logs that exception.
                Hits h = AccessLucene.Searcher.Instance.MultiIndexUrlSearcher(url, null);

                if (h != null)
                {
                    // The first hit's store id may carry the package after a delimiter: for
                    // example "1234" + delimiter + "pkgA" splits into chunk "1234" and package
                    // "pkgA".
                    chunkid = h.Doc(0).Get(LuceneFieldConstants.STORE_ID);

                    int pos1 = chunkid.IndexOf(LuceneFieldConstants.PACKAGE_NUMBER_DELIMITER);
                    if (pos1 > 0)
                    {
                        // A delimiter at position 0 or a missing one leaves the whole value as the
                        // chunk id and the package name is looked up from the hit instead.
                        packagename = chunkid.Substring(pos1 + 1);
                        chunkid = chunkid.Substring(0, pos1);
                    }
                    else
                    {
                        // There might be a situation where we can't tell what searcher the url came from because it didnt
                        // have the PACKAGE_NUMBER_DELIMITER appended
                        packagename = AccessLucene.Searcher.Instance.GetSearcherName(h.Id(0), null);
                    }
                }
            }
            catch (OutOfMemoryException ex)
            {
                // Out-of-memory is passed on to the caller; every other exception is logged and
                // the escaped url is returned.
                throw ex;
            }
            catch (Exception e)
            {
                LOG.Error("Exception in urlSearch", e);
            }
            return url;//could be null or empty.
        }

        //Inserts a tiny header for every html requested from the melsatia store
        private string CreateCopyrightHeader(string originalURL, Encoding encoding)
        {
            // The url is HTML-encoded before formatting so that it is inserted into the banner's
            // link as text.
            originalURL = HttpUtility.HtmlEncode(originalURL);
            string cr = string.Format(rm.GetString("CopyRight_DeviceHeader", 
                Resource.Instance.CurrentCulture), originalURL);
            byte[] tempBuff = encoding.GetBytes(cr);
            string tempCR = encoding.GetString(tempBuff, 0, tempBuff.Length);

            // Round-trips the banner through the page's encoding; if any character is lost (for
            // example replaced by '?'), the plain default banner is used so the page is not
            // corrupted.
            if (!tempCR.Equals(cr))//that means encoding strips away the currency sign but accepts others.
            {
                cr = string.Format(DEFUALT_COPYRIGHT_HEADER, originalURL);
            }
            return cr;
        }

        /// <summary>
        /// Only acts when the content type contains "html", ignoring case; other or empty types
        /// leave data untouched, and SendData then applies its default type.
        /// </summary>
        private void ProcessPageRequest(ref byte[] data, string packagename, string chunkid,
                                    ref string content_type, bool addHeader, string url, string originalURL, PackageStoreContent psContent)
        {
            if (content_type == null || content_type == string.Empty)
                return;
            
            if(content_type.ToLower().IndexOf("html") != -1)
            {
                // Splices package info into rewrite links, then decodes with the charset named in
                // content_type for the string edits below.
                byte[] newdata = AddPackageInfoToHTML(data, packagename);
                Encoding encoding = Utils.GetEncoding(content_type);
                string html = encoding.GetString(newdata, 0, newdata.Length);

                //hack for getting images in browseui pages
                html = html.Replace("?type=img&id=", "?type=img&name=" + packagename + "&chunkid=");

                // addHeader is SendData's FirstCall, so a multi-piece item gets the banner only
                // once, on its first piece.
                if(addHeader)
                {
                    string doctypetag = Utils.ExtractDoctypeTagFromHTML(html);
                    // The doctype tag is placed first, so the banner follows it.
                    html = doctypetag + CreateCopyrightHeader(url, encoding) + html;
                }

                // When a txtSearch term is present, the query words are highlighted in the page;
                // any failure other than out-of-memory is logged and the page is sent without
                // highlighting.
                if (_qs["txtSearch"] != null)
                {
                    try
                    {
                        string strSearch = UrlUtility.DoubleDecode(_qs["txtSearch"]);
                        string[] searchWords = AccessLucene.Searcher.Instance.GetParsedQuery(Utils.ReplaceNonAlphaNum(strSearch), string.Empty);
                        Highlighter h = new Highlighter();
                        html = h.pageProcess2(html, searchWords, packagename);
                    }
                    catch (OutOfMemoryException ex) { throw ex; }
                    catch (Exception e)
                    {
                        LOG.Error(string.Format("Could not highlight: {0}, Pkg: {1}, ChunkId: {2}, Url: {3}",
                            _qs["txtSearch"], packagename, chunkid, url), e);
                    }
                }

                // Re-encoding can change the byte count, which is why SendData drops
                // Content-Length for processed multi-piece items.
                data = encoding.GetBytes(html);
            }
        }

        // hook for any processing we need to do for an external page
        // Only return the HTML header information if the HTML is being requested from the store
        // CSS and other requests should not return this.
        private void ProcessHtmlRewrite(ref byte[] data,
                                        string packagename,
                                        string chunkid,
                                        ref string content_type,
                                        bool addHeader,
                                        string url,
                                        string originalURL,
                                        PackageStoreContent psContent)
        {
            // The encoding comes from the charset in content_type and is used to decode and
            // re-encode the text cases below.
            Encoding encoding = Utils.GetEncoding(content_type);

            // Empty types and any type containing "ext/" (text/html, text/css and similar) are
            // processed; other types such as images are sent unchanged.
            if(content_type == null || content_type == string.Empty || content_type.IndexOf("ext/") != -1)
            {
                byte[] newdata = AddPackageInfoToHTML(data, packagename);
                string html = encoding.GetString(newdata, 0, newdata.Length);

                //hack for getting images in browseui pages
                html = html.Replace("?type=img&id=", "?type=img&name=" + packagename + "&chunkid=");
         
                // Everything we get with no content type we assume to be html. Why keep adding all the wierd extensions ..
                // this is not a browser!
                if (content_type == null || content_type == string.Empty || content_type.IndexOf("ext/html") != -1)
                {
                    if (addHeader)
                    {
                        // A state is attached to this event only when a url was given, and the
                        // event is sent only after the banner has been added.
                        MessageImpl rwMessage = new MessageImpl("Melsatia.MiscTrackerEvent", (int)MiscMessageType.RewriteMsg); ;
                        rwMessage.Description = "Rewrite message";

                        if (url != null)
                        {

                            rwMessage.State = new RewriteMsgState(DateTime.UtcNow.Ticks.ToString(), _qs.OriginalQueryString);
                        }

                        // Items tagged with frames "yes" get no banner and no event.
                        string framesOn = psContent.getTag("frames");
                        if (framesOn != "yes")
                        {

                            string doctypetag = Utils.ExtractDoctypeTagFromHTML(html);
                            // The banner links to originalURL, the decoded url from the request,
                            // not to the escaped search url.
                            html = doctypetag + CreateCopyrightHeader(originalURL, encoding) + html;
                            if(null != rwMessage.State)
                            {
                                RewriteMsgState msgState = rwMessage.State as RewriteMsgState;
                                msgState.Found = true;
                                MiscTrackerEventService.Instance.Send(rwMessage);
                            }
                        }
                    }

                    // Empty or HTML types are re-encoded after the edits; other text types get the
                    // spliced bytes without banner changes.
                    data = encoding.GetBytes(html);
                }
                else
                {
                    // not html. just send as is
                    data = newdata;
                }
            }
        }

        /// <summary>
        /// Streams one stored item to conn and returns true only when every piece was written; any
        /// exception, including invalid content, is swallowed and turned into false.
        /// </summary>
        private bool SendData(string packagename, string chunkid, Connection conn, string defaultContentType,
            string url, string originalURL, ProcessDelegate process)
        {
            PackageStoreContent psContent = null;
            // The item's total length from the first piece; it is then changed to the
            // Content-Length value sent with the reply.
            int NEED_CONTENT_LENGTH = 0;
            bool FirstCall = true;
            bool MoreData = false;
            long startOffset = 0;
            // The offset the first piece reports; it is added to every later read position.
            int startPos = 0;
            string content_type = string.Empty;
            try
            {
                // The package stays locked for the whole streaming loop, and the finally block
                // unlocks it even after an exception.
                PackageStoreManager.Instance.LockPackage(packagename);

            do
            {
				  // Example: with DataLength 300,000 and a threshold of 131,072, startOffset runs
				  // 131,072, 262,144, 300,000, so MoreData is true, true, false.
				  psContent = PackageStoreManager.Instance.GetFileData(packagename, chunkid, startOffset + startPos, StaticPageRH.STREAM_THRESHOLD);
				  // Missing content throws, which ends the loop; if this happens on the first
				  // read, the method returns false without having written anything.
				  if(null == psContent || null == psContent.getContent())
				  {
					  throw new Exception("Invalid package store content");
				  }

                if (FirstCall)
                {
                    NEED_CONTENT_LENGTH = psContent.DataLength;
                    content_type = psContent.getContentType();
                    startPos = psContent.DataOffset; // will be nonzero only if we have an offset location
                }
                startOffset += psContent.getLength();

                if (startOffset < NEED_CONTENT_LENGTH)
                {
                    MoreData = true;
                }
                else
                {
                    MoreData = false;
                }

                byte[] data = psContent.getContent();

                // perform any specialty post-processing
                if (process != null)
                {
                    //per calle code - html/page/activex
                    process(ref data, packagename, chunkid, ref content_type, FirstCall, url, originalURL, psContent);
                }
                // Checked after the delegate ran, because a delegate may change content_type by
                // reference; an empty type falls back to the caller's default.
                if (content_type == null || content_type == string.Empty)
                {
                    // Revert back to default type
                    content_type = defaultContentType;
                }

                // A single-piece item announces its processed length, e.g. 5,000 stored bytes that
                // become 5,040 after splicing are sent with length 5,040.
                if (FirstCall && MoreData == false)
                {
                    NEED_CONTENT_LENGTH = data.Length;
                }
                else if (FirstCall && process != null)
                {
                    // Processed pieces change length: no Content-Length, the close ends the reply.
                    NEED_CONTENT_LENGTH = -1;
                }

                // FirstCall tells the connection to write the status and headers; MoreData tells
                // it whether further pieces follow.
                conn.WriteResponsePieceFromBytes(200, content_type, null, data, false,
                    FirstCall, MoreData, NEED_CONTENT_LENGTH);

                FirstCall = false;
            } while (MoreData);
            }
            catch (Exception)
            {
            }
            finally
            {
                // Runs whether the loop finished or failed, so the package never stays locked
                // after this method.
                PackageStoreManager.Instance.UnlockPackage(packagename);
            }

            // FirstCall still true means no piece was written; MoreData still true means the loop
            // stopped partway through the item; both return false.
            if(FirstCall || MoreData)
            {
                //this is can't be pakageNotfoundexception, we don't care about that
                return false;
            }
            return true;
        }
        #endregion
    }
}
