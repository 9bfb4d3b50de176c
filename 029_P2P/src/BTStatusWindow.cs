/*
 * A Windows Forms window that shows torrent activity in four tabbed list views (downloading,
 * uploading, peers, idle files) and a status bar of totals. A timer ticks every two seconds once
 * the form has loaded, and each tick queues HandleRefresh on the UI thread. HandleRefresh reads
 * the statistics of all torrents from BTDownloader.Instance. It updates rows matched by file name,
 * or by peer and file name for the peer list, adds rows for new entries and deletes rows that were
 * not matched. A close by the user only hides the form, and no refresh work is done while it is
 * hidden or minimized.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.IO;

namespace P2P
{
	/// <summary>
	/// Summary description for BTStatusWindow.
	/// </summary>
	public class BTStatusWindow : System.Windows.Forms.Form
	{
		private System.Windows.Forms.StatusBar   sbP2P;
		private System.Windows.Forms.TabControl  tabControl;

		/// <summary>
		/// Status bar panels; each one except the spacer and Auto Refresh is rewritten on every
		/// refresh with counts, summed rates or the time of the last refresh.
		/// </summary>
		private System.Windows.Forms.StatusBarPanel sbNumTorrents;
		private System.Windows.Forms.StatusBarPanel sbNumPeers;
		private System.Windows.Forms.StatusBarPanel sbUploadBytes;
		private System.Windows.Forms.StatusBarPanel sbDownloadBytes;
		private System.Windows.Forms.StatusBarPanel sbNumClientsUpload;
		private System.Windows.Forms.StatusBarPanel sbNumClientsDownload;
		private System.Windows.Forms.StatusBarPanel sbTimeStamp;
		private System.Windows.Forms.StatusBarPanel sbAutoRefresh;

		private System.Windows.Forms.TabPage tabPageDownloading;
		private System.Windows.Forms.TabPage tabPageUploading;
		private System.Windows.Forms.TabPage tabPagePeers;
		private System.Windows.Forms.TabPage tabPageIdleFiles;

		/// <summary>
		/// Matches the signature of HandleRefresh so that the timer tick can queue it through
		/// BeginInvoke.
		/// </summary>
		private delegate void dlgtHandleRefresh();

		/// <summary>
		/// HandleRefresh writes cells by SubItems index, so the column order added in
		/// InitializeComponent must stay in step with the string arrays built there.
		/// </summary>
		private System.Windows.Forms.ListView lvDownloading;
		private System.Windows.Forms.ListView lvUploading;
		private System.Windows.Forms.ColumnHeader col1File;
		private System.Windows.Forms.ColumnHeader col1Size;
		private System.Windows.Forms.ColumnHeader col1Downloaded;
		private System.Windows.Forms.ColumnHeader col1NumPeers;
		private System.Windows.Forms.ColumnHeader col1DownloadRate;
		private System.Windows.Forms.ColumnHeader col1Uploaded;
		private System.Windows.Forms.ColumnHeader col1UploadRate;
		private System.Windows.Forms.ColumnHeader col2File;
		private System.Windows.Forms.ColumnHeader col2Uploaded;
		private System.Windows.Forms.ColumnHeader col2Rate;
		private System.Windows.Forms.ColumnHeader col2NumPeers;
		private System.Windows.Forms.ListView lvPeers;
		private System.Windows.Forms.ColumnHeader col3IP;
		private System.Windows.Forms.ColumnHeader col3Downloaded;
		private System.Windows.Forms.ColumnHeader col3DownloadRate;
		private System.Windows.Forms.ColumnHeader col3Uploaded;
		private System.Windows.Forms.ColumnHeader col3UploadRate;
		private System.Windows.Forms.ColumnHeader col3File;
		private System.Windows.Forms.ListView lvIdleFiles;
		private System.Windows.Forms.ColumnHeader col4File;
		private System.Windows.Forms.ColumnHeader col4Size;
		private System.Windows.Forms.ColumnHeader col4Downloaded;
		private System.Windows.Forms.ColumnHeader col4Uploaded;
		private System.Windows.Forms.StatusBarPanel sbSpacer;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;
		/// <summary>
		/// Created in the constructor but only enabled in BTStatusWindow_Load, so no tick can queue
		/// a refresh before the form has loaded.
		/// </summary>
		private Timer m_objTimer = null;
	
		public BTStatusWindow()
		{
			m_objTimer = new Timer();
			// Interval is in milliseconds, so a refresh is attempted every 2 seconds.
			m_objTimer.Interval = 2000;
			m_objTimer.Tick += new EventHandler(m_objTimer_Tick);
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
		}
	
		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}

				// The timer is stopped before it is disposed so that no further Tick queues a
				// refresh on a form that is being torn down.
				m_objTimer.Enabled = false;
				m_objTimer.Dispose();
				m_objTimer = null;

			}
			base.Dispose( disposing );
		}
	
		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(BTStatusWindow));
			this.sbP2P = new System.Windows.Forms.StatusBar();
			this.sbNumTorrents = new System.Windows.Forms.StatusBarPanel();
			this.sbNumPeers = new System.Windows.Forms.StatusBarPanel();
			this.sbUploadBytes = new System.Windows.Forms.StatusBarPanel();
			this.sbDownloadBytes = new System.Windows.Forms.StatusBarPanel();
			this.sbNumClientsUpload = new System.Windows.Forms.StatusBarPanel();
			this.sbNumClientsDownload = new System.Windows.Forms.StatusBarPanel();
			this.sbTimeStamp = new System.Windows.Forms.StatusBarPanel();
			this.sbSpacer = new System.Windows.Forms.StatusBarPanel();
			this.sbAutoRefresh = new System.Windows.Forms.StatusBarPanel();
			this.tabControl = new System.Windows.Forms.TabControl();
			this.tabPageDownloading = new System.Windows.Forms.TabPage();
			this.lvDownloading = new System.Windows.Forms.ListView();
			this.col1File = new System.Windows.Forms.ColumnHeader();
			this.col1Size = new System.Windows.Forms.ColumnHeader();
			this.col1NumPeers = new System.Windows.Forms.ColumnHeader();
			this.col1Downloaded = new System.Windows.Forms.ColumnHeader();
			this.col1DownloadRate = new System.Windows.Forms.ColumnHeader();
			this.col1Uploaded = new System.Windows.Forms.ColumnHeader();
			this.col1UploadRate = new System.Windows.Forms.ColumnHeader();
			this.tabPageUploading = new System.Windows.Forms.TabPage();
			this.lvUploading = new System.Windows.Forms.ListView();
			this.col2File = new System.Windows.Forms.ColumnHeader();
			this.col2Uploaded = new System.Windows.Forms.ColumnHeader();
			this.col2Rate = new System.Windows.Forms.ColumnHeader();
			this.col2NumPeers = new System.Windows.Forms.ColumnHeader();
			this.tabPagePeers = new System.Windows.Forms.TabPage();
			this.lvPeers = new System.Windows.Forms.ListView();
			this.col3IP = new System.Windows.Forms.ColumnHeader();
			this.col3Downloaded = new System.Windows.Forms.ColumnHeader();
			this.col3DownloadRate = new System.Windows.Forms.ColumnHeader();
			this.col3Uploaded = new System.Windows.Forms.ColumnHeader();
			this.col3UploadRate = new System.Windows.Forms.ColumnHeader();
			this.col3File = new System.Windows.Forms.ColumnHeader();
			this.tabPageIdleFiles = new System.Windows.Forms.TabPage();
			this.lvIdleFiles = new System.Windows.Forms.ListView();
			this.col4File = new System.Windows.Forms.ColumnHeader();
			this.col4Size = new System.Windows.Forms.ColumnHeader();
			this.col4Downloaded = new System.Windows.Forms.ColumnHeader();
			this.col4Uploaded = new System.Windows.Forms.ColumnHeader();
			((System.ComponentModel.ISupportInitialize)(this.sbNumTorrents)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.sbNumPeers)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.sbUploadBytes)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.sbDownloadBytes)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.sbNumClientsUpload)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.sbNumClientsDownload)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.sbTimeStamp)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.sbSpacer)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.sbAutoRefresh)).BeginInit();
			this.tabControl.SuspendLayout();
			this.tabPageDownloading.SuspendLayout();
			this.tabPageUploading.SuspendLayout();
			this.tabPagePeers.SuspendLayout();
			this.tabPageIdleFiles.SuspendLayout();
			this.SuspendLayout();
			// 
			// sbP2P
			// 
			this.sbP2P.Location = new System.Drawing.Point(0, 429);
			this.sbP2P.Name = "sbP2P";
			this.sbP2P.Panels.AddRange(new System.Windows.Forms.StatusBarPanel[] {
																					 this.sbNumTorrents,
																					 this.sbNumPeers,
																					 this.sbUploadBytes,
																					 this.sbDownloadBytes,
																					 this.sbNumClientsUpload,
																					 this.sbNumClientsDownload,
																					 this.sbTimeStamp,
																					 this.sbSpacer,
																					 this.sbAutoRefresh});
			this.sbP2P.ShowPanels = true;
			this.sbP2P.Size = new System.Drawing.Size(632, 24);
			this.sbP2P.TabIndex = 0;
			// 
			// sbNumTorrents
			// 
			this.sbNumTorrents.AutoSize = System.Windows.Forms.StatusBarPanelAutoSize.Contents;
			this.sbNumTorrents.Width = 10;
			// 
			// sbNumPeers
			// 
			this.sbNumPeers.AutoSize = System.Windows.Forms.StatusBarPanelAutoSize.Contents;
			this.sbNumPeers.Width = 10;
			// 
			// sbUploadBytes
			// 
			this.sbUploadBytes.AutoSize = System.Windows.Forms.StatusBarPanelAutoSize.Contents;
			this.sbUploadBytes.Width = 10;
			// 
			// sbDownloadBytes
			// 
			this.sbDownloadBytes.AutoSize = System.Windows.Forms.StatusBarPanelAutoSize.Contents;
			this.sbDownloadBytes.Width = 10;
			// 
			// sbNumClientsUpload
			// 
			this.sbNumClientsUpload.AutoSize = System.Windows.Forms.StatusBarPanelAutoSize.Contents;
			this.sbNumClientsUpload.Width = 10;
			// 
			// sbNumClientsDownload
			// 
			this.sbNumClientsDownload.AutoSize = System.Windows.Forms.StatusBarPanelAutoSize.Contents;
			this.sbNumClientsDownload.Width = 10;
			// 
			// sbTimeStamp
			// 
			this.sbTimeStamp.AutoSize = System.Windows.Forms.StatusBarPanelAutoSize.Contents;
			this.sbTimeStamp.Width = 10;
			// 
			// sbSpacer
			// 
			this.sbSpacer.AutoSize = System.Windows.Forms.StatusBarPanelAutoSize.Spring;
			this.sbSpacer.BorderStyle = System.Windows.Forms.StatusBarPanelBorderStyle.None;
			this.sbSpacer.Width = 460;
			// 
			// sbAutoRefresh
			// 
			this.sbAutoRefresh.AutoSize = System.Windows.Forms.StatusBarPanelAutoSize.Contents;
			this.sbAutoRefresh.BorderStyle = System.Windows.Forms.StatusBarPanelBorderStyle.Raised;
			this.sbAutoRefresh.Text = "  Auto Refresh";
			this.sbAutoRefresh.Width = 86;
			// 
			// tabControl
			// 
			this.tabControl.Controls.Add(this.tabPageDownloading);
			this.tabControl.Controls.Add(this.tabPageUploading);
			this.tabControl.Controls.Add(this.tabPagePeers);
			this.tabControl.Controls.Add(this.tabPageIdleFiles);
			this.tabControl.Dock = System.Windows.Forms.DockStyle.Fill;
			this.tabControl.Location = new System.Drawing.Point(0, 0);
			this.tabControl.Name = "tabControl";
			this.tabControl.SelectedIndex = 0;
			this.tabControl.Size = new System.Drawing.Size(632, 429);
			this.tabControl.TabIndex = 1;
			this.tabControl.TabIndexChanged += new System.EventHandler(this.tabControl_TabIndexChanged);
			// 
			// tabPageDownloading
			// 
			this.tabPageDownloading.Controls.Add(this.lvDownloading);
			this.tabPageDownloading.Location = new System.Drawing.Point(4, 22);
			this.tabPageDownloading.Name = "tabPageDownloading";
			this.tabPageDownloading.Size = new System.Drawing.Size(624, 403);
			this.tabPageDownloading.TabIndex = 0;
			this.tabPageDownloading.Text = "Downloading";
			// 
			// lvDownloading
			// 
			this.lvDownloading.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
																							 this.col1File,
																							 this.col1Size,
																							 this.col1NumPeers,
																							 this.col1Downloaded,
																							 this.col1DownloadRate,
																							 this.col1Uploaded,
																							 this.col1UploadRate});
			this.lvDownloading.Dock = System.Windows.Forms.DockStyle.Fill;
			this.lvDownloading.Location = new System.Drawing.Point(0, 0);
			this.lvDownloading.Name = "lvDownloading";
			this.lvDownloading.Size = new System.Drawing.Size(624, 403);
			this.lvDownloading.TabIndex = 0;
			this.lvDownloading.View = System.Windows.Forms.View.Details;
			// 
			// col1File
			// 
			this.col1File.Text = "File";
			// 
			// col1Size
			// 
			this.col1Size.Text = "Size";
			// 
			// col1NumPeers
			// 
			this.col1NumPeers.Text = "No Peers";
			// 
			// col1Downloaded
			// 
			this.col1Downloaded.Text = "Downloaded";
			// 
			// col1DownloadRate
			// 
			this.col1DownloadRate.Text = "Download Rate";
			// 
			// col1Uploaded
			// 
			this.col1Uploaded.Text = "Uploaded";
			// 
			// col1UploadRate
			// 
			this.col1UploadRate.Text = "Upload Rate";
			// 
			// tabPageUploading
			// 
			this.tabPageUploading.Controls.Add(this.lvUploading);
			this.tabPageUploading.Location = new System.Drawing.Point(4, 22);
			this.tabPageUploading.Name = "tabPageUploading";
			this.tabPageUploading.Size = new System.Drawing.Size(624, 403);
			this.tabPageUploading.TabIndex = 1;
			this.tabPageUploading.Text = "Uploading";
			// 
			// lvUploading
			// 
			this.lvUploading.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
																						   this.col2File,
																						   this.col2Uploaded,
																						   this.col2Rate,
																						   this.col2NumPeers});
			this.lvUploading.Dock = System.Windows.Forms.DockStyle.Fill;
			this.lvUploading.Location = new System.Drawing.Point(0, 0);
			this.lvUploading.Name = "lvUploading";
			this.lvUploading.Size = new System.Drawing.Size(624, 403);
			this.lvUploading.TabIndex = 0;
			this.lvUploading.View = System.Windows.Forms.View.Details;
			// 
			// col2File
			// 
			this.col2File.Text = "File";
			// 
			// col2Uploaded
			// 
			this.col2Uploaded.Text = "Uploaded";
			// 
			// col2Rate
			// 
			this.col2Rate.Text = "Rate";
			// 
			// col2NumPeers
			// 
			this.col2NumPeers.Text = "No. Peers";
			// 
			// tabPagePeers
			// 
			this.tabPagePeers.Controls.Add(this.lvPeers);
			this.tabPagePeers.Location = new System.Drawing.Point(4, 22);
			this.tabPagePeers.Name = "tabPagePeers";
			this.tabPagePeers.Size = new System.Drawing.Size(624, 403);
			this.tabPagePeers.TabIndex = 2;
			this.tabPagePeers.Text = "Peers";
			// 
			// lvPeers
			// 
			this.lvPeers.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
																					  this.col3IP,
																					  this.col3Downloaded,
																					  this.col3DownloadRate,
																					  this.col3Uploaded,
																					  this.col3UploadRate,
																					  this.col3File});
			this.lvPeers.Dock = System.Windows.Forms.DockStyle.Fill;
			this.lvPeers.Location = new System.Drawing.Point(0, 0);
			this.lvPeers.Name = "lvPeers";
			this.lvPeers.Size = new System.Drawing.Size(624, 403);
			this.lvPeers.TabIndex = 0;
			this.lvPeers.View = System.Windows.Forms.View.Details;
			// 
			// col3IP
			// 
			this.col3IP.Text = "IP";
			// 
			// col3Downloaded
			// 
			this.col3Downloaded.Text = "Downloaded";
			this.col3Downloaded.Width = 86;
			// 
			// col3DownloadRate
			// 
			this.col3DownloadRate.Text = "Download Rate";
			this.col3DownloadRate.Width = 90;
			// 
			// col3Uploaded
			// 
			this.col3Uploaded.Text = "Uploaded";
			// 
			// col3UploadRate
			// 
			this.col3UploadRate.Text = "Upload Rate";
			// 
			// col3File
			// 
			this.col3File.Text = "File";
			// 
			// tabPageIdleFiles
			// 
			this.tabPageIdleFiles.Controls.Add(this.lvIdleFiles);
			this.tabPageIdleFiles.Location = new System.Drawing.Point(4, 22);
			this.tabPageIdleFiles.Name = "tabPageIdleFiles";
			this.tabPageIdleFiles.Size = new System.Drawing.Size(624, 403);
			this.tabPageIdleFiles.TabIndex = 3;
			this.tabPageIdleFiles.Text = "Idle Files";
			// 
			// lvIdleFiles
			// 
			this.lvIdleFiles.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
																						  this.col4File,
																						  this.col4Size,
																						  this.col4Downloaded,
																						  this.col4Uploaded});
			this.lvIdleFiles.Dock = System.Windows.Forms.DockStyle.Fill;
			this.lvIdleFiles.Location = new System.Drawing.Point(0, 0);
			this.lvIdleFiles.Name = "lvIdleFiles";
			this.lvIdleFiles.Size = new System.Drawing.Size(624, 403);
			this.lvIdleFiles.TabIndex = 0;
			this.lvIdleFiles.View = System.Windows.Forms.View.Details;
			// 
			// col4File
			// 
			this.col4File.Text = "File";
			// 
			// col4Size
			// 
			this.col4Size.Text = "Size";
			// 
			// col4Downloaded
			// 
			this.col4Downloaded.Text = "Downloaded";
			this.col4Downloaded.Width = 81;
			// 
			// col4Uploaded
			// 
			this.col4Uploaded.Text = "Uploaded";
			// 
			// BTStatusWindow
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(632, 453);
			this.Controls.Add(this.tabControl);
			this.Controls.Add(this.sbP2P);
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.Name = "BTStatusWindow";
			this.Text = "Downloads in Progress";
			this.Load += new System.EventHandler(this.BTStatusWindow_Load);
			((System.ComponentModel.ISupportInitialize)(this.sbNumTorrents)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.sbNumPeers)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.sbUploadBytes)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.sbDownloadBytes)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.sbNumClientsUpload)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.sbNumClientsDownload)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.sbTimeStamp)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.sbSpacer)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.sbAutoRefresh)).EndInit();
			this.tabControl.ResumeLayout(false);
			this.tabPageDownloading.ResumeLayout(false);
			this.tabPageUploading.ResumeLayout(false);
			this.tabPagePeers.ResumeLayout(false);
			this.tabPageIdleFiles.ResumeLayout(false);
			this.ResumeLayout(false);

		}
		#endregion
	
		private void BTStatusWindow_Load(object sender, System.EventArgs e)
		{
			// The form stays hidden after loading, and HandleRefresh returns early until it is
			// shown. Starting the timer here lets the lists fill on the first tick after the form
			// becomes visible.
			this.Visible = false;
			m_objTimer.Enabled = true;
		}

		private void m_objTimer_Tick(object sender, EventArgs e)
		{
			// BeginInvoke posts HandleRefresh to the form's message queue and returns at once, so
			// the refresh runs on the UI thread after this handler finishes.
			this.BeginInvoke(new dlgtHandleRefresh(HandleRefresh));
		}

		private void tabControl_TabIndexChanged(object sender, System.EventArgs e)
		{
		
		}

		private void HandleRefresh()
		{
			// While hidden or minimized, all rows are left as they were until a later tick finds
			// the form visible.
			if(!this.Visible)
				return;
			else if(this.WindowState == FormWindowState.Minimized)
				return;

			BTDownloadInfo[] infos = BTDownloader.Instance.getStatAll();
			ArrayList allSpews = new ArrayList();
			int numTorrentsUpload = 0;
			int numTorrentsDownload = 0;

			// Each list's current rows are copied to a snapshot. Every row matched below is
			// removed from its snapshot, so the rows left at the end are stale and get deleted.
			ArrayList Downloading = new ArrayList(this.lvDownloading.Items.Count);
			for(int x=0;x<lvDownloading.Items.Count;x++) Downloading.Add(lvDownloading.Items[x]);
			ArrayList Uploading = new ArrayList(this.lvUploading.Items.Count);
			for(int x=0;x<lvUploading.Items.Count;x++) Uploading.Add(lvUploading.Items[x]);
			ArrayList Peers = new ArrayList(this.lvPeers.Items.Count);
			for(int x=0;x<lvPeers.Items.Count;x++) Peers.Add(lvPeers.Items[x]);
			ArrayList IdleFiles = new ArrayList(this.lvIdleFiles.Items.Count);
			for(int x=0;x<lvIdleFiles.Items.Count;x++) IdleFiles.Add(lvIdleFiles.Items[x]);

			bool Found = false;
			foreach(BTDownloadInfo info in infos)
			{
				// IsNull entries add no rows and no peers, but they still count in the torrent
				// total, which uses infos.Length.
				if(!info.IsNull)
				{
					string Filename			= Path.GetFileName(info.file);
					// With an all-# custom format, 1234567 becomes "1,234,567" but 0 becomes an
					// empty string, so a zero size shows as a blank cell.
					string TotalSize		= info.totalsize.ToString("###,###,###");
					string NumPeers			= info.peers.ToString();
					string DownloadedSize	= info.gotbytes.ToString("###,###,###,###");
					string DownloadRate		= (info.drate/1024).ToString("F2");
					string UploadedSize		= info.uploaded.ToString("###,###,###,###");
					string UploadRate		= (info.urate/1024).ToString("F2");

					// A torrent with peer entries and both rates positive is listed in both
					// Downloading and Uploading. It goes to Idle only with no peer entries and
					// both rates zero. A torrent with peers but zero rates, or with a rate but no
					// peers, appears in none of the three lists.
					if((info.drate > 0) && (info.spew.Length > 0))
					{
						Found = false;
						// Every row whose column 0 equals the file name is updated and removed
						// from the snapshot, so two torrents with the same file name share one
						// row, which ends up showing the later one.
						for(int x=0;x<lvDownloading.Items.Count;x++)
						{
							if(lvDownloading.Items[x].SubItems[0].Text.CompareTo(Filename) == 0)
							{
								Downloading.Remove(lvDownloading.Items[x]);
								Found = true;
								lvDownloading.Items[x].SubItems[0].Text = Filename;
								lvDownloading.Items[x].SubItems[1].Text = TotalSize;
								lvDownloading.Items[x].SubItems[2].Text = NumPeers;
								lvDownloading.Items[x].SubItems[3].Text = DownloadedSize;
								lvDownloading.Items[x].SubItems[4].Text = DownloadRate;
								lvDownloading.Items[x].SubItems[5].Text = UploadedSize;
								lvDownloading.Items[x].SubItems[6].Text = UploadRate;
							}
						}

						// A new row's cells follow the header order: File, Size, No Peers,
						// Downloaded, Download Rate, Uploaded, Upload Rate.
						if(!Found)lvDownloading.Items.Add(new ListViewItem(new string[]{Filename,TotalSize,NumPeers,DownloadedSize,DownloadRate,UploadedSize,UploadRate}));
						// This count feeds the dn'ing panel; it counts torrents, not peers.
						numTorrentsDownload++;
					}

					if((info.urate > 0) && (info.spew.Length > 0))
					{
						Found = false;
						for(int x=0;x<lvUploading.Items.Count;x++)
						{
							if(lvUploading.Items[x].SubItems[0].Text.CompareTo(Filename) == 0)
							{
								Uploading.Remove(lvUploading.Items[x]);
								Found = true;
								lvUploading.Items[x].SubItems[0].Text = Filename;
								lvUploading.Items[x].SubItems[1].Text = UploadedSize;
								lvUploading.Items[x].SubItems[2].Text = UploadRate;
								lvUploading.Items[x].SubItems[3].Text = NumPeers;
							}
						}

						// A new row's cells follow the header order: File, Uploaded, Rate, No.
						// Peers.
						if(!Found)lvUploading.Items.Add(new ListViewItem(new string[]{Filename,UploadedSize,UploadRate,NumPeers}));
						numTorrentsUpload++;
					}

					if((info.spew.Length == 0) && (info.drate == 0) && (info.urate == 0))
					{
						Found = false;
						for(int x=0;x<lvIdleFiles.Items.Count;x++)
						{
							if(lvIdleFiles.Items[x].SubItems[0].Text.CompareTo(Filename) == 0)
							{
								IdleFiles.Remove(lvIdleFiles.Items[x]);
								Found = true;
								lvIdleFiles.Items[x].SubItems[0].Text = Filename;
								lvIdleFiles.Items[x].SubItems[1].Text = TotalSize;
								lvIdleFiles.Items[x].SubItems[2].Text = DownloadedSize;
								lvIdleFiles.Items[x].SubItems[3].Text = UploadedSize;
							}
						}

						if(!Found)lvIdleFiles.Items.Add(new ListViewItem(new string[]{Filename,TotalSize,DownloadedSize,UploadedSize}));
					}

					// Peer entries from every non-null torrent are pooled for the peer list and
					// the rate totals; idle torrents contribute none because their spew is empty.
					allSpews.AddRange(info.spew);
				}
			}

			float totalUploadRate = 0; 
			float totalDownloadRate = 0;
			foreach(SpewInfo spew in allSpews)
			{
				Found = false;
				for(int x=0;x<lvPeers.Items.Count;x++)
				{
					// Peer rows are keyed on the peer text in column 0 together with the file name
					// in column 5, so one peer sharing two files gets two rows.
					if((lvPeers.Items[x].SubItems[0].Text.CompareTo(spew.Peer) == 0) && (lvPeers.Items[x].SubItems[5].Text.CompareTo(spew.FileName) == 0))
					{
						Peers.Remove(lvPeers.Items[x]);
						Found = true;
						lvPeers.Items[x].SubItems[0].Text = spew.Peer;
						// Unlike the file lists, per-peer byte counts and rates are shown raw,
						// without grouping or division by 1024.
						lvPeers.Items[x].SubItems[1].Text = spew.DownloadBytes.ToString();
						lvPeers.Items[x].SubItems[2].Text = spew.DownloadRate.ToString();
						lvPeers.Items[x].SubItems[3].Text = spew.UploadedBytes.ToString();
						lvPeers.Items[x].SubItems[4].Text = spew.UploadedRate.ToString();
						lvPeers.Items[x].SubItems[5].Text = spew.FileName;
					}
				}

				if(!Found)
				{
					lvPeers.Items.Add(new ListViewItem(new string[]{
																	spew.Peer,
																	spew.DownloadBytes.ToString(),
																	spew.DownloadRate.ToString(),
																	spew.UploadedBytes.ToString(),
																	spew.UploadedRate.ToString(),
																	spew.FileName}));
				}

				totalUploadRate+=spew.UploadedRate;
				totalDownloadRate+=spew.DownloadRate;
			}

			this.sbNumTorrents.Text = infos.Length.ToString() + " torrents";
			this.sbNumPeers.Text = string.Format("{0} peers",allSpews.Count);
			this.sbUploadBytes.Text = string.Format("up@{0:F2} kbps",totalUploadRate/1024);
			this.sbDownloadBytes.Text = string.Format("dn@{0:F2} kbps",totalDownloadRate/1024);
			this.sbNumClientsUpload.Text = string.Format("{0} up'ing",numTorrentsUpload);
			this.sbNumClientsDownload.Text = string.Format("{0} dn'ing",numTorrentsDownload);
			this.sbTimeStamp.Text = DateTime.Now.ToLongTimeString();

			// Stale rows are deleted only after all updates, so the index-based loops above never
			// see a list that shrank during the pass.
			for(int x=0;x<Downloading.Count;x++) lvDownloading.Items.Remove(Downloading[x] as ListViewItem);
			for(int x=0;x<Uploading.Count;x++) lvUploading.Items.Remove(Uploading[x] as ListViewItem);
			for(int x=0;x<IdleFiles.Count;x++) lvIdleFiles.Items.Remove(IdleFiles[x] as ListViewItem);
			for(int x=0;x<Peers.Count;x++) lvPeers.Items.Remove(Peers[x] as ListViewItem);

			allSpews.Clear();
		}

		protected override void OnClosed(EventArgs e)
		{
		
		}

		/// <summary>
		/// A close by the user is cancelled and the form is only hidden, so the same instance can be shown
		/// again. The timer keeps running, but refreshes return early while the form is hidden.
		/// </summary>
		protected override void OnClosing(CancelEventArgs e)
		{
			// If the arguments carry no close reason, fe is null and the close is cancelled as a
			// user close. A close started by anything other than the user, such as a system
			// shutdown, is let through.
			FormClosingEventArgs fe = e as FormClosingEventArgs;
			if(fe != null && fe.CloseReason != CloseReason.UserClosing)
				return;
			e.Cancel = true;
			this.Hide();
		}

	}
}
