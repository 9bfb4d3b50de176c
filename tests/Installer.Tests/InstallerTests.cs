using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using ICSharpCode.SharpZipLib.GZip;
using ICSharpCode.SharpZipLib.Tar;
using log4net.Appender;
using log4net.Config;
using Melsatia.Installer;
using Microsoft.Win32;
using Tests.Shared;
using Xunit;

namespace Installer.Tests
{
    // Each run of Install.exe goes through its Main in an AppDomain of its own (fresh statics, as a
    // new process), with Install.exe.config, Mono's registry (MONO_REGISTRY_PATH) and AppData
    // (XDG_CONFIG_HOME) pointed into a temp folder; the current user's registry is the runner's
    // (HOME). The install folder is made from the client's build output (copied beside these tests).
    // The packs folder and the content folder sit at the drive root, where the installer looks for them.
    public class InstallerTests : IDisposable
    {
        const string Uninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
        const string Content = "/Melsatia_e29f1fe6_Content";
        readonly string root = Path.Combine(Path.GetTempPath(), "inst" + Guid.NewGuid().ToString("N"));
        readonly string packs = "/" + Guid.NewGuid().ToString("N") + "_melsatiapacks";
        readonly string installDir, config;
        readonly string port = TestSetup.FreePort().ToString();

        public InstallerTests()
        {
            installDir = Path.Combine(root, "pf/Melsatia");
            Directory.CreateDirectory(Path.Combine(installDir, "FirefoxToolbar/button@melsatia.com"));
            string bin = Path.GetDirectoryName(typeof(InstallerTests).Assembly.Location);
            foreach (string dir in Directory.GetDirectories(bin, "*", SearchOption.AllDirectories))
                Directory.CreateDirectory(installDir + dir.Substring(bin.Length));
            foreach (string file in Directory.GetFiles(bin, "*", SearchOption.AllDirectories))
                File.Copy(file, installDir + file.Substring(bin.Length));
            TestSetup.Configure(Path.Combine(installDir, "Config.xml"), "serverport", port, "devicecommport", TestSetup.FreePort().ToString(),
                "devicedownloadport", TestSetup.FreePort().ToString(), "memorycardroot", Path.Combine(root, "cards"),
                "updateserverurl", "http://127.0.0.1:" + TestSetup.FreePort() + "/service");
            File.WriteAllText(Path.Combine(installDir, "FirefoxToolbar/button@melsatia.com/install.rdf"), "rdf");
            Directory.CreateDirectory(Path.Combine(root, "cfg/Mozilla/Firefox/Profiles/p1/extensions"));
            Directory.CreateDirectory(Path.Combine(root, "desktop"));
            config = Path.Combine(root, "Install.exe.config");
            File.WriteAllText(config, string.Format("<configuration><appSettings><add key='ProgramFiles' value='{0}/pf'/>" +
                "<add key='CommonPrograms' value='{0}/programs'/><add key='CommonDesktopDirectory' value='{0}/desktop'/>" +
                "<add key='System' value='{0}'/></appSettings></configuration>", root));
            Directory.CreateDirectory(Path.Combine(packs, "Packs"));
            File.WriteAllText(Path.Combine(packs, "content-en-GB.xml"),
                "<DataStore><package><number>101</number><datapath>pack101.tar.gz</datapath></package></DataStore>");
            using (TarOutputStream tar = new TarOutputStream(new GZipOutputStream(File.Create(Path.Combine(packs, "Packs/pack101.tar.gz"))), Encoding.UTF8))
            {
                byte[] page = Encoding.UTF8.GetBytes("<html>pack</html>");
                TarEntry entry = TarEntry.CreateTarEntry("page.html");
                entry.Size = page.Length;
                tar.PutNextEntry(entry);
                tar.Write(page, 0, page.Length);
                tar.CloseEntry();
            }
        }

        public void Dispose()
        {
            foreach (string dir in new[] { root, packs, Content })
                if (Directory.Exists(dir))
                    Directory.Delete(dir, true);
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\MelsatiaInstall", false);
        }

        // Runs Install.exe with args in a new domain; before gives the machine state the run finds
        // (the registry's Uninstall key, as on Windows); after is asked about the registry afterwards.
        void Run(Action<Driver> before, Action<Driver> after, params string[] args)
        {
            string cwd = Environment.CurrentDirectory;
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(root, "reg"));
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(root, "cfg"));
            AppDomain domain = AppDomain.CreateDomain("Install", null, new AppDomainSetup {
                ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = config });
            try
            {
                Environment.CurrentDirectory = installDir;
                Driver driver = (Driver)domain.CreateInstanceAndUnwrap(typeof(Driver).Assembly.FullName, typeof(Driver).FullName);
                driver.Key(RegistryHive.LocalMachine, Uninstall, null, null);
                before?.Invoke(driver);
                Assert.True(driver.Run(args), "Install.exe did not finish");
                after(driver);
            }
            finally
            {
                Environment.CurrentDirectory = cwd;
                AppDomain.Unload(domain);
                Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", null);
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
            }
        }

        // Registry entries (the version the client ships; the client's port and a shutdown token
        // for the client and the toolbar button), shortcuts, protocol handler, run.txt, the pack
        // unpacked, the toolbar copied.
        [Fact]
        public void InstallWritesKeysShortcutsContentAndToolbar()
        {
            Run(null, d =>
            {
                Assert.Equal(File.ReadAllLines(Path.Combine(installDir, "version.txt"))[0], d.Key(RegistryHive.LocalMachine, Uninstall + @"\Melsatia", "DisplayVersion", null));
                Assert.Equal(installDir, d.Key(RegistryHive.LocalMachine, @"Software\MelsatiaInstall", "TargetDir", null));
                Assert.Equal(port, d.Key(RegistryHive.LocalMachine, @"Software\MelsatiaInstall", "Port", null));
                Assert.Matches("^[0-9a-f]{32}$", d.Key(RegistryHive.LocalMachine, @"Software\MelsatiaInstall", "Token", null));
                Assert.Equal(port, d.Key(RegistryHive.CurrentUser, @"Software\MelsatiaInstall", "Port", null));
                Assert.Equal(installDir, d.Key(RegistryHive.CurrentUser, @"Software\MelsatiaInstall", "TargetDir", null));
                Assert.Contains("ClientLauncher.exe", d.Key(RegistryHive.ClassesRoot, @"melsatia\shell\open\command", "", null));
            });
            Assert.True(File.Exists(Path.Combine(root, "cfg/Melsatia/run.txt")));
            Assert.True(File.Exists(Path.Combine(root, "programs/Melsatia/Melsatia.lnk")));
            Assert.True(File.Exists(Path.Combine(root, "desktop/Melsatia.lnk")));
            Assert.Equal("<html>pack</html>", File.ReadAllText(Path.Combine(Content, "101/page.html")));
            Assert.True(File.Exists(Path.Combine(root, "cfg/Mozilla/Firefox/Profiles/p1/extensions/button@melsatia.com/install.rdf")));
        }

        // A newer version.txt takes the upgrade path; an older one (lower major, higher build)
        // leaves the newer install as it is.
        [Fact]
        public void NewerVersionUpgrades()
        {
            Run(null, d => { });
            File.WriteAllText(Path.Combine(installDir, "version.txt"), "9.0.0.0");
            Run(null, d =>
            {
                Assert.Equal("9.0.0.0", d.Key(RegistryHive.LocalMachine, Uninstall + @"\Melsatia", "DisplayVersion", null));
                Assert.Equal("1", d.Key(RegistryHive.LocalMachine, @"Software\MelsatiaInstall", "ShowNewFeatures", null));
            });
            File.WriteAllText(Path.Combine(installDir, "version.txt"), "8.0.5.0");
            Run(null, d => Assert.Equal("9.0.0.0", d.Key(RegistryHive.LocalMachine, Uninstall + @"\Melsatia", "DisplayVersion", null)));
        }

        // The client started from the install folder is stopped through /shutdown with the token
        // the install wrote before its data go (when "keep my data" is unticked in the dialog); keys,
        // the current user's key and shortcuts go.
        [Fact]
        public void UninstallStopsClientAndRemovesAll()
        {
            Run(null, d => { });
            ProcessStartInfo start = new ProcessStartInfo("mono", "MelsatiaClient.exe en-GB DONT_OPEN_HOME_PAGE");
            start.UseShellExecute = false;
            start.WorkingDirectory = installDir;
            start.EnvironmentVariables["HOME"] = Path.Combine(root, "home");
            start.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(root, "reg");
            start.EnvironmentVariables["XDG_CONFIG_HOME"] = Path.Combine(root, "cfg");
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            Process client = Process.Start(start);
            string data = Path.Combine(root, "cfg/Melsatia");
            try
            {
                DateTime end = DateTime.Now.AddSeconds(90);
                while (!Answers("/jsping") || !File.Exists(Path.Combine(data, "Database/db.xml")))
                {
                    Assert.True(DateTime.Now < end, "the client did not start");
                    Thread.Sleep(300);
                }
                string log = null;
                Stopwatch uninstall = Stopwatch.StartNew();
                Run(d => d.KeepData = false, d =>
                {
                    Assert.Null(d.Key(RegistryHive.LocalMachine, Uninstall + @"\Melsatia", "DisplayVersion", null));
                    Assert.Null(d.Key(RegistryHive.LocalMachine, @"Software\MelsatiaInstall", "TargetDir", null));
                    Assert.Null(d.Key(RegistryHive.CurrentUser, @"Software\MelsatiaInstall", "Port", null));
                    Assert.Null(d.Key(RegistryHive.ClassesRoot, @"melsatia\shell\open\command", "", null));
                    log = d.Log;
                }, "uninstall");
                Assert.True(client.WaitForExit(5000));
                // not killed: setup kills on a failed request, and after two minutes
                Assert.True(uninstall.Elapsed < TimeSpan.FromSeconds(60));
                Assert.Contains("Stopping Melsatia", log);
                Assert.DoesNotContain("Killing Melsatia", log);
                Assert.False(Directory.Exists(Path.Combine(root, "programs/Melsatia")));
                Assert.False(File.Exists(Path.Combine(root, "desktop/Melsatia.lnk")));
                Assert.False(Directory.Exists(Content));
                Assert.False(Directory.Exists(data));
            }
            finally
            {
                if (!client.HasExited)
                    client.Kill();
            }
        }

        bool Answers(string route)
        {
            try
            {
                using (WebClient web = new WebClient())
                    return web.DownloadString("http://127.0.0.1:" + port + "/melsatia/e29f1fe6" + route) != null;
            }
            catch (WebException)
            {
                return false;
            }
        }
    }

    // Lives in the run's domain: starts Main as Windows would, answers the keep-my-data dialog as
    // a user would, and reads or writes registry values there.
    public class Driver : MarshalByRefObject
    {
        public bool KeepData = true;
        readonly MemoryAppender log = new MemoryAppender();

        // What setup logged in this run (its Logger writes to the log4net set up here).
        public string Log
        {
            get { return string.Join("\n", Array.ConvertAll(log.GetEvents(), e => e.RenderedMessage)); }
        }

        public bool Run(string[] args)
        {
            BasicConfigurator.Configure(log);
            Thread main = new Thread(() =>
            {
                Thread.CurrentThread.CurrentUICulture = new CultureInfo("en-GB");
                Application.Idle += Answer;
                typeof(Status).Assembly.EntryPoint.Invoke(null, new object[] { args });
            });
            main.SetApartmentState(ApartmentState.STA);
            main.Start();
            return main.Join(TimeSpan.FromSeconds(150));
        }

        void Answer(object sender, EventArgs e)
        {
            foreach (Form form in Application.OpenForms)
                if (form is DialogForm && form.Visible)
                {
                    Application.Idle -= Answer;
                    foreach (Control control in form.Controls)
                        if (control is CheckBox)
                            ((CheckBox)control).Checked = KeepData;
                    ((Button)form.AcceptButton).PerformClick();
                    return;
                }
        }

        // Sets a value (creating the key) when value is given; else returns it, or null when absent.
        public string Key(RegistryHive hive, string path, string name, string value)
        {
            RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Default);
            if (value != null || name == null)
            {
                RegistryKey created = baseKey.CreateSubKey(path);
                if (value != null)
                    created.SetValue(name, value);
                created.Close();
                return value;
            }
            RegistryKey key = baseKey.OpenSubKey(path);
            return key == null ? null : key.GetValue(name) as string;
        }
    }
}
