// Stands in for Internet Explorer's browser object (SHDocVw.WebBrowser / WebBrowserClass, its
// IWebBrowser2): the members the Melsatia toolbar button (036) reads, over a page really loaded from
// its URL into an mshtml document. There is no browser window here, so HWND is 0 (no owner window).
using System.IO;
using System.Net;
using System.Text;
using mshtml;

namespace SHDocVw
{
    public interface WebBrowser
    {
        bool Busy { get; }
        int HWND { get; }
        string LocationURL { get; }
        object Document { get; }
    }

    public class WebBrowserClass : WebBrowser
    {
        private volatile bool busy;

        public bool Busy
        {
            get { return busy; }
        }

        public int HWND
        {
            get { return 0; }
        }

        public string LocationURL { get; private set; }

        public object Document { get; private set; }

        // Loads the page at URL (http or file) and parses it into the document.
        public void Navigate(string URL)
        {
            busy = true;
            try
            {
                using (WebResponse response = WebRequest.Create(URL).GetResponse())
                using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                {
                    string contentType = response.ContentType;
                    if (response is FileWebResponse && Path.GetExtension(response.ResponseUri.LocalPath).ToLowerInvariant().StartsWith(".htm"))
                        contentType = "text/html";
                    Document = new HTMLDocumentClass(reader.ReadToEnd(), contentType);
                    LocationURL = response.ResponseUri.AbsoluteUri;
                }
            }
            finally
            {
                busy = false;
            }
        }
    }
}
