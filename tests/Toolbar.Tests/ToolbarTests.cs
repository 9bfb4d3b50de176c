using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using MelsatiaClient.Tests;
using Microsoft.Win32;
using SelnoVel;
using SHDocVw;
using Tests.Shared;
using ToolbarHost;
using Xunit;

// The toolbar button, with the example doing Internet Explorer's part, and the client running as a
// user runs it (MelsatiaClient.Tests' Client); the button finds the client's port in the registry, where
// Install.exe, run in the client's install folder as setup runs it, put it. The page has Chinese text.
public class ToolbarTests : IDisposable
{
    readonly List<string> boxes = new List<string>();
    readonly ManualResetEventSlim boxShown = new ManualResetEventSlim();
    int answer = 2; // Cancel
    readonly WebBrowserClass browser = new WebBrowserClass();
    readonly Client client = new Client();
    readonly string url;

    public ToolbarTests()
    {
        // Install.exe with its own machine registry and AppData; the current user's is this runner's
        string install = Path.Combine(client.Root, "Melsatia"), setup = Path.Combine(client.Root, "setup");
        Directory.CreateDirectory(Path.Combine(setup, @"registry/LocalMachine/software/microsoft/windows/currentversion/uninstall"));
        TestSetup.Configure(Path.Combine(install, "Install.exe.config"), "ProgramFiles", client.Root, "CommonPrograms", setup,
            "CommonDesktopDirectory", setup, "System", setup);
        ProcessStartInfo start = new ProcessStartInfo("mono", "Install.exe");
        start.UseShellExecute = false;
        start.WorkingDirectory = install;
        start.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(setup, "registry");
        start.EnvironmentVariables["XDG_CONFIG_HOME"] = setup;
        Assert.True(Process.Start(start).WaitForExit(60000), "Install.exe did not finish");

        User32.MessageBoxes.SetHandler((h, text, caption, type) =>
        {
            lock (boxes) boxes.Add(type + ":" + text);
            boxShown.Set();
            return answer;
        });
        File.WriteAllText(Path.Combine(client.Root, "served/site/cn.html"), "<html><head><meta http-equiv=\"Content-Type\" content=\"text/html; charset=utf-8\">"
            + "<title>Harbour</title></head><body><p>Lighthouse notes: 灯塔，港口的守望者。</p><a href=\"b.html\">Beacon</a></body></html>");
        url = client.Server.ServiceUrl.Replace("/service", "/files/site/cn.html");
        browser.Navigate(url);
    }

    public void Dispose()
    {
        client.Dispose();
        Registry.CurrentUser.DeleteSubKeyTree(@"Software\MelsatiaInstall", false);
        Environment.SetEnvironmentVariable("MELSATIA_DATA_PATH", null);
        Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", null);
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
        page = client.Get(page);
        Assert.Contains("Lighthouse</span> notes", page);
        Assert.Contains("灯塔，港口的守望者。", page);
    }

    // With the client stopped the button offers to start it; OK starts it through the startup shortcut
    // Install.exe made in the install folder, with the client's data and machine registry.
    [Fact]
    public void WithoutTheClientTheButtonOffersToStartIt()
    {
        client.Get("/shutdown?token=" + Client.TOKEN);
        Assert.True(client.Exited);
        answer = 1; // OK
        Environment.SetEnvironmentVariable("MELSATIA_DATA_PATH", Path.Combine(client.Root, "data"));
        Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(client.Root, "registry"));

        Program.Click(browser);

        Assert.True(boxShown.Wait(TimeSpan.FromSeconds(10)));
        lock (boxes)
            Assert.Equal("1:Melsatia is presently not running on your machine, click OK to start melsatia.", Assert.Single(boxes));
        Assert.True(Client.Until(() => client.Get("/jsping") != null, 60));
        client.Get("/shutdown?token=" + Client.TOKEN);
    }
}
