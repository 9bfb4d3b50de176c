/*
 * Serves the local web server's built-in pages and its stored package content. Process records the
 * parsed request, and SendResponse then dispatches on the lowercased path. Depending on the path
 * it sends a file from the web root, a template-merged page, a small XML or JSON reply, a redirect
 * or an error page. Stored pages and images go through SendData, which reads a chunk from the
 * package store in pieces of up to 512 KiB and passes each piece through an optional
 * ProcessDelegate before writing it. The two processors fill the package name into rewrite links,
 * add a doctype and cached-copy notice to the first piece, and can highlight search terms. Request
 * state lives in instance fields, so Process must run before SendResponse on the same instance,
 * and Clear resets the fields.
 */
using System;
using System.IO;
using System.Web;
using System.Text;
using System.IO.Compression;
using System.Net;
using System.Threading;
using System.Xml;
using log4net;
using log4net.Config;

using Melsatia.NVTemplate;
using Melsatia.Utilities;
using Melsatia.Settings;
using Melsatia.Subscriptions;
using AccessLucene;
using Melsatia.PackageStore;
using Lucene.Net.Search;
using Lucene.Net.QueryParsers;
using Melsatia.Update;
using Melsatia.MySites;
using Melsatia.WebServer;
using Melsatia.Store;
using Melsatia.Globalization;
using SylaRio;
using Melsatia.LanguageSetting;
using System.Windows.Forms;

namespace Melsatia.WebServer.Requests.Handler
{
    /// <summary>
    /// Request handler for fixed paths under the server token. Fields set by Process feed
    /// SendResponse and the processors. The page buffer is reused by successive rewrite calls while
    /// one response is streamed.
    /// </summary>
    public class StaticPageRH : IRequestHandler
    {
        /// <summary>
        /// Signature for subscribers that perform the device installation; the argument says
        /// whether to run in upgrade mode.
        /// </summary>
        public delegate void InstallMelsatia( bool upgradeMode );
        /// <summary>
        /// Raised only from InstallMelsatiaOnDevice, on a background thread, and always with false.
        /// When no handler is attached, an install request does nothing beyond its reply.
        /// </summary>
        public static event InstallMelsatia installMelsatia = null;
        /// <summary>
        /// Transforms one piece of package content before it is written. data and content_type are
        /// passed by ref so a processor can replace the bytes and the type. addheader is true only
        /// for the first piece of a chunk, and psContent gives access to that piece's tags.
        /// </summary>
        private delegate void ProcessDelegate(ref byte[] data, string packagename, 
            string chunkid, ref string content_type, 
            bool addheader,string url, string originalURL, PackageStoreContent psContent);
        /// <summary>
        /// Byte prefixes that AddPackageInfoToHTML searches for. Both end in "id=", which the
        /// rewrite drops and replaces with name=&lt;package&gt;&amp;chunkid=.
        /// </summary>
        private readonly byte[] REWRITE_HTML = Encoding.ASCII.GetBytes(MELSATIA_TOKEN +"/rewrite?type=html&id=");
        private readonly byte[] REWRITE_IMAGE = Encoding.ASCII.GetBytes(MELSATIA_TOKEN + "/rewrite?type=img&id=");
        /// <summary>
        /// Inserted after each matched prefix: NAME goes before the package name and CHUNKID after
        /// it, so the original id value becomes the chunk id.
        /// </summary>
        private readonly byte[] NAME = Encoding.ASCII.GetBytes("name=");
        private readonly byte[] CHUNKID = Encoding.ASCII.GetBytes("&chunkid=");
        /// <summary>
        /// Localised string source for every page title, message and error text in this handler.
        /// </summary>
        private Resource rm = Resource.Instance.GetResource();

        private const string LOGIN_HTML_TEMPLATE = "login.html";
        public const string SEARCH_HTML_TEMPLATE = "search.html";
        /// <summary>
        /// SEARCH_HTML_PATH and SEARCH_HTML_DIR name the same folder and differ only by the
        /// trailing separator.
        /// </summary>
        public const string SEARCH_HTML_PATH = "\\Melsatia\\browseui\\";
        public const string SEARCH_HTML_DIR = "\\Melsatia\\browseui";
        public const string SEARCH_RESULT_TEMPLATE = "searchresult.html";
        public const string NO_MELSATIA_STORAGE = "nomelsatiastorage.html";
        public const string SEARCH_HTML_ERROR_TEMPLATE = "search_error.html";
        public const string FAQ_HTML_TEMPLATE = "faqs.html";

        /// <summary>
        /// Largest number of bytes requested from the package store per read in SendData, which is
        /// 524,288 bytes. Longer chunks are streamed in several pieces.
        /// </summary>
        private const int STREAM_THRESHOLD = 512*1024;
        /// <summary>
        /// Fallback notice used by CreateCopyrightHeader when the localised notice cannot be
        /// encoded in the page's charset. {0} is the shortened, HTML-encoded URL shown as text, and
        /// {1} is the full encoded URL used as the link target.
        /// </summary>
        private const string DEFUALT_COPYRIGHT_HEADER=
            "<div width=100% style=\"border-bottom:2px solid #dedec6;color:#000;background-color:#fff;font-family:arial,sans-serif;\">" +
            "<table><tr>"+
            "<td valign=\"center\" style=\"padding:10px 0px 10px 0px;\">"+
            "<a style=\"font-size:11px;color:#06158a;text-decoration:none;padding:0 8px 0 8px;border-right:2px solid #dedec6;\" target=\"_top\" href=\"javascript: history.go(-1)\"><< Back</a>" +
            "</td><td valign=\"center\" style=\"padding:10px 0px 10px 0px;\">"+
            "<a style=\"font-size:11px;color:#06158a;text-decoration:none;padding:0 8px 0 8px;\" target=\"_top\" href=\"/melsatia/e29f1fe6/home\">Home</a>"+
            "</td><td valign=\"center\">"+
            "<div style=\"font-family:arial,sans-serif;font-size:10px;float:left;width:650px;border-left:1px solid #dedec6;padding:0 0 0 10px;\">"+
            "This is a version of {0} from your web cache in Melsatia. <br/>" +
            "Page may have changed since the time it was downloaded and some parts may not work offline. " +
            "<a style=\"color:#06158a\" target=\"_blank\" href=\"{1}\">Click here</a> to see online. <br/>" +
            "<i>Melsatia may not be affiliated with the authors of this page nor responsible for its content. " +
            "The page may be protected by copyright.</i></div>"+
            "</td>" +
            "</tr></table></div>";

        private const string ERROR_HTML_TEMPLATE = "melsatiaerr.html";
        private const string SEARCH_JS = "search.js";
        private const string SEARCH_CSS = "bs.css";
        private const string CALRONIX = "CalroNix";
        /// <summary>
        /// Path prefix of the server's own URLs, used for the EULA redirects and for building the
        /// rewrite prefixes above.
        /// </summary>
        private static readonly string MELSATIA_TOKEN =WebServer.MELSATIA_TOKEN;
        /// <summary>
        /// Static, so it is shared by all instances and only one device installation runs at a
        /// time.
        /// </summary>
        private static object installLock = new Object();
        private static readonly log4net.ILog LOG = log4net.LogManager.GetLogger(typeof(StaticPageRH));

        /// <summary>
        /// Per-request state written by Process and read by SendResponse and the processors.
        /// </summary>
        QueryString _qs;
        HttpHeaders _headers;
        string _url;
        string _requestType;
        /// <summary>
        /// Scratch buffer for AddPackageInfoToHTML. It is allocated at 1.2 times the first piece's
        /// length, is reused by later pieces of the same response and only grows, until Clear drops
        /// it.
        /// </summary>
        private byte[] m_pageBuffer = null;

        /// <summary>
        /// Drops the stored request and the page buffer. SendResponse must not run again until
        /// Process has been called, since _qs and _requestType would be null.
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
        /// Only records the request: path is ignored, and the method always returns true, leaving
        /// all work to SendResponse. requestType is lowercased here, so the case labels in
        /// SendResponse must be lowercase; a null requestType throws.
        /// </summary>
        public bool Process(QueryString qs, HttpHeaders hh, String url, String path,  string requestType)
        {
            _qs = qs;
            _headers = hh;
            _url = url;
            _requestType = requestType.ToLower();           
            return true;
        }
 
        // process static page requests
         public bool SendResponse(Connection conn)
         {
             // Each case either writes its own response and returns, or sets file and breaks.
             // After the switch, an empty file yields the invalid-request page and any other value
             // is sent as a file. /about, /help and /search return the template send result, and
             // the html rewrite with a known chunk returns SendData's result. The site rewrite
             // throws when its subscription or URL is missing, and the remaining paths return
             // true.
             String nameOfPackage;
             String file = string.Empty;

             String Url,searcherID,chunkID;

             // One tab-click message is prepared up front; only /help and /search give it a state
             // and send it.
             MessageImpl message = new MessageImpl(
                 "Melsatia.MiscTrackerEvent",
                 (int)MiscMessageType.TabClickedMsg);
             message.Description = "Tab clicked message";

             INVTemplate search = null;
             INVContextState searchResult = null;
             bool success = false;
             string eulaSigned = string.Empty;

          // _requestType was lowercased in Process, so the client's casing of the path does not
          // matter here.
          switch (_requestType)
          {
                 case "/getstarted":
                     // Fixed pages from the web root are only located here; the file itself is
                     // sent after the switch.
                     file = Path.Combine(MelsatiaSettings.Instance.WebRoot, "getstarted.html");
                     break;

                 case "/blank":
                     file = Path.Combine(MelsatiaSettings.Instance.WebRoot, "blank.html");
                     break;

                 case "/updatedsubs":
                     {
                         // Replies with an XML list of subscription IDs that have updates pending;
                         // see GetUpdatedSubscriptions.
                         byte [] response = GetUpdatedSubscriptions();
                         conn.WriteEntireResponseFromBytes(200, Connection.XMLCONTENTTYPE, response, false);
                         return true;
                     }

                 case "/installmelsatia":
                     {
                         // The install runs on its own named thread wrapped by SafeThread. The
                         // empty XML reply below is sent at once and does not wait for the device
                         // work or its message boxes.
                         SafeThread thread = new SafeThread("InstallMelsatiaOnDevice", new ThreadStart(this.InstallMelsatiaOnDevice));
                         Thread loadThread = new Thread(new ThreadStart(thread.WrapThread));
                         loadThread.Name = "InstallMelsatiaOnDevice";
                         loadThread.Start();
                         conn.WriteEntireResponseFromBytes(200, Connection.XMLCONTENTTYPE, System.Text.Encoding.UTF8.GetBytes("<Response></Response>"), false);
                         return true;
                     }

                 case "/showstatus":
                     // Only sets the server status flag; the empty XML reply just acknowledges the
                     // request.
                     conn.WebServer.WebStatus.SetWebStatus(WebStatusEnum.WS_SHOWSTATUS, String.Empty);
                     conn.WriteEntireResponseFromBytes(200, Connection.XMLCONTENTTYPE, System.Text.Encoding.UTF8.GetBytes("<Response></Response>"), false);
                     return true;

                 case "/about":
                         // Template pages put the active header menu into the context returned by
                         // NVTemplateMessagesContext.Instance and turn the breadcrumb off.
                         // NVPageRH then merges and sends the page.
                         search = new NVTemplateImpl("about_melsatia.html", true);
                         searchResult = NVTemplateMessagesContext.Instance;
                         searchResult.Context.Put("CurrentHeaderMenu", rm.GetString("NVMenu_Home", Resource.Instance.CurrentCulture));
                         searchResult.Context.Put("ShowBreadCrumb", false);
                         success = new NVPageRH().SendMergedResponse(search, searchResult, conn);
                         return success;
 
                 case "/help":
                        // Records a Help tab click, stamped with the current UTC ticks, before the
                        // page is built.
                        message.State = new TabClickedMsgState(
                        DateTime.UtcNow.Ticks.ToString(),
                        Tabtype.Help);
                         MiscTrackerEventService.Instance.Send(message);
                         search = new NVTemplateImpl("help.html", true);
                         searchResult = NVTemplateMessagesContext.Instance;
                         searchResult.Context.Put("CurrentHeaderMenu", rm.GetString("NVMenu_Help", Resource.Instance.CurrentCulture));
                         searchResult.Context.Put("ShowBreadCrumb", false);
                         success = new NVPageRH().SendMergedResponse(search, searchResult, conn);
                         return success;

                 case "/sysreq":
                         file = Path.Combine(MelsatiaSettings.Instance.WebRoot, "sysreq.html");
                         break;

                 case "/faqs":
                         file = Path.Combine(MelsatiaSettings.Instance.WebRoot, FAQ_HTML_TEMPLATE);
                         break;

                 case "/nomelsatiastore":
                         // Joined by plain concatenation rather than Path.Combine, so this path
                         // resolves only if WebRoot ends with a separator.
                         file = MelsatiaSettings.Instance.WebRoot + NO_MELSATIA_STORAGE;
                         break;

                 case "/search":
                     try
                     {
                         // A missing or empty eulasigned value, or a failed read, stores "0" so
                         // the setting exists before IsEulaSigned is consulted. The same check
                         // guards /page and /rewrite.
                         eulaSigned= DiskConfigurationManager.Instance.getCUValue("eulasigned");
                         if (eulaSigned == String.Empty || eulaSigned == null)
                             throw new Exception("Bad format");
                     }
                     catch (Exception) //If no eula.info, or entry, is not found, assume eula has not been signed
                     {
                         DiskConfigurationManager.Instance.SetCUValue("eulasigned", "0");
                     }

                     if (!Melsatia.Utilities.Utils.IsEulaSigned())
                     {
                         conn.WriteRedirect(MELSATIA_TOKEN+"/eula");
                         return true;
                     }

                      // Reached only after the EULA check passes, so a Search tab click is
                      // recorded only when the page is actually served.
                      message.State = new TabClickedMsgState(
                           DateTime.UtcNow.Ticks.ToString(),
                           Tabtype.Search);

                      MiscTrackerEventService.Instance.Send(message);

                      search = new NVTemplateImpl(SEARCH_HTML_TEMPLATE);
                      searchResult = NVTemplateMessagesContext.Instance;
                      searchResult.Context.Put("CurrentHeaderMenu", rm.GetString("NVMenu_Home", Resource.Instance.CurrentCulture));
                      searchResult.Context.Put("ShowBreadCrumb", false);
                      return new NVPageRH().SendMergedResponse(search, searchResult, conn);
 
                 case "/js":
                     // The js, css, flash, resources, images, html, activex and license cases all
                     // take a relative name from filePath. Each answers a blank page when it is
                     // absent, and otherwise joins it to its folder for the file send after the
                     // switch.
                     string jsFile = _qs["filePath"];
                     if (jsFile == null)
                     {
                         conn.WriteBlankPage();
                         return true;
                     }
                     file = Path.Combine(Path.Combine(MelsatiaSettings.Instance.WebRoot, "js"), jsFile);
                     break;
 
                 case "/resources":
                     string resource_file = _qs["filePath"];
                     if (resource_file == null)
                     {
                         conn.WriteBlankPage();
                         return true;
                     }
                     // Resource files come from the language resource folder rather than the web
                     // root.
                     file = Path.Combine(LanguageOptions.GetLanguageResourceDir(), resource_file);

                     break;


                 case "/css":
                     string cssfile = _qs["filePath"];
                     if (cssfile == null)
                     {
                         conn.WriteBlankPage();
                         return true;
                     }
                     file = Path.Combine(Path.Combine(MelsatiaSettings.Instance.WebRoot, "css"), cssfile);
                     break;

                 case "/flash":
                     string flashfile = _qs["filePath"];
                     if (flashfile == null)
                     {
                         conn.WriteBlankPage();
                         return true;
                     }
                     file = Path.Combine(MelsatiaSettings.Instance.WebRoot, flashfile);
                     break;

                 case "/packimg":
                     {
                             // Starts true so that any failure below, including a swallowed
                             // exception, ends on the not-downloaded placeholder.
                             bool NoImage = true;
                             try
                             {
                                 string s = _qs["packid"];
                                 if (s != null)
                                 {
                                     // The image chosen is thumbnail.jpg in the package's latest
                                     // folder if that file exists. Otherwise it is the
                                     // before-update image when the subscription's LastUpdatedTime
                                     // is not DateTime.MinValue, and otherwise the not-downloaded
                                     // image.
                                     s = UrlUtility.DoubleDecode(s);
                                     RooPackUIHandler rui = UIHandlerFactory.Instance.GetUIHandler(s) as RooPackUIHandler;
                                     if (rui != null && rui.LatestPath != null && rui.LatestPath.Trim() != String.Empty)
                                     {
                                         string thumbnailFile = Path.Combine(rui.LatestPath, "thumbnail.jpg");
                                         //send thumbnail if exists
                                         if (System.IO.File.Exists(thumbnailFile))
                                         {
                                             file = thumbnailFile;
                                             NoImage = false;
                                         }
                                         else
                                         {
                                             Subscription isub = StoreManager.Instance.GetSubscription(s);
                                             if(isub.LastUpdatedTime != DateTime.MinValue)
                                             {
                                                 file = Path.Combine(Path.Combine(MelsatiaSettings.Instance.WebRoot, "images"), "WebPackBeforeUpdate.jpg");
                                                 NoImage = false;
                                             }


                                         }
                                     }
                                  }
                             }
                             catch { }


                             // Also reached after a failed lookup, so this path always answers
                             // with an image file rather than an error page.
                             if (NoImage)
                             {
                                 file = Path.Combine(Path.Combine(MelsatiaSettings.Instance.WebRoot, "images"), "WebPackNotDownloaded.jpg");
                                 break;
                             }
                             break;

                     }
 
                 case "/images":
                     string imgfile = _qs["filePath"];
                     if (imgfile == null)
                     {
                         conn.WriteBlankPage();
                         return true;
                     }
                     file = Path.Combine(Path.Combine(MelsatiaSettings.Instance.WebRoot, "images"), imgfile);
                     break;
 
                 case "/html":
                     string htmlfile = _qs["filePath"];
                     if (htmlfile == null)
                     {
                         conn.WriteBlankPage();
                         return true;
                     }
                     file = Path.Combine(MelsatiaSettings.Instance.WebRoot, htmlfile);
                     break;

                 case "/activex":
                     string activexFile = _qs["filePath"];
                     if (activexFile == null)
                     {
                         conn.WriteBlankPage();
                         return true;
                     }
                     file = Path.Combine(Path.Combine(MelsatiaSettings.Instance.WebRoot, "activex"), activexFile);
                     break;

                 case "/page":
                     try
                     {
                         eulaSigned= DiskConfigurationManager.Instance.getCUValue("eulasigned");
                         if (eulaSigned == String.Empty || eulaSigned == null)
                             throw new Exception("Bad format");
                     }
                     catch (Exception) //If no eula.info, or entry, is not found, assume eula has not been signed
                     {
                         DiskConfigurationManager.Instance.SetCUValue("eulasigned", "0");
                     }   
                     
                     if (!Melsatia.Utilities.Utils.IsEulaSigned())
                     {
                         conn.WriteRedirect(MELSATIA_TOKEN+"/eula");
                         return true;
                     }
 
                     // name selects the package and chunkid the stored chunk. searcherid selects
                     // the subscription for the tracking event, and url is the page address used
                     // in the notice. The last two are decoded before use.
                     nameOfPackage = _qs["name"];
                     searcherID = _qs["searcherid"];
                     chunkID = _qs["chunkid"];
                     Url = _qs["url"];

                     Url = UrlUtility.DoubleDecode(Url);

                     searcherID = UrlUtility.DoubleDecode(searcherID);

                     // Only when both are missing is a blank page sent. With one of them present,
                     // the request goes on to SendData, which fails for an unknown package or
                     // chunk and leads to the 404 below.
                     if (nameOfPackage == null && chunkID == null)
                     {
                         conn.WriteBlankPage();
                         return true;
                     }

                     // The page event is tagged with the subscription's name when the searcher ID
                     // matches a subscription, and otherwise with the raw searcher ID, plus the
                     // original query string.
                     Subscription isubscription = StoreManager.Instance.GetSubscription(searcherID);

                     MessageImpl messsage = new MessageImpl(
                         "Melsatia.MiscTrackerEvent",
                         (int)MiscMessageType.PageMsg);

                     messsage.Description = "Page message";
                     messsage.CheckStateEquality = true;
                     PageMsgState state = null;

                     if (isubscription != null)
                     {
                         
                             state = new PageMsgState(
                             (DateTime.UtcNow).Ticks.ToString(),
                             isubscription.Name,
                             _qs.OriginalQueryString);
                    }
                    else
                    {
                        state = new PageMsgState(
                        (DateTime.UtcNow).Ticks.ToString(),
                        searcherID,
                        _qs.OriginalQueryString);

                    }
                    messsage.State = state;
                    
                    // ProcessPageRequest rewrites each HTML piece. Found on the event records
                    // whether SendData reported a complete send.
                    if (SendData(nameOfPackage, chunkID, conn, Connection.HTMLCONTENTTYPE, Url, null, new ProcessDelegate(ProcessPageRequest)))
                    {
                        state.Found = true;
                        MiscTrackerEventService.Instance.Send(messsage);
                        return true;
                    }
                    else
                    {
                        // A failed send answers 404 with the localised not-found text, and the
                        // event is still sent, with Found false.
                        conn.WriteErrorAndClose(404, rm.GetString("noPage", Resource.Instance.CurrentCulture), _headers);
                        state.Found = false;
                        MiscTrackerEventService.Instance.Send(messsage);
                        return true;
                    }

                case "/rewrite":

                    try
                    {
                        eulaSigned = DiskConfigurationManager.Instance.getCUValue("eulasigned");
                        if (eulaSigned == String.Empty || eulaSigned == null)
                            throw new Exception("Bad format");
                    }
                    catch (Exception) //If no eula.info, or entry, is not found, assume eula has not been signed
                    {
                        DiskConfigurationManager.Instance.SetCUValue("eulasigned", "0");
                    }

                    if (!Melsatia.Utilities.Utils.IsEulaSigned())
                    {
                        conn.WriteRedirect(MELSATIA_TOKEN + "/eula");
                        return true;
                    }
                    // The rewrite type selects the branch. img streams a stored image and html a
                    // stored page. action and unknown types get an error page, and site gets a
                    // redirect to the browse UI.
                    if (_qs["type"] == null)
                    {
                        conn.WriteBlankPage();
                        return true;

                    }

                    switch (_qs["type"])
                    {
                        case "img":
                            nameOfPackage = _qs["name"];

                            string chunkidForImage = _qs["chunkid"];

                            // Images are kept in a companion package named with an _image suffix.
                            // They are sent without a processor, so SendData keeps the stored
                            // Content-Length.
                            if (!SendData(nameOfPackage+"_image", chunkidForImage, conn, Connection.IMGCONTENTTYPE, null, null, null))
                                conn.WriteErrorAndClose(404, rm.GetString("noPage", Resource.Instance.CurrentCulture), _headers);
                            break;

                        case "html":

                            string originalURL = string.Empty;

                            nameOfPackage = _qs["name"];
                            chunkID = _qs["chunkid"];
                            Url = _qs["url"];
                            byte[] cache = null;

                            // originalURL is the decoded URL used for the notice, the online probe
                            // and the offline error. Url stays raw until
                            // HandleInternalClickThroughs decodes it.
                            if (Url != null)
                            {
                                originalURL = UrlUtility.UrlDecode(Url, Encoding.UTF8);
                            }
                            else
                            {
                                originalURL = string.Empty;
                            }

                            MessageImpl rewriteMessage = new MessageImpl(
                                "Melsatia.MiscTrackerEvent",
                                (int)MiscMessageType.RewriteMsg);

                            rewriteMessage.Description = "Rewrite message";

                            // With neither package nor chunk given, the URL is looked up in the
                            // search index. The event gets a state only when a URL comes back from
                            // the lookup.
                            if (nameOfPackage == null && chunkID == null)
                            {
                                if (Url == null)
                                {
                                    conn.WriteBlankPage();
                                    return true;
                                }
                                else
                                {
                                    // we are going to get the nameOfPackage and the chunkID 
                                    Url = HandleInternalClickThroughs(Url, out chunkID, out nameOfPackage);
                                    if (Url != null)
                                    {
                                        rewriteMessage.State = new RewriteMsgState(
                                            DateTime.UtcNow.Ticks.ToString(),
                                            _qs.OriginalQueryString);
                                    }
                                }
                            }

                            // The package and chunk come either from the query or from the index
                            // lookup, and SendData's result is returned as it is.
                            if (nameOfPackage != null && chunkID != null)
                            {
                                return SendData(nameOfPackage, chunkID, conn, Connection.EXTERNAL_CONTENT_TYPE, Url, 
                                    originalURL, new ProcessDelegate(ProcessHtmlRewrite));
                            }



                            // Taken when no stored copy was found and an original URL is known;
                            // with no URL the invalid-request page is shown instead.
                            if (cache == null && originalURL != string.Empty)
                            {
                                // When online, a HEAD probe resolves up to two 302 hops and the
                                // browser is redirected to the result. An empty result or an
                                // exception falls through to the offline error page.
                                if (Melsatia.Utilities.Utils.IsConnectedToInternet())
                                {
                                    try
                                    {
                                        string Redirect = GetURLToRedirect(originalURL, 0);

                                        if (Redirect != string.Empty)
                                        {
                                            conn.WriteRedirect(Redirect);
                                            return true;
                                        }
                                    }
                                    catch (Exception) { };
                                }
                                // Shows the not-available-offline page linking to the URL. The
                                // rewrite is recorded as not found only if the lookup produced a
                                // state.
                                SendErrorResponse(conn, originalURL);
                                if (rewriteMessage.State != null)
                                {
                                    RewriteMsgState state1 = (RewriteMsgState)rewriteMessage.State;
                                    state1.Found = false;
                                    MiscTrackerEventService.Instance.Send(rewriteMessage);
                                }

                                break;
                            }
                            else
                            {
                                conn.WriteEntireResponseFromString(200,
                                   Connection.HTMLCONTENTTYPE,
                                   (new MelsatiaErrorRH().GetErrorPage(200,
                                       rm.GetString("InvalidRequestHeading", Resource.Instance.CurrentCulture),
                                       String.Format(rm.GetString("InvalidRequest", Resource.Instance.CurrentCulture)))), false);
                                return true;

                            }

                    case "action":
                            conn.WriteEntireResponseFromString(200,
                                 Connection.HTMLCONTENTTYPE,
                                 (new MelsatiaErrorRH().GetErrorPage(200,
                                    String.Format(rm.GetString("FormActionRequest", Resource.Instance.CurrentCulture)))), false);
                            return true;

                        case "site":
                            // The subscription ID maps to a cached browse UI address, and
                            // searchers for it are created before the redirect. A missing subid or
                            // address throws out of SendResponse to its caller.
                            String subid, url;

                            //Get the subid and transform to browseui URL
                            subid = (string)_qs["subid"];

                            if (subid == null)
                                throw new Exception("invalid request");

                            subid = UrlUtility.DoubleDecode(subid);

                            url = BrowseUICache.Instance.GetBrowseUIUrl(subid);

                            if (url == null || url == string.Empty)
                                throw new Exception("not found");

                            SubscriptionBUI.Instance.CreateSearchers(subid, false);

                            conn.WriteRedirect(
                                url);
                            return true;



                        default:
                            conn.WriteEntireResponseFromString(200,
                                Connection.HTMLCONTENTTYPE,
                                (new MelsatiaErrorRH().GetErrorPage(200,
                                    rm.GetString("InvalidRequestHeading", Resource.Instance.CurrentCulture),
                                    String.Format(rm.GetString("InvalidRequest", Resource.Instance.CurrentCulture)))), false);
                            return true;
                    }
                    // Reached by the img branch and the offline html branch, whose responses are
                    // already written.
                    return true;

                case "/favicon.ico":
                    file = Path.Combine(Path.Combine(MelsatiaSettings.Instance.WebRoot, "images"), "melsatia.ico");
                    break;

                case "/gettags":
 
                    {
                        // Builds a JSON object Response whose member Site is an array with one
                        // object per MySites subscription, holding its Tags under value. An empty
                        // list gives a null Site.
                        Melsatia.Utilities.JSONUtils builder = new Melsatia.Utilities.JSONUtils();

                        Melsatia.Store.IStore store = StoreManager.Instance.GetLocalStore();
                        Guid sid = store.Id;
                        Subscription[] subs = StoreManager.Instance.GetSubscriptions(sid, Subscription.SubscriptionType.MySites);
                        builder.JSONWriteObjectStartElement();
                        builder.JSONWriteNameElement("Response");
 
                        builder.JSONWriteObjectStartElement();
                        builder.JSONWriteNameElement("Site");

                        if (subs != null)
                        {
                            try
                            {
                                if (subs.Length > 0)
                                {
                                    builder.JSONWriteArrayStartElement();

                                    for (int i = 0; i < subs.Length; i++)
                                    {
                                        builder.JSONWriteObjectStartElement();

                                        builder.JSONWriteNameElement("Tags");
                                        builder.JSONWriteObjectStartElement();
 
                                        // Each subscription is cast through object to Site. An
                                        // entry of another type throws InvalidCastException, which
                                        // triggers the fallback below.
                                        builder.JSONWriteNameValueElement("value", ((Melsatia.MySites.Site)(object)subs[i]).Tags);
                                        builder.JSONWriteObjectEndElement();

                                        builder.JSONWriteObjectEndElement();

                                        // Separators go only between array items, none after the
                                        // last.
                                        if (i < subs.Length - 1) builder.JSONWriteSeparator();
                                    }
                                    builder.JSONWriteArrayEndElement();
                                }
                                else
                                {
                                    builder.JSONWriteValueElement(null);
                                }
                            }
                            catch (Exception ex)
                            {
                                LOG.Error("Error getting tags ", ex);
                                // Partial output is discarded and rebuilt with Site null. The two
                                // end-object calls below close the fallback as well as the normal
                                // output.
                                builder.clear();

                                builder.JSONWriteObjectStartElement();
                                builder.JSONWriteNameElement("Response");
                                builder.JSONWriteObjectStartElement();

                                builder.JSONWriteNameElement("Site");
                                builder.JSONWriteValueElement(null);

                            }
                        }

                        builder.JSONWriteObjectEndElement();
                        builder.JSONWriteObjectEndElement();
 
                        String response = builder.JSONString;

                        // format=js wraps the URL-encoded JSON in a ShowExistingTagsCallback call,
                        // for loading as a script.
                        if (_qs["format"] == "js")
                        {
                            StringBuilder sbResponse = new StringBuilder();
                            sbResponse.Append("ShowExistingTagsCallback('" + UrlUtility.Encode(response) + "');");
                            conn.WriteEntireResponseFromString(200, Connection.TEXTCONTENTTYPE, sbResponse.ToString(), false);
                        }
                        else
                        {
                            conn.WriteEntireResponseFromString(200, Connection.TEXTCONTENTTYPE, response, false);
                        }
                        return true;
                    }

                case "/shutdown":
                    String aToken = String.Empty;

                    // Get Shutdown/Auth token from config
                    aToken = DiskConfigurationManager.Instance.getValue("Token");

                    // If the Shutdown token in config and the one sent in don't match then
                    // fall through to the invalid request page.
                    if (aToken != _qs["token"])
                    {
                        break;
                    }

                    // Stop CalroNix
                    conn.WebServer.WebStatus.SetWebStatus(WebStatusEnum.WS_STOPPING,"Shutting Down");

                    // Both outcomes leave file empty, so the reply is the invalid-request page
                    // even after the stopping status was set.
                    break;

                case "/proxy":
                    // /proxy always gets a blank page.
                    conn.WriteBlankPage();
                    return true;

                case "/license":
                    string licenseFile = _qs["filePath"];
                    if (licenseFile == null)
                    {
                        conn.WriteBlankPage();
                        return true;
                    }
                    file = Path.Combine(MelsatiaSettings.Instance.WebRoot, licenseFile);
                    break;

                default:
                    conn.WriteEntireResponseFromString(200,
                        Connection.HTMLCONTENTTYPE,
                        (new MelsatiaErrorRH().GetErrorPage(200,
                            rm.GetString("InvalidRequestHeading", Resource.Instance.CurrentCulture),
                            String.Format(rm.GetString("InvalidRequest", Resource.Instance.CurrentCulture)))), false);
                    return true;
            }

          // Reached only by cases that break. file is empty for /shutdown in both of its outcomes.
          if (file == String.Empty)
          {
              conn.WriteEntireResponseFromString(200,
                  Connection.HTMLCONTENTTYPE,
                  (new MelsatiaErrorRH().GetErrorPage(200,
                      rm.GetString("InvalidRequestHeading", Resource.Instance.CurrentCulture),
                      String.Format(rm.GetString("InvalidRequest", Resource.Instance.CurrentCulture)))), false);
              return true;
          }

          // Every other case that breaks sends the file at its resolved path.
          conn.WriteEntireResponseFromFile(file, false);
          return true;
         }

            /// <summary>
            /// Runs on the thread started by /installmelsatia, under installLock. A connected
            /// device that already has the program and reports isNewerVersion gets the
            /// already-installed notice. Any other connected device raises installMelsatia with
            /// false, and with no connected device the user is told none was found.
            /// </summary>
            private void InstallMelsatiaOnDevice()
            {
                lock (installLock)
                {
                    DeviceManager.Device theDevice = DeviceManager.RemoteDeviceManager.Instance.getRapiDevice();
                    if (null != theDevice && theDevice.isConnected)
                    {
                        if (theDevice.isMelsatiaInstalled && theDevice.isNewerVersion())
                        {

                            MessageBox.Show((IWin32Window)ForegroundWindow.Instance, rm.GetString("AlreadyInstalled", Resource.Instance.CurrentCulture), rm.GetString("Msg_Alert", Resource.Instance.CurrentCulture));
                        }
                        else if (installMelsatia != null)
                            installMelsatia(false);
                    }
                    else
                    {
                        MessageBox.Show((IWin32Window)ForegroundWindow.Instance, rm.GetString("InstallNoDevice", Resource.Instance.CurrentCulture), rm.GetString("Msg_Alert", Resource.Instance.CurrentCulture));
                    }
                }
            }

            

      /// <summary>
      /// Follows a URL with HEAD requests to find where to send the browser. A 200 returns the URL
      /// and a 302 recurses on its Location header. Any other status, an exception from the
      /// request, or a missing Location returns an empty string.
      /// </summary>
      private String GetURLToRedirect(String OriginalURL, int levelOfRedirection)
      {
          // Example: A answers 302 to B at level 0, and B answers 302 to C at level 1. C is then
          // returned at level 2 without being requested, so at most two requests are made.
          if (levelOfRedirection >= 2) //stop at 2 levels of redirection
          {
              return OriginalURL;
          }

          if (OriginalURL == null || OriginalURL == String.Empty)
              return String.Empty;
          
          // WebRequest.Create throws for a malformed or unsupported URL. It sits outside the try
          // below, so the exception reaches the caller, whose catch leads to the offline error
          // page.
          HttpWebRequest webrequest=(HttpWebRequest) System.Net.WebRequest.Create(OriginalURL);
          webrequest.Method = "HEAD";
          //now check the header response
          HttpWebResponse response=null;
          try
          {
              // GetResponse throws WebException for error statuses such as 404, so those also end
              // in the empty result.
              response = (HttpWebResponse)webrequest.GetResponse();

          }
          catch (WebException we)
          {
              LOG.Error("webexception in get response:", we);
              return String.Empty;
          }
          catch (Exception e1)
          {
              LOG.Error("exception in get response:", e1);
              return String.Empty;
          }
          
          if (response != null)
          {
              switch (response.StatusCode)
              {
                  case HttpStatusCode.OK:
                      return OriginalURL;

                  case HttpStatusCode.Found:
                      //temporary redirect then we have to return the other url and not the original one

                      String RedirectURL = String.Empty;
                      try
                      {
                          RedirectURL = response.Headers["Location"];
                      }
                      catch (Exception)
                      {
                          if (RedirectURL == null)
                              return String.Empty;
                      }

                      if (RedirectURL != null && RedirectURL != String.Empty)
                      {
                          //depending on the levels of redirection
                          return GetURLToRedirect(RedirectURL, ++levelOfRedirection);
                      }
                      return String.Empty;
              }
          }
          return String.Empty;
      }

      /// <summary>
      /// Builds a UTF-8 XML document with a Response root and an ID element for each subscription
      /// for which UpdateManager.CheckForUpdate returns true. An exception stops the scan silently,
      /// but the root is still closed, so the reply lists the IDs found before the failure.
      /// </summary>
      private byte[] GetUpdatedSubscriptions()
      {
          Melsatia.Store.IStore local = StoreManager.Instance.GetLocalStore();
          Subscription[] siteSubs = StoreManager.Instance.GetSubscriptions(local.Id, Subscription.SubscriptionType.Subscription);
          // 400 is only the initial capacity; the stream grows as the writer needs.
          MemoryStream stream = new MemoryStream(400);
          XmlTextWriter xWriter = new XmlTextWriter(stream, Encoding.UTF8);
          xWriter.WriteStartDocument(true);
          xWriter.WriteStartElement("Response");
          try
          {
              if (siteSubs != null)
              {
                  for (int i = 0; i < siteSubs.Length; i++)
                  {
                      if (Melsatia.Update.UpdateManager.Instance.CheckForUpdate(siteSubs[i]))
                          xWriter.WriteElementString("ID", siteSubs[i].Id);
                  }
              }
          } catch (Exception) {}
          xWriter.WriteEndElement();
          xWriter.WriteEndDocument();
          // Closing the writer flushes it, and ToArray still works on the closed MemoryStream.
          xWriter.Close();
          return stream.ToArray();
      }

      /// <summary>
      /// Reads the whole file, closes the reader and returns the text with every occurrence of
      /// findWhat replaced. The file itself is not changed.
      /// </summary>
      private string ChangeFileContents(String fileName, String findWhat, String replaceWith)
      {
            StreamReader streamReader = new StreamReader(fileName);
            String text = streamReader.ReadToEnd();
            streamReader.Close();
            return text.Replace(findWhat, replaceWith);
      }

     /// <summary>
     /// Writes a 200 page saying the URL is not available offline. Argument 0 of the localised text
     /// is a link to the HTML-encoded URL whose text is cut by TruncateString to 50 characters, and
     /// argument 1 is the URL-encoded URL. Always returns true.
     /// </summary>
     private bool SendErrorResponse(Connection conn, String url)
     {
      
         MelsatiaErrorRH wr= new MelsatiaErrorRH();
         string shortenUrl = url;
         shortenUrl = HttpUtility.HtmlEncode(Utils.TruncateString(url, 50));

         string returnError =wr.GetErrorPage(200, rm.GetString("noPage", Resource.Instance.CurrentCulture),
                     String.Format
                     (
                        rm.GetString("NotAvailableOffline", Resource.Instance.CurrentCulture),
                         " <a target=\"_blank\" href=\"" + HttpUtility.HtmlEncode(url) + "\" >" + shortenUrl + "</a>",
                         UrlUtility.Encode(url)
                     )
                 );


         StringBuilder msg = new StringBuilder(returnError);


         Byte[] btData = Encoding.UTF8.GetBytes(msg.ToString());

         conn.WriteEntireResponseFromBytes(200,
              Connection.HTMLCONTENTTYPE,
              btData, false);

         return true;
        
       
     }

     	// utilities 
      private string CreateContentTypeHeader(String contentType){
			// Gives a header line such as "Content-Type: text/html" with no trailing line break.
			return String.Format("Content-Type: {0}",contentType);                
         }
         
      /// <summary>
      /// Fills the package name into every rewrite link of a page. With package pkg,
      /// "…/rewrite?type=html&amp;id=42" becomes "…/rewrite?type=html&amp;name=pkg&amp;chunkid=42",
      /// and the image prefix gets the same insertion. Bytes are compared and copied one for one.
      /// The result is a new array of exactly the output length.
      /// </summary>
      private byte[] AddPackageInfoToHTML(byte[] data, string packageName){

          int size = 0;
          bool addedInfo = false;
          // Encoded as ASCII, so any non-ASCII character in the package name is replaced in the
          // output.
          byte[] packageNameArr = Encoding.ASCII.GetBytes(packageName);

          // Room needed for one match: the whole prefix, the name= and &chunkid= texts, the
          // package name and one spare byte. It is checked before each insertion.
          int lengthHtmlTriplet = REWRITE_HTML.Length + CHUNKID.Length + NAME.Length + packageNameArr.Length + 1;
          int lengthImgTriplet = REWRITE_IMAGE.Length + CHUNKID.Length + NAME.Length + packageNameArr.Length + 1;

          // Sized at 1.2 times the first input, so a typical page needs no growth. Later pieces
          // reuse the buffer and may grow it.
          if (m_pageBuffer == null)
                    m_pageBuffer = new byte[(long)(data.Length * 1.2)];
          
          for (int i = 0; i < data.Length - 1; i++) {
              char c = (char)data[i];
              char n = (char)data[i+1];

              // A cheap test on the current byte pair, made before the full prefix comparisons.
              if (c == '/' && n == 'w') {
                  
                  if (Utils.ByteArrayStartsWith(data, i, REWRITE_HTML)) {
                      addedInfo = true;
                      if (size + lengthHtmlTriplet > m_pageBuffer.Length) {
                          byte[] newconc = new byte[(int)((size + lengthHtmlTriplet) * 1.2)];
                          System.Array.Copy(m_pageBuffer, 0, newconc, 0, m_pageBuffer.Length ); 
                          m_pageBuffer = newconc;
                      }

                      System.Array.Copy(data, i, m_pageBuffer, size, REWRITE_HTML.Length);
                      size += REWRITE_HTML.Length - 3; //drop the trailing "id=" of the prefix

                      System.Array.Copy(NAME, 0, m_pageBuffer, size, NAME.Length);
                      size += NAME.Length;

                      System.Array.Copy(packageNameArr, 0, m_pageBuffer, size, packageNameArr.Length);
                      size += packageNameArr.Length;

                      System.Array.Copy(CHUNKID, 0, m_pageBuffer, size, CHUNKID.Length);
                      size += CHUNKID.Length;

                      // Moves i to the last byte of the copied prefix, so the loop's increment
                      // lands on the first byte of the id value, which is then copied as ordinary
                      // text.
                      i += REWRITE_HTML.Length - 1;

                  } else if (Utils.ByteArrayStartsWith(data, i, REWRITE_IMAGE)) {
                      
                      addedInfo = true;
                      if (size + lengthImgTriplet > m_pageBuffer.Length) {
                          byte[] newconcimg = new byte[(int)((size + lengthImgTriplet) * 1.2)];
                          System.Array.Copy(m_pageBuffer, 0, newconcimg, 0, m_pageBuffer.Length);
                          m_pageBuffer = newconcimg;
                      }

                      System.Array.Copy(data, i, m_pageBuffer, size, REWRITE_IMAGE.Length);
                      size += REWRITE_IMAGE.Length - 3; //drop the trailing "id=" of the prefix

                      System.Array.Copy(NAME, 0, m_pageBuffer, size, NAME.Length);
                      size += NAME.Length;

                      System.Array.Copy(packageNameArr, 0, m_pageBuffer, size, packageNameArr.Length);
                      size += packageNameArr.Length;

                      System.Array.Copy(CHUNKID, 0, m_pageBuffer, size, CHUNKID.Length);
                      size += CHUNKID.Length;

                      i += REWRITE_HTML.Length - 2;
                  }    
              }

              
              // addedInfo means this step already wrote the insertion, so the byte at i is not
              // copied a second time. The flag is cleared for the next step.
              if (!addedInfo) {
                  m_pageBuffer[size++] = (byte)c;
                  // Grows by 20% as soon as the buffer is full, so there is always room for the
                  // next byte, including the last one written after the loop.
                  if(size >= m_pageBuffer.Length)
                  {
                      byte[] newcon = new byte[(int)(size * 1.2)];
                      System.Array.Copy(m_pageBuffer, 0, newcon, 0, m_pageBuffer.Length ); 
                      m_pageBuffer = newcon;  
                  }
              }else {
                  addedInfo = false;
              }
          }

          // The loop stops one byte early because it reads byte pairs, so the last input byte is
          // copied here.
          m_pageBuffer[size] = data[data.Length - 1];//copy the last value over

          // size is raised by one to count that last byte before the trimmed copy is made.
          byte[] smallOut = new Byte[++size]; //re-initialize to the uses size
          System.Buffer.BlockCopy(m_pageBuffer, 0, smallOut, 0, size);

          return smallOut;
      }

      /// <summary>
      /// Finds the stored chunk for a URL through the search index. The URL is decoded, cut at a
      /// '#' that is not its first character, and escaped so that query syntax in it is taken
      /// literally. The escaped form is what gets returned. When a lookup error other than
      /// out-of-memory occurs, it is logged, and the out values stay null unless they were already
      /// set.
      /// </summary>
      private string HandleInternalClickThroughs(string url, out string chunkid, out string packagename)
      {
          packagename = null;
          chunkid = null;
          try
          {
              url = UrlUtility.UrlDecode(url, Encoding.UTF8);
              int hashlocation = url.IndexOf('#');
              if (hashlocation > 0)
              {
                  url = url.Substring(0, hashlocation);
              }

              url =  QueryParser.Escape(url);

              Hits results = AccessLucene.Searcher.Instance.MultiIndexUrlSearcher(url, null);

              if (results != null)
              {
                  // Only the first hit is used. If its store ID holds the package delimiter after
                  // its first character, the text before it is the chunk ID and the text after it
                  // is the package name. For "c1" + delimiter + "pkgA" that gives chunk "c1" and
                  // package "pkgA".
                  chunkid = results.Doc(0).Get(LuceneFieldConstants.STORE_ID);

                  int index = chunkid.IndexOf(LuceneFieldConstants.PACKAGE_NUMBER_DELIMITER);
                  if (index > 0)
                  {
                      packagename = chunkid.Substring(index + 1);
                      chunkid = chunkid.Substring(0, index);
                      
                  }
                  else
                  {
                      // Without a delimiter, the package name comes from the searcher name for the
                      // first hit's document.
                      packagename = AccessLucene.Searcher.Instance.GetSearcherName(results.Id(0), null);
                  }

                
              }              
          }
          catch (OutOfMemoryException outofmemory)
          {
              // Out-of-memory is passed on instead of being logged like the others.
              throw outofmemory;
          }
          catch (Exception e1)
          {
              LOG.Error("Exception in urlSearch", e1);
          }

          return url;
      }

      /// <summary>
      /// Builds the cached-copy notice placed at the top of a page. The displayed URL is cut to 67
      /// characters plus "..." when it is longer than 70, so a 100-character URL shows as 70
      /// characters. Both the display text and the link URL are HTML-encoded before being formatted
      /// into the localised notice.
      /// </summary>
      private string CreateCopyrightHeader(String originalURL, Encoding encoding)
      {
          string truncated = originalURL;
          if (originalURL.Length > 70)
          {
              truncated = originalURL.Substring(0, 67) + "...";
          }
          truncated = HttpUtility.HtmlEncode(truncated);
          originalURL = HttpUtility.HtmlEncode(originalURL);
          string copyRightHeader = string.Format(rm.GetString("CopyRight_Header", Resource.Instance.CurrentCulture), truncated, originalURL);

          // Round-trips the notice through the page's encoding. If any character does not survive,
          // the built-in default notice is used, so the header renders in that charset.
          byte[] ascii = encoding.GetBytes(copyRightHeader);
          string newHeader = encoding.GetString(ascii, 0, ascii.Length);

          if (!newHeader.Equals(copyRightHeader))
          {
              copyRightHeader = string.Format(DEFUALT_COPYRIGHT_HEADER, truncated, originalURL);
          }

          return copyRightHeader;
      }

     

      /// <summary>
      /// Processor for /page, acting only on pieces whose content type contains "html". It fills
      /// package names into rewrite links and adds the doctype and notice on the first piece. It
      /// highlights the decoded txtSearch terms when present and re-encodes the text in the page's
      /// charset. Pieces with no content type, or any other type, pass through unchanged.
      /// </summary>
      private void ProcessPageRequest(ref byte[] data, string packagename,
            string chunkid, ref string content_type,
            bool addHeader, string url, string originalURL, PackageStoreContent psContent)
      {
          if (content_type == null || content_type == string.Empty)
          {
              return;
          }

          if (content_type.ToLower().IndexOf("html") != -1)
          {
              byte[] output = AddPackageInfoToHTML(data, packagename);
              // The charset is taken from the content type and used both to decode and to
              // re-encode, so the byte length of the piece may change.
              Encoding encoder = Utils.GetEncoding(content_type);
              String html = encoder.GetString(output, 0, output.Length);

              //change image refs
              html = html.Replace("?type=img&id=", "?type=img&name=" + packagename + "&chunkid=");


              // On the first piece, the doctype found in the page is placed in front of the
              // notice, which in turn precedes the page text.
              if (addHeader)
              {
                  string doctype = Utils.ExtractDoctypeTagFromHTML(html);
                  html = doctype + CreateCopyrightHeader(url, encoder) + html;
              }

              if (_qs["txtSearch"] != null)
              {
                  try
                  {
                      string q = UrlUtility.DoubleDecode(_qs["txtSearch"]);
                      string[] terms;
                          // Non-alphanumeric characters are replaced before the query is parsed,
                          // so the highlighter gets plain terms.
                          terms = AccessLucene.Searcher.Instance.GetParsedQuery(Utils.ReplaceNonAlphaNum(q), string.Empty);

                      Highlighter lighter = new Highlighter();
                      html = lighter.pageProcess2(html, terms, packagename);
                  }
                  catch (OutOfMemoryException outofmemory)
                  {
                      // Out-of-memory propagates; any other highlighting failure is logged, and
                      // the page is sent without highlighting.
                      throw outofmemory;
                  }
                  catch (Exception e1)
                  {
                      LOG.Error(String.Format("Could not highlight: {0}, Pkg: {1}, ChunkId: {2}, Url: {3}",
                          _qs["txtSearch"], packagename, chunkid, url), e1);
                  }
              }
              data = encoder.GetBytes(html);
          }
      }

      /// <summary>
      /// Processor for /rewrite html. Any content type containing "ext/", such as text/html or
      /// text/css, or no type at all, gets package names filled in. Html and unknown types also get
      /// their image references rewritten, and on the first piece of a page not tagged frames=yes,
      /// the doctype and notice plus a found rewrite event. Other text types are sent as the
      /// link-rewritten bytes, and all remaining types pass unchanged.
      /// </summary>
      private void ProcessHtmlRewrite(ref byte[] data, string packagename, 
            string chunkid, ref string content_type, 
            bool addHeader, string url, string originalURL, PackageStoreContent psContent)
      {
          Encoding encoder = Utils.GetEncoding(content_type);

          if (content_type == null || content_type == String.Empty || content_type.IndexOf("ext/") != -1)
          {
              byte[] output = AddPackageInfoToHTML(data, packagename);
              String html = encoder.GetString(output, 0, output.Length);

              //change image refs
              html = html.Replace("?type=img&id=", "?type=img&name=" + packagename + "&chunkid=");

              // ext/html or unknown(j-i-c) types
              if (content_type == null || content_type == string.Empty || content_type.IndexOf("ext/html") != -1)
              {
                  if (addHeader)
                  {

                      //Log this rewrite
                      MessageImpl rewriteMessage = new MessageImpl(
                                            "Melsatia.MiscTrackerEvent",
                                            (int)MiscMessageType.RewriteMsg);

                      rewriteMessage.Description = "Rewrite message";

                      // The event gets a state only when a URL was passed, and it is sent only
                      // when the notice is actually added.
                      if (url != null)
                      {
                          rewriteMessage.State = new RewriteMsgState(
                              DateTime.UtcNow.Ticks.ToString(),
                              _qs.OriginalQueryString);
                      }

                      //No header for frame sets
                      string isFrames = psContent.getTag("frames");

                      if (isFrames != "yes")
                      {
                        string doctype = Utils.ExtractDoctypeTagFromHTML(html);
                        html = doctype + CreateCopyrightHeader(originalURL, encoder) + html;

                        if (rewriteMessage.State != null)
                        {
                            RewriteMsgState state = (RewriteMsgState)rewriteMessage.State;
                            state.Found = true;
                            MiscTrackerEventService.Instance.Send(rewriteMessage);
                        }
                      }
                  }
                  data = encoder.GetBytes(html);
                  return;
              }

              data = output;

          }
      }

      /// <summary>
      /// Streams one stored chunk to the connection in pieces of at most STREAM_THRESHOLD bytes,
      /// holding the package lock for the whole transfer. It returns false when it stops before the
      /// first piece is written or while more data remained, and true otherwise.
      /// </summary>
      private bool SendData(
          string packagename,
          string chunkid,
          Connection conn,
          string defaultContentType,
          string url,
          string originalURL,
          ProcessDelegate process)
      {
            PackageStoreContent forContentType = null;
            int chunk_size = 0;
            bool firstpacket = true;
            bool orig_more = false;
            // offset counts the bytes delivered from this chunk. offsetinread is the chunk's start
            // position reported by the first read, so later reads ask for offset plus that start.
            long offset = 0;

            int offsetinread = 0;

            string content_type = string.Empty;

            try
            {
                // Locked before the first read and released in finally, whatever the outcome.
                PackageStoreManager.Instance.LockPackage(packagename);

                do
                {
                    forContentType = PackageStoreManager.Instance.GetFileData(packagename, chunkid,offset+offsetinread, STREAM_THRESHOLD);

                    // A missing piece aborts the transfer through the catch below.
                    if (forContentType == null || forContentType.getContent() == null)
                    {
                        throw new Exception("Invalid package store content");
                    }
                    if (firstpacket)
                    {
                        // The first piece gives the total chunk length, the content type and the
                        // start offset, which later pieces reuse.
                        chunk_size = forContentType.DataLength;
                        content_type = forContentType.getContentType();
                        offsetinread = forContentType.DataOffset;
                    }                    

                    offset += forContentType.getLength();
                    
                    

                    // Example: a 1,200,000-byte chunk arrives as 524,288, 524,288 and 151,424
                    // bytes. offset becomes 524,288, then 1,048,576, then 1,200,000, so orig_more
                    // is true, true, then false.
                    if (offset < chunk_size)
                    {
                        orig_more = true;
                    }
                    else
                    {
                        orig_more = false;
                    }

                    byte[] data = forContentType.getContent();



                    if (process != null)
                    {
                        // The processor sees addheader true only on the first piece, and it may
                        // replace both data and content_type.
                        process(ref data, packagename, chunkid, ref content_type, firstpacket, url, originalURL, forContentType);
                    }

                    // A type still unset after processing falls back to the caller's default.
                    if (content_type == null || content_type == string.Empty)
                    {
                        content_type = defaultContentType;
                    }

                    //fix content_legnth
                    if (firstpacket && !orig_more)
                    {
                        // A single-piece reply sends the processed length, which may differ from
                        // the stored one.
                        chunk_size = data.Length;
                    }
                    else if (firstpacket && process != null)
                    {
                        // Processed pieces change length: no Content-Length, the close ends the reply.
                        chunk_size = -1;
                    }
                    // Without a processor, a multi-piece reply keeps the stored total as its
                    // length, since the bytes pass through unchanged.
                    conn.WriteResponsePieceFromBytes(200, content_type, null, data, false, firstpacket, orig_more, chunk_size);

                    // Cleared after the first write, so headers and the notice are added only
                    // once.
                    firstpacket = false;
                } while (orig_more);
            }
            catch (Exception e)
            {
                // The log line records how far the transfer got, and an invalid-request page is
                // written after it.
                LOG.Error(String.Format("Could not SendData: pkg-{0}, chunk-{1}, url-{2}, ourl-{3}, len-{4}, off-{5}, CT-{6}, First-{7}, MD-{8}",
                    packagename, chunkid, url, originalURL,chunk_size,offset,content_type,firstpacket,orig_more),e);
                conn.WriteEntireResponseFromString(200,
                Connection.HTMLCONTENTTYPE,
                (new MelsatiaErrorRH().GetErrorPage(200,
                    rm.GetString("InvalidRequestHeading", Resource.Instance.CurrentCulture),
                    String.Format(rm.GetString("InvalidRequest", Resource.Instance.CurrentCulture)))), false);
            }
            finally {
                PackageStoreManager.Instance.UnlockPackage(packagename);
            }
            // firstpacket still true means nothing was written; orig_more true means the transfer
            // stopped part way.
            if (firstpacket || orig_more)
            {
                return false;
            }
            else
            {
                return true;
            }
      }
    }
   
}
