/*
 * Drives a fixed-size status window with three sections: pack updates, site updates, and a mobile
 * device area for sync, install, uninstall and upgrade. Messages from the messaging layer arrive
 * through Receive on any thread and are queued. A background thread routes each message by
 * originator to the pack, site or sync handlers, which post control changes to the UI thread with
 * BeginInvoke. Device manager callbacks and link clicks share one MobileViewState guarded by
 * stateLock: install, upgrade and uninstall take a static mutex, wait for the state to return to
 * NO_ACTIVITY, do their work, then set it back, which wakes the next waiter. A second background
 * thread animates marquee bars while a count of active indeterminate operations is above zero, and
 * RegisterEvents must be called after construction before any messages or device events reach the
 * window.
 */
using System;
using System.Collections;
using System.Threading;
using System.Globalization;
using System.Drawing;
using System.Reflection;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.Resources;
using System.ComponentModel;
using Melsatia;
using Melsatia.Globalization;
using SylaRio;
using Melsatia.Store;
using Melsatia.Utilities;
using Melsatia.CalroNix;
using Melsatia.WebServer.Requests.Handler;
using Melsatia.ClientUI;
using log4net;
using System.Diagnostics;
using ColorProgressBar;

namespace Melsatia.ClientUI
{
	public class MelsatiaStatus : Form, IMessageSubscriber, IMessagePublisher
	{
		/// <summary>
		/// Longest site or pack name that LimitSiteName lets through to the pack progress text and
		/// the site messages; other texts pass shorter limits of 15 or 20 straight to
		/// TruncateString.
		/// </summary>
		private const int DisplaySiteLengthLimit = 30;

        /// <summary>
        /// Win32 window style bits, used only by the CreateParams override at the end of the class
        /// to rebuild the window style from scratch.
        /// </summary>
        const int WS_BORDER = 0x00800000;
        const int WS_CAPTION = 0x00C00000;
        const int WS_THICKFRAME = 0x00040000;
        const int WS_SYSMENU = 0x00080000;

		private static readonly ILog log = LogManager.GetLogger (MethodInfo.GetCurrentMethod().DeclaringType);

		/// <summary>
		/// Static and unnamed, so every instance in this process shares it and no other process
		/// sees it. DeployMelsatia and RemoveMelsatia hold it for their whole run, so only one of
		/// them can be waiting in WaitForNoActivity at a time. A Mutex belongs to the thread that
		/// took it, so each method releases it in a finally block on the same thread.
		/// </summary>
		private static System.Threading.Mutex mutexObj = new Mutex();

		private Resource rm = Resource.Instance.GetResource();
		/// <summary>
		/// Built in the constructor under the user's application data folder; only the
		/// VisibleChanged handler reads it.
		/// </summary>
		private readonly string m_strP2PFile;
		// keep track of pack/site updates last message
		private string prevPackUpdateMsgFirstLine = string.Empty;
		/// <summary>
		/// The second line keeps the last per-pack status text so that a TIMEOUT status can show it
		/// again. The first line is set only when every pack update is cancelled; it is prefixed
		/// once to the next status text and then cleared.
		/// </summary>
		private string prevPackUpdateMsgSecondLine = string.Empty;

		/// <summary>
		/// Created in the constructor with this form as both subscriber and publisher.
		/// RegisterEvents adds its message mappings and registers it, and SendActionMessage uses
		/// its ServiceId as the originator of outgoing messages.
		/// </summary>
		private MessageServiceImpl statusMsgService;

		/// <summary>
		/// State of the current sync item. SyncSubscription resets these fields, SyncSize fills the
		/// size and megabyte count, SyncIncr advances the bytes written, and StoreSyncDisappear
		/// clears everything again. syncSubscription and syncStore also feed the completion and
		/// failure texts.
		/// </summary>
		private long syncSize = 0;
		private long syncBytesWritten = 0;
		private int syncSizeMB = 0;
		private string syncSubscription = string.Empty;
		private string syncStore = string.Empty;

		/// <summary>
		/// Cached installer, reused while sameDevice reports the same device; DeployMelsatia and
		/// RemoveMelsatia replace it otherwise. device is the device last accepted by
		/// deviceConnected or DeployMelsatia, and most layout and message code reads it.
		/// </summary>
		private DeviceManager.DeviceInstaller installer = null;
		private DeviceManager.IDevice device = null;

		/// <summary>
		/// Controls created in InitializeComponent. progressBarSync and progressBarInstall sit at
		/// the same spot, as do labelDoNotDisconnect and linkUnInstall, so the layout code shows at
		/// most one control of each pair.
		/// </summary>
		private GradientFrame.GradientFrame gradientFrame1;
		private ColorProgressBar.ColorProgressBar progressBarPlaces;
		private System.Windows.Forms.LinkLabel lblCancelWebPackUpdate;
		private System.Windows.Forms.Label labelMyPlaces;
		private System.Windows.Forms.Label lblPacksInQueue;
		private System.Windows.Forms.Label lblWebPacksTitle;
		private GradientFrame.GradientFrame gradientFrame2;
		private System.Windows.Forms.Label lblMySitesTitle;
		private System.Windows.Forms.Label labelMySites;
		private ColorProgressBar.ColorProgressBar progressBarSites;
		private System.Windows.Forms.LinkLabel lblCancelWebSiteUpdate;
		private System.Windows.Forms.Label lblSitesInQueue;
		private System.Windows.Forms.Label lblMobileDeviceTitle;
		private ColorProgressBar.ColorProgressBar progressBarInstall;
		private System.Windows.Forms.Label labelDoNotDisconnect;
		private System.Windows.Forms.LinkLabel linkUnInstall;
		private ColorProgressBar.ColorProgressBar progressBarSync;
		private GradientFrame.GradientFrame bottomFrame;
		private System.Windows.Forms.Label labelmobile;
		private System.Windows.Forms.Label lblInfo;
		private System.Windows.Forms.Button btnHide;
		private System.Windows.Forms.LinkLabel lblInstall;
		private System.Windows.Forms.Label lblMobileSyncItems;
		private System.Windows.Forms.Panel panel1;
		private GradientFrame.GradientFrame gradientFrame3;

		/// <summary>
		/// NO_ACTIVITY is the idle state that every operation returns to. DEVICE_MODE is held only
		/// briefly inside deviceConnected. SYNC is entered by SetSyncState and StoreSyncDisappear.
		/// INSTALL, UPGRADE and UNINSTALL are entered through WaitForNoActivity.
		/// </summary>
		private enum MobileViewState : int { NO_ACTIVITY = 0, DEVICE_MODE, INSTALL, UNINSTALL, UPGRADE, SYNC };
		private MobileViewState currentState = MobileViewState.NO_ACTIVITY;
		/// <summary>
		/// Guards currentState and is also the monitor that WaitForNoActivity waits on. Callers
		/// such as SetSyncState lock it around a read and a write; this works because the lock is
		/// re-entrant, so the property can lock it again inside.
		/// </summary>
		private object stateLock = new object();
		/// <summary>
		/// Every assignment of NO_ACTIVITY pulses stateLock, which wakes one thread blocked in
		/// WaitForNoActivity. Waking only one is enough, because the mutex allows at most one such
		/// waiter.
		/// </summary>
		private MobileViewState CurrentMobileState
		{
			get
			{
				MobileViewState retState;

				lock (stateLock)
				{
					retState = currentState;
				}

				return retState;
			}
			set
			{
				lock (stateLock)
				{
					currentState = value;

					if (currentState == MobileViewState.NO_ACTIVITY)
						Monitor.Pulse(stateLock);
				}
			}
		}

		private bool devicePresent = false;
		private object deviceLock = new object();
		/// <summary>
		/// Set true when deviceConnected accepts a device and false by deviceDisconnected.
		/// StoreSyncDisappear needs it, together with device.isConnected, before it offers install
		/// or uninstall.
		/// </summary>
		private bool DevicePresent
		{
			get
			{
				bool retVal;

				lock (deviceLock)
				{
					retVal = devicePresent;
				}

				return retVal;
			}
			set
			{
				lock (deviceLock)
				{
					devicePresent = value;
				}
			}
		}

		private bool deviceInstallContinue = false;
		private object installLock = new object();
		/// <summary>
		/// Set true by DeployMelsatia before copying starts. It is cleared by InstallError from
		/// installer callbacks, or by a failed upgrade uninstall. DeployMelsatia reads it after
		/// installMelsatia and again in its finally block to choose the final layout.
		/// </summary>
		private bool ContinueDeviceInstall
		{
			get
			{
				bool retVal;

				lock (installLock)
				{
					retVal = deviceInstallContinue;
				}

				return retVal;
			}
			set
			{
				lock (installLock)
				{
					deviceInstallContinue = value;
				}
			}
		}

		/// <summary>
		/// Delegate types used only to run DeployMelsatia and RemoveMelsatia through BeginInvoke.
		/// This puts them on thread-pool threads, so their blocking waits and dialog stay off the
		/// UI thread.
		/// </summary>
		private delegate void DeviceMelsatiaInstaller(bool upgradeMode);
		private DeviceMelsatiaInstaller melsatiaInstaller;

		private delegate void DeviceMelsatiaUninstaller();
		private DeviceMelsatiaUninstaller melsatiaUninstaller;

		private bool waitingForDeviceInstall = false;
		private object waitInstallLock = new object();
		/// <summary>
		/// True for the whole of DeployMelsatia, including time spent waiting for the mutex or for
		/// a sync to end. While it is set, StoreSyncDisappear leaves the device layout alone, so it
		/// does not overwrite what the pending install will show.
		/// </summary>
		private bool DeviceInstallWait
		{
			get
			{
				bool retVal;

				lock (waitInstallLock)
				{
					retVal = waitingForDeviceInstall;
				}

				return retVal;
			}
			set
			{
				lock (waitInstallLock)
				{
					waitingForDeviceInstall = value;
				}
			}
		}

		private bool retainLastMsg = false;
		private object retainLock = new object();
		/// <summary>
		/// Marks that labelmobile holds a failure text written while no device was connected.
		/// deviceDisconnected then keeps that text instead of replacing it with NoDeviceandSync.
		/// Starting a new sync, install or device session clears the flag.
		/// </summary>
		private bool RetainDeviceMessage
		{
			get
			{
				bool retVal;
				lock (retainLock)
				{
					retVal = retainLastMsg;
				}
				return retVal;
			}
			set
			{
				lock (retainLock)
				{
					retainLastMsg = value;
				}
			}
		}

		/// <summary>
		/// Unbounded queue of incoming messages. Receive enqueues and pulses, and
		/// ProcessMessageQueue dequeues, both under m_messageQueueLock. That lock is also the
		/// monitor the consumer waits on while the queue is empty.
		/// </summary>
		private System.Collections.Queue m_objMessageQueue;
		private object            m_messageQueueLock = new object();

		#region Page Model

		private bool _syncDelete = false;
		private object syncLock = new object();
		/// <summary>
		/// Like ShowUninstallProgress and ShowSiteView, this changes the indeterminate counter only
		/// when the flag actually changes. The early return on an equal value means each flag is
		/// counted at most once. Example: counter 0, set true twice gives 1, and one set false
		/// brings it back to 0.
		/// </summary>
		private bool ShowSyncDeleteProgress
		{
			get
			{
				bool retVal;
				lock (syncLock)
				{
					retVal = _syncDelete;
				}

				return retVal;
			}
			set
			{
				lock (syncLock)
				{
					if (_syncDelete == value)
						return;
					_syncDelete = value;
				}

				ShowIndeterminateProgress = value;
			}
		}

		private bool _uninstallProgress = false;
		private object uninstallPrgLock = new object();
		/// <summary>
		/// Raised around both the user uninstall in RemoveMelsatia and the uninstall step of an
		/// upgrade in DeployMelsatia, so IncrProgressBarThread animates the install bar during
		/// those calls.
		/// </summary>
		private bool ShowUninstallProgress
		{
			get
			{
				bool retVal;

				lock (uninstallPrgLock)
				{
					retVal = _uninstallProgress;
				}

				return retVal;
			}
			set
			{
				lock (uninstallPrgLock)
				{
					if (_uninstallProgress == value)
						return;
					_uninstallProgress = value;
				}

				ShowIndeterminateProgress = value;
			}
		}

		private int indeterminateProgress = 0;
		private object progressLock = new object();
		/// <summary>
		/// Counts the operations that want a marquee bar animated. The getter blocks on
		/// progressLock while the count is zero, so IncrProgressBarThread sleeps until a set to
		/// true increments the count and pulses. A set to false only decrements and never goes
		/// below zero. Example: a site update and a sync delete both active give 2; ending the site
		/// update leaves 1, and the thread keeps ticking.
		/// </summary>
		private bool ShowIndeterminateProgress
		{
			get
			{
				bool retVal;

				lock (progressLock)
				{
					if (indeterminateProgress <= 0)
						Monitor.Wait(progressLock);
					retVal = indeterminateProgress > 0;
				}

				return retVal;
			}
			set
			{
				lock (progressLock)
				{
					if (value)
					{
						indeterminateProgress++;
						Monitor.Pulse(progressLock);
					}
					else if (indeterminateProgress > 0)
						indeterminateProgress--;
				}
			}
		}

		private bool _mysites = false;
		private object siteLock = new object();
		/// <summary>
		/// True from MySitesUpdateStartHandler until a site status, completion, exception, or a
		/// cancel that discards data clears it. While it is false, progress and processing messages
		/// for sites are ignored.
		/// </summary>
		private bool ShowSiteView
		{
			get
			{
				bool retVal;
				lock (siteLock)
				{
					retVal = _mysites;
				}

				return retVal;
			}
			set
			{
				lock (siteLock)
				{
					if (_mysites == value)
						return;
					_mysites = value;
				}

				ShowIndeterminateProgress = value;
			}
		}
		
		private bool _myplaces = false;
		private object packLock = new object();
		/// <summary>
		/// Only records whether a pack update is running, for the visibility of the pack bar and
		/// its cancel link. Unlike the three flags above, it does not touch the indeterminate
		/// counter; the pack bar gets real percentages from Updates_UpdateProgress instead.
		/// </summary>
		private bool ShowPackView
		{
			get
			{
				bool retVal;

				lock (packLock)
				{
					retVal = _myplaces;
				}

				return retVal;
			}
			set
			{
				lock (packLock)
				{
					_myplaces = value;
				}
			}
		}

		#endregion

		public MelsatiaStatus()
		{
			syncSubscription = string.Empty;
			syncStore = string.Empty;

			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
			InitializeStrings();

			// Lets worker threads touch controls directly. RemoveMelsatia, DeployMelsatia and the
			// sync handlers set progress bar styles from non-UI threads, while most other updates
			// still go through BeginInvoke.
			CheckForIllegalCrossThreadCalls = false; 
			statusMsgService = new MessageServiceImpl ("Melsatia.StatusWindow", this, this);

			this.syncSize = 0;
			this.syncBytesWritten = 0;
			progressBarSync.Minimum = 0;
			progressBarSync.Maximum = 100;

			labelmobile.Text = rm.GetString ("NoDeviceandSync", Resource.Instance.CurrentCulture);

			lblInstall.Visible = false;

			progressBarPlaces.Minimum = 0;
			progressBarPlaces.Maximum = 100;
			progressBarSites.Minimum = 0;
			progressBarSites.Maximum = 100;
			progressBarSites.Step = 25;
			// The site bar stays in marquee style; IncrProgressBarThread posts values to it while
			// ShowSiteView is true.
			progressBarSites.Styles = ColorProgressBar.ColorProgressBar.Style.Marquee;

			labelMyPlaces.Text = rm.GetString ("MyPlacesNoUpdates", Resource.Instance.CurrentCulture);
			labelMySites.Text = rm.GetString ("MySitesNoUpdates", Resource.Instance.CurrentCulture);

			m_strP2PFile = Path.Combine (Environment.GetFolderPath (Environment.SpecialFolder.ApplicationData), "Melsatia\\show.p2p");

			// keep track of pack/site updates last message
			prevPackUpdateMsgFirstLine = string.Empty;
			prevPackUpdateMsgSecondLine = string.Empty;

			// start smooth progress bar thread
			SafeThread progBarThread = new SafeThread ("ProgressBarThread", new ThreadStart (this.IncrProgressBarThread));
			// SafeThread wraps the loop, and the thread is marked as a background thread, so it
			// does not keep the process alive on exit.
			Thread objTh = new Thread (new ThreadStart (progBarThread.WrapThread));
			objTh.Name = "ProgressBarThread";
			objTh.IsBackground = true;
			objTh.Start ();

			// 50 is only the initial capacity; the queue grows as needed. The queue is created
			// before its consumer thread starts because ProcessMessageQueue dequeues from it at
			// once.
			m_objMessageQueue = new System.Collections.Queue (50);
			// instantiate/start melsatia status queue thread
			SafeThread sqThread = new SafeThread ("StatusWindowQueueProcessor", new ThreadStart (this.ProcessMessageQueue));
			Thread messageQueueThread = new Thread (new ThreadStart (sqThread.WrapThread));
			messageQueueThread.Name = "StatusWindowQueueProcessor";
			messageQueueThread.IsBackground = true;
			messageQueueThread.Start ();
		}

		/// <summary>
		/// Runs forever on a background thread. Each pass blocks in the ShowIndeterminateProgress
		/// getter while no operation is counted. Once an operation is counted, every 500 ms it
		/// posts a value of 5 to each bar whose own flag (site, sync delete or uninstall) is set.
		/// </summary>
		private void IncrProgressBarThread ()
		{
			while (true)
			{
				if (ShowIndeterminateProgress)
				{
					//If _mysites is true then the processing is for site updates and hence 
					//the progress bar needs to be incremented
					if (_mysites)
					{
						this.BeginInvoke (new IncrementProgressValue (IncrementProgressBarValue), new object[] { progressBarSites, 5 });
					}
					if (_syncDelete)
					{
						this.BeginInvoke (new IncrementProgressValue (IncrementProgressBarValue), new object[] { progressBarSync, 5 });
					}
					if (_uninstallProgress)
					{
						this.BeginInvoke (new IncrementProgressValue (IncrementProgressBarValue), new object[] { progressBarInstall, 5 });
					}
				}
				// sleep for 500 ms
				Thread.Sleep (500);
			}
		}

		/// <summary>
		/// Single consumer for the messages that Receive puts in the queue. Dequeue on an empty
		/// Queue throws InvalidOperationException, and that exception serves as the empty signal:
		/// the thread waits on the lock until Receive pulses, then loops. Items that are not
		/// IMessage become null and are skipped, and originators that match no case are dropped.
		/// </summary>
		private void ProcessMessageQueue()
		{
			while(true)
			{
				SylaRio.IMessage infoMsg = null;
				lock(m_messageQueueLock)
				{
					try
					{
						infoMsg = m_objMessageQueue.Dequeue() as SylaRio.IMessage;
					}
					catch(Exception)
					{
						//await until we receive a message in the queue
						Monitor.Wait(m_messageQueueLock);
						continue;
					}
				}

				if(infoMsg != null)
				{
					// Handlers run outside the queue lock, so Receive is not held up by UI work.
					// An exception from any handler is logged with the message key, and the loop
					// goes on with the next message.
					try
					{
						// Every originator starting with "Melsatia.Sync" goes to the sync handler.
						// The exact names below are checked only after that.
						if (infoMsg.OriginatorId.StartsWith ("Melsatia.Sync"))
						{
							HandleSyncStatusMessage(infoMsg);
						}
						else
						{
							switch (infoMsg.OriginatorId)
							{
								case "Melsatia.PackUpdateManager":
									HandlePackStatusMessage (infoMsg);
									break;

								case "Melsatia.SiteUpdateManager":
									HandleSiteStatusMessage (infoMsg);
									break;

								case "Melsatia.MySiteManager":
									HandleMySiteStatusMessage (infoMsg);
									break;
							}
						}
					}
					catch(Exception e)
					{
						log.Error ("Could not process received message: " + infoMsg.Key, e);
					}
				}//if(infoMsg != null)
			}//while(true)
		}



		/// <summary>
		/// Must be called after construction for the window to receive anything. It hooks the
		/// install request from StaticPageRH, registers the status service for the two cancel
		/// message types, and subscribes to the device manager's connect, upgrade, arrival and
		/// removal events.
		/// </summary>
		public void RegisterEvents()
		{
			StaticPageRH.installMelsatia += new StaticPageRH.InstallMelsatia (this.DeployMelsatia);

			ArrayList actionList = new ArrayList ();

			actionList.Add (Convert.ToInt32 (UIActionMessageType.CancelUpdate));
			actionList.Add (Convert.ToInt32 (UIActionMessageType.CancelMySiteUpdate));

			ArrayList allMessages = new ArrayList ();
			allMessages.AddRange (actionList);
			// allMessages is a copy of actionList, so the Action and Notification categories map
			// the same two ids.
			statusMsgService.AddMessageMapping (MessageCategory.Action, (int[]) allMessages.ToArray (typeof(int)));

			statusMsgService.AddMessageMapping (MessageCategory.Notification, (int[]) actionList.ToArray (typeof(int)));
			statusMsgService.RegisterService ();

			// register melsatia device manager events
			DeviceManager.RemoteDeviceManager.Instance.onConnected += new DeviceManager.ConnectedDelegate (deviceConnected);
			// onUpgrade binds to the DeployMelsatia overload that takes a device, and that
			// overload always runs in upgrade mode.
			DeviceManager.RemoteDeviceManager.Instance.onUpgrade +=new DeviceManager.UpgradeDelegate(this.DeployMelsatia);
			DeviceManager.RemoteDeviceManager.Instance.deviceArrived += new DeviceManager.ConnectingDelegate (deviceArrived);
			DeviceManager.RemoteDeviceManager.Instance.deviceGone += new DeviceManager.DeviceRemovedFromCradleDelegate (deviceGone);
			// A device cradled before the window listened (the manager starts first) is taken now.
			if (DeviceManager.RemoteDeviceManager.Instance.getRapiDevice () != null)
				deviceConnected (DeviceManager.RemoteDeviceManager.Instance.getRapiDevice ());
		}

		/// <summary>
		/// Disposing only hides the form. Base Dispose is not called, so the controls and
		/// background threads stay in place and ShowWindow can show the form again.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			this.Hide ();
		}

		#region Window layout
		/// <summary>
		/// Designer layout inside a 440 by 374 panel. Three 111-pixel sections start at heights 1,
		/// 113 and 225 for packs, sites and the mobile device, each with a colored title bar. A
		/// 38-pixel bottom strip at 337 holds lblInfo and the Hide button. Minimum and maximum size
		/// are both set to the current size, which fixes the window size.
		/// </summary>
		private void InitializeComponent()
		{
			this.gradientFrame1 = new GradientFrame.GradientFrame();
			this.progressBarPlaces = new ColorProgressBar.ColorProgressBar();
			this.lblCancelWebPackUpdate = new System.Windows.Forms.LinkLabel();
			this.labelMyPlaces = new System.Windows.Forms.Label();
			this.lblPacksInQueue = new System.Windows.Forms.Label();
			this.lblWebPacksTitle = new System.Windows.Forms.Label();
			this.gradientFrame2 = new GradientFrame.GradientFrame();
			this.lblMySitesTitle = new System.Windows.Forms.Label();
			this.labelMySites = new System.Windows.Forms.Label();
			this.progressBarSites = new ColorProgressBar.ColorProgressBar();
			this.lblCancelWebSiteUpdate = new System.Windows.Forms.LinkLabel();
			this.lblSitesInQueue = new System.Windows.Forms.Label();
			this.lblMobileDeviceTitle = new System.Windows.Forms.Label();
			this.progressBarInstall = new ColorProgressBar.ColorProgressBar();
			this.labelDoNotDisconnect = new System.Windows.Forms.Label();
			this.linkUnInstall = new System.Windows.Forms.LinkLabel();
			this.progressBarSync = new ColorProgressBar.ColorProgressBar();
			this.bottomFrame = new GradientFrame.GradientFrame();
			this.labelmobile = new System.Windows.Forms.Label();
			this.lblInfo = new System.Windows.Forms.Label();
			this.btnHide = new System.Windows.Forms.Button();
			this.lblInstall = new System.Windows.Forms.LinkLabel();
			this.lblMobileSyncItems = new System.Windows.Forms.Label();
			this.panel1 = new System.Windows.Forms.Panel();
			this.gradientFrame3 = new GradientFrame.GradientFrame();
			this.panel1.SuspendLayout();
			this.SuspendLayout();
			// 
			// gradientFrame1
			// 
			this.gradientFrame1.Angle = 90;
			this.gradientFrame1.BackColor = System.Drawing.Color.White;
			this.gradientFrame1.FirstColor = System.Drawing.Color.White;
			this.gradientFrame1.Location = new System.Drawing.Point(0, 1);
			this.gradientFrame1.Name = "gradientFrame1";
			this.gradientFrame1.SecondColor = System.Drawing.Color.White;
			this.gradientFrame1.Size = new System.Drawing.Size(440, 111);
			this.gradientFrame1.TabIndex = 23;
			// 
			// progressBarPlaces
			// 
			this.progressBarPlaces.BackColor = System.Drawing.Color.White;
			this.progressBarPlaces.BarColor = System.Drawing.Color.FromArgb(((System.Byte)(183)), ((System.Byte)(38)), ((System.Byte)(45)));
			this.progressBarPlaces.BorderColor = System.Drawing.Color.Black;
			this.progressBarPlaces.FillStyle = ColorProgressBar.ColorProgressBar.FillStyles.Solid;
			this.progressBarPlaces.Location = new System.Drawing.Point(9, 50);
			this.progressBarPlaces.Maximum = 100;
			this.progressBarPlaces.Minimum = 0;
			this.progressBarPlaces.Name = "progressBarPlaces";
			this.progressBarPlaces.Size = new System.Drawing.Size(291, 16);
			this.progressBarPlaces.Step = 10;
			this.progressBarPlaces.TabIndex = 27;
			this.progressBarPlaces.Value = 0;
			this.progressBarPlaces.Visible = false;
			// 
			// lblCancelWebPackUpdate
			// 
			this.lblCancelWebPackUpdate.BackColor = System.Drawing.Color.White;
			this.lblCancelWebPackUpdate.Location = new System.Drawing.Point(309, 50);
			this.lblCancelWebPackUpdate.Name = "lblCancelWebPackUpdate";
			this.lblCancelWebPackUpdate.Size = new System.Drawing.Size(101, 17);
			this.lblCancelWebPackUpdate.TabIndex = 29;
			this.lblCancelWebPackUpdate.TabStop = true;
			this.lblCancelWebPackUpdate.Text = "Cancel";
			this.lblCancelWebPackUpdate.Visible = false;
			this.lblCancelWebPackUpdate.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.lblCancelWebPackUpdate_LinkClicked);
			// 
			// labelMyPlaces
			// 
			this.labelMyPlaces.BackColor = System.Drawing.Color.White;
			this.labelMyPlaces.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F);
			this.labelMyPlaces.ForeColor = System.Drawing.SystemColors.ControlText;
			this.labelMyPlaces.ImeMode = System.Windows.Forms.ImeMode.NoControl;
			this.labelMyPlaces.Location = new System.Drawing.Point(9, 69);
			this.labelMyPlaces.Name = "labelMyPlaces";
			this.labelMyPlaces.Size = new System.Drawing.Size(424, 40);
			this.labelMyPlaces.TabIndex = 26;
			// 
			// lblPacksInQueue
			// 
			this.lblPacksInQueue.BackColor = System.Drawing.Color.White;
			this.lblPacksInQueue.Location = new System.Drawing.Point(9, 30);
			this.lblPacksInQueue.Name = "lblPacksInQueue";
			this.lblPacksInQueue.Size = new System.Drawing.Size(220, 16);
			this.lblPacksInQueue.TabIndex = 30;
			this.lblPacksInQueue.Visible = false;
			// 
			// lblWebPacksTitle
			// 
			this.lblWebPacksTitle.BackColor = System.Drawing.Color.FromArgb(((System.Byte)(227)), ((System.Byte)(82)), ((System.Byte)(1)));
			this.lblWebPacksTitle.Font = new System.Drawing.Font("Microsoft Sans Serif", 10F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.lblWebPacksTitle.ForeColor = System.Drawing.Color.White;
			this.lblWebPacksTitle.Location = new System.Drawing.Point(0, 1);
			this.lblWebPacksTitle.Name = "lblWebPacksTitle";
			this.lblWebPacksTitle.Size = new System.Drawing.Size(440, 20);
			this.lblWebPacksTitle.TabIndex = 31;
			this.lblWebPacksTitle.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// gradientFrame2
			// 
			this.gradientFrame2.Angle = 90;
			this.gradientFrame2.BackColor = System.Drawing.Color.White;
			this.gradientFrame2.FirstColor = System.Drawing.Color.White;
			this.gradientFrame2.Location = new System.Drawing.Point(0, 113);
			this.gradientFrame2.Name = "gradientFrame2";
			this.gradientFrame2.SecondColor = System.Drawing.Color.White;
			this.gradientFrame2.Size = new System.Drawing.Size(440, 111);
			this.gradientFrame2.TabIndex = 33;
			// 
			// lblMySitesTitle
			// 
			this.lblMySitesTitle.BackColor = System.Drawing.Color.FromArgb(((System.Byte)(227)), ((System.Byte)(82)), ((System.Byte)(1)));
			this.lblMySitesTitle.Font = new System.Drawing.Font("Microsoft Sans Serif", 10F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.lblMySitesTitle.ForeColor = System.Drawing.Color.White;
			this.lblMySitesTitle.Location = new System.Drawing.Point(0, 113);
			this.lblMySitesTitle.Name = "lblMySitesTitle";
			this.lblMySitesTitle.Size = new System.Drawing.Size(440, 20);
			this.lblMySitesTitle.TabIndex = 35;
			this.lblMySitesTitle.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// labelMySites
			// 
			this.labelMySites.BackColor = System.Drawing.Color.White;
			this.labelMySites.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F);
			this.labelMySites.ForeColor = System.Drawing.SystemColors.ControlText;
			this.labelMySites.ImeMode = System.Windows.Forms.ImeMode.NoControl;
			this.labelMySites.Location = new System.Drawing.Point(9, 180);
			this.labelMySites.Name = "labelMySites";
			this.labelMySites.Size = new System.Drawing.Size(424, 40);
			this.labelMySites.TabIndex = 24;
			// 
			// progressBarSites
			// 
			this.progressBarSites.BackColor = System.Drawing.Color.White;
			this.progressBarSites.BarColor = System.Drawing.Color.FromArgb(((System.Byte)(183)), ((System.Byte)(38)), ((System.Byte)(45)));
			this.progressBarSites.BorderColor = System.Drawing.Color.Black;
			this.progressBarSites.FillStyle = ColorProgressBar.ColorProgressBar.FillStyles.Solid;
			this.progressBarSites.Location = new System.Drawing.Point(9, 161);
			this.progressBarSites.Maximum = 100;
			this.progressBarSites.Minimum = 0;
			this.progressBarSites.Name = "progressBarSites";
			this.progressBarSites.Size = new System.Drawing.Size(291, 16);
			this.progressBarSites.Step = 10;
			this.progressBarSites.TabIndex = 36;
			this.progressBarSites.Value = 0;
			this.progressBarSites.Visible = false;
			// 
			// lblCancelWebSiteUpdate
			// 
			this.lblCancelWebSiteUpdate.BackColor = System.Drawing.Color.White;
			this.lblCancelWebSiteUpdate.Location = new System.Drawing.Point(309, 161);
			this.lblCancelWebSiteUpdate.Name = "lblCancelWebSiteUpdate";
			this.lblCancelWebSiteUpdate.Size = new System.Drawing.Size(101, 17);
			this.lblCancelWebSiteUpdate.TabIndex = 37;
			this.lblCancelWebSiteUpdate.TabStop = true;
			this.lblCancelWebSiteUpdate.Text = "Cancel";
			this.lblCancelWebSiteUpdate.Visible = false;
			this.lblCancelWebSiteUpdate.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.lblCancelWebSiteUpdate_LinkClicked);
			// 
			// lblSitesInQueue
			// 
			this.lblSitesInQueue.BackColor = System.Drawing.Color.White;
			this.lblSitesInQueue.Location = new System.Drawing.Point(9, 141);
			this.lblSitesInQueue.Name = "lblSitesInQueue";
			this.lblSitesInQueue.Size = new System.Drawing.Size(220, 16);
			this.lblSitesInQueue.TabIndex = 38;
			this.lblSitesInQueue.Visible = false;
			// 
			// lblMobileDeviceTitle
			// 
			this.lblMobileDeviceTitle.BackColor = System.Drawing.Color.FromArgb(((System.Byte)(227)), ((System.Byte)(82)), ((System.Byte)(1)));
			this.lblMobileDeviceTitle.Font = new System.Drawing.Font("Microsoft Sans Serif", 10F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.lblMobileDeviceTitle.ForeColor = System.Drawing.Color.White;
			this.lblMobileDeviceTitle.Location = new System.Drawing.Point(0, 225);
			this.lblMobileDeviceTitle.Name = "lblMobileDeviceTitle";
			this.lblMobileDeviceTitle.Size = new System.Drawing.Size(440, 20);
			this.lblMobileDeviceTitle.TabIndex = 40;
			this.lblMobileDeviceTitle.Text = "Mobile Device";
			this.lblMobileDeviceTitle.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// progressBarInstall
			// 
			this.progressBarInstall.BackColor = System.Drawing.Color.White;
			this.progressBarInstall.BarColor = System.Drawing.Color.FromArgb(((System.Byte)(183)), ((System.Byte)(38)), ((System.Byte)(45)));
			this.progressBarInstall.BorderColor = System.Drawing.Color.Black;
			this.progressBarInstall.FillStyle = ColorProgressBar.ColorProgressBar.FillStyles.Solid;
			this.progressBarInstall.Location = new System.Drawing.Point(9, 272);
			this.progressBarInstall.Maximum = 100;
			this.progressBarInstall.Minimum = 0;
			this.progressBarInstall.Name = "progressBarInstall";
			this.progressBarInstall.Size = new System.Drawing.Size(291, 16);
			this.progressBarInstall.Step = 10;
			this.progressBarInstall.TabIndex = 28;
			this.progressBarInstall.Value = 0;
			this.progressBarInstall.Visible = false;
			// 
			// labelDoNotDisconnect
			// 
			this.labelDoNotDisconnect.BackColor = System.Drawing.Color.FromArgb(((System.Byte)(227)), ((System.Byte)(82)), ((System.Byte)(1)));
			this.labelDoNotDisconnect.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F);
			this.labelDoNotDisconnect.ForeColor = System.Drawing.Color.White;
			this.labelDoNotDisconnect.ImeMode = System.Windows.Forms.ImeMode.NoControl;
			this.labelDoNotDisconnect.Location = new System.Drawing.Point(220, 227);
			this.labelDoNotDisconnect.Name = "labelDoNotDisconnect";
			this.labelDoNotDisconnect.Size = new System.Drawing.Size(215, 16);
			this.labelDoNotDisconnect.TabIndex = 34;
			this.labelDoNotDisconnect.TextAlign = System.Drawing.ContentAlignment.TopRight;
			this.labelDoNotDisconnect.Visible = false;
			// 
			// linkUnInstall
			// 
			this.linkUnInstall.BackColor = System.Drawing.Color.FromArgb(((System.Byte)(227)), ((System.Byte)(82)), ((System.Byte)(1)));
			this.linkUnInstall.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F);
			this.linkUnInstall.ImeMode = System.Windows.Forms.ImeMode.NoControl;
			this.linkUnInstall.Location = new System.Drawing.Point(220, 229);
			this.linkUnInstall.Name = "linkUnInstall";
			this.linkUnInstall.Size = new System.Drawing.Size(215, 16);
			this.linkUnInstall.TabIndex = 32;
			this.linkUnInstall.TabStop = true;
			this.linkUnInstall.Text = "Uninstall";
			this.linkUnInstall.Visible = false;
			this.linkUnInstall.TextAlign = System.Drawing.ContentAlignment.TopRight;
			this.linkUnInstall.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.lblUnInstall_Click);
			// 
			// progressBarSync
			// 
			this.progressBarSync.BackColor = System.Drawing.Color.White;
			this.progressBarSync.BarColor = System.Drawing.Color.FromArgb(((System.Byte)(183)), ((System.Byte)(38)), ((System.Byte)(45)));
			this.progressBarSync.BorderColor = System.Drawing.Color.Black;
			this.progressBarSync.FillStyle = ColorProgressBar.ColorProgressBar.FillStyles.Solid;
			this.progressBarSync.Location = new System.Drawing.Point(9, 272);
			this.progressBarSync.Maximum = 100;
			this.progressBarSync.Minimum = 0;
			this.progressBarSync.Name = "progressBarSync";
			this.progressBarSync.Size = new System.Drawing.Size(291, 16);
			this.progressBarSync.Step = 10;
			this.progressBarSync.TabIndex = 41;
			this.progressBarSync.Value = 0;
			this.progressBarSync.Visible = false;
			// 
			// bottomFrame
			// 
			this.bottomFrame.Angle = 90;
			this.bottomFrame.BackColor = System.Drawing.Color.White;
			this.bottomFrame.Enabled = false;
			this.bottomFrame.FirstColor = System.Drawing.Color.White;
			this.bottomFrame.Location = new System.Drawing.Point(0, 337);
			this.bottomFrame.Name = "bottomFrame";
			this.bottomFrame.SecondColor = System.Drawing.Color.White;
			this.bottomFrame.Size = new System.Drawing.Size(440, 38);
			this.bottomFrame.TabIndex = 41;
			// 
			// labelmobile
			// 
			this.labelmobile.BackColor = System.Drawing.Color.White;
			this.labelmobile.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F);
			this.labelmobile.ImeMode = System.Windows.Forms.ImeMode.NoControl;
			this.labelmobile.Location = new System.Drawing.Point(9, 292);
			this.labelmobile.Name = "labelmobile";
			this.labelmobile.Size = new System.Drawing.Size(424, 40);
			this.labelmobile.TabIndex = 42;
			// 
			// lblInfo
			// 
			this.lblInfo.BackColor = System.Drawing.Color.White;
			this.lblInfo.Font = new System.Drawing.Font("Microsoft Sans Serif", 7.5F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.lblInfo.ForeColor = System.Drawing.Color.Black;
			this.lblInfo.Location = new System.Drawing.Point(9, 341);
			this.lblInfo.Name = "lblInfo";
			this.lblInfo.Size = new System.Drawing.Size(345, 30);
			this.lblInfo.TabIndex = 43;
			this.lblInfo.Text = "Update may take ...";
			// 
			// btnHide
			// 
			this.btnHide.BackColor = System.Drawing.SystemColors.Control;
			this.btnHide.Location = new System.Drawing.Point(361, 341);
			this.btnHide.Name = "btnHide";
			this.btnHide.Size = new System.Drawing.Size(76, 24);
			this.btnHide.TabIndex = 44;
			this.btnHide.Text = "Hide";
			this.btnHide.UseVisualStyleBackColor = false;
			this.btnHide.Click += new System.EventHandler(this.btnHide_Click);
			// 
			// lblInstall
			// 
			this.lblInstall.AutoSize = true;
			this.lblInstall.BackColor = System.Drawing.Color.White;
			this.lblInstall.Location = new System.Drawing.Point(9, 302);
			this.lblInstall.Name = "lblInstall";
			this.lblInstall.Size = new System.Drawing.Size(81, 13);
			this.lblInstall.TabIndex = 45;
			this.lblInstall.TabStop = true;
			this.lblInstall.Text = "Install Melsatia";
			this.lblInstall.Click += new System.EventHandler(this.lblInstall_Click);
			// 
			// lblMobileSyncItems
			// 
			this.lblMobileSyncItems.BackColor = System.Drawing.Color.White;
			this.lblMobileSyncItems.Location = new System.Drawing.Point(9, 253);
			this.lblMobileSyncItems.Name = "lblMobileSyncItems";
			this.lblMobileSyncItems.Size = new System.Drawing.Size(176, 16);
			this.lblMobileSyncItems.TabIndex = 46;
			this.lblMobileSyncItems.Visible = false;
			// 
			// panel1
			// 
			this.panel1.BackColor = System.Drawing.Color.FromArgb(((System.Byte)(183)), ((System.Byte)(38)), ((System.Byte)(45)));
			this.panel1.Controls.Add(this.lblMobileSyncItems);
			this.panel1.Controls.Add(this.lblInstall);
			this.panel1.Controls.Add(this.btnHide);
			this.panel1.Controls.Add(this.lblInfo);
			this.panel1.Controls.Add(this.labelmobile);
			this.panel1.Controls.Add(this.bottomFrame);
			this.panel1.Controls.Add(this.progressBarSync);
			this.panel1.Controls.Add(this.linkUnInstall);
			this.panel1.Controls.Add(this.labelDoNotDisconnect);
			this.panel1.Controls.Add(this.progressBarInstall);
			this.panel1.Controls.Add(this.lblMobileDeviceTitle);
			this.panel1.Controls.Add(this.gradientFrame3);
			this.panel1.Controls.Add(this.lblSitesInQueue);
			this.panel1.Controls.Add(this.lblCancelWebSiteUpdate);
			this.panel1.Controls.Add(this.progressBarSites);
			this.panel1.Controls.Add(this.labelMySites);
			this.panel1.Controls.Add(this.lblMySitesTitle);
			this.panel1.Controls.Add(this.gradientFrame2);
			this.panel1.Controls.Add(this.lblWebPacksTitle);
			this.panel1.Controls.Add(this.lblPacksInQueue);
			this.panel1.Controls.Add(this.labelMyPlaces);
			this.panel1.Controls.Add(this.lblCancelWebPackUpdate);
			this.panel1.Controls.Add(this.progressBarPlaces);
			this.panel1.Controls.Add(this.gradientFrame1);
			this.panel1.Location = new System.Drawing.Point(0, 0);
			this.panel1.Name = "panel1";
			this.panel1.Size = new System.Drawing.Size(440, 374);
			this.panel1.TabIndex = 0;
			// 
			// gradientFrame3
			// 
			this.gradientFrame3.Angle = 90;
			this.gradientFrame3.BackColor = System.Drawing.Color.White;
			this.gradientFrame3.Enabled = false;
			this.gradientFrame3.FirstColor = System.Drawing.Color.White;
			this.gradientFrame3.Location = new System.Drawing.Point(0, 225);
			this.gradientFrame3.Name = "gradientFrame3";
			this.gradientFrame3.SecondColor = System.Drawing.Color.White;
			this.gradientFrame3.Size = new System.Drawing.Size(440, 111);
			this.gradientFrame3.TabIndex = 39;
			// 
			// MelsatiaStatus
			// 
			this.BackColor = System.Drawing.SystemColors.Control;
			this.ClientSize = new System.Drawing.Size(440, 374);
            this.Controls.Add(panel1);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
			this.HelpButton = true;
            this.MaximizeBox = false;
			this.MaximumSize = new System.Drawing.Size(this.Width, this.Height);
			this.MinimumSize = new System.Drawing.Size(this.Width, this.Height);
			this.Name = "MelsatiaStatus";
			this.VisibleChanged += new System.EventHandler(this.MelsatiaStatus_VisibleChanged);
			this.panel1.ResumeLayout(false);
			this.panel1.PerformLayout();
			this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// Public, so it can be called again; each call reloads every caption from the resource set
		/// for Resource.Instance.CurrentCulture, overwriting designer defaults such as Cancel, Hide
		/// and Uninstall.
		/// </summary>
		public void InitializeStrings()
		{
			lblInfo.Text = rm.GetString ("MelsatiaStatus.lblTimeRequiredText.Text", Resource.Instance.CurrentCulture);
			lblMobileDeviceTitle.Text = rm.GetString ("MelsatiaStatus.MobileSync.Text", Resource.Instance.CurrentCulture);
			labelDoNotDisconnect.Text = rm.GetString ("MelsatiaStatus.labelDoNotDisconnect.Text", Resource.Instance.CurrentCulture);
			linkUnInstall.Text = rm.GetString ("MelsatiaStatus.linkUnInstall.Text", Resource.Instance.CurrentCulture);
			lblInstall.Text = rm.GetString ("MelsatiaStatus.btn_Install.Text", Resource.Instance.CurrentCulture);
			lblCancelWebSiteUpdate.Text	= rm.GetString ("MelsatiaStatus.btn_Mysites_Cancel.Text", Resource.Instance.CurrentCulture);
			lblCancelWebPackUpdate.Text	= rm.GetString ("MelsatiaStatus.btn_MyPlaces_Cancel.Text", Resource.Instance.CurrentCulture);
			btnHide.Text = rm.GetString ("MelsatiaStatus.btn_Close.Text", Resource.Instance.CurrentCulture);
			Text = rm.GetString ("MelsatiaStatusWindowTitle", Resource.Instance.CurrentCulture);
			labelMyPlaces.Text = rm.GetString("MyPlacesNoUpdates", Resource.Instance.CurrentCulture);
			lblWebPacksTitle.Text = rm.GetString ("MelsatiaStatus.labelMyPlaces.Text", Resource.Instance.CurrentCulture);
			lblMySitesTitle.Text = rm.GetString ("MelsatiaStatus.labelMySites.Text", Resource.Instance.CurrentCulture);
		}

		#region IMessageSubscriber Members

		/// <summary>
		/// Called on the publisher's thread. It only enqueues and pulses, so it returns at once. It
		/// returns false only if enqueueing throws, in which case the message is logged and
		/// dropped.
		/// </summary>
		public bool Receive (SylaRio.IMessage message)
		{
			bool retVal = true;

			try
			{
				lock(m_messageQueueLock)
				{
					m_objMessageQueue.Enqueue(message);
					Monitor.Pulse(m_messageQueueLock);
				}
			}
			catch(Exception e)
			{
				retVal = false;
				log.Error("Could not add received message to status queue", e);
			}

			return retVal;
		}

		#endregion

		#region IMessagePublisher Members

		/// <summary>
		/// Publishes through the shared MessageController with this window's service as the sender;
		/// SendActionMessage is its caller here.
		/// </summary>
		public bool Send (SylaRio.IMessage message)
		{
			return MessageController.Instance.Send (statusMsgService, message);
		}

		#endregion
	
		/// <summary>
		/// Handle the Sync messages coming from the Sync plugin
		/// </summary>
		/// <param name="message">Message containing a payload with the sync state</param>
		private void HandleSyncStatusMessage (SylaRio.IMessage message)
		{
			MessageImpl msg = new MessageImpl ("Melsatia.Sync", -1);
			Melsatia.Sync.SyncStatusMessageState syncState = null;

			// Messages whose State is not a SyncStatusMessageState are ignored, and the id chain
			// below runs at most one handler. SyncIncr relies on an earlier SYNC_SIZE_INFORMATION
			// message having set syncSize. The completion and failure texts use the names stored
			// by the ActionStatus branch.
			if (message.State != null && message.State is Melsatia.Sync.SyncStatusMessageState)
				syncState = message.State as Melsatia.Sync.SyncStatusMessageState;
			else
				return;


			// started
			if (message.MessageId == (int) PredefinedMessages.ActionStarted && syncState != null)
			{
				SyncStarted (syncState.card);
			}
			else if (message.MessageId == (int) PredefinedMessages.ActionCompleted && syncState != null)
			{
				SyncCompleted ();
			}
			else if (message.MessageId == (int) PredefinedMessages.ActionException && syncState != null)
			{
				SyncException (syncState.cardType);
			}
			else if (message.MessageId == (int) DeviceManager.SyncMessageType.SYNC_DELETE_STARTED && syncState != null)
			{
				SyncDeletePackagesStarted (syncState.subscriptionName, syncState.store);
			}
			else if (message.MessageId == (int) DeviceManager.SyncMessageType.SYNC_DELETE_COMPLETED && syncState != null)
			{
				SyncDeletePackagesCompleted(syncState.success, syncState.queueSize, syncState.store, syncState.cardType);
			}
			else if (message.MessageId == (int) DeviceManager.SyncMessageType.SYNC_OUT_OF_SPACE && syncState != null)
			{
				StoreSyncOutOfSpace (syncState.subscriptionId);
			}
			else if (message.MessageId == (int) PredefinedMessages.ActionStatus && syncState != null)
			{
				SyncSubscription (syncState.subscriptionName, syncState.store);
			}
			else if (message.MessageId == (int) DeviceManager.SyncMessageType.SYNC_SIZE_INFORMATION && syncState != null)
			{
				SyncSize (syncState.size, syncState.bytesWritten);
			}
			else if (message.MessageId == (int) PredefinedMessages.ActionProgress && syncState != null)
			{
				SyncIncr (syncState.bytesWritten);
			}
			else if (message.MessageId == (int) DeviceManager.SyncMessageType.SYNC_STORE_DISAPPEAR && syncState != null)
			{
				StoreSyncDisappear (syncState.success);
			}
			else if (message.MessageId == (int) DeviceManager.SyncMessageType.SYNC_CONTENT_COULD_NOT_BE_COPIED && syncState != null)
			{
				SyncItemsInQueue (syncState.packsInQ, syncState.sitesInQ);
			}
		}

		/// <summary>
		/// Claims the mobile area for sync when it is idle or already syncing, and returns true. It
		/// returns false while an install, upgrade or uninstall owns the area, and also in
		/// DEVICE_MODE, which no case lists. The layout is redone on first entry to SYNC or when
		/// setLayout asks. Example: with state NO_ACTIVITY, a call with false sets SYNC and posts
		/// the sync layout; a second call finds SYNC and posts nothing.
		/// </summary>
		private bool SetSyncState (bool setLayout)
		{
			bool taskIsSync = false;
			// Holding stateLock across the read and the write stops a WaitForNoActivity waiter
			// from claiming the area between them.
			lock (stateLock)
			{
				MobileViewState state = CurrentMobileState;
				switch (state)
				{
					case MobileViewState.NO_ACTIVITY:
					case MobileViewState.SYNC:
						if (state != MobileViewState.SYNC)
						{
							CurrentMobileState = MobileViewState.SYNC;
							taskIsSync = true;
						}
						if (setLayout || taskIsSync)
							SetMobileLayout (MobileViewState.SYNC);

						return true;

					case MobileViewState.INSTALL:
					case MobileViewState.UNINSTALL:
					case MobileViewState.UPGRADE:
						return false;
				}
			}
			return false;
		}

		/// <summary>
		/// Resets the sync bar to a 0 to 100 block bar before asking SetSyncState. Only if sync
		/// owns the area does it clear any retained device message, show Sync_start and set the bar
		/// to 0. When an install owns the area, the text and bar are left to the install.
		/// </summary>
		private void SyncStarted (Melsatia.Store.Cards card)
		{
			progressBarSync.Minimum = 0;
			progressBarSync.Maximum = 100;
			progressBarSync.Styles = ColorProgressBar.ColorProgressBar.Style.Blocks;

			if (SetSyncState (true))
			{
				RetainDeviceMessage = false;
				this.BeginInvoke (new SetLabelTextDelegate (SetMessage), new object[] { labelmobile, rm.GetString ("Sync_start", Resource.Instance.CurrentCulture) });
				this.BeginInvoke (new IncrementProgressValue (IncrementProgressBarValue), new object[] { progressBarSync, 0 });
			}
		}

		/// <summary>
		/// When sync owns the area, hides the sync bar and reports the stored store name cut to 15
		/// characters. The state itself stays SYNC.
		/// </summary>
		private void SyncCompleted ()
		{
			if (!SetSyncState (false))
				return;

			this.BeginInvoke (new SetVisibility (setVisibility), new object[] { progressBarSync, false });
			this.BeginInvoke (new SetLabelTextDelegate (SetMessage), new object[] { labelmobile, string.Format (rm.GetString ("Sync_completeLast", Resource.Instance.CurrentCulture), Melsatia.Utilities.Utils.TruncateString (syncStore, 15)) });
		}

		/// <summary>
		/// For a device card, the text depends on whether the device is still connected. If the
		/// device is gone, RetainDeviceMessage is set so deviceDisconnected will not replace the
		/// failure text. Other card types get the SD card text and leave the retained flag
		/// unchanged.
		/// </summary>
		private void SyncException (Melsatia.Store.CardType type)
		{
			if (!SetSyncState (false))
				return;

			this.BeginInvoke (new SetVisibility (setVisibility), new object[] { progressBarSync, false });

			if (type == Melsatia.Store.CardType.DeviceCard)
			{
				if (device != null && device.isConnected)
				{
					RetainDeviceMessage = false;
					this.BeginInvoke (new SetLabelTextDelegate (SetMessage), new object[] { labelmobile, string.Format (rm.GetString ("Sync_IncompleteDevice", Resource.Instance.CurrentCulture), Melsatia.Utilities.Utils.TruncateString (this.syncSubscription, 15), Melsatia.Utilities.Utils.TruncateString (this.syncStore, 15)) });
				}
				else
				{
					RetainDeviceMessage = true;
					this.BeginInvoke (new SetLabelTextDelegate (SetMessage), new object[] { labelmobile, string.Format (rm.GetString ("Sync_IncompleteNoDevice", Resource.Instance.CurrentCulture), Melsatia.Utilities.Utils.TruncateString (this.syncSubscription, 15), Melsatia.Utilities.Utils.TruncateString (this.syncStore, 15)) });
				}
			}
			else
				this.BeginInvoke (new SetLabelTextDelegate (SetMessage), new object[] { labelmobile, string.Format (rm.GetString ("Sync_IncompleteSDCard", Resource.Instance.CurrentCulture), Melsatia.Utilities.Utils.TruncateString (this.syncSubscription, 15), Melsatia.Utilities.Utils.TruncateString (this.syncStore, 15)) });
		}

		/// <summary>
		/// Reports the subscription id it is given, cut to 20 characters, hides the sync bar and
		/// clears the retained flag.
		/// </summary>
		private void StoreSyncOutOfSpace (string subName)
		{
			if (!SetSyncState (false))
				return;

			RetainDeviceMessage = false;

			this.BeginInvoke (new SetVisibility (setVisibility), new object[] { progressBarSync, false });
			this.BeginInvoke (new SetLabelTextDelegate (SetMessage), new object[] { labelmobile, string.Format (rm.GetString ("Sync_OutOfSpace", Resource.Instance.CurrentCulture), Melsatia.Utilities.Utils.TruncateString (subName, 20)) });
		}

		/// <summary>
		/// Stores the names from an ActionStatus message for the texts that follow. It also zeroes
		/// the size counters, so percentages start fresh until SyncSize sets a new total.
		/// </summary>
		private void SyncSubscription (string subName, string store)
		{
			this.syncSize = 0;
			this.syncBytesWritten = 0;
			this.syncSizeMB = 0;
			this.syncSubscription = subName;
			this.syncStore = store;
		}

		/// <summary>
		/// Picks one of three queue texts by which counts are positive; for example, 2 packs and 0
		/// sites gives xPacksInQueue with 2. When both counts are zero or below, the label is
		/// emptied and hidden. It does not consult SetSyncState, so the label is updated even while
		/// an install owns the area.
		/// </summary>
		private void SyncItemsInQueue (int packsInQ, int sitesInQ)
		{
			if (packsInQ > 0 && sitesInQ > 0)
			{
				this.BeginInvoke (new SetLabelTextDelegate (SetMessage), new object[] { lblMobileSyncItems, string.Format (rm.GetString ("xSyncPackAndSitesInQueue", Resource.Instance.CurrentCulture), packsInQ, sitesInQ) });
			}
			else if (packsInQ > 0)
			{
				this.BeginInvoke (new SetLabelTextDelegate (SetMessage), new object[] { lblMobileSyncItems, string.Format (rm.GetString ("xPacksInQueue", Resource.Instance.CurrentCulture), packsInQ) });
			}
			else if (sitesInQ > 0)
			{
				this.BeginInvoke (new SetLabelTextDelegate (SetMessage), new object[] { lblMobileSyncItems, string.Format (rm.GetString ("xSitesInQueue", Resource.Instance.CurrentCulture), sitesInQ) });
			}
			else
			{
				this.BeginInvoke (new SetLabelTextDelegate (SetMessage), new object[] { lblMobileSyncItems, string.Empty });
				this.BeginInvoke (new SetVisibility (setVisibility), new object[] { lblMobileSyncItems, false });
			}
		}

		/// <summary>
		/// syncSizeMB is the total in whole Utils.MB units, rounded down, with a floor of 1; a
		/// total smaller than one unit gives 0, which becomes 1.
		/// </summary>
		private void SyncSize (long size, long written)
		{
			this.syncSize = size;
			this.syncBytesWritten = written;
			this.syncSizeMB = (int) (size / (long) Utils.MB);
			if (this.syncSizeMB < 1)
				this.syncSizeMB = 1;
		}

		/// <summary>
		/// Clamps bytes written to the total and turns it into a whole percentage: 1,000,000 of
		/// 4,000,000 bytes gives 25. The clamped value is stored even when SetSyncState refuses.
		/// With a total of 0, the long division throws and ProcessMessageQueue logs the message.
		/// </summary>
		private void SyncIncr (long bytesWritten)
		{
			if(bytesWritten > this.syncSize)
				bytesWritten = this.syncSize;
			this.syncBytesWritten = bytesWritten;
			if (!SetSyncState(false))
				return;

			int percWritten = (int) (this.syncBytesWritten * 100 / this.syncSize);

			this.BeginInvoke (new IncrementProgressValue (IncrementProgressBarValue), new object[] { progressBarSync, percWritten });
			string sizeLabel = string.Empty;
			// The text returned by AdjustSize and its out label both go into the Sync_header
			// format, with the subscription cut to 20 characters and the store to 15.
			string status = Melsatia.CalroNix.LibraryUtilities.AdjustSize (this.syncSize, out sizeLabel);
			this.BeginInvoke (new SetLabelTextDelegate (SetMessage), new object[] { labelmobile, string.Format (rm.GetString ("Sync_header", Resource.Instance.CurrentCulture), Melsatia.Utilities.Utils.TruncateString(this.syncSubscription, 20), Melsatia.Utilities.Utils.TruncateString(this.syncStore, 15), percWritten, status, sizeLabel) });
		}

		/// <summary>
		/// Switches the sync bar to marquee and shows the queue label before checking ownership. If
		/// sync owns the area, it shows the delete text and adds the sync-delete flag to the
		/// indeterminate counter, so IncrProgressBarThread animates the bar.
		/// </summary>
		private void SyncDeletePackagesStarted (string subName, string cardName)
		{
			progressBarSync.Styles = ColorProgressBar.ColorProgressBar.Style.Marquee;
			this.BeginInvoke (new SetVisibility (setVisibility), new object[] { lblMobileSyncItems, true });

			if (SetSyncState (true))
			{
				RetainDeviceMessage = false;
				this.BeginInvoke (new SetLabelTextDelegate (SetMessage), new object[] { labelmobile, string.Format (rm.GetString ("Sync_DeleteStarted", Resource.Instance.CurrentCulture), Melsatia.Utilities.Utils.TruncateString(subName, 20), Melsatia.Utilities.Utils.TruncateString(cardName, 15)) });
				this.ShowSyncDeleteProgress = true;
			}
		}

		/// <summary>
		/// Clears the delete flag first, so the counter entry added by SyncDeletePackagesStarted is
		/// removed even when an install owns the area. On success, queueSize above 0 shows
		/// Sync_DeleteCompleted and 0 shows Sync_DeleteCompletedLast. A failure on a device card
		/// checks the connection, as SyncException does.
		/// </summary>
		private void SyncDeletePackagesCompleted (bool success, int queueSize, string cardName, Melsatia.Store.CardType cardType)
		{
			ShowSyncDeleteProgress = false;
			progressBarSync.Styles = ColorProgressBar.ColorProgressBar.Style.Blocks;

			if (!SetSyncState (false))
				return;

			if (success)
			{
				if (queueSize > 0)
				{
					this.BeginInvoke (new SetLabelTextDelegate (SetMessage), new object[] { labelmobile, string.Format (rm.GetString ("Sync_DeleteCompleted", Resource.Instance.CurrentCulture), Melsatia.Utilities.Utils.TruncateString(cardName, 15)) });
				}
				else
				{
					this.BeginInvoke (new SetLabelTextDelegate (SetMessage), new object[] { labelmobile, string.Format (rm.GetString ("Sync_DeleteCompletedLast", Resource.Instance.CurrentCulture), Melsatia.Utilities.Utils.TruncateString(cardName, 15)) });
				}
			}
			else if (cardType == CardType.DeviceCard)
			{
				if (device != null && device.isConnected)
					this.BeginInvoke (new SetLabelTextDelegate (SetMessage), new object[] { labelmobile, rm.GetString ("Sync_DeleteInCompletedDevice", Resource.Instance.CurrentCulture) });
				else
				{
					RetainDeviceMessage = true;
					this.BeginInvoke (new SetLabelTextDelegate (SetMessage), new object[] { labelmobile, rm.GetString ("Sync_DeleteInCompletedNoDevice", Resource.Instance.CurrentCulture) });
				}
			}
			else
				this.BeginInvoke (new SetLabelTextDelegate (SetMessage), new object[] { labelmobile, rm.GetString ("Sync_SDCardDeleteInCompletedDevice", Resource.Instance.CurrentCulture) });

			this.BeginInvoke (new SetVisibility (setVisibility), new object[] { progressBarSync, false });
		}

		/// <summary>
		/// Always forgets the current item, but goes further only when nothingToSync is true. In
		/// that case, if the area is idle or syncing, it becomes SYNC, the device layout is
		/// restored unless an install is waiting, and the state returns to NO_ACTIVITY, which wakes
		/// a waiting installer. Among the sync handlers this is the only path back to NO_ACTIVITY;
		/// an install or uninstall in progress makes it return early.
		/// </summary>
		private void StoreSyncDisappear (bool nothingToSync)
		{
			this.syncSize = 0;
			this.syncBytesWritten = 0;
			this.syncSizeMB = 0;
			this.syncSubscription = string.Empty;
			this.syncStore = string.Empty;

			if(!nothingToSync)
				return;

			lock(stateLock)
			{
				MobileViewState state = CurrentMobileState;
				switch(state)
				{
					case MobileViewState.NO_ACTIVITY:
					case MobileViewState.SYNC:
						if (state != MobileViewState.SYNC)
							CurrentMobileState = MobileViewState.SYNC;
						break;
					default:
						return;
				}
			}

			// With a connected and present device, the area offers uninstall when
			// device.isMelsatiaInstalled is true and the install link otherwise; with no device it
			// is simply reset.
			if (!this.DeviceInstallWait)
			{
				if (device != null && device.isConnected && DevicePresent)
				{
					if (device.isMelsatiaInstalled)
					{
						SetMobileLayout (MobileViewState.NO_ACTIVITY);
						this.BeginInvoke (new SetVisibility (setVisibility), new object[] { this.linkUnInstall, true });
					}
					else
					{
						SetMobileLayout (MobileViewState.INSTALL);
						this.BeginInvoke (new SetLabelTextDelegate (SetMessage), new object[] { labelmobile, rm.GetString ("MelsatiaNotInstall", Resource.Instance.CurrentCulture) });
						RetainDeviceMessage = false;
					}
				}
				else
					SetMobileLayout (MobileViewState.NO_ACTIVITY);
			}

			CurrentMobileState = MobileViewState.NO_ACTIVITY;
		}

		/// <summary>
		/// Reuses one template message and changes only its MessageId before each Equals test, in
		/// the order progress, status, queue list; what counts as a match is decided by
		/// MessageImpl.Equals. A match whose State has the wrong type falls through to the next
		/// test.
		/// </summary>
		private void HandlePackStatusMessage (SylaRio.IMessage message)
		{
			MessageImpl msg = new MessageImpl ("Melsatia.PackUpdateManager", -1);
			msg.MessageId = Convert.ToInt32 (PredefinedMessages.ActionProgress);
			if (msg.Equals (message))
			{
				Melsatia.Update.UpdateProgressState state = message.State as Melsatia.Update.UpdateProgressState;
				if (state != null)
				{
					Updates_UpdateProgress (state);
					return;
				}
			}

			msg.MessageId = Convert.ToInt32 (PredefinedMessages.ActionStatus);
			if (msg.Equals (message))
			{
				Melsatia.Update.UpdateStatusMsgState state = message.State as Melsatia.Update.UpdateStatusMsgState;
				if (state != null)
				{
					Updates_StatusChanged (state);
					return;
				}
			}

			msg.MessageId = Convert.ToInt32 (PredefinedMessages.UpdateList);
			if (msg.Equals (message))
			{
				Melsatia.Update.UpdateStatusMsgState state = message.State as Melsatia.Update.UpdateStatusMsgState;
				if (state != null)
				{
					UpdatePacksInQueueLabel (state.TotalSubscriptions);
				}
			}
		}


		/// <summary>
		/// Builds the pack text from up to two parts: the saved first line, used once and then
		/// cleared, and a status line kept in prevPackUpdateMsgSecondLine. Example: after CANCELLED
		/// with no subscription name, the first line holds the cancelled-all text. The next STARTED
		/// then shows that text followed by the start text, and later messages show only their own
		/// line.
		/// </summary>
		private void Updates_StatusChanged (Melsatia.Update.UpdateStatusMsgState ea)
		{
			try
			{
				StringBuilder strMessage = new StringBuilder();

				string strSubs = (ea.SubscriptionName != null) ? Melsatia.Utilities.Utils.TruncateString(ea.SubscriptionName,15) : string.Empty;

				// A status that carries an exception shows the no-updates text and ends the pack
				// view.
				if(ea.Exception == null)
				{
					if(prevPackUpdateMsgFirstLine != string.Empty)
					{
						strMessage.Append(prevPackUpdateMsgFirstLine); 
						prevPackUpdateMsgFirstLine = string.Empty;
					}

					// A start shows the cancel link, the queue label and an empty bar. The bar
					// itself becomes visible through the ShowPackView check at the end.
					if(ea.State == Melsatia.Update.UpdateStatusMsgState.StateEnum.STARTED)
					{
						ShowPackView = true;
						prevPackUpdateMsgSecondLine = string.Format(rm.GetString("NewUpdateProgressStringStartString", Resource.Instance.CurrentCulture),strSubs);
						strMessage.Append(prevPackUpdateMsgSecondLine);
						this.BeginInvoke (new SetVisibility (setVisibility), new object[] { this.lblCancelWebPackUpdate, true });
						this.BeginInvoke (new SetVisibility (setVisibility), new object[] { this.lblPacksInQueue, true });
						this.BeginInvoke (new IncrementProgressValue (IncrementProgressBarValue), new object[] { this.progressBarPlaces, 0 });
					}
					else if(ea.State == Melsatia.Update.UpdateStatusMsgState.StateEnum.COMPLETED)
					{
						ShowPackView = false;
						prevPackUpdateMsgSecondLine = string.Format(rm.GetString("Upd_done", Resource.Instance.CurrentCulture),strSubs);
						strMessage.Append(prevPackUpdateMsgSecondLine);
					}
					else if(ea.State == Melsatia.Update.UpdateStatusMsgState.StateEnum.ERRORCOMPLETED)
					{
						ShowPackView = false;
						prevPackUpdateMsgSecondLine = string.Format(rm.GetString("Upd_done_Err", Resource.Instance.CurrentCulture),strSubs);
						strMessage.Append(prevPackUpdateMsgSecondLine);
					}
					else if(ea.State == Melsatia.Update.UpdateStatusMsgState.StateEnum.PROXYSERVERERROR)
					{
						ShowPackView = false;
						prevPackUpdateMsgSecondLine = string.Format(rm.GetString("Upd_Proxy_Err", Resource.Instance.CurrentCulture),strSubs);
						strMessage.Append(prevPackUpdateMsgSecondLine);
					}
					else if(ea.State == Melsatia.Update.UpdateStatusMsgState.StateEnum.LOWSTORAGEERROR)
					{
						ShowPackView = false;
						prevPackUpdateMsgSecondLine = string.Format(rm.GetString("Pack_LowStorage_Err", Resource.Instance.CurrentCulture),strSubs);
						strMessage.Append(prevPackUpdateMsgSecondLine);
					}
					else if (ea.State == Melsatia.Update.UpdateStatusMsgState.StateEnum.NOINTERNETCONNECTION)
					{
						ShowPackView = false;
						prevPackUpdateMsgSecondLine = string.Format(rm.GetString("Msg_Internet_Err", Resource.Instance.CurrentCulture));
						strMessage.Append(prevPackUpdateMsgSecondLine);
					}
					else if(ea.State == Melsatia.Update.UpdateStatusMsgState.StateEnum.NOUPDATESERVER)
					{
						ShowPackView = false;
						prevPackUpdateMsgSecondLine = string.Format(rm.GetString("No_Update_Srv", Resource.Instance.CurrentCulture));
						strMessage.Append(prevPackUpdateMsgSecondLine);
					}
					else if(ea.State == Melsatia.Update.UpdateStatusMsgState.StateEnum.NOUPDATESAVAILABLE)
					{
						ShowPackView = false;
						prevPackUpdateMsgSecondLine = string.Format(rm.GetString("Msg_No_Updates", Resource.Instance.CurrentCulture),strSubs);
						strMessage.Append(prevPackUpdateMsgSecondLine);
						UpdatePacksInQueueLabel(ea.TotalSubscriptions);
					}
					else if(ea.State == Melsatia.Update.UpdateStatusMsgState.StateEnum.CANCELLING)
					{
						ShowPackView = false;
						// Without a subscription name, the whole update is being cancelled. The
						// builder is emptied, which also drops any saved first line already
						// appended, and the second line is cleared so a later TIMEOUT repeats
						// nothing.
						if(ea.SubscriptionName != null)
						{
							prevPackUpdateMsgSecondLine = string.Format(rm.GetString("UpdateProgressCancellingPackString", Resource.Instance.CurrentCulture),strSubs);
							strMessage.Append(prevPackUpdateMsgSecondLine);
						}
						else
						{
							prevPackUpdateMsgSecondLine = string.Empty;
							strMessage.Remove(0,strMessage.Length);
							strMessage.Append(rm.GetString("UpdateProgressCancellingAllString", Resource.Instance.CurrentCulture));
						}
					}
					else if(ea.State == Melsatia.Update.UpdateStatusMsgState.StateEnum.CANCELLED)
					{
						ShowPackView = false;
						if(ea.SubscriptionName != null)
						{
							prevPackUpdateMsgSecondLine = string.Format(rm.GetString("UpdateProgressCancelledPackString", Resource.Instance.CurrentCulture),strSubs);
							strMessage.Append(prevPackUpdateMsgSecondLine);
						}
						else
						{
							// Cancelling everything saves the cancelled-all text as the first
							// line, so the next status message still leads with it.
							prevPackUpdateMsgFirstLine = rm.GetString("UpdateProgressCancelledAllString", Resource.Instance.CurrentCulture);
							prevPackUpdateMsgSecondLine = string.Empty;
							strMessage.Remove(0,strMessage.Length);
							strMessage.Append(prevPackUpdateMsgFirstLine);
						}
						this.BeginInvoke (new SetVisibility (setVisibility), new object[] { this.lblCancelWebPackUpdate, false });
						this.BeginInvoke (new SetVisibility (setVisibility), new object[] { this.lblPacksInQueue, false });
					}
					else if(ea.State == Melsatia.Update.UpdateStatusMsgState.StateEnum.EXTRACTING)
					{
						ShowPackView = true;
						prevPackUpdateMsgSecondLine = string.Format(rm.GetString("UpdateProgressExtractingString", Resource.Instance.CurrentCulture),strSubs);
						strMessage.Append(prevPackUpdateMsgSecondLine);
					}
					else if(ea.State == Melsatia.Update.UpdateStatusMsgState.StateEnum.EXTRACTED)
					{
						ShowPackView = false;
						prevPackUpdateMsgSecondLine = string.Format(rm.GetString("UpdateProgressExtractedString", Resource.Instance.CurrentCulture),strSubs);
						strMessage.Append(prevPackUpdateMsgSecondLine);
					}
					else if(ea.State == Melsatia.Update.UpdateStatusMsgState.StateEnum.TIMEOUT)
					{
						// No new text: the previous status line is shown again, and the cancel
						// link and queue label are hidden.
						ShowPackView = false;
						strMessage.Append(prevPackUpdateMsgSecondLine);
						this.BeginInvoke (new SetVisibility (setVisibility), new object[] { this.lblCancelWebPackUpdate, false });
						this.BeginInvoke (new SetVisibility (setVisibility), new object[] { this.lblPacksInQueue, false });
					}
				}
				else
				{
					ShowPackView = false;
					strMessage.Append( string.Format(rm.GetString("Msg_No_Updates",Resource.Instance.CurrentCulture),strSubs));
				}

				// An empty text leaves the label unchanged. The bar and cancel link then follow
				// ShowPackView, so only STARTED and EXTRACTING leave them visible.
				if (strMessage.Length > 0)
					this.BeginInvoke (new SetLabelTextDelegate (SetMessage), new object[] { this.labelMyPlaces, strMessage.ToString () });
				this.BeginInvoke (new SetVisibility (setVisibility), new object[] { this.progressBarPlaces, ShowPackView });//Progress bar should be visible only when there is an update in progress.
				this.BeginInvoke (new SetVisibility (setVisibility), new object[] { this.lblCancelWebPackUpdate, ShowPackView });
			}
			catch(Exception exc)
			{
				log.Error("Melsatia pack update status", exc);
			}
		}


		/// <summary>
		/// Turns the downloaded and total sizes into a whole percentage for the bar and the text:
		/// 3,145,728 of 12,582,912 bytes gives 25. A download larger than the total shows 100, and
		/// a total of 0 or less shows the start text with 0. Any exception here is dropped without
		/// logging.
		/// </summary>
		private void Updates_UpdateProgress (Melsatia.Update.UpdateProgressState ea)
		{
			try
			{
				string strSubs = (ea.SubscriptionName != null) ? Melsatia.Utilities.Utils.TruncateString(ea.SubscriptionName,15) : string.Empty;
				StringBuilder sb = new StringBuilder();
				// Refreshes the queue label from the same message before computing the percentage.
				UpdatePacksInQueueLabel(ea.TotalSubscriptions);
				//Get the three numbers to make the progress string.
				System.Globalization.NumberFormatInfo nfi = new System.Globalization.CultureInfo( "en-US", false ).NumberFormat; 
				nfi.NumberDecimalDigits = 0; 
				string strDsIKb = (ea.DownloadedSize/1024).ToString("N", nfi);
				string strPercentDone = "0";
				string sizeType = string.Empty;
				string strTsIMb = Melsatia.CalroNix.LibraryUtilities.AdjustSize (ea.TotalSize, out sizeType);

				if (ea.DownloadedSize > ea.TotalSize)
				{
					strPercentDone = "100";
					sb.AppendFormat (rm.GetString ("NewUpdateProgressString", Resource.Instance.CurrentCulture), new object[] { LimitSiteName (strSubs), strPercentDone, strTsIMb, sizeType });
				}
				else if (ea.TotalSize > 0)
				{
					strPercentDone = Convert.ToString(ea.DownloadedSize * 100 / ea.TotalSize);
					sb.AppendFormat (rm.GetString ("NewUpdateProgressString", Resource.Instance.CurrentCulture), new object[] { LimitSiteName (strSubs), strPercentDone, strTsIMb, sizeType });
				}
				else
				{
					strPercentDone = "0";
					sb.AppendFormat(rm.GetString("NewUpdateProgressStringStartString", Resource.Instance.CurrentCulture),strSubs);
				}

				//PERFORM THE DISPLAY.
				this.BeginInvoke(new IncrementProgressValue (this.IncrementProgressBarValue), new object[] { progressBarPlaces, Convert.ToInt16 (strPercentDone) });
				this.BeginInvoke (new SetLabelTextDelegate (SetMessage), new object[] { labelMyPlaces, sb.ToString () });
			}
			catch
			{}
		}

		/// <summary>
		/// Counts only the packs after the current one: a total of 4 shows 3 in the xPacksInQueue
		/// text, and 1 or less empties the label. The resource is read here without an explicit
		/// culture.
		/// </summary>
		private void UpdatePacksInQueueLabel(int totalSubscriptions)
		{
			string strMessage = string.Empty;
			if(totalSubscriptions > 1)
			{
				strMessage = string.Format(rm.GetString("xPacksInQueue"),totalSubscriptions - 1);
			}
			this.BeginInvoke (new SetLabelTextDelegate (SetMessage), new object[] { lblPacksInQueue, strMessage });
		}
		///////////////////////////////////////////////////////////////////////
		//To make the window visible for a systray double click
		//Show is called first, before the window becomes visible.
		///////////////////////////////////////////////////////////////////////
		private void ShowStatus()
		{
			// Runs on the UI thread through ShowWindow, restoring a minimized window before
			// activating it.
			if (!this.IsDisposed)
			{
				this.Show();
				this.WindowState=FormWindowState.Normal;
				this.Activate();
			}
		}

		//To make the window visible for a notify icon double click
		//Show is called first, before the window becomes visible.
		public void ShowWindow()
		{
			// Can be called from any thread because it only posts ShowStatus through BeginInvoke;
			// deviceConnected and DeployMelsatia call it from non-UI threads.
			this.BeginInvoke (new SetShowStatus (this.ShowStatus));
		}

		private void MelsatiaStatus_VisibleChanged(object sender, EventArgs e)
		{
			System.IO.File.Exists(m_strP2PFile);
		}




		/// <summary>
		/// Delegate types that let worker threads post control changes to the UI thread with
		/// BeginInvoke; each one matches a helper method below.
		/// </summary>
		private delegate void SetVisibility (Control obj, bool val);

		private delegate void SetEnabled (Control obj, bool val);

		//Sets the required text to the supplied control.If the value is null sets an empty string.
		private delegate void SetLabelTextDelegate (Control obj, string message);

		private delegate void SetLocation (Control obj, Point pt);

		private delegate void SetShowStatus ();

		//Delegate to increment the draw to make it look like a gradual transition
		private delegate void IncrementProgressStep (ColorProgressBar.ColorProgressBar progressBar);

		//Delegate to set the progress bar value.
		private delegate void IncrementProgressValue (ColorProgressBar.ColorProgressBar progressBar, int progValue);

		/// <summary>
		/// Does nothing once the form reports disposed. For Label controls, LinkLabel included,
		/// each ampersand is doubled so WinForms shows it literally instead of treating it as a
		/// mnemonic prefix; a name like A&amp;B then appears as A&amp;B.
		/// </summary>
		private void SetMessage (Control obj, string message)
		{
			if (!this.IsDisposed)
			{
				Label label = obj as Label;
				if (label != null)
				{
					message = message.Replace ("&", "&&");
				}
				obj.Text = message;
			}
		}

		/// <summary>
		/// Advances by the bar's Step and, if that lands on Maximum, resets to 0 so the bar keeps
		/// moving. InstallDone later sets the bar to Maximum explicitly.
		/// </summary>
		private void IncrementProgressBarStep (ColorProgressBar.ColorProgressBar progressBar)
		{
			if (!this.IsDisposed)
			{
				progressBar.PerformStep ();
				if(progressBar.Value == progressBar.Maximum)
				{
					progressBar.Value = 0;
				}
			}
		}

		/// <summary>
		/// Sets the value outright rather than adding to it. The 0 to 100 range of the sync, site
		/// and pack bars matches the percentages passed in.
		/// </summary>
		private void IncrementProgressBarValue (ColorProgressBar.ColorProgressBar progressBar, int progValue)
		{
			if (!this.IsDisposed)
			{
				progressBar.Value = progValue;
			}
		}

		private void setLocation (Control obj, Point pt)
		{
			obj.Location = pt;
		}

		/// <summary>
		/// Hidden controls are also disabled, and shown ones are enabled, so a hidden link cannot
		/// be activated. A cancel link disabled through setEnabled is enabled again the next time
		/// it is shown.
		/// </summary>
		private void setVisibility (Control obj, bool val)
		{
			if (!val)
			{
				obj.Hide ();
				obj.Enabled = false;
			}
			else
			{
				obj.Enabled = true;
				obj.Show ();
			}
		}

		private void setEnabled (Control obj, bool val)
		{
			obj.Enabled = val;
		}

		private string LimitSiteName (string site)
		{
			return Melsatia.Utilities.Utils.TruncateString (site, DisplaySiteLengthLimit);
		}

		/// <summary>
		/// Handles only ActionStatus messages from the site update manager that carry a
		/// SiteStatusMsgState; all other messages are ignored.
		/// </summary>
		private void HandleSiteStatusMessage (SylaRio.IMessage message)
		{
			MessageImpl msg = new MessageImpl ("Melsatia.SiteUpdateManager", Convert.ToInt32 (PredefinedMessages.ActionStatus));
			if (msg.Equals (message))
			{
				Melsatia.Update.SiteStatusMsgState state = message.State as Melsatia.Update.SiteStatusMsgState;
				if (state != null)
				{
					this.Sites_StatusChanged (state);
				}
			}
		}

		/// <summary>
		/// Every site status ends the site view, which stops the marquee, and hides the bar and
		/// queue label. DONE and CANCELLED also hide the cancel link. DONE writes no text, so the
		/// last progress or completion message stays. LOWSTORAGE and ERROR leave the cancel link as
		/// it is.
		/// </summary>
		private void Sites_StatusChanged (Melsatia.Update.SiteStatusMsgState ea)
		{
			try
			{
				ShowSiteView = false;

				string siteMessage = null;
				bool hideLinks = false;

				if(ea.State == Melsatia.Update.SiteStatusMsgState.SiteStateEnum.DONE)
				{
					//Check to see if updates are complete.If so hide the links.
					hideLinks = true;
				}
				else if(ea.State == Melsatia.Update.SiteStatusMsgState.SiteStateEnum.CANCELLING)
				{
					siteMessage = string.Format(rm.GetString("SiteCancellingAllString", Resource.Instance.CurrentCulture), LimitSiteName(ea.SiteName));
				}
				else if(ea.State == Melsatia.Update.SiteStatusMsgState.SiteStateEnum.CANCELLED)
				{
					siteMessage = string.Format(rm.GetString("SiteCancelledAllString", Resource.Instance.CurrentCulture), LimitSiteName(ea.SiteName));
					hideLinks = true;
				}
				else if(ea.State == Melsatia.Update.SiteStatusMsgState.SiteStateEnum.LOWSTORAGE)
				{
					siteMessage = string.Format(rm.GetString("MySitesLowStorage", Resource.Instance.CurrentCulture), LimitSiteName(ea.SiteName));
				}
				else if(ea.State == Melsatia.Update.SiteStatusMsgState.SiteStateEnum.ERROR)
				{
					siteMessage = string.Format(rm.GetString("MySitesError", Resource.Instance.CurrentCulture), LimitSiteName(ea.SiteName));
				}

				if(siteMessage != null)
					this.BeginInvoke (new SetLabelTextDelegate (SetMessage), new object[] { this.labelMySites, siteMessage});
				if(hideLinks)
					this.BeginInvoke (new SetVisibility (setVisibility), new object[] { this.lblCancelWebSiteUpdate, false });
				this.BeginInvoke (new SetVisibility (setVisibility), new object[] { this.progressBarSites, false });//Progress bar should be visible only when there is an update in progress.
				this.BeginInvoke (new SetVisibility (setVisibility), new object[] { this.lblSitesInQueue, false });
			}
			catch(Exception exc)
			{
				log.Error("Melsatia site update status", exc);
			}
		}

		/// <summary>
		/// Uses the same template matching as the pack handler, tried in the order started,
		/// completed, progress, status, exception. The first match that carries a
		/// MySiteMessageState runs, and the method returns.
		/// </summary>
		private void HandleMySiteStatusMessage (SylaRio.IMessage message)
		{
			MessageImpl msg = new MessageImpl ("Melsatia.MySiteManager", -1);
			Melsatia.MySites.MySiteMessageState state = null;

			msg.MessageId = Convert.ToInt32 (PredefinedMessages.ActionStarted);
			if (msg.Equals (message))
			{
				state = message.State as Melsatia.MySites.MySiteMessageState;
				if (state != null)
				{
					MySitesUpdateStartHandler (state.siteName, state.type, state.sitesInQueue);
					return;
				}
			}

			msg.MessageId = Convert.ToInt32 (PredefinedMessages.ActionCompleted);
			if (msg.Equals (message))
			{
				state = message.State as Melsatia.MySites.MySiteMessageState;
				if (state != null)
				{
					MySitesUpdateDoneHandler (state.updateDoneMessage, state.site, state.type, state.sitesInQueue);
					return;
				}
			}

			msg.MessageId = Convert.ToInt32 (PredefinedMessages.ActionProgress);
			if (msg.Equals (message))
			{
				state = message.State as Melsatia.MySites.MySiteMessageState;
				if (state != null)
				{
					MySitesUpdateProgressHandler (state.depsDone, state.depsTotal, state.siteName, state.bytesDone, state.pagesDone, state.sitesInQueue, state.site.SitePageLimit);
					return;
				}
			}

			msg.MessageId = Convert.ToInt32 (PredefinedMessages.ActionStatus);
			if (msg.Equals (message))
			{
				state = message.State as Melsatia.MySites.MySiteMessageState;
				if (state != null)
				{
					MySitesProcessingHandler (state.siteName, state.sitesInQueue);
					return;
				}
			}

			msg.MessageId = Convert.ToInt32 (PredefinedMessages.ActionException);
			if (msg.Equals (message))
			{
				state = message.State as Melsatia.MySites.MySiteMessageState;
				if (state != null)
				{
					MySitesExceptionHandler (state.errorMessage, state.site, state.type);
					return;
				}
			}
		}


		/// <summary>
		/// errorMessage is a resource key whose text takes the site name. If the lookup or the
		/// format throws, for instance because site is null, GenericError is shown instead.
		/// </summary>
		private void MySitesExceptionHandler (string errorMessage, Melsatia.MySites.Site site, Melsatia.Update.UpdateType type)
		{
			ShowSiteView = false;
			string error = string.Empty;
			try
			{
				error = string.Format (rm.GetString (errorMessage, Resource.Instance.CurrentCulture), LimitSiteName (site.Name));
			}
			catch
			{
				error = rm.GetString ("GenericError", Resource.Instance.CurrentCulture);
			}

			this.BeginInvoke (new SetLabelTextDelegate (SetMessage), new object[] { this.labelMySites, error });
			this.BeginInvoke (new SetVisibility (setVisibility), new object[] { this.progressBarSites, false });
			this.BeginInvoke (new SetVisibility (setVisibility), new object[] { this.lblSitesInQueue, false });
		}

		/// <summary>
		/// updateDoneMessage is also a resource key formatted with the site name. There is no
		/// fallback here, so a failure goes to ProcessMessageQueue's log, after the site view has
		/// been ended but before any control is changed.
		/// </summary>
		public void MySitesUpdateDoneHandler (string updateDoneMessage, Melsatia.MySites.Site site, Melsatia.Update.UpdateType type, int sitesInQueue)
		{
			ShowSiteView = false;
			this.BeginInvoke (new SetLabelTextDelegate (SetMessage), new object[] { this.labelMySites, string.Format (rm.GetString (updateDoneMessage, Resource.Instance.CurrentCulture), LimitSiteName (site.Name)) });
			this.BeginInvoke (new SetVisibility (setVisibility), new object[] { this.progressBarSites, false });
			this.BeginInvoke (new SetVisibility (setVisibility), new object[] { this.lblSitesInQueue, false });
			this.BeginInvoke (new SetVisibility (setVisibility), new object[] { this.lblCancelWebSiteUpdate, false });//Process is done.Hide the cancel update.
		}

		/// <summary>
		/// Turns the site view on, which adds to the indeterminate counter, then shows the start
		/// text, the cancel link, the marquee bar and the queue count.
		/// </summary>
		public void MySitesUpdateStartHandler (string siteName, Melsatia.Update.UpdateType type, int sitesInQueue)
		{
			ShowSiteView = true;
			this.BeginInvoke (new SetLabelTextDelegate (SetMessage), new object[] { labelMySites, string.Format (rm.GetString ("UpdateStarted", Resource.Instance.CurrentCulture), LimitSiteName (siteName)) });
			this.BeginInvoke (new SetVisibility (setVisibility), new object[] { this.lblCancelWebSiteUpdate, true });
			this.BeginInvoke (new SetVisibility (setVisibility), new object[] { this.progressBarSites, true });
			UpdateSitesInQueueLabel (sitesInQueue);
			this.BeginInvoke (new SetVisibility (setVisibility), new object[] { this.lblSitesInQueue, true });
		}

		/// <summary>
		/// Ignored once the site view has ended, so late progress cannot overwrite a final message.
		/// A pageLimit of -1 shows the bare page count; otherwise XofYpages shows, for example, 12
		/// of 50.
		/// </summary>
		public void MySitesUpdateProgressHandler (int depsDone, int depsTotal, string currentSite, long bytesDone, int pagesDone, int sitesInQueue, int pageLimit)
		{
			if (!ShowSiteView)
				return;
			string size = string.Empty;
			string sizeStr = Melsatia.CalroNix.LibraryUtilities.AdjustSize (bytesDone, out size);
			string status = null;
			string pages = pageLimit == (-1) ? pagesDone.ToString () : string.Format (rm.GetString ("XofYpages"), pagesDone, pageLimit);
			status = string.Format (rm.GetString ("MySitesDepsUpdate", Resource.Instance.CurrentCulture), LimitSiteName (currentSite), pages, sizeStr, size);
			this.BeginInvoke (new SetLabelTextDelegate (SetMessage), new object[] { this.labelMySites, status });
			UpdateSitesInQueueLabel (sitesInQueue);
		}

		/// <summary>
		/// Shows the extracting text for the site and refreshes the queue count, but only while the
		/// site view is active.
		/// </summary>
		private void MySitesProcessingHandler (string siteName, int sitesInQueue)
		{
			if (!ShowSiteView)
				return;
			this.BeginInvoke (new SetLabelTextDelegate (SetMessage), new object[] { this.labelMySites, string.Format (rm.GetString ("UpdateProgressExtractingString", Resource.Instance.CurrentCulture), LimitSiteName (siteName)) });
			UpdateSitesInQueueLabel (sitesInQueue);
		}

		/// <summary>
		/// Uses the same rule as the pack label: the site being processed is not counted, so 3
		/// sites show 2.
		/// </summary>
		public void UpdateSitesInQueueLabel (int totalSites)
		{
			string strMessage = string.Empty;

			if (totalSites > 1)
			{
				strMessage = string.Format (rm.GetString ("xSitesInQueue"), totalSites - 1);
			}

			this.BeginInvoke (new SetLabelTextDelegate (SetMessage), new object[] { this.lblSitesInQueue, strMessage });
		}

		/// <summary>
		/// Called by the device manager on its own thread, and by RegisterEvents for a device that
		/// is already present. After the balloon setting is handled, a device is accepted only if
		/// it is a DeviceManager.Device that is connected, has isconnectedByRapi set, and no other
		/// held device is connected. Repeat events for a device already held are therefore ignored.
		/// </summary>
		private void deviceConnected (DeviceManager.IDevice device)
		{
			try
			{
				Melsatia.Settings.MelsatiaAppSettingArgs wbSettingsArgs = Melsatia.XMLStore.MetaDataStore.Instance.GetMelsatiaAppSettings ();
				//When a mobile device is connected first time, we need to show the 
				//balloongpopup prompting users to see status window. If the device 
				//is already connected then we will not show the balloon popup again.
				if (wbSettingsArgs.ShowDeviceConnectBalloonPopup)
				{
					// Cleared and saved on the first connect, so the prompt flag is turned off
					// once. A failure to read or save the settings is logged and does not stop
					// device handling.
					wbSettingsArgs.ShowDeviceConnectBalloonPopup = false;
					Melsatia.XMLStore.MetaDataStore.Instance.SetMelsatiaAppSettings (wbSettingsArgs);
				}
			}
			catch (Exception ex)
			{
				log.Error ("some error in melsatia appSettings ", ex);
			}
			if (device is DeviceManager.Device && device.isConnected && device.isconnectedByRapi
				&& (this.device == null || !this.device.isConnected))
			{
				this.device = device;
				DevicePresent = true;
				// The device manager's thread calls here; the window is shown on its own thread.
				ShowWindow();
				try
				{
					device.Subscribe (new DeviceManager.DisconnectedDelegate (deviceDisconnected));
					// Sends a tracker event stamped with the current UTC tick count. Failures
					// while subscribing or sending are only logged.
					MessageImpl trackMessage = new MessageImpl("Melsatia.MiscTrackerEvent", Convert.ToInt32(MiscMessageType.DeviceStatusMsg));
					trackMessage.Description = "Device status message";
					trackMessage.State = new DeviceStatusMsgState(DateTime.UtcNow.Ticks.ToString(), Devicestatus.Connected);
					MiscTrackerEventService.Instance.Send(trackMessage);
				}
				catch(Exception e)
				{
					log.Error ("Could not track device connect msg", e);
				}
				bool newMode = false;

				// DEVICE_MODE is taken only when the area is idle, so a running sync or install
				// keeps its layout. While DEVICE_MODE holds, installers wait in WaitForNoActivity
				// until the state returns to NO_ACTIVITY below.
				lock(stateLock)
				{
					if (CurrentMobileState == MobileViewState.NO_ACTIVITY)
					{
						CurrentMobileState = MobileViewState.DEVICE_MODE;
						newMode = true;
					}
				}

				if (newMode)
					RetainDeviceMessage = false;

				// A device where isMelsatiaInstalled is false gets the install link, provided this
				// call owns the area. An installed device gets the uninstall link and the NoSync
				// text.
				if (device.isConnected && !device.isMelsatiaInstalled)
				{
					if (newMode)
						SetMobileLayout (MobileViewState.INSTALL);
					ShowWindow();
				}
				else if (newMode)
				{
					SetMobileLayout (MobileViewState.NO_ACTIVITY);

					this.BeginInvoke (new SetVisibility (setVisibility), new object[] { this.linkUnInstall, true });
					this.BeginInvoke (new SetLabelTextDelegate (SetMessage), new object[] { labelmobile, rm.GetString ("NoSync", Resource.Instance.CurrentCulture) });
				}

				if (newMode)
					CurrentMobileState = MobileViewState.NO_ACTIVITY;
			}
		}

		/// <summary>
		/// Subscribed per device in deviceConnected. It resets the area only when idle and keeps a
		/// retained failure text, so an operation still running decides the final message itself.
		/// </summary>
		private void deviceDisconnected (DeviceManager.IDevice device)
		{
			DevicePresent = false;
			try
			{
				MessageImpl trackMessage = new MessageImpl("Melsatia.MiscTrackerEvent", Convert.ToInt32(MiscMessageType.DeviceStatusMsg));
				trackMessage.Description = "Device status message";
				trackMessage.State = new DeviceStatusMsgState(DateTime.UtcNow.Ticks.ToString(), Devicestatus.Disconnected);
				MiscTrackerEventService.Instance.Send(trackMessage);
			}
			catch(Exception e)
			{
				log.Error ("Could not track device disconnect msg", e);
			}

			lock(stateLock)
			{
				if (CurrentMobileState == MobileViewState.NO_ACTIVITY)
				{
					SetMobileLayout (MobileViewState.NO_ACTIVITY);
					if (!RetainDeviceMessage)
						this.BeginInvoke (new SetLabelTextDelegate (SetMessage), new object[] { labelmobile, rm.GetString ("NoDeviceandSync", Resource.Instance.CurrentCulture) });
				}
			}
		}


		/// <summary>
		/// Only updates the text when the area is idle. With waitForMoreTime set, the two numbers
		/// are swapped if needed so the smaller one comes first: 90 and 30 are shown as 30 and 90.
		/// </summary>
		private void deviceArrived (bool waitForMoreTime, int param1, int param2)
		{
			if (CurrentMobileState == MobileViewState.NO_ACTIVITY)
			{
				if (waitForMoreTime)
				{
					if (param1 > param2)
					{
						int tint = param2; param2 = param1; param1 = tint; // swap to display min/max
					}
					this.BeginInvoke (new SetLabelTextDelegate (SetMessage), new object[] { labelmobile, string.Format (rm.GetString ("DeviceConnInProgressLongTime", Resource.Instance.CurrentCulture), param1, param2) });
				}
				else
					this.BeginInvoke (new SetLabelTextDelegate (SetMessage), new object[] { labelmobile, rm.GetString ("DeviceConnInProgress", Resource.Instance.CurrentCulture) });
			}
		}

		/// <summary>
		/// Resets the text and hides the install link only when the area is idle and no connected
		/// device is held.
		/// </summary>
		private void deviceGone ()
		{
			if (CurrentMobileState == MobileViewState.NO_ACTIVITY)
			{
				if (device == null || !device.isConnected)
				{
					this.BeginInvoke (new SetLabelTextDelegate (SetMessage), new object[] { labelmobile, rm.GetString ("NoDeviceandSync", Resource.Instance.CurrentCulture) });
					this.BeginInvoke (new SetVisibility (setVisibility), new object[] { this.lblInstall, false });
				}
			}
		}

		private void btnHide_Click (object sender, System.EventArgs e)
		{
			this.Hide ();
		}

		/// <summary>
		/// Runs on the UI thread. After a Yes answer, the bar and queue label are hidden, the link
		/// is disabled but stays visible, the cancelling text is shown, and a CancelUpdate action
		/// is sent with no state. Later pack status messages take over the display.
		/// </summary>
		private void lblCancelWebPackUpdate_LinkClicked (object sender, System.Windows.Forms.LinkLabelLinkClickedEventArgs e)
		{
			DialogResult res = MessageBox.Show (rm.GetString ("CancelWebPackUpdateCaption", Resource.Instance.CurrentCulture), rm.GetString ("CancelWebPackUpdatesTitle", Resource.Instance.CurrentCulture), MessageBoxButtons.YesNo);

			if (res == DialogResult.No)
				return;

			ShowPackView = false;

			this.BeginInvoke (new SetVisibility (setVisibility), new object[] { this.progressBarPlaces, false });
			this.BeginInvoke (new SetVisibility (setVisibility), new object[] { this.lblPacksInQueue, false });
			this.BeginInvoke (new SetEnabled (setEnabled), new object[] { this.lblCancelWebPackUpdate, false });

			this.BeginInvoke (new SetLabelTextDelegate (SetMessage), new object[] { this.labelMyPlaces, rm.GetString ("UpdateProgressCancellingAllString", Resource.Instance.CurrentCulture) });

			//Send the message for cancelling the updates to melsatia controller.
			SendActionMessage (null, Convert.ToInt32 (UIActionMessageType.CancelUpdate), "Pack update cancel message");
		}

		private void lblCancelWebSiteUpdate_LinkClicked (object sender, System.Windows.Forms.LinkLabelLinkClickedEventArgs e)
		{
			// The link is disabled before the question is asked. Yes keeps partial data and leaves
			// the site view running until the site manager reports; No ends the view at once.
			// Either way, a CancelMySiteUpdate action carries the saveData choice.
			this.BeginInvoke (new SetEnabled (setEnabled), new object[] { this.lblCancelWebSiteUpdate, false });

			DialogResult res = MessageBox.Show (rm.GetString ("MySitesSavePartial", Resource.Instance.CurrentCulture), rm.GetString ("MySitesSavePartialTitle", Resource.Instance.CurrentCulture), MessageBoxButtons.YesNo);

			bool saveData = (res == DialogResult.Yes);
			if (!saveData)
			{
				ShowSiteView = false;
				this.BeginInvoke (new SetVisibility (setVisibility), new object[] { this.progressBarSites, false });
				this.BeginInvoke (new SetVisibility (setVisibility), new object[] { this.lblSitesInQueue, false });
				this.BeginInvoke (new SetLabelTextDelegate (SetMessage), new object[] { this.labelMySites, rm.GetString ("SiteCancellingAllString", Resource.Instance.CurrentCulture) });
			}

			//Send the message for cancelling the updates to melsatia controller.
			SylaRio.CancelUpdateMessageState msgState = new SylaRio.CancelUpdateMessageState ();
			msgState.saveData = saveData;
			SendActionMessage (msgState, Convert.ToInt32 (UIActionMessageType.CancelMySiteUpdate), "Site update cancel message");
		}

		/// <summary>
		/// Builds a message from this window's service id with the given type, description and
		/// state. Send failures are logged and are not passed back to the click handler.
		/// </summary>
		private void SendActionMessage (SylaRio.IMessageState msgState, int msgType, string description)
		{
			try
			{
				//Send the message for cancelling the updates to melsatia controller.
				MessageImpl msg = new MessageImpl (statusMsgService.ServiceId, msgType);
				msg.Description = description;
				msg.State = msgState;
				Send (msg);
			}
			catch (Exception ex)
			{
				log.Error ("Could not send " + description, ex);
			}	
		}

		/// <summary>
		/// Initiates the sequence to install Melsatia on the device
		/// This can be used if someone explicitly clicks on button/menu to install Melsatia instead 
		/// of relying solely on the RM connect event to detect the presence
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void lblInstall_Click (object sender, System.EventArgs e)
		{
			// The bool overload is chosen by the delegate's signature, so this runs a plain
			// install on the stored device.
			melsatiaInstaller = new DeviceMelsatiaInstaller (DeployMelsatia);
			// Runs on a pool thread, because DeployMelsatia blocks on the mutex and the state
			// wait.
			melsatiaInstaller.BeginInvoke (false, null, null);
		}

		/// <summary>
		/// Initiates the sequence to uninstall Melsatia on the device
		/// This function "may" delete user data on the device if confirmed by the user
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>		
		private void lblUnInstall_Click (object sender, System.Windows.Forms.LinkLabelLinkClickedEventArgs e)
		{
			// Hides the uninstall link and shows the warning on the UI thread at once, before
			// RemoveMelsatia may start waiting for a sync to finish.
			linkUnInstall.Visible = false;
			linkUnInstall.Enabled = false;
			labelDoNotDisconnect.Visible = true;
			labelDoNotDisconnect.Enabled = true;

			melsatiaUninstaller = new DeviceMelsatiaUninstaller (RemoveMelsatia);
			melsatiaUninstaller.BeginInvoke (null, null);
		}

		/// <summary>
		/// Uninstalls Melsatia on the removable storage. This "may" delete user data on the storage 
		/// card if confirmed by the user
		/// </summary>
		private void RemoveMelsatia ()
		{
			// finalError receives the return value of unInstallMelsatia, which is passed as the
			// uninstallDone argument of SetPostUninstallLayout. If anything throws, it stays false
			// and the failure layout is shown.
			bool finalError = false;
			bool abortOp = false;

			try
			{
				mutexObj.WaitOne ();

				// Waits, while holding the mutex, until any sync or device handling returns to
				// idle, then marks the area UNINSTALL so that sync messages are refused.
				WaitForNoActivity (MobileViewState.UNINSTALL);

				bool deleteUserData = false;
				// Yes deletes user data, No keeps it, and Cancel aborts; No is the default button.
				DialogResult res = MessageBox.Show (this, rm.GetString ("Device_DeleteContent", Resource.Instance.CurrentCulture), rm.GetString ("Msg_Alert", Resource.Instance.CurrentCulture), MessageBoxButtons.YesNoCancel, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);

				if (res == DialogResult.Cancel)
				{
					// cancel operation
					abortOp = true;
					return;
				}

				deleteUserData = (res == DialogResult.Yes);
				// The state is UNINSTALL at this point, so this shows the install bar and the
				// warning.
				SetMobileLayout (CurrentMobileState);
				this.BeginInvoke (new SetLabelTextDelegate (SetMessage), new object[] { labelmobile, rm.GetString ("UnInstalling", Resource.Instance.CurrentCulture) });

				progressBarInstall.Styles = ColorProgressBar.ColorProgressBar.Style.Marquee;
				ShowUninstallProgress = true;

				if (installer == null || !installer.sameDevice (device as DeviceManager.Device))
					installer = new DeviceManager.DeviceInstaller (device as DeviceManager.Device);
				finalError = installer.unInstallMelsatia (false, deleteUserData);
			}
			catch (Exception e)
			{
				log.Error ("Device uninstall", e);
			}
			finally
			{
				// Runs on every path, including Cancel. A cancel restores the uninstall link, and
				// every other path shows the outcome. The counter entry is then dropped, the state
				// returns to NO_ACTIVITY to wake the next waiter, and the mutex is released on
				// this thread.
				if (abortOp)
				{
					SetMobileLayout (MobileViewState.NO_ACTIVITY);
					this.BeginInvoke (new SetVisibility (setVisibility), new object[] { this.linkUnInstall, true });
				}
				else
				{
					SetPostUninstallLayout (finalError, false);
				}

				ShowUninstallProgress = false;
				progressBarInstall.Styles = ColorProgressBar.ColorProgressBar.Style.Blocks;

				CurrentMobileState = MobileViewState.NO_ACTIVITY;

				mutexObj.ReleaseMutex ();
			}
		}

		/// <summary>
		/// Installer callback: the bar range becomes 0 to val, with one unit per InstallProgress
		/// step. The resource key is built from the state as InstallCopyFiles or UpgradeCopyFiles,
		/// and any state other than INSTALL counts as upgrade.
		/// </summary>
		private void InstallStarted (int val)
		{
			progressBarInstall.Minimum = 0;
			progressBarInstall.Maximum = val;
			progressBarInstall.Step = 1;

			string op = (CurrentMobileState == MobileViewState.INSTALL) ? "Install" : "Upgrade";
			this.BeginInvoke (new SetLabelTextDelegate (SetMessage), new object[] { labelmobile, rm.GetString (op + "CopyFiles", Resource.Instance.CurrentCulture) });
		}

		/// <summary>
		/// Fills the bar to the Maximum read at this moment and repeats the copy-files text.
		/// </summary>
		private void InstallDone ()
		{
			string op = (CurrentMobileState == MobileViewState.INSTALL) ? "Install" : "Upgrade";
			this.BeginInvoke (new SetLabelTextDelegate (SetMessage), new object[] { labelmobile, rm.GetString (op + "CopyFiles", Resource.Instance.CurrentCulture) });
			this.BeginInvoke (new IncrementProgressValue (IncrementProgressBarValue), new object[] { progressBarInstall, progressBarInstall.Maximum });
		}

		/// <summary>
		/// Only clears the flag; DeployMelsatia checks it after installMelsatia returns and then
		/// skips the registry step.
		/// </summary>
		private void InstallError ()
		{
			ContinueDeviceInstall = false;
		}

		private void InstallProgress ()
		{
			this.BeginInvoke (new IncrementProgressStep (IncrementProgressBarStep), new object[] { progressBarInstall });
		}

		/// <summary>
		/// Blocks until the state is NO_ACTIVITY, then claims the area with newState inside the
		/// same lock, so no sync or device event can get in between. The loop checks again after
		/// each wake-up because another thread may have changed the state. The method always
		/// returns true.
		/// </summary>
		private bool WaitForNoActivity (MobileViewState newState)
		{
			lock (stateLock)
			{
				while (CurrentMobileState != MobileViewState.NO_ACTIVITY)
					Monitor.Wait (stateLock);

				CurrentMobileState = newState;
			}

			return true;
		}

		/// <summary>
		/// Installs Melsatia on the removable storage, if the card is present
		/// </summary>
		private void DeployMelsatia(bool upgradeMode, DeviceManager.IDevice device)
		{
			// Set before anything else, including the mutex wait, so StoreSyncDisappear leaves the
			// layout to this install while it is pending.
			this.DeviceInstallWait = true;

			bool successfulInstall = false;
			// abortOp starts true and is cleared only on success or on a failed upgrade uninstall.
			// The finally block uses it together with ContinueDeviceInstall to choose the layout.
			bool abortOp = true;

			// A null argument uses the stored device. A given device replaces the stored one only
			// if none is stored or the given one has isconnectedByRapi set.
			if (device == null)
				device = this.device;
			else if (this.device == null || device.isconnectedByRapi)
				this.device = device;
			// Returns before the try, so the mutex is not taken. DeviceInstallWait is cleared in
			// this case.
			if (device == null)
			{
				this.DeviceInstallWait = false;
				return;
			}

			if (installer == null || !installer.sameDevice (device as DeviceManager.Device))
				installer = new DeviceManager.DeviceInstaller (device as DeviceManager.Device);

			try
			{
				mutexObj.WaitOne ();

				// Waits for idle, then claims INSTALL or UPGRADE, which makes SetSyncState refuse
				// sync messages until the finally block resets the state.
				WaitForNoActivity (upgradeMode ? MobileViewState.UPGRADE : MobileViewState.INSTALL);

				// The device may have gone during the wait; the finally block still runs, with
				// abortOp true.
				if (!device.isConnected)
				{
					SetMobileLayout (MobileViewState.NO_ACTIVITY);
					this.BeginInvoke (new SetLabelTextDelegate (SetMessage), new object[] { labelmobile, rm.GetString ("NoDeviceandSync", Resource.Instance.CurrentCulture) });
					return;
				}

				// Handlers are registered for this run only and removed in the finally block using
				// equal delegates.
				installer.registerInstallStartedEventHandler (new DeviceManager.InstallStartedEvent (InstallStarted));
				installer.registerInstallCompletedEventHandler (new DeviceManager.InstallCompletedEvent (InstallDone));
				installer.registerInstallExceptionEventHandler (new DeviceManager.InstallExceptionEvent (InstallError));
				installer.registerInstallProgressEventHandler (new DeviceManager.InstallProgressEvent (InstallProgress));

				// The state is INSTALL or UPGRADE here, so this shows the install bar and the
				// warning.
				SetMobileLayout (CurrentMobileState);
				ContinueDeviceInstall = true;
				ShowWindow ();

				// An upgrade first runs the installer's uninstall with the arguments true and
				// false, and the result becomes ContinueDeviceInstall. A false result ends the run
				// with abortOp cleared, which the finally block reports through
				// SetPostUninstallLayout as a failed upgrade.
				if (upgradeMode)
				{
					this.BeginInvoke (new SetLabelTextDelegate (SetMessage), new object[] { labelmobile, rm.GetString ("UpgradeCopyFiles", Resource.Instance.CurrentCulture) });
					progressBarInstall.Styles = ColorProgressBar.ColorProgressBar.Style.Marquee;
					ShowUninstallProgress = true; 
					try
					{ ContinueDeviceInstall = installer.unInstallMelsatia (true, false); }
					finally { ShowUninstallProgress = false; }

					if (!ContinueDeviceInstall)
					{
						abortOp = false; // cancelled
						return;
					}
				}

				// Switches the install bar back to blocks at 0, so InstallStarted and
				// InstallProgress can drive it.
				progressBarInstall.Styles = ColorProgressBar.ColorProgressBar.Style.Blocks;
				this.BeginInvoke (new IncrementProgressValue (IncrementProgressBarValue), new object[] { progressBarInstall, 0 });
				this.BeginInvoke (new SetVisibility (setVisibility), new object[] { this.progressBarInstall, true });

				installer.installMelsatia ();

				// InstallError clears this flag while installMelsatia runs. Registry keys are not
				// written after a failed copy.
				if (!ContinueDeviceInstall)
					return;

				// A false result is turned into an exception so that both kinds of failure are
				// logged the same way; the return leaves abortOp true.
				try
				{
					if (!installer.addAllRegistryKeys ())
						throw new Exception ("Unable to create registry entries");
				}
				catch (Exception re)
				{
					log.Error ("Device Installation", re);
					return;
				}

				// Reached only when both the copy step and the registry step succeed.
				abortOp = false;
				successfulInstall = true;
			}
			catch (Exception e)
			{
				log.Error ("Device Installation", e);
			}
			finally
			{
				try
				{
					// de-register event handlers
					if (installer != null)
					{
						installer.unregisterInstallStartedEventHandler (new DeviceManager.InstallStartedEvent (InstallStarted));
						installer.unregisterInstallCompletedEventHandler (new DeviceManager.InstallCompletedEvent (InstallDone));
						installer.unregisterInstallExceptionEventHandler (new DeviceManager.InstallExceptionEvent (InstallError));
						installer.unregisterInstallProgressEventHandler (new DeviceManager.InstallProgressEvent (InstallProgress));
					}

					// Success, copy failure, registry failure, disconnect and exceptions all go to
					// SetPostInstallLayout, which words the message from the device state. Only a
					// failed upgrade uninstall, with both flags false, goes to
					// SetPostUninstallLayout.
					if (ContinueDeviceInstall || abortOp)
						SetPostInstallLayout (upgradeMode);
					else
						SetPostUninstallLayout (false, upgradeMode);

					DeviceInstallWait = false;
					// Returning to NO_ACTIVITY wakes the next waiter; launchMelsatia runs only
					// after a full success.
					CurrentMobileState = MobileViewState.NO_ACTIVITY;

					if (successfulInstall)
						installer.launchMelsatia ();
				}
				catch (Exception fe) { log.Error ("deploy melsatia", fe); }

				// Released outside the inner try, so a failure in the layout code cannot leave the
				// mutex held.
				mutexObj.ReleaseMutex ();
			}
		}

		/// <summary>
		/// Upgrade on the given device, bound to the device manager's onUpgrade event.
		/// </summary>
		private void DeployMelsatia (DeviceManager.IDevice device)
		{
			this.DeployMelsatia (true, device); 
		}

		/// <summary>
		/// Install or upgrade on the stored device, used by the install link and the StaticPageRH
		/// install request.
		/// </summary>
		private void DeployMelsatia(bool upgradeMode)
		{
			this.DeployMelsatia (upgradeMode, null);
		}

		/// <summary>
		/// Posts visibility changes for the mobile area. INSTALL has two forms, picked by the
		/// current state: during an actual install it shows the bar and the warning; otherwise it
		/// offers the install link in place of labelmobile, which the link overlaps. UNINSTALL and
		/// UPGRADE show the install bar, and SYNC shows the sync bar, queue label and warning.
		/// Unlisted states such as DEVICE_MODE post nothing.
		/// </summary>
		private void SetMobileLayout (MobileViewState state)
		{
			switch (state)
			{
				case MobileViewState.NO_ACTIVITY:
					this.BeginInvoke (new SetVisibility (setVisibility), new object[] { this.lblInstall, false });
					this.BeginInvoke (new SetVisibility (setVisibility), new object[] { this.progressBarInstall, false });
					this.BeginInvoke (new SetVisibility (setVisibility), new object[] { this.linkUnInstall, false });
					this.BeginInvoke (new SetVisibility (setVisibility), new object[] { this.labelDoNotDisconnect, false });
					this.BeginInvoke (new SetVisibility (setVisibility), new object[] { this.progressBarSync, false });
					this.BeginInvoke (new SetVisibility (setVisibility), new object[] { this.labelmobile, true });
					this.BeginInvoke (new SetVisibility (setVisibility), new object[] { this.lblMobileSyncItems, false });
					break;

				case MobileViewState.INSTALL:
					if (CurrentMobileState == MobileViewState.INSTALL)
					{
						this.BeginInvoke (new SetVisibility (setVisibility), new object[] { this.labelmobile, true });
						this.BeginInvoke (new SetVisibility (setVisibility), new object[] { this.lblInstall, false });
						this.BeginInvoke (new SetVisibility (setVisibility), new object[] { this.progressBarInstall, true });
						this.BeginInvoke (new SetVisibility (setVisibility), new object[] { this.labelDoNotDisconnect, true });
					}
					else
					{
						this.BeginInvoke (new SetVisibility (setVisibility), new object[] { this.labelmobile, false });
						this.BeginInvoke (new SetVisibility (setVisibility), new object[] { this.lblInstall, true });
						this.BeginInvoke (new SetLabelTextDelegate (SetMessage), new object[] { this.lblInstall, rm.GetString ("InstallMelsatia", Resource.Instance.CurrentCulture) });
						this.BeginInvoke (new SetVisibility (setVisibility), new object[] { this.progressBarInstall, false });
						this.BeginInvoke (new SetVisibility (setVisibility), new object[] { this.labelDoNotDisconnect, false });
					}
					this.BeginInvoke (new SetVisibility (setVisibility), new object[] { this.lblMobileSyncItems, false });
					this.BeginInvoke (new SetVisibility (setVisibility), new object[] { this.linkUnInstall, false });
					this.BeginInvoke (new SetVisibility (setVisibility), new object[] { this.progressBarSync, false });
					break;

				case MobileViewState.UNINSTALL:
				case MobileViewState.UPGRADE:
					this.BeginInvoke (new SetVisibility (setVisibility), new object[] { this.lblInstall, false });
					this.BeginInvoke (new SetVisibility (setVisibility), new object[] { this.progressBarInstall, true });
					this.BeginInvoke (new SetVisibility (setVisibility), new object[] { this.labelDoNotDisconnect, true });
					this.BeginInvoke (new SetVisibility (setVisibility), new object[] { this.linkUnInstall, false });
					this.BeginInvoke (new SetVisibility (setVisibility), new object[] { this.progressBarSync, false });
					this.BeginInvoke (new SetVisibility (setVisibility), new object[] { this.lblMobileSyncItems, false });
					break;

				case MobileViewState.SYNC:
					this.BeginInvoke (new SetVisibility (setVisibility), new object[] { this.lblInstall, false });
					this.BeginInvoke (new SetVisibility (setVisibility), new object[] { this.labelmobile, true });
					this.BeginInvoke (new SetVisibility (setVisibility), new object[] { this.progressBarInstall, false });
					this.BeginInvoke (new SetVisibility (setVisibility), new object[] { this.linkUnInstall, false });
					this.BeginInvoke (new SetVisibility (setVisibility), new object[] { this.labelDoNotDisconnect, true });
					this.BeginInvoke (new SetVisibility (setVisibility), new object[] { this.progressBarSync, true });
					this.BeginInvoke (new SetVisibility (setVisibility), new object[] { this.lblMobileSyncItems, true });
					break;
			}
		}

		/// <summary>
		/// The key prefix is Upgrade or Install, giving keys such as InstallCompletedAfter. When
		/// the device reports isMelsatiaInstalled, that counts as success. A connected device
		/// without it gets the incomplete-on-device text, and no device gets the incomplete text,
		/// which is kept retained across the disconnect.
		/// </summary>
		private void SetPostInstallLayout (bool upgradeMode)
		{
			this.RetainDeviceMessage = false;

			string sufix = upgradeMode ? "Upgrade" : "Install";

			SetMobileLayout (MobileViewState.NO_ACTIVITY);

			if (device != null && device.isMelsatiaInstalled)
				this.BeginInvoke (new SetLabelTextDelegate (SetMessage), new object[] { labelmobile, rm.GetString (sufix + "CompletedAfter", Resource.Instance.CurrentCulture) });
			else if (device != null && device.isConnected)
				this.BeginInvoke (new SetLabelTextDelegate (SetMessage), new object[] { labelmobile, rm.GetString (sufix + "InstallInCompletedDevice", Resource.Instance.CurrentCulture) });
			else
			{
				this.RetainDeviceMessage = true;
				this.BeginInvoke (new SetLabelTextDelegate (SetMessage), new object[] { labelmobile, rm.GetString (sufix + "InstallInCompleted", Resource.Instance.CurrentCulture) });
			}
		}

		/// <summary>
		/// With uninstallDone true and a connected device where isMelsatiaInstalled is false, the
		/// install link is offered. Otherwise the layout is reset and the text is chosen by
		/// connection and upgradeMode, and a stored but disconnected device keeps its text
		/// retained. A null device with uninstallDone false gets the connected-device failure text.
		/// </summary>
		private void SetPostUninstallLayout (bool uninstallDone, bool upgradeMode)
		{
			this.RetainDeviceMessage = false;

			string message;

			if (uninstallDone)
			{
				if (device != null && device.isConnected && !device.isMelsatiaInstalled)
				{
					SetMobileLayout (MobileViewState.INSTALL);
					this.BeginInvoke (new SetLabelTextDelegate (SetMessage), new object[] { labelmobile, rm.GetString ("MelsatiaNotInstall", Resource.Instance.CurrentCulture) });
					return;
				}

				SetMobileLayout (MobileViewState.NO_ACTIVITY);
				message = rm.GetString (((device != null && device.isConnected) ? "UnInstallFailedDevice" : "NoDeviceandSync"), Resource.Instance.CurrentCulture);
				this.BeginInvoke (new SetLabelTextDelegate (SetMessage), new object[] { labelmobile, message });
				return;
			}

			SetMobileLayout (MobileViewState.NO_ACTIVITY);

			if (device != null && !device.isConnected)
			{
				RetainDeviceMessage = true;

				if (upgradeMode)
					message = rm.GetString ("UpgradeInstallInCompleted", Resource.Instance.CurrentCulture);
				else
					message = rm.GetString ("UnInstallFailedNoDevice", Resource.Instance.CurrentCulture);
			}
			else if (upgradeMode)
				message = rm.GetString ("UpgradeFailedDevice", Resource.Instance.CurrentCulture);
			else
				message = rm.GetString ("UnInstallFailedDevice", Resource.Instance.CurrentCulture);

			this.BeginInvoke (new SetLabelTextDelegate (SetMessage), new object[] { labelmobile, message });
		}

        /// <summary>
        /// Replaces the computed window style with caption, border, thick frame and system menu
        /// only, and clears ExStyle, which drops every extended style the base Form set. The equal
        /// minimum and maximum sizes keep the thick frame from resizing the window.
        /// </summary>
        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                cp.ExStyle = 0;
                cp.Style = WS_CAPTION | WS_BORDER | WS_THICKFRAME | WS_SYSMENU;
                return cp;
            }
        }

    }
}
