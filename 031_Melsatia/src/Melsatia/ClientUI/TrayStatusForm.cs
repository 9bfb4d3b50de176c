/*
 * Shows status notices from other Melsatia components in a small borderless popup at the
 * bottom-right corner of the primary screen's working area. Messages arrive through Receive on any
 * thread and are queued under m_messageQueueLock. One background thread takes them off one at a
 * time and routes each by originator to a handler that builds localized text and a link and calls
 * ShowTrayBalloon. After a popup is shown, that thread blocks until HideTrayBallon pulses it, so
 * notices appear strictly one after another. A one-shot timer fades and hides the popup after 5000
 * ms unless the pointer is over it, and a second timer clears the combined network-error
 * suppression after three hours.
 */
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using System;
using System.Collections;
using System.Reflection;
using System.Text;
using log4net;
using System.IO;

using Melsatia.Subscriptions;
using Melsatia.Update;
using Melsatia.MySites;
using SylaRio;
using Melsatia.Settings;
using Melsatia.Utilities;
using Melsatia.Globalization;

namespace Melsatia.ClientUI
{
    public class TrayStatusForm : System.Windows.Forms.Form, IMessageSubscriber
    {
        #region data members

        /// <summary>
        /// Site names in the low-storage notice are cut to this many characters;
        /// TimerEventProcessor also uses it as its number of fade steps (30 steps of 0.02 opacity).
        /// </summary>
        private const int DisplaySiteLengthLimit = 30;

        private static readonly ILog LOG = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Only Info and Error pick an icon in ShowTrayBalloon; with any other value the icon from
        /// the previous notice stays.
        /// </summary>
        public enum NotifyInfoFlags
        {
            Error = 3,
            Info = 1,
            None = 0,
            Warning = 2,
            NoSound = 16,
        }

        public enum TaskbarStates
        {
            hidden = 0,
            appearing = 1,
            visible = 2,
            disappearing = 3,
        }

        private System.Windows.Forms.PictureBox MessageInfoIcon;

        private System.Windows.Forms.Label labelStatusText;

        private System.Windows.Forms.PictureBox CloseNotificationTrayImage;

        private System.Windows.Forms.LinkLabel linkLabel1;

        /// <summary>
        /// One-shot fade timer, created disabled (due time and period -1). ShowTrayBalloon arms it
        /// for 5000 ms, hover reads re-arm it, and HideTrayBallon disarms it. Its callback runs on
        /// a thread-pool thread.
        /// </summary>
        private System.Threading.Timer myTimer;

        /// <summary>
        /// Serializes setting up and showing a popup against the fade in TimerEventProcessor, so a
        /// new notice is not filled in while the old one is fading. _lock may be taken while this
        /// is held, but no code here takes this lock while holding _lock.
        /// </summary>
        private object trayStatusLock = new object();

        /// <summary>
        /// Registered with this form as subscriber, so messages for this service reach Receive.
        /// </summary>
        private MessageServiceImpl trayStatusMsgService;

        /// <summary>
        /// True once an automatic-update network failure has been reported; further automatic
        /// failures of that kind are not shown until it is cleared.
        /// </summary>
        private bool combinedErrorShown = false;

        private object combinedErrorLock = new object();

        /// <summary>
        /// Created disabled; the CombinedErrorShown setter arms it for three hours when the flag is
        /// set, and its callback clears the flag.
        /// </summary>
        private System.Threading.Timer combinedErrorTimer;

        // This is the resource
        private Globalization.Resource rm = Globalization.Resource.Instance.GetResource();

        // Message queue
        private Queue m_objMessageQueue;

        // The lock object.
        private object m_messageQueueLock = new object();

        protected TaskbarStates taskbarState;

        /// <summary>
        /// Working area of the screen containing this rectangle's previous value, refreshed on
        /// every ShowTrayBalloon; the fade only lowers opacity while the form's top is above its
        /// bottom.
        /// </summary>
        protected Rectangle WorkAreaRectangle;

        // Balloon status
        private bool trayBalloonShown = false;

        /// <summary>
        /// Guards trayBalloonShown, which the queue thread and ShowTrayBalloon (on whatever thread
        /// calls it) both touch.
        /// </summary>
        private object trayBalloonShownLock = new object();

        /// <summary>
        /// Monitor object the queue thread waits on after a popup is shown; HideTrayBallon pulses
        /// it to let the next message through.
        /// </summary>
        private object waitTillTrayBalloonHidden = new object();
        #endregion

        /// <summary>
        /// Guards hoverMode and every change to myTimer's schedule.
        /// </summary>
        private object _lock = new object();


        /// <summary>
        /// True while the pointer is over the popup or after a link without an http target was
        /// clicked; the HoverMode getter keeps the popup open while it is set.
        /// </summary>
        private bool hoverMode = false;

        /// <summary>
        /// Used after a successful pack-update popup has closed, to show the news for that
        /// subscription.
        /// </summary>
        private UpdateTray packNewsTray;

        protected int nIncrementShow;
        protected int nIncrementHide;
        /// <summary>
        /// Length that subscription, site and title names are cut to in most notices.
        /// </summary>
        protected int TRUNCATEDLENGTH = 15;

        /// <param name="pnTray"></param>
        public TrayStatusForm(UpdateTray pnTray)
        {
            InitializeComponent();

            // Timer callbacks and the queue thread change the form and its controls directly, not
            // through Invoke; this switch stops Windows Forms from throwing for those cross-thread
            // calls. Only showing and hiding go through the form's thread (here and in UpdateTray):
            // under Mono a window shown from another thread waits for its map notice forever.
            System.Windows.Forms.Control.CheckForIllegalCrossThreadCalls = false;

            packNewsTray = pnTray;

            // Tray status message service
            trayStatusMsgService = new MessageServiceImpl("Melsatia.TrayStatus", null, this);
            trayStatusMsgService.RegisterService();

            // Both timers start disabled; nothing fires until ShowTrayBalloon or the
            // CombinedErrorShown setter arms them.
            myTimer = new System.Threading.Timer(new TimerCallback(this.TimerEventProcessor), null, -1, -1);
            combinedErrorTimer = new System.Threading.Timer(new TimerCallback(this.ResetErrorShownStatus), null, -1, -1);

            #region Message Queue thread start
            // Initial capacity 50; the Queue grows past that, so size never makes Receive refuse a
            // message.
            m_objMessageQueue = new Queue(50);
            // The queue loop runs through SafeThread.WrapThread on its own named thread.
            SafeThread safeMessageQueueThread = new SafeThread("TrayStatusQueueProcessor",
                new ThreadStart(this.ProcessMessageQueue));
            Thread messageQueueThread = new System.Threading.Thread(new ThreadStart(safeMessageQueueThread.WrapThread));
            messageQueueThread.Name = "TrayStatusQueueProcessor";
            // A background thread, so the endless loop in ProcessMessageQueue does not keep the
            // process alive at exit.
            messageQueueThread.IsBackground = true;
            messageQueueThread.Start();
            #endregion
        }
        

        /// <summary>
        /// Region handle and window handle set in TrayStatusForm_Load.
        /// </summary>
        private int rg, hdl;

        /// <summary>
        /// Endless consumer loop. It handles one message at a time and, when that message produced
        /// a popup, does not take the next one until the popup is hidden.
        /// </summary>
        private void ProcessMessageQueue()
        {
            while (true)
            {
                IMessage msg = null;
                // Create a lock that guards this block
                lock (m_messageQueueLock)
                {
                    try
                    {
                        // Queue.Dequeue throws InvalidOperationException on an empty queue, and
                        // the catch below turns that into a wait. An entry that is not an IMessage
                        // becomes null and is skipped.
                        msg = m_objMessageQueue.Dequeue() as IMessage;    // Get the message to be processed.
                    }
                    catch
                    {
                        // Wait releases m_messageQueueLock, so Receive can enqueue; its Pulse
                        // wakes this thread, and continue tries Dequeue again.
                        Monitor.Wait(m_messageQueueLock);
                        continue;
                    }
                }

                if (msg != null)
                {
                    try
                    {
                        // We have to reset the notification tray balloon shown flag now. This is to take care of the scenario
                        // when multiple updates are done simultaneously, from different sites/feeds, such as full refresh.
                        TrayBalloonShown = false;

                        // Clears hover left over from the previous popup; a stale true would keep
                        // re-arming the new popup's fade timer until the pointer left.
                        HoverMode = false;

                        #region Other tray status messages
                        // Originators not listed here fall to default and show nothing, so
                        // TrayBalloonShown stays false and the loop moves straight on.
                        switch (msg.OriginatorId)
                        {
                            case "Melsatia.PackUpdateManager":
                                HandlePackStatusMessage(msg);
                                break;
                            case "Melsatia.SiteUpdateManager":
                                HandleSiteStatusMessage(msg);
                                break;
                            case "Melsatia.MySiteManager":
                                HandleMySiteStatusMessage(msg);
                                break;
                            case "Melsatia.MiscTrackerEvent":
                              // Only the automatic-backup-done id from this originator shows a
                              // notice. It links to the local search home page on the configured
                              // port, with the title cut to 15 characters.
                              if (msg.MessageId == Convert.ToInt32(MiscMessageType.Automatic_Backup_Done))
                                {
                                    TrayMsgState miscMsgState = msg.State as TrayMsgState;
                                    if (miscMsgState != null)
                                    {
                                        string s = "http://" + Utils.GetLocalhost() + ":" + MelsatiaSettings.Instance.Port + "/melsatia/e29f1fe6/searchhome";
                                        ShowTrayBalloon(String.Empty, miscMsgState.header,String.Format(rm.GetString(miscMsgState.ResourceString,Resource.Instance.CurrentCulture), Utils.TruncateString(miscMsgState.title,TRUNCATEDLENGTH)),
                                            NotifyInfoFlags.Info, 5000, s);
                                    }
                                }
                                break;
                                // language setting resource 
                            case "Melsatia.GetLanguageResource":
                                TrayMsgState trayMsgState = msg.State as TrayMsgState;
                                // Both ids show the same localized text with no link and differ
                                // only in icon: POPUP2 uses Info, POPUP3 Error. The title is not
                                // truncated here.
                                if (msg.MessageId == Convert.ToInt32(PredefinedMessages.INSTR_SHOW_TRAYPOPUP2))
                                {
                                    if (trayMsgState == null)
                                        break;
                                    ShowTrayBalloon(String.Empty, trayMsgState.header, String.Format(rm.GetString(trayMsgState.ResourceString,Resource.Instance.CurrentCulture), trayMsgState.title),
                                            NotifyInfoFlags.Info, 5000, String.Empty);
                                }
                                else if (msg.MessageId == Convert.ToInt32(PredefinedMessages.INSTR_SHOW_TRAYPOPUP3))
                                {
                                    if (trayMsgState == null)
                                        break;
                                    ShowTrayBalloon(String.Empty, trayMsgState.header, String.Format(rm.GetString(trayMsgState.ResourceString,Resource.Instance.CurrentCulture), trayMsgState.title),
                                        NotifyInfoFlags.Error, 5000, String.Empty);
                                }
                                break;
                            default:
                                break;
                        }
                        #endregion

                        // Set only by a ShowTrayBalloon call that passed the alert-setting check
                        // and did not throw.
                        if (TrayBalloonShown)
                        {
                            LOG.Info("Wait till tray status is hidden");
                            lock (waitTillTrayBalloonHidden)
                            {
                                // Blocks until HideTrayBallon pulses, whether the popup faded, was
                                // closed, or its link was followed.
                                Monitor.Wait(waitTillTrayBalloonHidden);
                            }
                            LOG.Info("Tray status is hidden now");

                            // On successful pack news update, show the news.            
                            if (msg.OriginatorId == "Melsatia.PackUpdateManager" &&
                                msg.MessageId == Convert.ToInt32(PredefinedMessages.ActionCompleted))
                            {
                                // News appears only after the update popup has gone, and only for
                                // a completed update with no exception attached.
                                UpdateStatusMsgState args = msg.State as UpdateStatusMsgState;
                                if (args.Exception == null && args.State == UpdateStatusMsgState.StateEnum.COMPLETED)
                                {
                                    packNewsTray.ShowNews(args.SubscriptionID);
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any exception from a handler is logged with the message key, and the
                        // loop goes on to the next message.
                        LOG.Error("Could not process received tray message: " + msg.Key, ex);
                    }
                }
            }
        }
        
        /// <returns></returns>
        public bool Receive(IMessage message)
        {
            // Called by the message service on the publisher's thread. Returns true even when
            // alerts are off and the message is dropped; it returns false only if enqueueing
            // throws.
            bool retValue = true;
            try
            {
                // Create a lock that guards this block
                lock (m_messageQueueLock)
                {
                    if(MelsatiaAppSettings.Instance.ShowMelsatiaAlert)
                    {
                        m_objMessageQueue.Enqueue(message);
                        // Wakes the queue thread if it is waiting on an empty queue.
                        Monitor.Pulse(m_messageQueueLock);    // Pulse the Monitor to release the lock on the wait.
                    }
                }
            }
            catch (Exception ex)
            {
                retValue = false;
                LOG.Error("Could not add received message to tray status queue", ex);
            }
            return retValue;
        }

        #region Windows Form Designer generated code
        /// <summary>
        /// Designer layout for a 220x80 client area: icon at the left, bold status text used as the
        /// heading, a link label below it with ellipsis for long text, and the close image at the
        /// top right. The enter and leave handlers wired here drive HoverMode.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(TrayStatusForm));



            this.MessageInfoIcon = new System.Windows.Forms.PictureBox();
            this.labelStatusText = new System.Windows.Forms.Label();
            this.CloseNotificationTrayImage = new System.Windows.Forms.PictureBox();
            this.linkLabel1 = new System.Windows.Forms.LinkLabel();
            ((System.ComponentModel.ISupportInitialize)(this.MessageInfoIcon)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.CloseNotificationTrayImage)).BeginInit();
            this.SuspendLayout();
            //
            // MessageInfoIcon
            // 
            this.MessageInfoIcon.Image = ((System.Drawing.Image)(resources.GetObject("MessageInfoIcon.Image")));
            this.MessageInfoIcon.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.MessageInfoIcon.Location = new System.Drawing.Point(6, 9);
            this.MessageInfoIcon.Name = "MessageInfoIcon";
            this.MessageInfoIcon.Size = new System.Drawing.Size(16, 16);
            this.MessageInfoIcon.SizeMode = System.Windows.Forms.PictureBoxSizeMode.AutoSize;
            this.MessageInfoIcon.TabIndex = 4;
            this.MessageInfoIcon.TabStop = false;
            this.MessageInfoIcon.MouseEnter += new System.EventHandler(this.MessageInfoIcon_MouseEnter);
            // 
            // labelStatusText
            // 
            this.labelStatusText.BackColor = System.Drawing.Color.Transparent;
            this.labelStatusText.Font = new System.Drawing.Font("Arial", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
            this.labelStatusText.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.labelStatusText.Location = new System.Drawing.Point(28, 0);
            this.labelStatusText.Name = "labelStatusText";
            this.labelStatusText.Size = new System.Drawing.Size(168, 32);
            this.labelStatusText.TabIndex = 5;
            this.labelStatusText.Text = "Status Text";
            this.labelStatusText.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.labelStatusText.MouseLeave += new System.EventHandler(this.labelStatusText_MouseLeave);
            this.labelStatusText.MouseEnter += new System.EventHandler(this.labelStatusText_MouseEnter);
            // 
            // CloseNotificationTrayImage
            // 
            this.CloseNotificationTrayImage.Image = ((System.Drawing.Image)(resources.GetObject("CloseNotificationTrayImage.Image")));
            this.CloseNotificationTrayImage.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.CloseNotificationTrayImage.Location = new System.Drawing.Point(208, 9);
            this.CloseNotificationTrayImage.Name = "CloseNotificationTrayImage";
            this.CloseNotificationTrayImage.Size = new System.Drawing.Size(7, 7);
            this.CloseNotificationTrayImage.SizeMode = System.Windows.Forms.PictureBoxSizeMode.AutoSize;
            this.CloseNotificationTrayImage.TabIndex = 6;
            this.CloseNotificationTrayImage.TabStop = false;
            this.CloseNotificationTrayImage.Click += new System.EventHandler(this.CloseNotificationTrayImage_Click);
            this.CloseNotificationTrayImage.MouseEnter += new System.EventHandler(this.CloseNotificationTrayImage_MouseEnter);
            // 
            // linkLabel1
            // 
            this.linkLabel1.AutoEllipsis = true;
            this.linkLabel1.BackColor = System.Drawing.Color.Transparent;
            this.linkLabel1.Font = new System.Drawing.Font("Arial", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
            this.linkLabel1.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.linkLabel1.LinkArea = new System.Windows.Forms.LinkArea(0, 0);
            this.linkLabel1.Location = new System.Drawing.Point(28, 32);
            this.linkLabel1.Name = "linkLabel1";
            this.linkLabel1.Size = new System.Drawing.Size(187, 48);
            this.linkLabel1.TabIndex = 7;
            this.linkLabel1.Text = "subscription got updated.";
            this.linkLabel1.MouseLeave += new System.EventHandler(this.linkLabel1_MouseLeave);
            this.linkLabel1.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.linkLabel1_LinkClicked);
            this.linkLabel1.MouseEnter += new System.EventHandler(this.linkLabel1_MouseEnter);
            // 
            // TrayStatusForm
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.BackColor = System.Drawing.SystemColors.Window;
            this.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("$this.BackgroundImage")));
            this.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Stretch;
            this.ClientSize = new System.Drawing.Size(220, 80);
            this.ControlBox = false;
            this.Controls.Add(this.linkLabel1);
            this.Controls.Add(this.CloseNotificationTrayImage);
            this.Controls.Add(this.labelStatusText);
            this.Controls.Add(this.MessageInfoIcon);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "TrayStatusForm";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
            this.Text = "Melsatia";
           
            this.MouseEnter += new System.EventHandler(this.TrayStatusForm_MouseEnter);
            this.MouseLeave += new System.EventHandler(this.TrayStatusForm_MouseLeave);
            this.MouseHover += new EventHandler(TrayStatusForm_MouseHover);
            this.Load += new EventHandler(TrayStatusForm_Load);
            ((System.ComponentModel.ISupportInitialize)(this.MessageInfoIcon)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.CloseNotificationTrayImage)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        /// <summary>
        /// Window-region imports; TrayStatusForm_Load uses CreateRoundRectRgn and SetWindowRgn to
        /// round the window.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("GDI32.DLL")]
        private static extern int CreateRoundRectRgn(int x1, int y1, int x2, int y2,
            int x3, int y3);

        [System.Runtime.InteropServices.DllImport("GDI32.DLL")]
        private static extern int CreateRectRgn(int x1, int y1, int x2, int y2);
        
        [System.Runtime.InteropServices.DllImport("user32.DLL")]
        private static extern int SetWindowRgn(int hWnd, int hRgn, int bRedraw);
        
        #endregion

        #region TrayStatusForm implementation
        /// <summary>
        /// Fills in and shows the popup, arms the 5000 ms fade timer, and marks a popup as shown so
        /// the queue thread waits for it. Does nothing when alerts are off. An exception, such as a
        /// missing icon file, is logged and leaves TrayBalloonShown unset, so the queue thread does
        /// not wait.
        /// </summary>
        public void ShowTrayBalloon(string title, string text, string message, NotifyInfoFlags type, int timeoutInMilliSeconds, string target)
        {
            try
            {
                if (MelsatiaAppSettings.Instance.ShowMelsatiaAlert)
                {
                    lock (trayStatusLock)
                    {
                        // Screen.GetWorkingArea returns the working area of the display that holds
                        // the given rectangle.
                        WorkAreaRectangle = Screen.GetWorkingArea(WorkAreaRectangle);//Initialize the rectangle to get the width/height of the current desktop 

                        Point TaskBarNotifyAreaLocation = new Point(600, 660);

                        //Write Code for getting window width
                        Rectangle workingArea = Screen.PrimaryScreen.WorkingArea;
                        // The primary working area's width and height become the popup's right and
                        // bottom edges. For example, a 1280x984 working area and the 220x80
                        // borderless form give Left 1060 and Top 904.
                        int width = workingArea.Width;
                        //Write Code for getting window height
                        workingArea = Screen.PrimaryScreen.WorkingArea;
                        int height = workingArea.Height;


                        //set default location
                        this.Left = width - this.Width;//start position
                        this.Top = height - this.Height;//start position

                        // Keeps the popup above other windows.
                        TopMost = true;
                        MessageInfoIcon.SizeMode = PictureBoxSizeMode.StretchImage;

                        System.Drawing.Bitmap img = null;
                        string iconFileName = null;
                        string iconPath = System.Environment.CurrentDirectory;

                        // Icons are loaded from the current working directory on each call;
                        // Warning and None keep the previous image.
                        switch (type)
                        {
                            case NotifyInfoFlags.Info:
                                iconFileName = Path.Combine(iconPath, "melsatia_success_icon.gif");
                                img = new System.Drawing.Bitmap(iconFileName);
                                MessageInfoIcon.Image = img;
                                break;
                            case NotifyInfoFlags.Error:
                                iconFileName = Path.Combine(iconPath, "melsatia_warning_icon.gif");
                                img = new System.Drawing.Bitmap(iconFileName);
                                MessageInfoIcon.Image = img;
                                break;
                        }

                        labelStatusText.Text = text;
                        // LinkLabel treats a single & as a mnemonic prefix, so doubling it keeps
                        // ampersands visible.
                        linkLabel1.Text = message.Replace("&", "&&");
                        // A non-blank target turns the whole text into one link carrying the
                        // target as LinkData. Otherwise the link area is emptied so nothing is
                        // clickable. Setting a non-empty LinkArea leaves a single link, which is
                        // why Links[0] exists here.
                        if (target != null && target.Trim() != string.Empty)
                        {
                            linkLabel1.LinkArea = new LinkArea(0, linkLabel1.Text.Length);
                            linkLabel1.Links[0].LinkData = target;
                        }
                        else
                            linkLabel1.LinkArea = new LinkArea(0, 0);
                        // Restores full opacity after an earlier fade lowered it.
                        Opacity = 1.0;
                        // Show runs on the form's own thread; see the constructor note.
                        Invoke(new MethodInvoker(Show));
                    } // lock (trayStatusLock)
                    lock (_lock)
                    {
                        // One-shot, due in 5000 ms with period -1. It is armed after
                        // trayStatusLock is released, under _lock like every other change to
                        // myTimer.
                        myTimer.Change(5000, -1);
                    }
                    // Read by the queue thread after the handler returns, telling it to wait for
                    // the hide.
                    this.TrayBalloonShown = true;
                }
            }
            catch (Exception ex)
            {
                LOG.Error("Could not show tray balloon", ex);
            }
        }

        /// <summary>
        /// Hides the popup on the form's thread, stops the fade timer, clears hover, and then
        /// releases the queue thread. It is called from the fade, the close image and a followed
        /// link. The timer is stopped even if Hide fails, and the pulse comes last, so the next
        /// message cannot start before the timer is disarmed.
        /// </summary>
        private void HideTrayBallon()
        {
            try
            {
                this.Invoke(new MethodInvoker(this.Hide));
            }
            catch (Exception ex)
            {
                LOG.Error("Could not hide tray status", ex);
            }

            lock (_lock)
            {
                myTimer.Change(-1, -1);
            }
            this.HoverMode = false;
            // Pulse the lock on the TrayBalloonShown waiting in ProcessMessageQueue method.
            lock (waitTillTrayBalloonHidden)
            {
                Monitor.Pulse(waitTillTrayBalloonHidden);
            }

        }

        private void linkLabel1_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            linkLabel1.Links[0].Visited = true;
            string target = e.Link.LinkData as string;
            if (target != null && target.StartsWith("http://"))
            {
                MelsatiaNotifyIcon.OpenPage(target);
                HideTrayBallon();
            }
            else
                HoverMode = true;
        }

        /// <summary>
        /// Lock-guarded flag whose setter also schedules its own expiry. Setting it true arms
        /// combinedErrorTimer for 3 × 60 × 60 × 1000 = 10,800,000 ms, and setting it true again
        /// restarts those three hours. Setting it false cancels the timer.
        /// </summary>
        private bool CombinedErrorShown
        {
            get
            {
                bool ret;
                lock (combinedErrorLock)
                {
                    ret = combinedErrorShown;
                }
                return ret;
            }
            set
            {
                lock (combinedErrorLock)
                {
                    combinedErrorShown = value;
                    // Make this flag stay for 3 hours, then reset. If subsequently there is any successful
                    // update or site update, this flag is reset to false (see the code that resets this flag.)
                    if (value)
                        combinedErrorTimer.Change(3 * 60 * 60 * 1000, -1);
                    else
                        combinedErrorTimer.Change(-1, -1);
                }
            }
        }

        /// <param name="ignore"></param>
        private void ResetErrorShownStatus(object ignore)
        {
            // Runs on a thread-pool thread when the three hours have passed; going through the
            // property also disarms the timer.
            this.CombinedErrorShown = false;
        }

        /// <summary>
        /// The getter is not a plain read. While hover is on, each read re-arms the fade timer for
        /// another 5000 ms and restores full opacity, so the fade callback's own checks keep a
        /// popup under the pointer open. An exception from setting Opacity is ignored so the read
        /// still returns. The setter only stores the flag.
        /// </summary>
        private bool HoverMode
        {
            get
            {
                bool retVal;
                lock (_lock)
                {
                    if (hoverMode)
                    {
                        myTimer.Change(5000, -1); // keep open
                        try
                        {
                            this.Opacity = 1;
                        }
                        catch { }
                    }
                    retVal = hoverMode;
                }
                return retVal;

            }
            set
            {
                lock (_lock)
                {
                    hoverMode = value;
                }
            }
        }

        /// <summary>
        /// Lock-guarded flag shared by the queue thread, which clears and reads it, and
        /// ShowTrayBalloon, which sets it.
        /// </summary>
        private bool TrayBalloonShown
        {
            get
            {
                bool ret;
                lock (trayBalloonShownLock)
                {
                    ret = trayBalloonShown;
                }
                return ret;
            }
            set
            {
                lock (trayBalloonShownLock)
                {
                    trayBalloonShown = value;
                }
            }
        }

        /// <param name="message"></param>
        private void HandleSiteStatusMessage(IMessage message)
        {
            // Compares the message with MessageImpl.Equals against a template built with this
            // originator and the ActionCompleted id. Other site messages are ignored, and so is a
            // match whose state is not a SiteStatusMsgState.
            MessageImpl msg = new MessageImpl("Melsatia.SiteUpdateManager", Convert.ToInt32(PredefinedMessages.ActionCompleted));
            SiteStatusMsgState msgState = null;
            if (msg.Equals(message))
            {
                msgState = message.State as SiteStatusMsgState;
                if (msgState != null)
                    Sites_StatusChanged(msgState);
            }
        }

        /// <param name="site"></param>
        /// <returns></returns>
        private string LimitSiteName(string site)
        {
            // Cuts to DisplaySiteLengthLimit (30), wider than the TRUNCATEDLENGTH (15) used
            // elsewhere.
            return Utils.TruncateString(site, DisplaySiteLengthLimit);
        }

        /// <param name="ea"></param>
        private void Sites_StatusChanged(SiteStatusMsgState ea)
        {
            // Only the low-storage state shows a notice; it uses the low-storage text and links to
            // the content location page.
            if (ea.State == SiteStatusMsgState.SiteStateEnum.LOWSTORAGE)
            {
                string notUpdatedMessage = string.Format(rm.GetString("MySitesLowStorage", Resource.Instance.CurrentCulture), LimitSiteName(ea.SiteName));
                string headingForNotificationForSiteUpdateError = rm.GetString("WebSiteNotUpdated_Alert", Resource.Instance.CurrentCulture);
                string target = MelsatiaAppSettings.Instance.ShowContentLocationPage;
                ShowTrayBalloon("", headingForNotificationForSiteUpdateError, notUpdatedMessage, NotifyInfoFlags.Error, 5000, target);
            }
        }

        /// <param name="message"></param>
        private void HandleMySiteStatusMessage(IMessage message)
        {
            // One template is reused: its id is set first to ActionCompleted, then to
            // ActionException. Each match carrying a MySiteMessageState returns after it is
            // handled; any other message shows nothing.
            MessageImpl msg = new MessageImpl("Melsatia.MySiteManager", -1);
            MySiteMessageState msgState = null;

            msg.MessageId = Convert.ToInt32(PredefinedMessages.ActionCompleted);
            if (msg.Equals(message))
            {
                msgState = message.State as MySiteMessageState;
                if (msgState != null)
                {
                    MySitesUpdateDoneHandler(msgState.updateDoneMessage, msgState.site, msgState.type);
                    return;
                }
            }

            msg.MessageId = Convert.ToInt32(PredefinedMessages.ActionException);
            if (msg.Equals(message))
            {
                msgState = message.State as MySiteMessageState;
                if (msgState != null)
                {
                    MySitesManager_evtMySitesException(msgState.errorMessage, msgState.site, msgState.type);
                    return;
                }
            }

        }


        /// <param name="updateDoneMessage"></param>
        /// <param name="site"></param>
        /// <param name="type"></param>
        private void MySitesUpdateDoneHandler(string updateDoneMessage, MySites.Site site, Update.UpdateType type)
        {
            // A successful site update ends any combined-error suppression and cancels its timer.
            CombinedErrorShown = false;
            string msg = string.Format(rm.GetString("MySitesSite_UpdateDone_Alert", Resource.Instance.CurrentCulture), Utils.TruncateString(site.Name,TRUNCATEDLENGTH));
            string heading = rm.GetString("WebSiteUpdate_Alert", Resource.Instance.CurrentCulture);
            // The site id is double-encoded before it goes into the query string of the local
            // rewrite page.
            string s = "http://" + Utils.GetLocalhost() + ":" + MelsatiaSettings.Instance.Port + "/melsatia/e29f1fe6/rewrite?type=site" + "&subid=" +
                UrlUtility.DoubleEncode(site.Id);
            ShowTrayBalloon("", heading, msg, NotifyInfoFlags.Info, 5000, s);
        }

        /// <param name="Eventmessage"></param>
        /// <param name="site"></param>
        private void MySitesManager_evtMySitesException(string Eventmessage, Site site, UpdateType type)
        {

            // Builds the resource key by appending "_Alert" to every value except
            // "Site_Settings_Err". For example, "NoInternetConnection" becomes
            // "NoInternetConnection_Alert", which both fetches the text and picks the case below.
            // Keys without a case show nothing.
            Eventmessage = Eventmessage == "Site_Settings_Err" ? Eventmessage : Eventmessage + "_Alert"; 
            // Formatted for every key, though the automatic network branch below replaces it with
            // the combined text.
            string statusMsgForSite = string.Format(rm.GetString(Eventmessage, Resource.Instance.CurrentCulture), Utils.TruncateString(site.Name,TRUNCATEDLENGTH));


            switch (Eventmessage)
            {
                case "MySitesSite_UpdateDone_Alert":
                case "UpdateMostlyDone_Alert":
                    CombinedErrorShown = false;
                    string heading = rm.GetString("WebSiteUpdate_Alert", Resource.Instance.CurrentCulture);
                    string target = "http://" + Utils.GetLocalhost() + ":" + MelsatiaSettings.Instance.Port + "/melsatia/e29f1fe6/rewrite?type=site" + "&subid=" +
                                UrlUtility.DoubleEncode(site.Id);
                    ShowTrayBalloon("", heading, statusMsgForSite, NotifyInfoFlags.Info, 5000, target);
                    break;
                case "MySitesSiteNotResponding_Alert":
                case "MySitesLessThan20Percent_Alert":
                case "FirstPageDownloadCancelled_Alert":
                    CombinedErrorShown = false;
                    string headingForNotificationForSiteUpdateError = rm.GetString("WebSiteNotUpdated_Alert", Resource.Instance.CurrentCulture);
                    string targetSite = "";
                    ShowTrayBalloon("", headingForNotificationForSiteUpdateError, statusMsgForSite, NotifyInfoFlags.Error, 5000, targetSite);
                    break;

                case "NoInternetConnection_Alert":
                case "MySitesProxyFailure_Alert":
                    string headingForSite = rm.GetString("WebSiteNotUpdated_Alert", Resource.Instance.CurrentCulture);
                    // Proxy failures link to the preferences page and use the error icon;
                    // no-connection notices get no link and the info icon.
                    string targetSiteSettings = Eventmessage == "MySitesProxyFailure_Alert" ? "http://" + Utils.GetLocalhost() + ":" + MelsatiaSettings.Instance.Port + "/melsatia/e29f1fe6/preferences#PrefIndex_2" : "";
                    NotifyInfoFlags flags = (Eventmessage == "MySitesProxyFailure_Alert") ? NotifyInfoFlags.Error : NotifyInfoFlags.Info;
                    // Manual updates always report and clear the suppression. Automatic ones
                    // report once, with the combined no-network text, until another outcome or the
                    // three-hour timer clears CombinedErrorShown. For example, two automatic
                    // failures an hour apart show a single notice. Other update types show
                    // nothing.
                    if (type == UpdateType.Manual)
                    {
                        CombinedErrorShown = false;
                        ShowTrayBalloon("", headingForSite, statusMsgForSite, flags, 5000, targetSiteSettings);
                    }
                    else if (type == UpdateType.Auto)
                    {
                        if (!CombinedErrorShown)  //Combined error is not displayed
                        {
                            CombinedErrorShown = true;
                            statusMsgForSite = rm.GetString("NoNetCombinedError", Resource.Instance.CurrentCulture);
                            ShowTrayBalloon("", headingForSite, statusMsgForSite, flags, 5000, targetSiteSettings);
                        }
                    }
                    break;





                case "Site_Settings_Err":
                    CombinedErrorShown = false;
                    string headingForNotificationForSiteUpdateErr = rm.GetString("WebSiteNotUpdated_Alert", Resource.Instance.CurrentCulture);
                    string targetErrSite = "";
                    ShowTrayBalloon("", headingForNotificationForSiteUpdateErr, statusMsgForSite, NotifyInfoFlags.Error, 5000, targetErrSite);
                    break;
            }
            return;
        }

        /// <param name="myObject"></param>
        private void TimerEventProcessor(object myObject)
        {
            // Fade callback on a thread-pool thread. While hovering it returns at once, since the
            // getter has already re-armed the timer. Otherwise it lowers opacity by 0.02 every 20
            // ms for 30 steps, from 1.0 to about 0.4 in roughly 600 ms, and then hides the popup.
            if (HoverMode)
                return;

            lock (trayStatusLock)
            {
                try
                {

                    // Each step re-checks hover; a return leaves the popup at full opacity with
                    // the timer re-armed. Opacity only drops while Top is above the working area's
                    // bottom, but the steps still count and the popup is hidden either way.
                    for (int counter = 0; counter < TrayStatusForm.DisplaySiteLengthLimit; counter++)
                    {
                        if (HoverMode)
                            return;
                        if (this.Top < WorkAreaRectangle.Bottom)
                        {
                            this.Opacity -= 0.02;
                            System.Threading.Thread.Sleep(20);
                        }
                    }
                    if (HoverMode)
                        return;

                }
                catch (Exception ex)
                {
                    LOG.Error("Could not reduce xparency of tray status", ex);
                }
                // Still runs after a logged exception, so a failed fade still releases the queue
                // thread.
                this.HideTrayBallon();
            }
        }

        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void CloseNotificationTrayImage_Click(object sender, EventArgs e)
        {
            // Closing hides the popup at once, with no fade.
            HideTrayBallon();
        }

        /// <param name="message"></param>
        private void HandlePackStatusMessage(IMessage message)
        {
            // Only completed-action messages from the pack update manager that carry an
            // UpdateStatusMsgState reach the status handler.
            MessageImpl msg = new MessageImpl("Melsatia.PackUpdateManager", Convert.ToInt32(PredefinedMessages.ActionCompleted));
            if (msg.Equals(message))
            {
                UpdateStatusMsgState msgState = message.State as UpdateStatusMsgState;
                if (msgState != null)
                    Updates_StatusChanged(msgState);
            }
        }


        /// <param name="ea"></param>
        private void Updates_StatusChanged(UpdateStatusMsgState ea)
        {
            try
            {
                StringBuilder info = new StringBuilder();
                string pubName ="";
                // A null subscription name leaves the name empty in every text below.
                if (ea.SubscriptionName != null)
                    pubName = Utils.TruncateString(ea.SubscriptionName, TRUNCATEDLENGTH);
                else
                {
                    pubName = string.Empty;
                }
                string statusMsgForMainPage = null;

                string headingForNotificationForUpdates = rm.GetString("WebPackUpdate_Alert", Resource.Instance.CurrentCulture);
                string headingForNotificationForUpdateError = rm.GetString("WebPackNotUpdated_Alert", Resource.Instance.CurrentCulture);
                string headingForNotificationForUpdateNoPack = rm.GetString("NoUpdateAvailable_Alert", Resource.Instance.CurrentCulture);
                
                #region status message depending upon StateEnum

                //Initially everything is fine
                if (ea.Exception == null)
                {
                    string target;
                    string s;
                    string channel;
                    // Notices appear only when no exception is attached; states without a case
                    // show nothing.
                    switch (ea.State)
                    {

                        // download and update successful
                        case UpdateStatusMsgState.StateEnum.COMPLETED:

                            CombinedErrorShown = false;
                            statusMsgForMainPage = string.Format(rm.GetString("Upd_Alert_done", Resource.Instance.CurrentCulture), pubName);
                            // Links to the topics view. When a subscription id is present, it is
                            // upper-cased, double-encoded and appended with its channel id;
                            // without one, the link ends at "searcherid=".
                            target = "http://" + Utils.GetLocalhost() + ":" + MelsatiaSettings.Instance.Port + "/melsatia/e29f1fe6/search#/melsatia/e29f1fe6/topics?searcherid=";
                            if (ea.SubscriptionID != null)
                            {
                                s = UrlUtility.DoubleEncode(ea.SubscriptionID.ToUpper());
                                channel = "&channelId=" + ea.ChannelID;
                                target = target + s.ToUpper() + channel;
                            }

                            ShowTrayBalloon("", headingForNotificationForUpdates,
                                statusMsgForMainPage, NotifyInfoFlags.Info, 5000, target);

                            break;

                        // installation of updates fail
                        case UpdateStatusMsgState.StateEnum.ERRORCOMPLETED:
                            CombinedErrorShown = false;
                            statusMsgForMainPage = string.Format(rm.GetString("Upd_Alert_done_Err", Resource.Instance.CurrentCulture), pubName);
                            target = "";

                            ShowTrayBalloon("", headingForNotificationForUpdateError,
                                statusMsgForMainPage, NotifyInfoFlags.Error, 1000, target);
                            break;
                        // downloading/updating fails
                        case UpdateStatusMsgState.StateEnum.PROXYSERVERERROR:
                            
                        // These three states share the preferences link and the same rule as the
                        // site network errors: a manual update always shows its own text, and an
                        // automatic one shows the combined text once until the flag is cleared.
                        case UpdateStatusMsgState.StateEnum.NOUPDATESERVER:
                        case UpdateStatusMsgState.StateEnum.NOINTERNETCONNECTION:
                            string url = "http://" + Utils.GetLocalhost() + ":" + MelsatiaSettings.Instance.Port + "/melsatia/e29f1fe6/preferences#PrefIndex_2";
                            target = url;
                            if (ea.Type == UpdateType.Manual)
                            {
                                CombinedErrorShown = false;
                                statusMsgForMainPage = string.Format(rm.GetString("Upd_Proxy_Alert_Err", Resource.Instance.CurrentCulture), pubName);
                                ShowTrayBalloon("", headingForNotificationForUpdateError,
                                    statusMsgForMainPage, NotifyInfoFlags.Error, 1000, target);
                            }
                            else if (ea.Type == UpdateType.Auto)
                            {
                                if (!CombinedErrorShown) //Combined error is not displayed
                                {
                                    CombinedErrorShown = true;
                                    statusMsgForMainPage = rm.GetString("NoNetCombinedError", Resource.Instance.CurrentCulture);
                                    ShowTrayBalloon("", headingForNotificationForUpdateError,
                                        statusMsgForMainPage, NotifyInfoFlags.Error, 1000, target);
                                }
                            }
                            break;
                        //Pack not updated due to Low storage
                        case UpdateStatusMsgState.StateEnum.LOWSTORAGEERROR:
                            CombinedErrorShown = false;
                            statusMsgForMainPage = string.Format(rm.GetString("Pack_LowStorage_Alert_Err", Resource.Instance.CurrentCulture), pubName);

                            target = MelsatiaAppSettings.Instance.ShowContentLocationPage;

                            ShowTrayBalloon("", headingForNotificationForUpdateError,
                                statusMsgForMainPage, NotifyInfoFlags.Error, 1000, target);
                            break;
                        // Only manual checks show a no-update notice; automatic checks with
                        // nothing new stay silent but still clear the combined-error flag.
                        case UpdateStatusMsgState.StateEnum.NOUPDATESAVAILABLE:
                            //No update Available
                            CombinedErrorShown = false;
                            if (ea.Type == UpdateType.Manual)
                            {
                                statusMsgForMainPage = string.Format(rm.GetString("Msg_No_Alert_Updates", Resource.Instance.CurrentCulture), pubName);
                                target = "http://" + Utils.GetLocalhost() + ":" + MelsatiaSettings.Instance.Port + "/melsatia/e29f1fe6/search#/melsatia/e29f1fe6/topics?searcherid=";

                                s = UrlUtility.DoubleEncode(ea.SubscriptionID.ToUpper());
                                channel = "&channelId=" + ea.ChannelID;
                                target = target + s.ToUpper() + channel;

                                ShowTrayBalloon("", headingForNotificationForUpdateNoPack,
                                    statusMsgForMainPage, NotifyInfoFlags.Error, 1000, target);
                            }
                            break;
                    }
                }

                #endregion

            }
            catch (Exception ex)
            {
                // Errors are logged and not rethrown, so the queue thread acts on whatever
                // TrayBalloonShown value an earlier ShowTrayBalloon call left.
                LOG.Error("TrayStatus - In pack status: ", ex);
            }
        }

        #endregion	

        /// <summary>
        /// Outlines the client area with straight segments, because DrawCurve with tension 0 adds
        /// no curvature, and the corners are cut diagonally over about four pixels. The second
        /// point list draws a line one pixel below the top edge. For the 220x80 client area the top
        /// edge runs from (4,0) to (216,0).
        /// </summary>
        protected void drawBorder(Graphics g)
        {
            int width = this.ClientRectangle.Width;
            int height = this.ClientRectangle.Height;

            Point[] p = new Point[]{

			new Point(0, 4),
			new Point(1, 3),
			new Point(2, 2),
			new Point(3, 1),
            new Point(4, 0),
			new Point(width-4, 0),
			new Point(width-4, 1),
			new Point(width-3, 1),
			new Point(width-2, 2),
			new Point(width-2, 3),
			new Point(width-2, height-3),
			new Point(width-3, height-2),
			new Point(4, height-2),
			new Point(3, height-3),
			new Point(2, height-4),
			new Point(1, height-5),
			new Point(0, height-6),
			new Point(0, 4) };

            Point[] p2 = new Point[]{

			new Point(2, 2),
			new Point(3, 1),
            new Point(4, 1),
            new Point(width-5, 1),
            new Point(width-4, 1),
            new Point(width-3, 2),

		};

            Color c = Color.FromArgb(250, 127, 71);
            Pen pen = new Pen(c, 1);

            g.DrawCurve(pen, p, 0);
            g.DrawCurve(pen, p2, 0);
        }

        private void TrayStatusForm_Load(object sender, EventArgs e)
        {

            // Clips the window to the client rectangle with corners rounded by 12x12 ellipses, and
            // the last argument asks for a redraw. After SetWindowRgn succeeds, the system owns
            // the region.
            Rectangle rcForm = this.ClientRectangle;
            rg = CreateRoundRectRgn(rcForm.Left, rcForm.Top, rcForm.Right, rcForm.Bottom, 12, 12);
            hdl = this.Handle.ToInt32();
            SetWindowRgn(hdl, rg, 1);
        }

        private void TrayStatusForm_MouseEnter(object sender, EventArgs e)
        {
            // Entering the form or any child control sets hover mode; leaving the form, the status
            // text or the link clears it. The icon and the close image have no leave handlers.
            this.HoverMode = true;
        }

        private void TrayStatusForm_MouseLeave(object sender, EventArgs e)
        {
            this.HoverMode = false;
        }

        private void labelStatusText_MouseEnter(object sender, EventArgs e)
        {
            this.HoverMode = true;
        }

        private void linkLabel1_MouseEnter(object sender, EventArgs e)
        {
            this.HoverMode = true;
        }

        private void MessageInfoIcon_MouseEnter(object sender, EventArgs e)
        {
            this.HoverMode = true;
        }

        private void CloseNotificationTrayImage_MouseEnter(object sender, EventArgs e)
        {
            this.HoverMode = true;
        }

        private void linkLabel1_MouseLeave(object sender, EventArgs e)
        {
            this.HoverMode = false;
        }

        private void labelStatusText_MouseLeave(object sender, EventArgs e)
        {
            this.HoverMode = false;
        }

        private void TrayStatusForm_MouseHover(object sender, EventArgs e)
        {
            // Hover events also set hover mode, which covers a pointer resting on the form without
            // a fresh enter.
            this.HoverMode = true;
        }

    }
}
