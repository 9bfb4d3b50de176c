using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading;
using MelsatiaClient.Tests;
using Microsoft.Win32;
using SelnoVel;
using SHDocVw;
using ToolbarHost;
using Xunit;

// T1: the toolbar button, with the example doing Internet Explorer's part, and the client running as a
// user runs it (MelsatiaClient.Tests' Client); the button finds the client's port in the registry.
public class ToolbarTests : IDisposable
{
    readonly RegistryKey install = Registry.CurrentUser.CreateSubKey(@"Software\MelsatiaInstall");
    readonly object oldPort;
    readonly List<string> boxes = new List<string>();
    readonly ManualResetEventSlim boxShown = new ManualResetEventSlim();
    readonly WebBrowserClass browser = new WebBrowserClass();
    readonly Client client = new Client();
    readonly string url;

    public ToolbarTests()
    {
        oldPort = install.GetValue("Port");
        install.SetValue("Port", client.Port.ToString());
        User32.MessageBoxes.SetHandler((h, text, caption, type) =>
        {
            lock (boxes) boxes.Add(type + ":" + text);
            boxShown.Set();
            return 2; // Cancel
        });
        url = client.Server.ServiceUrl.Replace("/service", "/files/site/index.html");
        browser.Navigate(url);
    }

    public void Dispose()
    {
        client.Dispose();
        if (oldPort == null) install.DeleteValue("Port", false); else install.SetValue("Port", oldPort);
        install.Close();
    }

    // The capture choice stores the page as a site of My Sites, which the client then finds and opens;
    // the add-site choice adds the page's site to My Sites, which the client crawls.
    [Theory]
    [InlineData("cache")]
    [InlineData("addmysite")]
    public void ChoiceReachesTheClient(string choice)
    {
        Program.Click(browser);
        Assert.True(Program.Choose(browser, choice, TimeSpan.FromSeconds(10)));

        Assert.True(Client.Until(() => client.Ask("forms").Contains("[The web site Harbour has been updated.]"), 60), client.Ask("forms"));
        Program.Click(browser); // the page is now in the library
        Assert.True(boxShown.Wait(TimeSpan.FromSeconds(10)));
        lock (boxes)
            Assert.Equal("1:The web site is already added to your library. Do you wish to overwrite the existing content?", Assert.Single(boxes));
        client.Get("/eula?eulasigned=1");
        string results = client.Get("/searchresult?txtSearch=lighthouse");
        string page = Regex.Match(results, "/melsatia/e29f1fe6(/page\\?[^\"']*)").Groups[1].Value.Replace("&amp;", "&");
        Assert.Contains("Lighthouse</span> notes", client.Get(page));
    }

    [Fact]
    public void WithoutTheClientTheButtonOffersToStartIt()
    {
        client.Get("/shutdown?token=" + Client.TOKEN);
        Assert.True(client.Exited);

        Program.Click(browser);

        Assert.True(boxShown.Wait(TimeSpan.FromSeconds(10)));
        lock (boxes)
            Assert.Equal("1:Melsatia is presently not running on your machine, click OK to start melsatia.", Assert.Single(boxes));
    }
}
