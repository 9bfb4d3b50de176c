using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using SelnoVel;
using SHDocVw;
using ToolbarHost;
using Xunit;

// T1: the toolbar button, with the example doing Internet Explorer's part. Until the real client serves
// /jsping, /get_popup_preference_and_url_uniqueness, /capture_page and /savemysubs, a loopback listener
// here plays those routes and records what the button sends.
public class ToolbarTests : IDisposable
{
    const string Token = "/melsatia/e29f1fe6";
    const string Page = "<html><head><title>Offline page</title></head><body><p>Hello offline</p></body></html>";

    readonly RegistryKey install = Registry.CurrentUser.CreateSubKey(@"Software\MelsatiaInstall");
    readonly object oldPort;
    readonly List<HttpListener> listeners = new List<HttpListener>();
    readonly List<string> received = new List<string>();
    readonly List<string> boxes = new List<string>();
    readonly ManualResetEventSlim posted = new ManualResetEventSlim(), boxShown = new ManualResetEventSlim();
    readonly WebBrowserClass browser = new WebBrowserClass();

    public ToolbarTests()
    {
        oldPort = install.GetValue("Port");
        User32.MessageBoxes.SetHandler((h, text, caption, type) =>
        {
            lock (boxes) boxes.Add(type + ":" + text);
            boxShown.Set();
            return 2; // Cancel
        });
        int pagePort = Serve((path, body) => Page);
        browser.Navigate("http://127.0.0.1:" + pagePort + "/site/page.html");
    }

    public void Dispose()
    {
        listeners.ForEach(l => l.Close());
        if (oldPort == null) install.DeleteValue("Port", false); else install.SetValue("Port", oldPort);
        install.Close();
    }

    [Theory]
    [InlineData("cache", Token + "/capture_page")]
    [InlineData("addmysite", Token + "/savemysubs?request=add")]
    public void ChoiceIsPostedToTheClient(string choice, string route)
    {
        int port = 0;
        port = Serve((path, body) =>
        {
            lock (received) received.Add(path + " " + body);
            if (path == Token + "/jsping")
                return "melsatia_port = " + port + "; melsatia_port_loaded();";
            if (path.StartsWith(Token + "/get_popup_preference_and_url_uniqueness"))
                return "<Reply><ShowPopupForCapturePage>True</ShowPopupForCapturePage><PageAlreadyPresent>False</PageAlreadyPresent></Reply>";
            posted.Set();
            return "OK";
        });
        install.SetValue("Port", port.ToString());

        Program.Click(browser);
        Assert.True(Program.Choose(browser, choice, TimeSpan.FromSeconds(10)));
        Assert.True(posted.Wait(TimeSpan.FromSeconds(10)));

        lock (received)
        {
            Assert.Equal(3, received.Count);
            Assert.Equal(Token + "/jsping ", received[0]);
            Assert.Equal(Token + "/get_popup_preference_and_url_uniqueness url=" + Handlers.DoubleEncode(browser.LocationURL), received[1]);
            Assert.StartsWith(route + " ", received[2]);
            string expected = choice == "cache" ? Handlers.DoubleEncode("<p>Hello offline</p>") : Uri.EscapeDataString("<SiteName>Offline page</SiteName>");
            Assert.Contains(expected, received[2]);
        }
        Assert.Empty(boxes);
    }

    [Fact]
    public void WithoutTheClientTheButtonOffersToStartIt()
    {
        install.SetValue("Port", FreePort().ToString());

        Program.Click(browser);

        Assert.True(boxShown.Wait(TimeSpan.FromSeconds(10)));
        lock (boxes)
            Assert.Equal("1:Melsatia is presently not running on your machine, click OK to start melsatia.", Assert.Single(boxes));
    }

    static int FreePort()
    {
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    // A loopback HTTP server answering each request (path and query, posted body) from answer.
    int Serve(Func<string, string, string> answer)
    {
        int port = FreePort();
        HttpListener listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        listener.Start();
        listeners.Add(listener);
        new Thread(() =>
        {
            try
            {
                while (true)
                {
                    HttpListenerContext context = listener.GetContext();
                    string body = new StreamReader(context.Request.InputStream).ReadToEnd();
                    byte[] reply = Encoding.UTF8.GetBytes(answer(context.Request.Url.PathAndQuery, body));
                    context.Response.ContentType = "text/html";
                    context.Response.OutputStream.Write(reply, 0, reply.Length);
                    context.Response.Close();
                }
            }
            catch (Exception) { } // closed
        }) { IsBackground = true }.Start();
        return port;
    }
}
