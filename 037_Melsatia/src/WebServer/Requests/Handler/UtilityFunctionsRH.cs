/*
 * Serves a set of small local HTTP endpoints, chosen by the request type path that Process stores
 * along with the query string and headers. SendResponse then switches on that path and writes one
 * XML, HTML or script reply for each request. Process must run before SendResponse, and Clear
 * resets the per-request fields and the folder-dialog event so one instance can be used again.
 * Page capture first sends its reply, then on a worker thread rewrites relative src and href
 * addresses to absolute ones, writes the page to a cache file, and adds or updates a site
 * subscription. Task requests add subscriptions by posting to this server's own savemysubs
 * endpoint, and the folder picker hands its result back through a shared field and an
 * AutoResetEvent.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Reflection;
using System.Xml;
using System.Collections;
using System.Collections.Generic; 
using System.Windows.Forms;
using System.Net;
using System.Text.RegularExpressions;
using System.Net.Sockets;
using System.Runtime.Remoting;
using Melsatia.MySites;
using Melsatia.Subscriptions;
using Melsatia.Store;
using Melsatia.Utilities;
using Melsatia.SystemInfo;
using SylaRio;
using Melsatia.LanguageSetting;
using Melsatia.Update;
using Melsatia.SessionManager;
using WrapperServices;
using Melsatia.Globalization;
using Melsatia.XMLStore;
using Melsatia.Settings;
using log4net;

namespace Melsatia.WebServer.Requests.Handler
{
    public class UtilityFunctionsRH : IRequestHandler
    {
        /// <summary>
        /// Request paths compared against the lowercased request type in SendResponse; they must
        /// stay lowercase or they can never match.
        /// </summary>
        private const string CHECK_PROXY = "/isbehindproxy";
        private const string DONT_SHOW_CONTENT_BROWSE_POPUP = "/contentbrowsepopup";
        private const string DONT_SHOW_BROWSER_BUTTON_POPUP = "/browserbuttonhelppopup";
        private const string SHOW_BROWSE_FOLDER = "/showbrowsefolder";
        /// <summary>
        /// Folder reported by the folder picker. It starts as the data path, is replaced by an
        /// accepted choice and set to empty on cancel, and it keeps its value across requests
        /// because Clear does not reset it.
        /// </summary>
        private string m_folderName = MelsatiaAppSettings.Instance.AbsDataPath;
        /// <summary>
        /// Holds the previous m_folderName while a new choice is checked, so it can be put back if
        /// the choice is the install directory.
        /// </summary>
        private string m_folderName_temp = string.Empty;
        private Melsatia.Globalization.Resource rm = Melsatia.Globalization.Resource.Instance.GetResource();
        private const string FOLDER_NAME = "AAAAAAAAZZZZZZZZZZZZZZZZ";
        private const string MELSATIA_NAME = "melsatia";
        private const string REFERER_NAME = ".melsatia.com";
        private const string IE_COOKIE_NAME = "melsatia";
        private const string FIREFOX_COOKIE_NAME = "melsatia.com";
		private static readonly ILog LOG = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
		/// <summary>
		/// Path prefix for local redirects such as the EULA and search home pages.
		/// </summary>
		private static readonly string MELSATIA_TOKEN = WebServer.MELSATIA_TOKEN;

        /// <summary>
        /// Per-request state: set by Process, read by SendResponse, and nulled by Clear.
        /// </summary>
        private QueryString _qs;
        private HttpHeaders _hh;
        private string _requestType;
        protected byte[] _pageBytes;
        /// <summary>
        /// Prefix of script addresses served by this local server; ReplaceURL treats links starting
        /// with it separately. As a static initializer it reads the port once, when the class is
        /// first used.
        /// </summary>
        static string melsatia_js_url = "http://127.0.0.1:" + MelsatiaSettings.Instance.Port + "/melsatia/e29f1fe6/js/";
        /// <summary>
        /// Set by ShowFolderDialog when it finishes, which releases the request thread waiting in
        /// SendResponse; auto-reset, so each Set releases one wait.
        /// </summary>
        private AutoResetEvent m_folderDialogEvent = new AutoResetEvent(false);
        public void Clear()
        {
            _hh = null;
            _pageBytes = null;
            _qs = null;
            _requestType = null;
            m_folderName_temp = string.Empty;
            // A fresh event, so a signal left over from an earlier dialog cannot release the next
            // wait early.
            m_folderDialogEvent = new AutoResetEvent(false);
        }

        /// <summary>
        /// Only stores its inputs; url and path are not used. The request type is lowercased here,
        /// so path matching in SendResponse ignores case.
        /// </summary>
        public bool Process(QueryString qs, HttpHeaders hh, string url, string path, string requestType)
        {
            _qs = qs;
            _hh = hh;
            _requestType = requestType.ToLower();
            return true;
        }

        /// <summary>
        /// Base for resolving relative links during CapturePage. It is set before Regex.Replace
        /// calls ReplaceURL, and it lives on the instance rather than on the request.
        /// </summary>
        private Uri base_uri;

        /// <summary>
        /// Match evaluator for the link pattern in CapturePage. Group 1 is the text after '&lt;' up
        /// to the attribute, 2 is src or href, 3 is the equals sign with its spacing, 4 is the
        /// opening quote or nothing, 5 is the address, and 6 is the closing quote, whitespace or
        /// '&gt;'. For example, with a base of .../dir/page.html, href="img/x.png" is rebuilt as
        /// href=".../dir/img/x.png".
        /// </summary>
        private String ReplaceURL(Match m)
        {
            StringBuilder sb = new StringBuilder();
            //javascript url need no rewriting
            if (m.Groups[5].Value.StartsWith(melsatia_js_url))
            {
                sb.Append("<");
                sb.Append(m.Groups[1].Value);
                sb.Append(m.Groups[2].Value);
                sb.Append(m.Groups[3].Value);
                sb.Append(m.Groups[4].Value);
                sb.Append(m.Groups[6].Value);
                return sb.ToString();
            }

            try
            {
                // Relative addresses resolve against base_uri; an absolute address replaces the
                // base entirely.
                Uri matchedUri = new Uri(base_uri, m.Groups[5].Value);
                sb.Append("<");
                sb.Append(m.Groups[1].Value);
                sb.Append(m.Groups[2].Value);
                sb.Append(m.Groups[3].Value);
                sb.Append(m.Groups[4].Value);
                sb.Append(matchedUri.AbsoluteUri);
                sb.Append(m.Groups[6].Value);
                return sb.ToString();
            }
            catch (Exception e)
            {
                // An address that Uri cannot parse leaves the whole match unchanged, so one bad
                // link does not stop the rest of the rewrite.
                LOG.Warn("ReplaceURL: exception while processing match [" + m.Groups[0] + "]", e);
                return m.Groups[0].Value;
            }
            
        }


        /// <summary>
        /// Runs on the worker thread started by the /capture_page case, with the request's
        /// QueryString as its argument; any other argument type is ignored. It picks the base
        /// address, rewrites links and saves the page to the cache. Unless save_only is "true", it
        /// then adds or updates a MySites subscription, notifies the tray and the update service,
        /// and stores the no-more-popups choice. Failures are only logged, since the client already
        /// got its OK.
        /// </summary>
        public void CapturePage(Object o)
        {
            if (!(o is QueryString))
            {
                return;
            }
            String url = "";
            QueryString qs = (QueryString)o;
            try
            {
                string saveOnly = UrlUtility.Decode(qs["save_only"]);
                url = UrlUtility.Decode(qs["url"]);
                string baseUrl = UrlUtility.Decode(qs["base_url"]);
                try
                {
                    // A non-blank base_url takes precedence over url for resolving links. An
                    // unparsable address ends the capture before anything is written.
                    if (baseUrl == null || baseUrl.Trim() == "")
                    {
                        base_uri = new Uri(url);
                    }
                    else
                    {
                        base_uri = new Uri(baseUrl);
                    }
                }
                catch (Exception ex)
                {
                    LOG.Warn("CapturePage", ex);
                    return;
                }
                string content = UrlUtility.Decode(qs["content"]);
                // The encoding declared in the page is used to write the cache file; when none is
                // found, the default encoding is used.
                String encode = Utils.GetEncodingStringFromDocument(content);
                if (encode == String.Empty)
                {
                    encode = Utils.GetDefaultEncoding();
                }
                MatchEvaluator me = new MatchEvaluator(ReplaceURL);
                // IgnoreCase also catches SRC and HREF written in capitals; each match is handed
                // to ReplaceURL, which rebuilds it.
                content = Regex.Replace(content, "<(.*?)(src|href)(\\s*=\\s*)('|\"|)(.*?)(\\4|\\s|>)", me, RegexOptions.IgnoreCase);

                if (url == null || content == null)
                {
                    LOG.Debug("/capture_page: SomeParameterEmpty, url=" + url + " content=" + content);
                    return;
                }
                // MD5Hash reads its text as ASCII, so the address is escaped first: addresses that
                // differ only in other characters get their own cache files.
                String hashIt = Utils.MD5Hash(UrlUtility.UrlEncode(url));
		        String melsatiaDir = MelsatiaAppSettings.Instance.AbsDataPath;
                // Cache files sit under MySites\PageCache in the data folder. CreateDirectory does
                // nothing if the folder already exists, and the file name is the hash plus .html,
                // so capturing the same address again overwrites the earlier file.
                String cachePath = Path.Combine(melsatiaDir, "MySites\\PageCache\\");
                Directory.CreateDirectory(cachePath);
                String fileName = Path.Combine(cachePath, hashIt + ".html");
                // The false argument means the file is overwritten, not appended to.
                StreamWriter sw = new StreamWriter(fileName, false, Encoding.GetEncoding(encode));
                sw.Write(content);
                sw.Close();
                // With save_only "true", the capture stops after the cache file: no subscription,
                // tray message or preference change.
                if (saveOnly == "true")
                {
                    return;
                }

                String title = UrlUtility.Decode(qs["title"]);
                // An empty title falls back to the address, so the site still has a visible name.
                if (title == null || title == string.Empty)
                {
                    LOG.Debug("/capture_page: TitleEmpty, title=" + title + " url=" + url);
                    title = url;
                }
                String tags = UrlUtility.Decode(qs["TAG"]);
                Site s = new Site();
                s.Type = Subscription.SubscriptionType.MySites;
                s.ImageCopyFlag = true;
                s.SiteLinkLevel = 0;
                // The subscription points at the local cache file as a file URI, while DisplayUrl
                // keeps the original address for display and for the lookup below.
                s.SiteURL = new Uri(fileName).AbsoluteUri;
                s.DisplayUrl = url;
                s.Name = title;
                s.Source = "CapturedPage";
                s.CreatedOn = DateTime.Now;
                if (tags != null && tags != String.Empty)
                {
                    s.Tags = tags;
                }
                
                // An existing subscription is found first by the site id derived from the address,
                // then by scanning MySites subscriptions for the same DisplayUrl; the first match
                // wins.
                Subscription sub = StoreManager.Instance.GetSubscription(Utils.GenerateSiteId(url));
                if (sub == null)
                {
                    Subscription[] subs = StoreManager.Instance.GetSubscriptions(Subscription.SubscriptionType.MySites);
                    foreach (Subscription ss in subs)
                    {
                        Site s1 = ss as Site;
                        if (s1.DisplayUrl == url)
                        {
                            sub = s1;
                            break;
                        }
                    }
                }
				
                // When a match exists, the new Site takes over its store and is passed to
                // UpdateSubscription; otherwise it is added as a new subscription.
                if (sub != null)
                {
                    s.SubscribedStore = sub.SubscribedStore;
                    StoreManager.Instance.UpdateSubscription(s);
                }
                else
                {
                    StoreManager.Instance.AddSubscription(s);
                }
                
                MessageImpl msg = new MessageImpl("Melsatia.MiscTrackerEvent", Convert.ToInt32(MiscMessageType.AddSubscriptionMsg));
                msg.Description = "Capture page add message";
                msg.State = new TrayMsgState(rm.GetString("WebSiteAdded", Resource.Instance.CurrentCulture), title, "SubAddedTitle");
                MiscTrackerEventService.Instance.Send(msg);
                UpdateManager.Instance.AddSubscription(s.Id, UpdateType.NEWSITE);
                
                // Read-modify-write of the app settings in which only ShowPopupForCapturePage
                // changes.
                string noMorePopups = UrlUtility.Decode(qs["no_more_popups"]);
                if (noMorePopups == "true")
                {
                    MelsatiaAppSettingArgs wsargs = MetaDataStore.Instance.GetMelsatiaAppSettings();
                    wsargs.ShowPopupForCapturePage = false;
                    MetaDataStore.Instance.SetMelsatiaAppSettings(wsargs);
                }
                
            }
            catch (Exception ex)
            {
                LOG.Debug("/capture_page url=" + url, ex);
            }
        }

        /// <summary>
        /// Writes the reply for the path stored by Process. It returns false for any path it does
        /// not handle and true otherwise, including the cases that write their reply and return
        /// early.
        /// </summary>
        public bool SendResponse(Connection conn)
        {
            switch (_requestType)
            {
                case SHOW_BROWSE_FOLDER:
                    // The dialog runs on the UI thread while this request thread blocks on
                    // m_folderDialogEvent until ShowFolderDialog sets it, so the reply carries the
                    // user's choice.
                    SafeThread folderDialog = new SafeThread("ShowFolderDialogThread", new ThreadStart(ShowFolderDialog));
                    // Shown on the thread of the program's message loop, through the tray's window: Mono's X11
                    // driver hangs a folder window on a second UI thread.
                    Application.OpenForms["MelsatiaNotifyIcon"].BeginInvoke(new MethodInvoker(folderDialog.WrapThread));
                    // Waits with no timeout until the dialog closes.
                    m_folderDialogEvent.WaitOne();
                    // An empty name means the dialog was cancelled, and the client gets an empty
                    // Response element. Otherwise m_folderName is returned, which is the previous
                    // or default folder when a choice was refused.
                    if (m_folderName != string.Empty)
                    {
                        conn.WriteEntireResponseFromString(200, Melsatia.WebServer.Connection.XMLCONTENTTYPE, "", "<FolderName>" + m_folderName + "</FolderName>", false);
                    }
                    else
                    {
                        conn.WriteEntireResponseFromString(200, Melsatia.WebServer.Connection.XMLCONTENTTYPE, "", "<Response/>", false);
                    }
                    break;

                case DONT_SHOW_BROWSER_BUTTON_POPUP:
                case DONT_SHOW_CONTENT_BROWSE_POPUP:
                    // A showagain value containing "on" anywhere, in any case, turns the matching
                    // popup off; any other value turns it on; a missing value leaves the setting
                    // unchanged. In every case the current setting is returned.
                    string showPopUpAgain = _qs["showagain"];
                    MelsatiaAppSettingArgs wsargs = MetaDataStore.Instance.GetMelsatiaAppSettings();
                    bool showpopup;
                    if (showPopUpAgain != null)
                    {
                        if (showPopUpAgain.ToLower().IndexOf("on") != -1)
                            showpopup = false;
                        else
                            showpopup = true;
                        if (_requestType == DONT_SHOW_BROWSER_BUTTON_POPUP)
                        {
                            wsargs.ShowMelsatiaBrowserButtonHelp = showpopup;
                        }
                        else if (_requestType == DONT_SHOW_CONTENT_BROWSE_POPUP)
                        {
                            wsargs.ShowMelsatiaContentBrowseFolder = showpopup;
                        }
                        MetaDataStore.Instance.SetMelsatiaAppSettings(wsargs);
                    }
                    if (_requestType == DONT_SHOW_BROWSER_BUTTON_POPUP)
                    {
                        _pageBytes = FormShowPopUpXML(wsargs.ShowMelsatiaBrowserButtonHelp);
                    }
                    else if (_requestType == DONT_SHOW_CONTENT_BROWSE_POPUP)
                    {
                        _pageBytes = FormShowPopUpXML(wsargs.ShowMelsatiaContentBrowseFolder);
                    }
                    conn.WriteEntireResponseFromBytes(200, Melsatia.WebServer.Connection.XMLCONTENTTYPE, _pageBytes, false);
                    break;
                case CHECK_PROXY:
                    // 400 bytes is only the starting capacity, and the stream grows as needed.
                    // WriteStartDocument(true) marks the XML declaration as standalone.
                    MemoryStream ms = new MemoryStream(400);
                    XmlTextWriter xmlWriter = new XmlTextWriter(ms, Encoding.UTF8);
                    xmlWriter.WriteStartDocument(true);
                    xmlWriter.WriteStartElement("Response");
                    String proxy;
                    if (InternetBrowser.isBehindProxy() == true)
                        proxy = "true";
                    else
                        proxy = "false";
                    xmlWriter.WriteElementString("BehindProxy", proxy);
                    xmlWriter.WriteEndElement();
                    xmlWriter.WriteEndDocument();
                    xmlWriter.Close();
                    conn.WriteEntireResponseFromBytes(200, Melsatia.WebServer.Connection.XMLCONTENTTYPE, ms.ToArray(), false);
                    break;

                case "/isconnected":
                    MemoryStream m_ms = new MemoryStream(400);
                    XmlTextWriter m_xmlWriter = new XmlTextWriter(m_ms, Encoding.UTF8);
                    m_xmlWriter.WriteStartDocument(true);
                    m_xmlWriter.WriteStartElement("Response");
                    // Reports true if either the general check or a connection test through the
                    // configured proxy succeeds.
                    if ((Utils.IsConnectedToInternet() == true) || Utils.NetConnectionAvailable(MelsatiaAppSettings.Instance.Proxy) == true)
                    {
                        m_xmlWriter.WriteElementString("IsConnectedToInternet", "true");
                    }
                    else
                    {
                        m_xmlWriter.WriteElementString("IsConnectedToInternet", "false");
                    }
                    m_xmlWriter.WriteEndElement();
                    m_xmlWriter.WriteEndDocument();
                    m_xmlWriter.Close();
                    conn.WriteEntireResponseFromBytes(200, Melsatia.WebServer.Connection.XMLCONTENTTYPE, m_ms.ToArray(), false);
                    break;

                case "/searchit":
                    // A missing or empty eulasigned value, or a failure reading it, stores "0", so
                    // the value exists before IsEulaSigned is consulted.
                    string eulaSigned = string.Empty;
                    try
                    {
                        eulaSigned = DiskConfigurationManager.Instance.getCUValue("eulasigned");
                        if (eulaSigned == string.Empty || eulaSigned == null)
                            throw new Exception("Bad Value");
                    }
                    catch (Exception)
                    {
                        DiskConfigurationManager.Instance.SetCUValue("eulasigned", "0");
                    }

                    // Without a signed EULA, the browser is sent to the EULA page instead of to
                    // results.
                    if (Utils.IsEulaSigned() == false)
                    {
                        conn.WriteRedirect(MELSATIA_TOKEN + "/eula");
                        break;
                    }

                    string query = _qs["query"];
                    // A blank query goes to the search home page. Otherwise the reply is an HTML
                    // page whose script moves the browser to the results.
                    if (query == null || query.Trim() == string.Empty)
                        conn.WriteRedirect(MELSATIA_TOKEN + "/searchhome");
                    else
                        conn.WriteEntireResponseFromString(200, Melsatia.WebServer.Connection.HTMLCONTENTTYPE, GetSearchPage(query));
                    break;

                case "/jsping":
                    // The reply is a script that sets port, version and user-name globals and then
                    // calls melsatia_port_loaded, so a page loading it learns the local port. The
                    // version falls back to 'codebase' and the name to "ERR" when they cannot be
                    // read.
                    String jsOutput = "melsatia_port = " + Melsatia.Settings.MelsatiaSettings.Instance.Port;
                    try
                    {
                        jsOutput += "; melsatia_version_string = '" + Utils.VersionString + "'";
                    }
                    catch (Exception)
                    {
                        jsOutput += "; melsatia_version_string = 'codebase'";
                    }
                    String username = "ERR";
                    try
                    {
                        username = XMLStore.MetaDataStore.Instance.GetTheUser().Name;
                    }
                    catch { }

                    jsOutput += "; melsatia_client_guid = \"" + username + "\"; melsatia_port_loaded();";
                    conn.WriteEntireResponseFromString(200, Connection.JSCONTENTTYPE, jsOutput);
                    break;

                case "/get_popup_preference_and_url_uniqueness":
                    // Reports whether the capture popup should show and whether a subscription
                    // with this address's site id already exists. A bad address is only logged and
                    // reports false, and the booleans print as True or False.
                    string url = UrlUtility.Decode(_qs["url"]);
                    MelsatiaAppSettingArgs wargs = MetaDataStore.Instance.GetMelsatiaAppSettings();
                    bool pageAlreadyPresent = false;
                    try
                    {
                        Subscription sub = StoreManager.Instance.GetSubscription(Utils.GenerateSiteId(url));
                        if (sub != null)
                            pageAlreadyPresent = true;
                    }
                    catch (Exception ex)
                    {
                        LOG.Debug("/get_popup_preference_and_url_uniqueness: bad url[" + url + "]?: " + ex.ToString());
                    }
                    string outputString =
                        "<Reply><ShowPopupForCapturePage>" +
                        wargs.ShowPopupForCapturePage +
                        "</ShowPopupForCapturePage><PageAlreadyPresent>" +
                        pageAlreadyPresent +
                        "</PageAlreadyPresent></Reply>";
                    conn.WriteEntireResponseFromString(200, Connection.HTMLCONTENTTYPE, outputString);
                    break;

                case "/capture_page":
                    // Capture is refused with a message box unless the program runs from a fixed
                    // drive.
                    if (MelsatiaLocation.Instance.LocationForMelsatia != Location.FIXED)
                    {
                        MessageBox.Show(rm.GetString("Capture_NotSupported_from_ExternalStorage", Resource.Instance.CurrentCulture));
                        return true;
                    }
                    // OK is written before the thread starts, so the client never waits for the
                    // capture or sees its errors. The worker receives _qs directly, so it keeps
                    // this request's query string even after Clear nulls the field.
                    SafeThread capturePageThread = new SafeThread("Capture_Page_Rewrite", new ParameterizedThreadStart(CapturePage));
                    Thread cpt = new Thread(new ParameterizedThreadStart(capturePageThread.WrapParamThread));
                    conn.WriteEntireResponseFromString(200, Connection.HTMLCONTENTTYPE, "OK");
                    cpt.Name = "Capture_Page_Rewrite";
                    cpt.Start(_qs);
                    break;

                case "/news":
                    // A read parameter is handed to UpdateQueueMessages and answered with an empty
                    // news element; without it, the current message list is returned.
                    String readMessage = _qs["read"];
                    if (readMessage != null)
                    {
                        ServerMessageList.Instance.UpdateQueueMessages(readMessage);
                        conn.WriteEntireResponseFromString(200, Connection.XMLCONTENTTYPE, "<news/>");
                        return true;
                    }
                    else
                    {
                        string messages = GetMessages();
                        if (messages != null)
                            conn.WriteEntireResponseFromString(200, Connection.XMLCONTENTTYPE, messages);
                        else
                            conn.WriteEntireResponseFromString(200, Connection.XMLCONTENTTYPE, "<news/>");
                        return true;
                    }
                case "/location":
                    string driveType = GetLocation();
                    if (driveType != null)
                        conn.WriteEntireResponseFromString(200, Connection.XMLCONTENTTYPE, driveType);
                    else
                        conn.WriteEntireResponseFromString(200, Connection.XMLCONTENTTYPE, "<location>Desktop</location>");
                    break;
                case "/addwebpackurl":
                    // The address carries the current language code, lowercased, as both website
                    // and filter language, and is URL-encoded inside the language element.
                    String webpackUrl = Melsatia.LanguageSetting.LanguageOptions.CurrentLanguageCountrtyCode.ToLower();
                    String addUrl = "http://www.melsatia.com/r/1.3/webpacks?website_language=" + webpackUrl + "&filter_language=" + webpackUrl;
                    String defaultUrl = "http://www.melsatia.com/r/1.3/webpacks?website_language=en-gb&filter_language=en-gb";
                    if (webpackUrl != null)
                        conn.WriteEntireResponseFromString(200, Connection.XMLCONTENTTYPE, "<language>" + UrlUtility.Encode(addUrl) + "</language>");
                    else
                        conn.WriteEntireResponseFromString(200, Connection.XMLCONTENTTYPE, "<language>" + UrlUtility.Encode(defaultUrl) + "</language>");
                    break;

                case "/add_tasks":
                    // The script reply is always written from the finally block and passes
                    // "success", "failed" or "proxy required" to add_task_callback.
                    string result = "failed";
                    try
                    {
                        String task_code = _qs["code"];
                        String usurl = _qs["url"];
                        // With a code, the task is added only when the Referer host, lowercased,
                        // ends with REFERER_NAME or equals it without its leading dot. A missing
                        // Referer or a different host adds nothing but still reports success,
                        // while an unparsable Referer throws and reports failure.
                        if (task_code != null && task_code != String.Empty)
                        {
                            if (_hh.GetValue("Referer") != null)
                            {
                                String referer = _hh.GetValue("Referer");
                                Uri refererUri = new Uri(referer);
                                if ((refererUri.Host.ToLower().EndsWith(REFERER_NAME)) || (refererUri.Host.ToLower() == REFERER_NAME.Substring(1)))
                                {
                                    TaskList.Instance.Add(task_code);
                                    AddSubscription(task_code, usurl);
                                }
                            }
                        }
                        else
                        {
                            // Without a code, task values found in browser cookie files and not
                            // yet in the task list are each added and subscribed, all with the
                            // same url parameter.
                            ArrayList tasks = TaskList.Instance.GetTaskList();
                            ArrayList newTasks = ReadCookies(tasks);
                            for (int i = 0; i < newTasks.Count; i++)
                            {
                                TaskList.Instance.Add((string)newTasks[i]);
                                AddSubscription((string)newTasks[i], usurl);
                            }
                        }
                        result = "success";
                    }
                    catch (Exception ex)
                    {
                        LOG.Debug("/add_tasks: ", ex);
                        //check whether the error is due to a network connection issue or just failure to subscribe
                        if (!Utils.NetConnectionAvailable(MelsatiaAppSettings.Instance.Proxy))
                        {
                            result = "proxy required";
                        }
                    }
                    finally
                    {
                        String js = "add_task_callback('" + result + "');";
                        conn.WriteEntireResponseFromString(200, Connection.JSCONTENTTYPE, js);
                    }

                    break;

                default:
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Fetches the task's subscription text from the remote service using the session cookie;
        /// an empty reply means there is nothing to add. The text is posted as a form body to the
        /// local savemysubs?request=add endpoint, and the response is opened and closed without its
        /// body being read.
        /// </summary>
        private void AddSubscription(String task_code, String usurl)
        {
            String st = ServiceManager.W2G.doGetTask(SessionService.Instance.Cookie, task_code, usurl);
            if (st == String.Empty)
            {
                return;
            }

            byte[] data = Encoding.UTF8.GetBytes(st);
            System.Net.WebRequest wr = System.Net.WebRequest.Create("http://127.0.0.1:" + Melsatia.Settings.MelsatiaSettings.Instance.Port + "/melsatia/e29f1fe6/savemysubs?request=add");
            wr.Method = "POST";
            wr.ContentType = "application/x-www-form-urlencoded";
            wr.ContentLength = data.Length;

            Stream toServer = wr.GetRequestStream();
            toServer.Write(data, 0, data.Length);
            toServer.Close();
            Encoding encoding1252 = Encoding.GetEncoding(1252);
            StreamReader sr = new StreamReader(wr.GetResponse().GetResponseStream(), encoding1252);
            sr.Close();

            MessageImpl msg = new MessageImpl("Melsatia.MiscTrackerEvent", Convert.ToInt32(MiscMessageType.AddSubscriptionMsg));
            msg.Description = "Get subscription message";
            // The tray title comes from the XML after the first '='; with no '=', IndexOf gives -1
            // and the whole text is used. A Subscription element selects the WebPackAdded message
            // titled by Topic; otherwise the WebSiteAdded message is titled by SiteName.
            st = st.Substring(st.IndexOf('=') + 1).Trim();
            XmlDocument xdoc = new XmlDocument();
            // With no XmlResolver, LoadXml does not fetch external DTDs or entities.
            xdoc.XmlResolver = null;
            xdoc.LoadXml(st);
            String title;
            if (xdoc.DocumentElement.GetElementsByTagName("Subscription").Count != 0)
            {
                title = xdoc.DocumentElement.GetElementsByTagName("Topic")[0].InnerText.Trim();
                title = Melsatia.Utilities.UrlUtility.Decode(title);
                msg.State = new TrayMsgState(rm.GetString("WebPackAdded", Resource.Instance.CurrentCulture), title, "SubAddedTitle");
            }
            else
            {
                title = xdoc.DocumentElement.GetElementsByTagName("SiteName")[0].InnerText.Trim();
                title = Melsatia.Utilities.UrlUtility.Decode(title);
                msg.State = new TrayMsgState(rm.GetString("WebSiteAdded", Resource.Instance.CurrentCulture), title, "SubAddedTitle");
            }
            MiscTrackerEventService.Instance.Send(msg);
        }

        /// <summary>
        /// Collects task values from browser cookie files that are not already in tasks_done. Each
        /// browser's files are read in their own try block, so a failure or missing folder for one
        /// still lets the other be read.
        /// </summary>
        private ArrayList ReadCookies(ArrayList tasks_done)
        {
            // Read IE cookies        
            ArrayList result = new ArrayList();
            String base_dir = Environment.ExpandEnvironmentVariables("%USERPROFILE%") + "\\Cookies";
            try
            {
                String[] files = Directory.GetFiles(base_dir);
                String username = Environment.ExpandEnvironmentVariables("%USERNAME%");
                for (int i = 0; i < files.Length; i++)
                {
                    // Only files in the per-user Cookies folder whose names start with the user
                    // name followed by "@melsatia" are read, compared case-insensitively. In these
                    // files a cookie's name line is followed by its value line, so the line after
                    // a name starting with task_ is taken as the task.
                    if (files[i].ToLower().StartsWith((base_dir + "\\" + username + "@melsatia").ToLower()))
                    {
                        StreamReader sr = new StreamReader(files[i]);
                        String line;
                        while ((line = sr.ReadLine()) != null)
                        {
                            if (line.StartsWith("task_"))
                            {
                                String task = sr.ReadLine();
                                if (!tasks_done.Contains(task))
                                {
                                    result.Add(task);
                                }
                            }
                        }
                        sr.Close();
                    }
                }
            }
            catch (Exception e)
            {
                LOG.Debug("Exception while reading cookies for IE.", e);
            }
            // Read Firefox cookies
            base_dir = Environment.ExpandEnvironmentVariables("%APPDATA%");
            TextReader tr = null;
            try
            {
                // Each profile's cookies.txt is tab-separated, with the domain in field 0, the
                // name in field 5 and the value in field 6. The value is added when the domain
                // equals FIREFOX_COOKIE_NAME exactly and the name starts with task_.
                String[] dirs = Directory.GetDirectories(base_dir + "\\Mozilla\\Firefox\\Profiles");
                foreach (String dir in dirs)
                {
                    String fileloc = dir + "\\cookies.txt";
                    tr = new StreamReader(fileloc);
                    string line;
                    while ((line = tr.ReadLine()) != null)
                    {
                        string[] linearr = line.Split('\t');
                        if (linearr[0].Trim().ToLower() == FIREFOX_COOKIE_NAME && linearr[5].StartsWith("task_") && (!tasks_done.Contains(linearr[6])))
                        {
                            result.Add(linearr[6]);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                LOG.Debug("Exception while reading Firefox cookie.", e);
            }
            finally
            {
                if (tr != null)
                {
                    tr.Close();
                }
            }

            return result;
        }

        /// <summary>
        /// Builds a news element with one item per server message. When there are no messages, or
        /// on any error, it returns the empty news element, so the caller always gets XML.
        /// </summary>
        private String GetMessages()
        {
            string messages = "<news/>";
            try
            {
                ServerMsg[] all_msgs = ServerMessageList.Instance.GetAllMessages();

                if (all_msgs != null && all_msgs.Length > 0)
                {
                    StringWriter strwriter = new StringWriter();
                    // No WriteStartDocument call, so the string holds just the news element with
                    // no XML declaration.
                    XmlTextWriter xmlWriter = new XmlTextWriter(strwriter);
                    xmlWriter.WriteStartElement("news");
                    foreach (ServerMsg msg in all_msgs)
                    {
                        WriteMessageDetails(xmlWriter, msg);
                    }
                    xmlWriter.WriteEndElement();
                    xmlWriter.Close();
                    messages = strwriter.ToString();
                    strwriter.Close();
                }
                else
                {
                    LOG.Info("No new messages to be served");
                }
            }
            catch (Exception ex)
            {
                LOG.Error("Could not get messages", ex);

            }
            return messages;
        }

        /// <summary>
        /// Writes one item with id, type, title, url, excerpt and details elements;
        /// WriteElementString escapes the text for XML.
        /// </summary>
        private void WriteMessageDetails(XmlTextWriter xmlWriter, ServerMsg msg)
        {
            xmlWriter.WriteStartElement("item");
            xmlWriter.WriteElementString("id", msg.id.ToString());
            xmlWriter.WriteElementString("type", msg.msgtype);
            xmlWriter.WriteElementString("title", msg.title);
            xmlWriter.WriteElementString("url", msg.url);
            xmlWriter.WriteElementString("excerpt", msg.excerpt);
            xmlWriter.WriteElementString("details", msg.details);
            xmlWriter.WriteEndElement();
        }

        /// <summary>
        /// Returns a page whose script moves the browser to the local searchresult page with the
        /// query as txtSearch. The query is escaped, so it stays inside the JavaScript string
        /// literal.
        /// </summary>
        private String GetSearchPage(String query)
        {
            StringBuilder sb = new StringBuilder("<html><head><title>Melsatia - Search</title></head>");
            sb.Append("<body><script type=\"text/javascript\">");
            sb.AppendFormat("window.location=\"http://127.0.0.1:{0}{1}/searchresult?main=1&txtSearch={2}\"", Melsatia.Settings.MelsatiaSettings.Instance.Port, WebServer.MELSATIA_TOKEN, EscapeJavaScriptString(query));
            sb.Append("</script></body></html>");
            return sb.ToString();
        }

        private static string EscapeJavaScriptString(string value)
        {
            StringBuilder sb = new StringBuilder(value.Length);
            foreach (char c in value)
            {
                if (c < 0x20 || c == '"' || c == '\'' || c == '\\' || c == '<' || c == '>' || c == '&' || c == '\u2028' || c == '\u2029')
                    sb.AppendFormat("\\u{0:x4}", (int)c);
                else
                    sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Writes one Location element of U3, Removable or Desktop for the current location. For
        /// any other location nothing is written, and the result is an empty string.
        /// </summary>
        private string GetLocation()
        {
            StringWriter locationString = new StringWriter();
            XmlTextWriter xmlWriter = new XmlTextWriter(locationString);
            if (MelsatiaLocation.Instance.LocationForMelsatia == Location.U3)
            {
                xmlWriter.WriteElementString("Location", "U3");
            }
            else if (MelsatiaLocation.Instance.LocationForMelsatia == Location.REMOVABLE)
            {
                xmlWriter.WriteElementString("Location", "Removable");
            }
            else if (MelsatiaLocation.Instance.LocationForMelsatia == Location.FIXED)
            {
                xmlWriter.WriteElementString("Location", "Desktop");
            }
            xmlWriter.Close();
            String output = locationString.ToString();
            locationString.Close();
            return output;
        }

#region folder browse dialog box
        /// <summary>
        /// Reply body for the two popup paths: a Response element whose showPopup child is "true"
        /// or "false".
        /// </summary>
        private byte[] FormShowPopUpXML(bool showPopup)
        {
            MemoryStream ms = new MemoryStream(400);
            XmlTextWriter xmlWriter = new XmlTextWriter(ms, Encoding.UTF8);
            xmlWriter.WriteStartDocument(true);
            xmlWriter.WriteStartElement("Response");
            xmlWriter.WriteElementString("showPopup", showPopup.ToString().ToLower());
            xmlWriter.WriteEndElement();
            xmlWriter.WriteEndDocument();
            xmlWriter.Close();
            return ms.ToArray();
        }

        /// <summary>
        /// Runs on the UI thread. Cancel sets m_folderName to empty. A folder on a local drive
        /// becomes the new folder, with a melsatia subfolder added unless the path already ends
        /// with that name, and a choice equal to the install directory is undone with a warning. A
        /// non-local or unrooted choice warns and keeps the previous folder. The event is set at
        /// the end so the waiting request thread resumes.
        /// </summary>
        private void ShowFolderDialog()
        {
            FolderBrowserDialog folderDialog = new FolderBrowserDialog();
            folderDialog.RootFolder = Environment.SpecialFolder.MyComputer;

            if (folderDialog.ShowDialog(ForegroundWindow.Instance) == DialogResult.OK)
            {
                // The drive the folder is on: "C:" on Windows, the root "/" on Unix
                string selDrive = System.IO.Path.IsPathRooted(folderDialog.SelectedPath) ? System.IO.Path.GetPathRoot(folderDialog.SelectedPath).TrimEnd('\\') : string.Empty;
                // An unrooted path yields an empty drive and gets the same warning as a non-local
                // drive.
                if (selDrive != string.Empty)
                {
                    if (StorageMediaDetection.Instance.IsLocalDrive(selDrive))
                    {

                        m_folderName_temp = m_folderName;
                        m_folderName = folderDialog.SelectedPath;

                        // Compared case-insensitively; for example, D:\Data becomes
                        // D:\Data\melsatia, while D:\Data\Melsatia is kept as it is.
                        if (!m_folderName.ToLower().EndsWith(MELSATIA_NAME))
                        {
                            m_folderName = System.IO.Path.Combine(m_folderName, "melsatia");
                        }

                        // An empty install directory never matches, so the check only applies when
                        // the directory could be found.
                        if ((m_folderName.CompareTo(GetInstallDir()) == 0) && (GetInstallDir() != string.Empty))
                        {
                            m_folderName = m_folderName_temp;
                            MessageBox.Show(ForegroundWindow.Instance, rm.GetString("ChooseNonMelsatiaFolder", Resource.Instance.CurrentCulture), rm.GetString("Msg_Alert", Resource.Instance.CurrentCulture));
                        }
                    }
                    else
                    {
                        MessageBox.Show(ForegroundWindow.Instance, rm.GetString("ChooseLocalDrive", Resource.Instance.CurrentCulture), rm.GetString("Msg_Alert", Resource.Instance.CurrentCulture));
                    }
                }
                else
                {
                    MessageBox.Show(ForegroundWindow.Instance, rm.GetString("ChooseLocalDrive", Resource.Instance.CurrentCulture), rm.GetString("Msg_Alert", Resource.Instance.CurrentCulture));
                }
            }
            else
            {
                m_folderName = string.Empty;
            }

            m_folderDialogEvent.Set();
        }

        /// <summary>
        /// When not on a fixed drive, the folder of the running assembly is used; otherwise
        /// TargetDir is read from the configuration. One trailing backslash is removed, so the
        /// result can equal a path built by Path.Combine. Errors are logged, and whatever value was
        /// read so far is returned.
        /// </summary>
        private string GetInstallDir()
        {
            string installDir = string.Empty;
            try
            {
                if (MelsatiaLocation.Instance.LocationForMelsatia != Location.FIXED)
                {
                    installDir = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
                }
                else
                {
                    installDir = DiskConfigurationManager.Instance.getValue("TargetDir");
                }

                if (installDir.EndsWith("\\"))
                    installDir = installDir.Remove(installDir.LastIndexOf("\\"), 1);

                return installDir;
            }
            catch (Exception e)
            {
                LOG.Error("Unable to get installDir from registry : " + e.Message);
            }
            return installDir;
        }

        /// <summary>
        /// Builds a Response element whose folderPath child holds the current m_folderName.
        /// </summary>
        private byte[] FormDirectoryPathXML()
        {
            MemoryStream ms = new MemoryStream(400);
            XmlTextWriter xmlWriter = new XmlTextWriter(ms, Encoding.UTF8);
            xmlWriter.WriteStartDocument(true);
            xmlWriter.WriteStartElement("Response");
            xmlWriter.WriteElementString("folderPath", m_folderName);
            xmlWriter.WriteEndElement();
            xmlWriter.WriteEndDocument();
            xmlWriter.Close();
            return ms.ToArray();
        }

#endregion

    }
}
