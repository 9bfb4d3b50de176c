// Does Internet Explorer's part for the Melsatia toolbar button (036) and no more: loads a page, hands
// the button a site that offers the browser, clicks the button (Exec), shows the button's message
// boxes at the console, and plays the user's choice in the page's hidden input (with the fields the
// client's capture_page.js fills in a real browser).
// Usage: mono ToolbarHost.exe <page URL> cache|addmysite
using System;
using System.Threading;
using mshtml;
using SelnoVel;
using SHDocVw;

namespace ToolbarHost
{
    // The button's site in Internet Explorer: its service provider hands out the browser.
    public class BrowserSite : _IServiceProvider, IInputObjectSite
    {
        private static readonly Guid IID_IWebBrowserApp = new Guid("0002DF05-0000-0000-C000-000000000046");
        private readonly WebBrowserClass browser;

        public BrowserSite(WebBrowserClass browser)
        {
            this.browser = browser;
        }

        public void QueryService(ref Guid guid, ref Guid riid, out object Obj)
        {
            Obj = guid == IID_IWebBrowserApp ? browser : null;
        }

        public int OnFocusChangeIS(object punkObj, int fSetFocus)
        {
            return 0;
        }
    }

    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 2 || (args[1] != "cache" && args[1] != "addmysite"))
            {
                Console.WriteLine("usage: ToolbarHost.exe <page URL> cache|addmysite");
                return 1;
            }
            User32.MessageBoxes.SetHandler(AskAtConsole);
            WebBrowserClass browser = new WebBrowserClass();
            browser.Navigate(args[0]);
            Click(browser);
            if (!Choose(browser, args[1], TimeSpan.FromSeconds(30)))
                Console.WriteLine("The button put no choice in the page.");
            return 0; // the button's own thread posts the choice before the program ends
        }

        // Internet Explorer loads the button, hands it its site and forwards the click.
        public static Toolbar Click(WebBrowserClass browser)
        {
            Toolbar toolbar = new Toolbar();
            toolbar.SetSite(new BrowserSite(browser));
            Guid group = Guid.Empty;
            toolbar.Exec(ref group, 0, 0, null, null);
            return toolbar;
        }

        // The page's part once the button has put its hidden fields in: fill them in as capture_page.js
        // does and set the user's choice ("cache": capture the page; "addmysite": add the site).
        public static bool Choose(WebBrowserClass browser, string choice, TimeSpan wait)
        {
            HTMLDocument document = (HTMLDocument)browser.Document;
            DateTime end = DateTime.Now + wait;
            IHTMLElement choiceInput;
            while ((choiceInput = document.getElementById("melsatia_user_choice")) == null)
            {
                if (DateTime.Now > end)
                    return false;
                Thread.Sleep(100);
            }
            string url = browser.LocationURL;
            IHTMLTextAreaElement content = (IHTMLTextAreaElement)document.getElementById("melsatia_content");
            if (choice == "cache")
            {
                ((IHTMLInputElement)document.getElementById("melsatia_title")).value = Handlers.UrlEncodeForCalroNix(document.title);
                ((IHTMLInputElement)document.getElementById("melsatia_url")).value = Handlers.UrlEncodeForCalroNix(url);
                IHTMLElement page = (IHTMLElement)document.getElementsByTagName("html").item(null, 0);
                content.value = Handlers.UrlEncodeForCalroNix(page.outerHTML);
            }
            else
            {
                // /savemysubs reads XMLData as it comes and URL-decodes each field
                url = Handlers.UrlEncodeForCalroNix(url);
                content.value = "XMLData=<XmlData><Response><Favorites><Favorite><SiteName>" + Handlers.UrlEncodeForCalroNix(document.title) +
                    "</SiteName><SiteURL>" + url + "</SiteURL><DisplayUrl>" + url + "</DisplayUrl></Favorite></Favorites></Response></XmlData>";
            }
            ((IHTMLInputElement)choiceInput).value = choice;
            return true;
        }

        // The browser window's message box, here at the console: MB_OK (0) or MB_OKCANCEL (1).
        private static int AskAtConsole(int hWnd, string text, string caption, int type)
        {
            Console.WriteLine(caption + ": " + text);
            if (type != 1)
                return 1;
            Console.Write("OK or Cancel? [o/c] ");
            string answer = Console.ReadLine();
            return answer != null && answer.Trim().StartsWith("o", StringComparison.OrdinalIgnoreCase) ? 1 : 2;
        }
    }
}
