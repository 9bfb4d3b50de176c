/*
 * Drives page capture from the browser button against a local HTTP service that listens on the
 * port stored in the current user's install registry key. HandleExec is the entry point and runs
 * on a worker thread. It calls melsatia_scripts to inject hidden fields, scripts and a stylesheet,
 * isMelsatiaRunning and checkport to confirm the service answers with the same port, and
 * continue_for_url to ask whether the URL is already stored. The injected page scripts and this
 * code share state only through the hidden melsatia_* elements: the page writes them and
 * HandleExec polls and reads them. The encoding helpers build form values for these requests.
 */
using System;
using System.Text;
using SHDocVw;
using mshtml;
using Microsoft.Win32;
using System.Diagnostics;
using System.Threading;
using System.Net.Sockets;
using System.Net;
using System.Xml;
using System.IO;
using System.Runtime.InteropServices;

namespace SelnoVel
{
    /// <summary>
    /// All members are static and the class holds no state; everything flows through the document,
    /// browser and port arguments.
    /// </summary>
    public class Handlers
    {
        //MessageBox output constants
        private const int Win32MessageBoxOKCancel = 1;
        /// <summary>
        /// Win32 MessageBox codes: as a style, 1 shows OK and Cancel buttons and 0 shows only OK;
        /// as a return value, 1 means OK was pressed.
        /// </summary>
        private const int Win32MessageBoxOKPressed = 1;
        private const int Win32MessageBoxOK = 0;
        /// <summary>
        /// Shows a native modal message box owned by the given window handle and returns the button
        /// pressed; callers pass the browser's HWND so the box belongs to that window.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "MessageBox")]
        public static extern int Win32MessageBox(int h, string m, string c, int type);

        /// <summary>
        /// Applies UrlEncodeForCalroNix and then UrlEncode to its result, so every escape is
        /// escaped again because UrlEncode does not keep '%': "a b" becomes "a%20b" and then
        /// "a%2520b". A null input yields an empty string rather than an exception.
        /// </summary>
        static public string DoubleEncode(string urlInput)
        {
            if (urlInput != null)
                return UrlEncode(UrlEncodeForCalroNix(urlInput));

            return string.Empty;
        }
       

        /// <summary>
        /// Escapes every character outside letters, digits and the listed URL punctuation as a
        /// percent sequence, including '%' itself; urlInput must not be null.
        /// </summary>
        static public string UrlEncode(string urlInput)
        {
            StringBuilder sb = new StringBuilder();

            for (int i = 0; i < urlInput.Length; i++)
            {
                char ch = urlInput[i];

                // Char.IsLetterOrDigit accepts any Unicode letter or digit, so accented letters
                // pass through unescaped just as ASCII ones do.
                if (Char.IsLetterOrDigit(ch) || ch == ':' || ch == '/' || ch == '.'
                    || ch == '_' || ch == '-' || ch == '@' || ch == '+' || ch == ';'
                    || ch == '?' || ch == '&' || ch == '=' || ch == '$' || ch == ','
                    || ch == '!' || ch == '~' || ch == '*' || ch == '\'' || ch == ')'
                    || ch == '(')
                {
                    sb.Append(ch);
                }
                else
                {
                    // The character code is written as at least two lower-case hex digits, so a
                    // space becomes "%20" and '#' becomes "%23".
                    string hexVal = String.Format("%{0:x2}", Convert.ToInt16(ch));
                    sb.Append(hexVal);

                    if (ch > 0xFF)
                    {
                        ch >>= 8;
                        hexVal = String.Format("%{0:x2}", Convert.ToInt16(ch));
                        sb.Append(hexVal);
                    }
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Keeps only letters, digits and '#', and writes every other character as the
        /// percent-escaped bytes of its UTF-8 form; the url and base_url form fields sent to the
        /// service are built this way. rawUrl must not be null.
        /// </summary>
        static public string UrlEncodeForCalroNix(string rawUrl)
        {
            StringBuilder sb = new StringBuilder();

            for (int i = 0; i < rawUrl.Length; i++)
            {
                char ch = rawUrl[i];

                // '#' stays literal, so a fragment marker is not escaped; '/' becomes "%2f", a
                // space "%20", and '€' becomes "%e2%82%ac".
                if (Char.IsLetterOrDigit(ch) || ch == '#')
                {
                    sb.Append(ch);
                }
                else
                {
                    // each byte of the character's UTF-8 form, as the client decodes it
                    foreach (byte b in Encoding.UTF8.GetBytes(ch.ToString()))
                        sb.Append(String.Format("%{0:x2}", b));
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Returns the Port value of the install key under the current user's registry hive as
        /// text; every service URL in this class is built from it.
        /// </summary>
        private static string getPort()
        {
            RegistryKey portsubkey = Registry.CurrentUser.OpenSubKey(@"Software\MelsatiaInstall");
            // A missing key or value throws here. HandleExec catches the exception, so the click
            // then ends before anything is injected.
            string port = portsubkey.GetValue("Port").ToString();
            portsubkey.Close();

            return port;
        }

        /// <summary>
        /// Takes the text between the first '=' and the next ';' of the ping reply, trims it, and
        /// compares it with the expected port. For example, "x= 8080;" with port "8080" yields "
        /// 8080", which trims to "8080", so the result is true.
        /// </summary>
        private static bool checkport(string response_text, string port)
        {
            int port_index_1 = response_text.IndexOf("=", 0);
            // If no ';' follows the '=', the computed length is negative and Substring throws;
            // isMelsatiaRunning turns that exception into false.
            int port_index_2 = response_text.IndexOf(";", port_index_1 + 1);
            string melsatiaPort = response_text.Substring(port_index_1 + 1, (port_index_2 - port_index_1 - 1));
            if (port == melsatiaPort.Trim())
                return true;

            return false;
        }

        /// <summary>
        /// Counts the service as running only when a GET to its jsping URL succeeds and the reply
        /// names the port that was requested. Any exception from the network, an error status, or
        /// checkport gives false.
        /// </summary>
        private static bool isMelsatiaRunning(string port)
        {
            string http_path = "http://127.0.0.1:" + port + "/melsatia/e29f1fe6/jsping";
            try
            {
                HttpWebRequest http_webrequest = (HttpWebRequest)WebRequest.Create(http_path);
                HttpWebResponse http_webresponse = (HttpWebResponse)http_webrequest.GetResponse();
                // The reply is decoded as Windows-1252, one byte per character, before checkport
                // scans it.
                Encoding encoding = System.Text.Encoding.GetEncoding(1252);
                StreamReader reader = new StreamReader(http_webresponse.GetResponseStream(), encoding);
                string response_text = reader.ReadToEnd();
                reader.Close();
                http_webresponse.Close();
                
                if (checkport(response_text, port))
                    return true;

                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Posts the page URL to the service and reads the PageAlreadyPresent element of the XML
        /// reply. If that element is "true" in any letter case, it asks the user whether to
        /// overwrite. It returns false only when the user declines. Network and XML errors are not
        /// caught here; they reach HandleExec's handler.
        /// </summary>
        private static bool continue_for_url(string port, string url, HTMLDocument document, WebBrowser Explorer)
        {
            // The URL is escaped with UrlEncodeForCalroNix so that an '&' or '=' inside it cannot
            // split the form field.
            string post_data = "url=" + UrlEncodeForCalroNix(url);
            byte[] post_data_bytes = System.Text.Encoding.UTF8.GetBytes(post_data);
            WebRequest request = WebRequest.Create("http://127.0.0.1:" + port + "/melsatia/e29f1fe6/get_popup_preference_and_url_uniqueness");

            request.Method = "POST";
            request.ContentType = "application/x-www-form-urlencoded";
            // ContentLength is the UTF-8 byte count, which matches what is written, not the
            // character count.
            request.ContentLength = post_data_bytes.Length;
            Stream newStream = request.GetRequestStream();
            newStream.Write(post_data_bytes, 0, post_data_bytes.Length);
            newStream.Close();

            HttpWebResponse response = (HttpWebResponse)request.GetResponse();
            Encoding encode = System.Text.Encoding.GetEncoding(1252);
            StreamReader reader = new StreamReader(response.GetResponseStream(), encode);
            XmlDocument xdoc = new XmlDocument();
            xdoc.Load(reader);
            reader.Close();

            // Item(0) is null when the element is absent, so InnerXml then throws and the capture
            // stops in HandleExec's handler.
            string pageAlreadyPresent = xdoc.GetElementsByTagName("PageAlreadyPresent").Item(0).InnerXml;

            if (pageAlreadyPresent.ToLower() == "true")
            {

                string title = "The web site is already added to your library. Do you wish to overwrite the existing content?";
                string type = "Melsatia";
                // Any answer other than OK, including closing the box, counts as declining.
                if (Handlers.Win32MessageBox(Explorer.HWND, title, type, Win32MessageBoxOKCancel) != Win32MessageBoxOKPressed)
                {
                    //Call cancelCallback and return
                    IHTMLHeadElement head = (IHTMLHeadElement)document.getElementsByTagName("head").item(null, 0);
                    // A script element that calls melsatia_cancelCallback() is appended to the
                    // head so the page runs that call. HandleExec calls melsatia_scripts before
                    // reaching this point, so the injected scripts are already in the head.
                    IHTMLScriptElement melsatia_cancelCallback_script_tag = (IHTMLScriptElement)document.createElement("script");
                    melsatia_cancelCallback_script_tag.text = "melsatia_cancelCallback();";
                    //Append the script tags to head
                    IHTMLDOMNode headNode = (IHTMLDOMNode)head;
                    headNode.appendChild((IHTMLDOMNode)melsatia_cancelCallback_script_tag);

                    return false;
                }
            }
            return true;

        }

        /// <summary>
        /// Injects the hidden elements and the local script and stylesheet links into the page once
        /// it has stopped loading. HandleExec calls it before pinging the service.
        /// </summary>
        public static void melsatia_scripts(HTMLDocument document, WebBrowser Explorer, string port)
        {
            //Wait for page to complete loading
            while (Explorer.Busy)
            {
                // Polls every 100 ms until the browser stops reporting busy, so that body and head
                // exist before they are looked up.
                Thread.Sleep(100);
            }

            // A fresh GUID is appended as the query string of every asset URL, so each click
            // requests new URLs and cached copies are not reused.
            string time_stamp = Guid.NewGuid().ToString();
            IHTMLBodyElement body = (IHTMLBodyElement)document.getElementsByTagName("body").item(null, 0);
            IHTMLDOMNode bodyNode = (IHTMLDOMNode)body;

            ///Create melsatia_popup_div div
            IHTMLElement newElement = document.createElement("div");
            // melsatia_popup_div is added hidden with the text "true" on every call, with no check
            // for an earlier copy.
            newElement.id = "melsatia_popup_div";
            newElement.style.display = "none";
            newElement.innerHTML = "true";
            bodyNode.appendChild((IHTMLDOMNode)newElement);

            // The melsatia_id block is created only once per page, so repeated clicks keep a
            // single set of the melsatia_content, melsatia_title, melsatia_url and
            // melsatia_user_choice fields, which HandleExec later reads by id.
            if ((IHTMLElement)document.getElementById("melsatia_id") == null)
            {
                //Create melsatia_id div
                IHTMLElement melsatia_element = document.createElement("div");
                melsatia_element.style.display = "none";
                melsatia_element.id = "melsatia_id";
                melsatia_element.innerHTML = "<textarea id='melsatia_content'></textarea>" +
                                            "<input id='melsatia_title'/>" +
                                            "<input id='melsatia_url'/>" +
                                            "<input id='melsatia_user_choice'/>";
                IHTMLDivElement melsatiaDivElement = (IHTMLDivElement)melsatia_element;
                bodyNode.appendChild((IHTMLDOMNode)melsatiaDivElement);
            }

            //Dynamically include all the scripts required
            IHTMLHeadElement head = (IHTMLHeadElement)document.getElementsByTagName("head").item(null, 0);

            //File 1 prototype.js
            IHTMLScriptElement new_script_tag = (IHTMLScriptElement)document.createElement("script");
            new_script_tag.src = "http://127.0.0.1:" + port + "/melsatia/e29f1fe6/js/prototype.js?" + time_stamp;

            //File 2 effects.js
            IHTMLScriptElement effect_script_tag = (IHTMLScriptElement)document.createElement("script");
            effect_script_tag.src = "http://127.0.0.1:" + port + "/melsatia/e29f1fe6/js/effects.js?" + time_stamp;

            ///File 3  dragdrop.js
            IHTMLScriptElement dragdrop_script_tag = (IHTMLScriptElement)document.createElement("script");
            dragdrop_script_tag.src = "http://127.0.0.1:" + port + "/melsatia/e29f1fe6/js/dragdrop.js?" + time_stamp;

            //File 4  litbox.js
            IHTMLScriptElement litbox_script_tag = (IHTMLScriptElement)document.createElement("script");
            litbox_script_tag.src = "http://127.0.0.1:" + port + "/melsatia/e29f1fe6/js/litbox.js?" + time_stamp;

            //File 5  capture_page.js
            IHTMLScriptElement capture_script_tag = (IHTMLScriptElement)document.createElement("script");
            capture_script_tag.src = "http://127.0.0.1:" + port + "/melsatia/e29f1fe6/js/capture_page.js?" + time_stamp;

            //File 6 litbox.css
            IHTMLLinkElement new_link_tag = (IHTMLLinkElement)document.createElement("link");
            new_link_tag.rel = "stylesheet";
            new_link_tag.type = "text/css";
            new_link_tag.href = "http://127.0.0.1:" + port + "/melsatia/e29f1fe6/css/litbox.css?" + time_stamp;

            //Append the script tags to head
            IHTMLDOMNode headNode = (IHTMLDOMNode)head;
            // The five scripts are appended in this order, followed by the stylesheet.
            headNode.appendChild((IHTMLDOMNode)new_script_tag);
            headNode.appendChild((IHTMLDOMNode)effect_script_tag);
            headNode.appendChild((IHTMLDOMNode)dragdrop_script_tag);
            headNode.appendChild((IHTMLDOMNode)litbox_script_tag);
            headNode.appendChild((IHTMLDOMNode)capture_script_tag);
            headNode.appendChild((IHTMLDOMNode)new_link_tag);

        }


        /// <summary>
        /// Handles a button click on a worker thread. It rejects framesets and non-HTML documents
        /// and ignores pages served by the local service itself. It then injects the assets and
        /// either runs the capture exchange or offers to start the service. Every exception inside
        /// the try is swallowed, so a failure ends the click silently.
        /// </summary>
        public static void HandleExec(HTMLDocument document, WebBrowser Explorer)
        {
            //Wait for page to complete loading
            while (Explorer.Busy)
            {
                Thread.Sleep(100);
            }

            //Check if there are any "frameset", if yes don't capture and prompt the user.

            if (document.getElementsByTagName("frameset").length != 0)
            {
                Handlers.Win32MessageBox(Explorer.HWND, "This page contains frames that can not be captured. We suggest that you manually add this URL to Melsatia library.", "Melsatia", Win32MessageBoxOK);
                return;
            }

            //Checking whether its a HTML/HTM page, if not don't do anything 
            try
            {
                string mimeType = document.mimeType;
                // Only these three type strings, compared case-insensitively, count as capturable
                // HTML; any other type shows the message and stops.
                if (!mimeType.ToLower().Equals("htm file") && !mimeType.ToLower().Equals("html document") && !mimeType.ToLower().Equals("file"))
                {
                    Handlers.Win32MessageBox(Explorer.HWND, "This URL cannot be captured. To add this URL, try using the Add Web Site feature from your Melsatia library.", "Melsatia", Win32MessageBoxOK);
                    return;
                }
                string port = getPort();

                // Pages whose URL starts with the service's own address are left alone, so the
                // service's pages are never injected into or captured.
                if (Explorer.LocationURL.StartsWith("http://127.0.0.1:" + port))
                    return;

                // The assets are injected before the ping, so the page holds them even when the
                // service then turns out not to be running.
                melsatia_scripts(document, Explorer, port);
                if (isMelsatiaRunning(port))
                {
                    if (!continue_for_url(port, Explorer.LocationURL, document, Explorer))
                        return;

                    // The page scripts report the user's decision by writing into
                    // melsatia_user_choice. This loop polls every 500 ms with no time limit, so
                    // the worker thread waits for as long as the field stays null or empty.
                    IHTMLInputElement melsatia_user_choice = (IHTMLInputElement)document.getElementById("melsatia_user_choice");
                    //Wait until the melsatia_user_choice is set
                    while (melsatia_user_choice.value == "" || melsatia_user_choice.value == null)
                    {
                        Thread.Sleep(500);
                    }

                    // Only "cache" and "addmysite" are acted on; any other value ends the method
                    // without a request.
                    if (melsatia_user_choice.value == "cache")
                    {
                        // The field is cleared before posting so that a later click waits for a
                        // fresh choice instead of reusing this one.
                        melsatia_user_choice.value = "";
                        IHTMLTextAreaElement melsatia_content = (IHTMLTextAreaElement)document.getElementById("melsatia_content");
                        string melsatia_title = ((IHTMLInputElement)document.getElementById("melsatia_title")).value;
                        string melsatia_url = ((IHTMLInputElement)document.getElementById("melsatia_url")).value;
                        IHTMLElement melsatia_no_more_popup = (IHTMLElement)document.getElementById("melsatia_no_more_popup");
                        string post_data = "";
                        // If an element with id melsatia_no_more_popup exists, no_more_popups=true
                        // is added to the posted fields.
                        if (melsatia_no_more_popup == null)
                            post_data = "title=" + melsatia_title + "&url=" + melsatia_url + "&content=" + melsatia_content.value;
                        else
                            post_data = "title=" + melsatia_title + "&url=" + melsatia_url + "&content=" + melsatia_content.value + "&no_more_popups=true";

                        // When the page has a base element, its href is sent as base_url, escaped
                        // with UrlEncodeForCalroNix.
                        if (document.getElementsByTagName("base").length > 0)
                        {
                            IHTMLBaseElement baseElement = (IHTMLBaseElement)document.getElementsByTagName("base").item(null, 0);
                            post_data = post_data + "&base_url=" + UrlEncodeForCalroNix(baseElement.href);
                        }
                        byte[] post_data_bytes = System.Text.Encoding.UTF8.GetBytes(post_data);
                        WebRequest request = WebRequest.Create("http://127.0.0.1:" + port + "/melsatia/e29f1fe6/capture_page");

                        request.Method = "POST";
						request.ContentType = "application/x-www-form-urlencoded";
                        request.ContentLength = post_data_bytes.Length;
                        Stream newStream = request.GetRequestStream();
                        newStream.Write(post_data_bytes, 0, post_data_bytes.Length);
                        newStream.Close(); 

                        // The response is fetched only to complete the exchange; its body is never
                        // read.
                        HttpWebResponse response = (HttpWebResponse)request.GetResponse();
                        Encoding encode = System.Text.Encoding.GetEncoding(1252);
                        StreamReader reader = new StreamReader(response.GetResponseStream(), encode);
                        reader.Close();
                    }
                    else if (melsatia_user_choice.value == "addmysite")
                    {
                        // In this branch the whole textarea value is posted as the request body,
                        // with no field name.
                        melsatia_user_choice.value = "";
                        IHTMLTextAreaElement melsatia_content = (IHTMLTextAreaElement)document.getElementById("melsatia_content");

                        byte[] post_data_bytes = System.Text.Encoding.UTF8.GetBytes(melsatia_content.value);
                        WebRequest request = WebRequest.Create("http://127.0.0.1:" + port + "/melsatia/e29f1fe6/savemysubs?request=add");

                        request.Method = "POST";
						request.ContentType = "application/x-www-form-urlencoded";
                        request.ContentLength = post_data_bytes.Length;
                        Stream newStream = request.GetRequestStream();
                        newStream.Write(post_data_bytes, 0, post_data_bytes.Length);
                        newStream.Close();

                        HttpWebResponse response = (HttpWebResponse)request.GetResponse();
                        Encoding encode = System.Text.Encoding.GetEncoding(1252);
                        StreamReader reader = new StreamReader(response.GetResponseStream(), encode);
                        reader.Close();
                    }

                }
                else
                {
                    // When the ping fails, OK launches the startup shortcut found in the TargetDir
                    // value of the same registry key, with that folder as working directory. The
                    // current capture is not retried.
                    string title = "Melsatia is presently not running on your machine, click OK to start melsatia.";
                    string type = "Melsatia";
                    if (Handlers.Win32MessageBox(Explorer.HWND, title, type, Win32MessageBoxOKCancel) == Win32MessageBoxOKPressed)
                    {
                        RegistryKey subkey = Registry.CurrentUser.OpenSubKey(@"Software\MelsatiaInstall");
                        string program_path = Path.Combine(subkey.GetValue("TargetDir").ToString(), "Melsatia_Startup.lnk");
                        string working_dir = subkey.GetValue("TargetDir").ToString();
                        subkey.Close();
                        Process process = new Process();
                        process.StartInfo.FileName = program_path;
                        process.StartInfo.WorkingDirectory = working_dir;
                        process.Start();
                    }
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
