/*
 * Starts the desktop client and keeps it in the system tray until exit. Main fixes the working
 * directory and logging, and Run then prepares settings, the first user and install-time
 * configuration. Run goes on to start the login thread, the services, the local web server and the
 * windows, wires the message subscriptions and an hourly log upload, and enters the message loop
 * on a hidden form. From then on, tray menu clicks and web-server events drive the program:
 * OpenPage hands pages to the browser and ExitMelsatia shuts everything down. The about box and
 * the sync-program launcher are small helpers reached from the menu.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using Melsatia.Utilities;
using Melsatia.WebServer;
using SylaRio;
using Melsatia.Installer;
using Melsatia.Globalization;
using Melsatia.Settings;
using Melsatia.Store;
using Melsatia.Exceptions;
using Melsatia.Security;

namespace Melsatia.ClientUI
{
    public class AboutMelsatiaForm : System.Windows.Forms.Form
    {
        private System.Windows.Forms.Label logoLabel;
        private System.Windows.Forms.Label mainLabel;
        private System.Windows.Forms.LinkLabel policyLinkLabel;
        private System.Windows.Forms.LinkLabel creditsLinkLabel;
        private System.Windows.Forms.Label copyrightLabel;
        private System.Windows.Forms.Label trademanrkLabel;
        private System.Windows.Forms.Button closeButton;

        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.Container components = null;
        private System.Windows.Forms.Label versionLabel;
        /// <summary>
        /// Assigned by a field initializer, so it is set before the constructor body calls
        /// InitializeStrings.
        /// </summary>
        private Resource rm=Resource.Instance.GetResource();

	

        public AboutMelsatiaForm()
        {
            //
            // Required for Windows Form Designer support
            //
            InitializeComponent();
            // Must follow InitializeComponent, because it writes into the labels that
            // InitializeComponent creates.
            InitializeStrings();
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(AboutMelsatiaForm));
            this.logoLabel = new System.Windows.Forms.Label();
            this.mainLabel = new System.Windows.Forms.Label();
            this.policyLinkLabel = new System.Windows.Forms.LinkLabel();
            this.creditsLinkLabel = new System.Windows.Forms.LinkLabel();
            this.copyrightLabel = new System.Windows.Forms.Label();
            this.trademanrkLabel = new System.Windows.Forms.Label();
            this.closeButton = new System.Windows.Forms.Button();
            this.versionLabel = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // logoLabel
            // 
            this.logoLabel.Image = ((System.Drawing.Image)(resources.GetObject("logoLabel.Image")));
            this.logoLabel.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.logoLabel.Location = new System.Drawing.Point(8, 8);
            this.logoLabel.Name = "logoLabel";
            this.logoLabel.Size = new System.Drawing.Size(144, 80);
            this.logoLabel.TabIndex = 0;
            // 
            // mainLabel
            // 
            this.mainLabel.Font = new System.Drawing.Font("Arial", 11.25F, System.Drawing.FontStyle.Bold);
            this.mainLabel.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.mainLabel.Location = new System.Drawing.Point(160, 8);
            this.mainLabel.Name = "mainLabel";
            this.mainLabel.Size = new System.Drawing.Size(160, 24);
            this.mainLabel.TabIndex = 1;
            // 
            // policyLinkLabel
            // 
            this.policyLinkLabel.Font = new System.Drawing.Font("Arial", 8.25F);
            this.policyLinkLabel.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.policyLinkLabel.Location = new System.Drawing.Point(160, 56);
            this.policyLinkLabel.Name = "policyLinkLabel";
            this.policyLinkLabel.TabIndex = 2;
            this.policyLinkLabel.TabStop = true;
            this.policyLinkLabel.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.policyLinkLabel_LinkClicked);
            // 
            // creditsLinkLabel
            // 
            this.creditsLinkLabel.Font = new System.Drawing.Font("Arial", 8.25F);
            this.creditsLinkLabel.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.creditsLinkLabel.Location = new System.Drawing.Point(160, 72);
            this.creditsLinkLabel.Name = "creditsLinkLabel";
            this.creditsLinkLabel.TabIndex = 3;
            this.creditsLinkLabel.TabStop = true;
            this.creditsLinkLabel.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.creditsLinkLabel_LinkClicked);
            // 
            // copyrightLabel
            // 
            this.copyrightLabel.Font = new System.Drawing.Font("Arial", 6.75F);
            this.copyrightLabel.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.copyrightLabel.Location = new System.Drawing.Point(8, 96);
            this.copyrightLabel.Name = "copyrightLabel";
            this.copyrightLabel.Size = new System.Drawing.Size(240, 23);
            this.copyrightLabel.TabIndex = 4;
            // 
            // trademanrkLabel
            // 
            this.trademanrkLabel.Font = new System.Drawing.Font("Arial", 6.75F);
            this.trademanrkLabel.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.trademanrkLabel.Location = new System.Drawing.Point(8, 112);
            this.trademanrkLabel.Name = "trademanrkLabel";
            this.trademanrkLabel.Size = new System.Drawing.Size(304, 24);
            this.trademanrkLabel.TabIndex = 5;
            // 
            // closeButton
            // 
            this.closeButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.closeButton.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.closeButton.Location = new System.Drawing.Point(232, 136);
            this.closeButton.Name = "closeButton";
            this.closeButton.TabIndex = 6;
            // 
            // versionLabel
            // 
            this.versionLabel.Font = new System.Drawing.Font("Verdana", 6.75F);
            this.versionLabel.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.versionLabel.Location = new System.Drawing.Point(160, 32);
            this.versionLabel.Name = "versionLabel";
            this.versionLabel.Size = new System.Drawing.Size(168, 23);
            this.versionLabel.TabIndex = 7;
            // 
            // AboutMelsatiaForm
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.BackColor = System.Drawing.Color.White;
            this.CancelButton = this.closeButton;
            this.ClientSize = new System.Drawing.Size(320, 166);
            this.Controls.Add(this.versionLabel);
            this.Controls.Add(this.closeButton);
            this.Controls.Add(this.trademanrkLabel);
            this.Controls.Add(this.copyrightLabel);
            this.Controls.Add(this.creditsLinkLabel);
            this.Controls.Add(this.policyLinkLabel);
            this.Controls.Add(this.mainLabel);
            this.Controls.Add(this.logoLabel);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "AboutMelsatiaForm";
            this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.TopMost = true;
            this.Load += new System.EventHandler(this.AboutMelsatiaForm_Load);
            this.ResumeLayout(false);

        }
        #endregion

        public void InitializeStrings()
        {
            // Each text is looked up in the culture held by Resource.Instance, so the box follows
            // the language chosen for the program rather than the system culture.
            mainLabel.Text = rm.GetString("AboutMelsatia.mainLabel.Text", Resource.Instance.CurrentCulture);
            policyLinkLabel.Text = rm.GetString("AboutMelsatia.policyLinkLabel.Text", Resource.Instance.CurrentCulture);
            creditsLinkLabel.Text = rm.GetString("AboutMelsatia.creditsLinkLabel.Text", Resource.Instance.CurrentCulture);
            copyrightLabel.Text = rm.GetString("AboutMelsatia.copyrightLabel.Text", Resource.Instance.CurrentCulture);
            trademanrkLabel.Text = rm.GetString("AboutMelsatia.trademanrkLabel.Text", Resource.Instance.CurrentCulture);
            closeButton.Text = rm.GetString("AboutMelsatia.closeButton.Text", Resource.Instance.CurrentCulture);
            this.Text = rm.GetString("AboutMelsatiaTitle", Resource.Instance.CurrentCulture);
        }
		
        private void policyLinkLabel_LinkClicked(object sender, System.Windows.Forms.LinkLabelLinkClickedEventArgs e)
        {
            // OpenPage prefixes the local server address only when the combined path begins with
            // "/", so the token decides whether this opens a local page.
            MelsatiaNotifyIcon.OpenPage(Utils.MELSATIA_TOKEN + "/policy");
        }

        private void creditsLinkLabel_LinkClicked(object sender, System.Windows.Forms.LinkLabelLinkClickedEventArgs e)
        {
            MelsatiaNotifyIcon.OpenPage(Utils.MELSATIA_TOKEN + "/credits");
        }

        private void AboutMelsatiaForm_Load(object sender, System.EventArgs e)
        {
            // Filled on Load rather than in InitializeStrings, so the version appears as the
            // "BuildNumber" text followed directly by Utils.VersionString.
            versionLabel.Text = rm.GetString("BuildNumber", Resource.Instance.CurrentCulture) + Utils.VersionString;
        }
    }
    /// <summary>
    /// Only static members are used, and the internal constructor keeps other assemblies from
    /// creating instances.
    /// </summary>
    public class ApplicationInvoker
    {
        internal ApplicationInvoker() { }
        static public void InvokeSyncApp()
        {
            try 
            {
                // Looks up the registered synchronization program for Windows CE devices;
                // syncMenuItem_Click catches whatever this throws.
                string path = RegistryReader.GetSychronizationApplication(DeviceType.WindowsCE);
                System.Diagnostics.Process proc = new System.Diagnostics.Process();
                proc.StartInfo.FileName = path;
                proc.StartInfo.RedirectStandardOutput = false;
                // The program is started through the shell with /SYNCNOW, so it begins a sync at
                // once instead of only opening.
                proc.StartInfo.Arguments="/SYNCNOW";
                proc.StartInfo.UseShellExecute=true;
                proc.Start();
            } 
            catch(SyncApplicationUnavailableException sue) 
            {
                throw sue;
            }
            catch(Exception er) 
            {
                throw er;
            }
        }


    }

    /// <summary>
    /// The desktop program (MelsatiaClient.exe): Main starts the services, the local web server and
    /// the windows in the order their callers expect, then sits in the tray. The tray menu opens the
    /// search page, the status window, the about box, runs the device sync program and exits. The
    /// form itself stays hidden: it owns the tray icon and the program's message loop.
    /// </summary>
    public class MelsatiaNotifyIcon : System.Windows.Forms.Form
    {
        private const string DONT_OPEN_HOME_PAGE = "DONT_OPEN_HOME_PAGE";
        private static readonly log4net.ILog LOG = log4net.LogManager.GetLogger(typeof(MelsatiaNotifyIcon));

        private System.ComponentModel.IContainer components = new System.ComponentModel.Container();
        private System.Windows.Forms.NotifyIcon notifyIcon;
        private System.Windows.Forms.ContextMenu contextMenu;
        private System.Windows.Forms.MenuItem openMenuItem;
        private System.Windows.Forms.MenuItem statusMenuItem;
        private System.Windows.Forms.MenuItem aboutMenuItem;
        private System.Windows.Forms.MenuItem syncMenuItem;
        private System.Windows.Forms.MenuItem exitMenuItem;

        private WebInvoker webInvoker;
        private MelsatiaStatus statusWindow;
        private TrayStatusForm trayStatusForm;
        private AboutMelsatiaForm aboutForm;
        private System.Threading.ManualResetEvent webServerStopped = new System.Threading.ManualResetEvent(false);
        private bool exiting = false;

        [STAThread]
        public static void Main(string[] args)
        {
            // Config.xml, db.xsd, version.txt, Home/ and LanguageResources/ are opened relative to
            // the working directory: the install folder, where this program is.
            System.IO.Directory.SetCurrentDirectory(System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location));
            Utils.ConfigureLog4Net("MelsatiaClient.log");
            Application.EnableVisualStyles();
            try
            {
                // Run does not return until the message loop ends, so this catch also sees
                // exceptions that escape from the loop.
                new MelsatiaNotifyIcon().Run(args);
            }
            catch (Exception e)
            {
                LOG.Fatal("Melsatia could not start", e);
                // Killing the process ends the service threads that Run may already have started,
                // which would otherwise keep a failed start alive.
                System.Diagnostics.Process.GetCurrentProcess().Kill();
            }
        }

        private void Run(string[] args)
        {
            // The flag may appear at any position. For example, { "de", "DONT_OPEN_HOME_PAGE" }
            // sets the language to "de" and opens no page, while { "DONT_OPEN_HOME_PAGE" } alone
            // sets no language.
            bool openHomePage = Array.IndexOf(args, DONT_OPEN_HOME_PAGE) < 0;

            // Settings and the database first: everything after reads them.
            MelsatiaSettings settings = MelsatiaSettings.Instance;
            Melsatia.XMLStore.MetaDataStore.Instance.GetMelsatiaAppSettings();

            // The installer starts the client with the language the user chose.
            if (args.Length > 0 && args[0] != DONT_OPEN_HOME_PAGE)
                MelsatiaConfiguration.SetLanguage(args[0]);

            // The first start makes the user the client registers and logs in with.
            if (Melsatia.XMLStore.MetaDataStore.Instance.GetTheUser() == null)
            {
                // The user gets the Windows account name, an empty password and the current app
                // language, and is marked to be remembered as the active user.
                Melsatia.Users.User user = new Melsatia.Users.User();
                user.Name = Environment.UserName;
                user.Password = new byte[0];
                user.Language = MelsatiaAppSettings.Instance.Language;
                user.RememberMeAsActiveUser = true;
                Melsatia.XMLStore.MetaDataStore.Instance.AddUser(user);
            }

            // The installer marks a new install (ShowWelcomePage) or an upgrade (ShowNewFeatures);
            // the configuration for it is applied once, on the first start after it.
            MelsatiaConfiguration configuration = new MelsatiaConfiguration();
            // Because of the else, when both flags are "1" only the new-install configuration runs
            // on this start, and ShowNewFeatures stays "1" for the next one.
            if (DiskConfigurationManager.Instance.getValue("ShowWelcomePage") == "1")
            {
                configuration.NewInstallConfiguration();
                // The flag is reset after the configuration has run, so a failure inside
                // NewInstallConfiguration leaves it set and the configuration runs again on the
                // next start.
                DiskConfigurationManager.Instance.SetValue("ShowWelcomePage", "0");
            }
            else if (DiskConfigurationManager.Instance.getValue("ShowNewFeatures") == "1")
            {
                configuration.UpgradeInstallConfiguration();
                DiskConfigurationManager.Instance.SetValue("ShowNewFeatures", "0");
            }

            // The user logs in (registering first) on its own thread; the server's news is fetched
            // once that is done.
            Melsatia.Users.UserProfileManager userProfiles = Melsatia.Users.UserProfileManager.Instance2;
            // The handler is attached before the login thread starts, so an early completion is
            // not missed.
            userProfiles.loginDone += new Melsatia.Users.LoginDone(OnLoginDone);
            SafeThread login = new SafeThread("LoginThread", new System.Threading.ThreadStart(userProfiles.Login));
            // SafeThread wraps the login so that its exceptions go through the wrapper rather than
            // straight out of a raw thread.
            new System.Threading.Thread(new System.Threading.ThreadStart(login.WrapThread)).Start();

            // The services: the update server wrapper, the session, the update manager and its
            // scheduler; then the message services the windows and handlers talk to.
            MiscTrackerEventService.Instance.RegisterService();
            ServiceManager.Updates.Start();
            UsageMonitor.Instance.Initialize();
            UsageMonitor.Instance.SetLogFilePath(StoreManager.Instance.GetLocalStore().ProfilePath);
            Melsatia.MySites.MySitesManager.RegisterService();
            SubscriptionBUI.Instance.RegisterService();
            Melsatia.WebServer.Requests.Handler.LanguageResourceManagerRH.Instance.RegisterService();
            DeviceManager.RemoteDeviceManager devices = DeviceManager.RemoteDeviceManager.Instance;

            // The tray's own window first, so server threads can hand it work from the start.
            InitializeComponent();
            // Reading Handle forces the window to be created now; Invoke and BeginInvoke from
            // other threads need a handle before they can reach this thread.
            IntPtr handle = this.Handle;

            webInvoker = new WebInvoker();
            webInvoker.CalroNixEvent += new WebInvoker.CalroNixStatus(OnWebStatus);
            webInvoker.CalroNixErrorEvent += new WebInvoker.CalroNixStatus(OnWebError);
            // The status handlers are attached before the server starts, so the first status
            // events are logged and acted on.
            webInvoker.StartWebServer();

            // The windows are made here, on the thread that runs the message loop, so the
            // service threads that show them later reach them through this thread.
            statusWindow = new MelsatiaStatus();
            // Each read of Handle below only forces window creation on this thread; the value
            // itself is discarded.
            handle = statusWindow.Handle;
            statusWindow.RegisterEvents();
            UpdateTray updateTray = new UpdateTray();
            handle = updateTray.Handle;
            trayStatusForm = new TrayStatusForm(updateTray);
            handle = trayStatusForm.Handle;

            // The status window shows the updates' progress, the tray notices their results.
            string[] publishers = new string[] { ServiceIdInfo.PACK_UPDATE_SERVICE, ServiceIdInfo.SITE_UPDATE_SERVICE, ServiceIdInfo.MYSITE_MANAGER_SERVICE };
            // Paired by index with publishers, so both arrays must keep the same length. The loop
            // makes six subscriptions: pack and site updates on Common, and the site manager on
            // Status, each for both the status window and the tray.
            MessageCategory[] categories = new MessageCategory[] { MessageCategory.Common, MessageCategory.Common, MessageCategory.Status };
            for (int i = 0; i < publishers.Length; i++)
            {
                Subscribe(ServiceIdInfo.STATUS_DISPLAY_SERVICE, publishers[i], categories[i]);
                Subscribe(ServiceIdInfo.TRAY_STATUS_SERVICE, publishers[i], categories[i]);
            }
            Subscribe(ServiceIdInfo.TRAY_STATUS_SERVICE, ServiceIdInfo.LANG_DOWNLOAD_SERVICE, MessageCategory.Send);
            // The searchers are rebuilt when a pack is installed or a site crawled.
            Subscribe(ServiceIdInfo.SUB_BUI_SERVICE, ServiceIdInfo.PACK_UPDATE_SERVICE, MessageCategory.Status);
            Subscribe(ServiceIdInfo.SUB_BUI_SERVICE, ServiceIdInfo.MYSITE_MANAGER_SERVICE, MessageCategory.Status);
            // The update managers hear the status window's cancel links.
            Subscribe(ServiceIdInfo.PACK_UPDATE_SERVICE, ServiceIdInfo.STATUS_DISPLAY_SERVICE, MessageCategory.Action);
            Subscribe(ServiceIdInfo.SITE_UPDATE_SERVICE, ServiceIdInfo.STATUS_DISPLAY_SERVICE, MessageCategory.Action);

            // The usage log goes up to the update server every hour (and after each login).
            TaskScheduler logScheduler = new TaskScheduler();
            BackgroundWorker logWorker = new BackgroundWorker();
            logWorker.DoWork += new DoWorkEventHandler(logScheduler.StartScheduler);
            logWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(logScheduler.OnScheduledInvoke);
            // The scheduler receives this form, the callback and the period in milliseconds, 60 ×
            // 60 × 1000 = 3,600,000.
            logWorker.RunWorkerAsync(new object[] { this, new SchedulerEventDelegate(TransferLogs), 60 * 60 * 1000 });

            // The icon appears only after statusWindow and the other windows exist, so a menu
            // click or double-click cannot reach a null window.
            notifyIcon.Visible = true;

            if (openHomePage)
                OpenPage(Utils.MELSATIA_TOKEN + "/home");

            Application.Run(this);
        }

        private static void Subscribe(string subscriber, string publisher, MessageCategory category)
        {
            MessageController.Instance.Subscribe(MessageController.Instance.GetMessageService(subscriber),
                MessageController.Instance.GetMessageService(publisher), category);
        }

        private void OnLoginDone()
        {
            // The local is never read; the access to ServerMessageList.Instance is the step that
            // follows a completed login.
            ServerMessageList serverMessages = ServerMessageList.Instance;
            TransferLogs();
        }

        private void TransferLogs()
        {
            // The upload runs on a pool thread wrapped by SafeThread, so neither the login thread
            // nor the scheduler waits for it.
            SafeThread transfer = new SafeThread("TransferLogsThread", new System.Threading.WaitCallback(Melsatia.Update.UpdateManager.Instance.TransferLogs));
            System.Threading.ThreadPool.QueueUserWorkItem(new System.Threading.WaitCallback(transfer.WrapPoolThread));
        }

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MelsatiaNotifyIcon));
            this.notifyIcon = new System.Windows.Forms.NotifyIcon(this.components);
            this.contextMenu = new System.Windows.Forms.ContextMenu();
            this.openMenuItem = new System.Windows.Forms.MenuItem();
            this.statusMenuItem = new System.Windows.Forms.MenuItem();
            this.aboutMenuItem = new System.Windows.Forms.MenuItem();
            this.syncMenuItem = new System.Windows.Forms.MenuItem();
            this.exitMenuItem = new System.Windows.Forms.MenuItem();
            // 
            // contextMenu
            // 
            this.contextMenu.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
                this.openMenuItem, this.statusMenuItem, this.aboutMenuItem, this.syncMenuItem, this.exitMenuItem});
            this.openMenuItem.DefaultItem = true;
            this.openMenuItem.Text = "Open Melsatia";
            this.openMenuItem.Click += new System.EventHandler(this.openMenuItem_Click);
            this.statusMenuItem.Text = "Status";
            this.statusMenuItem.Click += new System.EventHandler(this.statusMenuItem_Click);
            this.aboutMenuItem.Text = "About Melsatia";
            this.aboutMenuItem.Click += new System.EventHandler(this.aboutMenuItem_Click);
            this.syncMenuItem.Text = "Sync Now";
            this.syncMenuItem.Click += new System.EventHandler(this.syncMenuItem_Click);
            this.exitMenuItem.Text = "Exit";
            this.exitMenuItem.Click += new System.EventHandler(this.exitMenuItem_Click);
            // 
            // notifyIcon
            // 
            this.notifyIcon.ContextMenu = this.contextMenu;
            this.notifyIcon.Icon = ((System.Drawing.Icon)(resources.GetObject("notifyIcon.Icon")));
            this.notifyIcon.Text = "Melsatia";
            this.notifyIcon.DoubleClick += new System.EventHandler(this.statusMenuItem_Click);
            // 
            // MelsatiaNotifyIcon
            // 
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "MelsatiaNotifyIcon";
            this.ShowInTaskbar = false;
            this.Text = "Melsatia";
            this.WindowState = System.Windows.Forms.FormWindowState.Minimized;
            this.Load += new System.EventHandler(this.MelsatiaNotifyIcon_Load);
        }

        private void MelsatiaNotifyIcon_Load(object sender, System.EventArgs e)
        {
            // Posted rather than called, so it runs after Application.Run has finished showing the
            // main form.
            this.BeginInvoke(new MethodInvoker(this.Hide));
        }

        /// <summary>
        /// Opens the page in the system browser. A path without a host is a page of the local web
        /// server.
        /// </summary>
        public static void OpenPage(string url)
        {
            // An empty or whitespace-only address does nothing.
            if (url == null || url.Trim() == string.Empty)
                return;
            if (url.StartsWith("/"))
                url = "http://127.0.0.1:" + MelsatiaSettings.Instance.Port + url;
            try
            {
                System.Diagnostics.Process.Start(url);
            }
            catch (System.ComponentModel.Win32Exception)
            {
                // Mono's shell execution finds no program for a page address; on its desktops
                // xdg-open is the one that hands it to the browser.
                try
                {
                    // The address is quoted so that xdg-open receives it as a single argument.
                    System.Diagnostics.Process.Start("xdg-open", "\"" + url + "\"");
                }
                catch (Exception e)
                {
                    LOG.Error("Could not open " + url, e);
                }
            }
        }

        private void openMenuItem_Click(object sender, System.EventArgs e)
        {
            OpenPage(Utils.MELSATIA_TOKEN + "/search");
        }

        private void statusMenuItem_Click(object sender, System.EventArgs e)
        {
            statusWindow.ShowWindow();
        }

        private void aboutMenuItem_Click(object sender, System.EventArgs e)
        {
            // One about box is reused while it exists; a closed, and therefore disposed, box is
            // replaced with a new one.
            if (aboutForm == null || aboutForm.IsDisposed)
                aboutForm = new AboutMelsatiaForm();
            aboutForm.Show();
            aboutForm.Activate();
        }

        private void syncMenuItem_Click(object sender, System.EventArgs e)
        {
            try
            {
                ApplicationInvoker.InvokeSyncApp();
            }
            catch (Exception er)
            {
                LOG.Error("Could not start the sync application", er);
                // The only place where sync failures reach the user, since InvokeSyncApp passes
                // every exception on.
                MessageBox.Show(er.Message, "Melsatia");
            }
        }

        private void exitMenuItem_Click(object sender, System.EventArgs e)
        {
            ExitMelsatia();
        }

        /// <summary>
        /// Server status, raised on the server's threads: /showstatus opens the status window and
        /// /shutdown (stopping) exits the program.
        /// </summary>
        private void OnWebStatus(object o, EventArgs e)
        {
            WebStatusInfo wsi = (WebStatusInfo)o;
            LOG.Info("Web server: " + wsi.ws + " " + wsi.message);
            switch (wsi.ws)
            {
                case WebStatusEnum.WS_SHOWSTATUS:
                    // Called directly on the server thread, so ShowWindow must manage the
                    // cross-thread call itself.
                    statusWindow.ShowWindow();
                    break;
                case WebStatusEnum.WS_STOPPING:
                    // BeginInvoke does not block the server thread. That thread stays free to
                    // raise WS_STOPPED, which ExitMelsatia waits for on the form's thread.
                    this.BeginInvoke(new MethodInvoker(ExitMelsatia));
                    break;
                case WebStatusEnum.WS_STOPPED:
                    // Releases the wait in ExitMelsatia.
                    webServerStopped.Set();
                    break;
            }
        }

        private void OnWebError(object o, EventArgs e)
        {
            ExceptionInfo ei = (ExceptionInfo)o;
            LOG.Error("Web server: " + ei.message, ei.e);
        }

        /// <summary>
        /// Stops the web server (waiting a while for it), the update services and the usage log,
        /// takes the icon out of the tray and ends the process, whose service threads never end by
        /// themselves. The process is killed rather than exited: under Mono, Environment.Exit does
        /// not return while other threads wait in Monitor.Wait, as the service threads do.
        /// </summary>
        private void ExitMelsatia()
        {
            // Both the Exit menu and a server shutdown can arrive here; the flag makes the second
            // call do nothing.
            if (exiting)
                return;
            exiting = true;
            try
            {
                webInvoker.StopWebServer();
                // Waits at most 5000 ms for WS_STOPPED, then continues the shutdown whether or not
                // it arrived.
                webServerStopped.WaitOne(5000, false);
                ServiceManager.Updates.Stop();
                UsageMonitor.Instance.SaveAllLogs();
                notifyIcon.Visible = false;
                // Disposes the NotifyIcon, which was created with this container.
                components.Dispose();
            }
            catch (Exception e)
            {
                LOG.Error("Error while stopping Melsatia", e);
            }
            // Runs even when a step above failed, so the process always ends here.
            System.Diagnostics.Process.GetCurrentProcess().Kill();
        }
    }
}
