using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using ICSharpCode.SharpZipLib.GZip;
using ICSharpCode.SharpZipLib.Tar;
using Melsatia.Installer;
using Microsoft.Win32;
using Xunit;

namespace Installer.Tests
{
    // Each run of Install.exe goes through its Main in an AppDomain of its own (fresh statics, as a
    // new process), with Install.exe.config, Mono's registry (MONO_REGISTRY_PATH) and AppData
    // (XDG_CONFIG_HOME) pointed into a temp folder. The packs folder and the content folder sit at
    // the drive root, where the installer looks for them.
    public class InstallerTests : IDisposable
    {
        const string Uninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
        const string Content = "/Melsatia_e29f1fe6_Content";
        readonly string root = Path.Combine(Path.GetTempPath(), "inst" + Guid.NewGuid().ToString("N"));
        readonly string packs = "/" + Guid.NewGuid().ToString("N") + "_melsatiapacks";
        readonly string installDir, config;

        public InstallerTests()
        {
            installDir = Path.Combine(root, "pf/Melsatia");
            Directory.CreateDirectory(Path.Combine(installDir, "FirefoxToolbar/button@melsatia.com"));
            File.WriteAllText(Path.Combine(installDir, "FirefoxToolbar/button@melsatia.com/install.rdf"), "rdf");
            File.WriteAllText(Path.Combine(installDir, "Version.txt"), "1.0.0");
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

        // I1: registry entries, shortcuts, protocol handler, the pack unpacked, the toolbar copied.
        [Fact]
        public void InstallWritesKeysShortcutsContentAndToolbar()
        {
            Run(null, d =>
            {
                Assert.Equal("1.0.0", d.Key(RegistryHive.LocalMachine, Uninstall + @"\Melsatia", "DisplayVersion", null));
                Assert.Equal(installDir, d.Key(RegistryHive.LocalMachine, @"Software\MelsatiaInstall", "TargetDir", null));
                Assert.Contains("ClientLauncher.exe", d.Key(RegistryHive.ClassesRoot, @"melsatia\shell\open\command", "", null));
            });
            Assert.True(File.Exists(Path.Combine(root, "programs/Melsatia/Melsatia.lnk")));
            Assert.True(File.Exists(Path.Combine(root, "desktop/Melsatia.lnk")));
            Assert.Equal("<html>pack</html>", File.ReadAllText(Path.Combine(Content, "101/page.html")));
            Assert.True(File.Exists(Path.Combine(root, "cfg/Mozilla/Firefox/Profiles/p1/extensions/button@melsatia.com/install.rdf")));
        }

        // I2: a newer Version.txt takes the upgrade path.
        [Fact]
        public void NewerVersionUpgrades()
        {
            Run(null, d => { });
            File.WriteAllText(Path.Combine(installDir, "Version.txt"), "1.0.1");
            Run(null, d =>
            {
                Assert.Equal("1.0.1", d.Key(RegistryHive.LocalMachine, Uninstall + @"\Melsatia", "DisplayVersion", null));
                Assert.Equal("1", d.Key(RegistryHive.LocalMachine, @"Software\MelsatiaInstall", "ShowNewFeatures", null));
            });
        }

        // I3: the running client is asked to stop, keys and shortcuts go, and the data goes too
        // when "keep my data" is unticked in the dialog.
        [Fact]
        public void UninstallStopsClientAndRemovesAll()
        {
            Run(null, d => { });
            string data = Path.Combine(root, "data");
            Directory.CreateDirectory(data);
            Directory.CreateDirectory(Path.Combine(root, "cfg/Melsatia/Database"));
            File.WriteAllText(Path.Combine(root, "cfg/Melsatia/Database/db.xml"), "<db><DataPath>" + data + "</DataPath></db>");

            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            HttpListener web = new HttpListener();
            web.Prefixes.Add("http://127.0.0.1:" + port + "/melsatia/e29f1fe6/");
            web.Start();
            string client = Path.Combine(root, "MelsatiaClient");
            File.Copy("/bin/sleep", client);
            Process proc = Process.Start(client, "60");
            string asked = null;
            Thread server = new Thread(() =>
            {
                HttpListenerContext ctx = web.GetContext();
                asked = ctx.Request.Url.PathAndQuery;
                proc.Kill();
                ctx.Response.Close();
            });
            server.Start();
            try
            {
                Run(d =>
                {
                    d.Key(RegistryHive.LocalMachine, @"Software\MelsatiaInstall", "Port", port.ToString());
                    d.Key(RegistryHive.LocalMachine, @"Software\MelsatiaInstall", "Token", "tk1");
                    d.KeepData = false;
                }, d =>
                {
                    Assert.Null(d.Key(RegistryHive.LocalMachine, Uninstall + @"\Melsatia", "DisplayVersion", null));
                    Assert.Null(d.Key(RegistryHive.LocalMachine, @"Software\MelsatiaInstall", "TargetDir", null));
                    Assert.Null(d.Key(RegistryHive.ClassesRoot, @"melsatia\shell\open\command", "", null));
                }, "uninstall");
                Assert.Equal("/melsatia/e29f1fe6/shutdown?token=tk1", asked);
                Assert.True(proc.WaitForExit(5000));
                Assert.False(Directory.Exists(Path.Combine(root, "programs/Melsatia")));
                Assert.False(File.Exists(Path.Combine(root, "desktop/Melsatia.lnk")));
                Assert.False(Directory.Exists(Content));
                Assert.False(Directory.Exists(data));
            }
            finally
            {
                if (!proc.HasExited)
                    proc.Kill();
                web.Close();
            }
        }
    }

    // Lives in the run's domain: starts Main as Windows would, answers the keep-my-data dialog as
    // a user would, and reads or writes registry values there.
    public class Driver : MarshalByRefObject
    {
        public bool KeepData = true;

        public bool Run(string[] args)
        {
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
