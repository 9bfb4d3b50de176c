/*
 * Shows pack news in a borderless, round-cornered popup at the lower right of the screen and pages
 * through the messages on a timer. ShowNews filters packs by the categories in defaultPacks.txt,
 * loads their messages, shows the first one and then blocks its caller on a monitor until the
 * popup is hidden. A one-shot timer moves to the next page every five seconds unless the mouse is
 * over the popup or the user has paged by hand. After the last page it hides the popup and pulses
 * the monitor. The hover and keep-displaying flags are shared between the timer threads and the
 * form's thread under one lock.
 */
namespace SylaRio
{
	using System;
	using System.Drawing;
	using System.IO;
	using System.Threading;
	using System.Windows.Forms;
	using System.Text;
	using System.Drawing.Drawing2D;
	using Melsatia.ClientUI;
	using Melsatia.Globalization;
	using Melsatia.Settings;
	using Melsatia.Subscriptions;
	using Melsatia.Utilities;
	using Melsatia.WebServer;
	using Melsatia.Store;
	using System.Collections.Generic;
    using System.Reflection;
    using log4net;

	public class UpdateTray : System.Windows.Forms.Form
	{
		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.Button closeButton;
		private System.Windows.Forms.Label labelPageNumber;
		private System.Windows.Forms.LinkLabel newsLink;
        private System.Windows.Forms.Label Increase;
        private System.Windows.Forms.Label Decrease;
        private System.Windows.Forms.LinkLabel textSnippet;
        private System.Windows.Forms.LinkLabel labelCaption;
        private System.Windows.Forms.LinkLabel labelFooter;
		private UpdateMessageList messageList;
		/// <summary>
		/// The 1-based number of the page shown, rising as messages are shown; 0 means none shown
		/// yet. ShowNews resets it.
		/// </summary>
		private int minPage = 0;
		/// <summary>
		/// The number of messages loaded; paging ends when minPage reaches it.
		/// </summary>
		private int maxPage = 3;
		/// <summary>
		/// Guards hoverMode and keepDisplaying, which timer threads read while the form's thread
		/// writes them.
		/// </summary>
		private Object _lock = new object();
		private bool keepDisplaying = true;
		private bool hoverMode = false;
		private System.Threading.Timer hoverTimer;
		private Resource rm = Resource.Instance.GetResource();
        private static readonly ILog LOG = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
		/// <summary>
		/// ShowNews waits on this monitor and HideTrayBallon pulses it.
		/// </summary>
		private object waitTillTrayBalloonHidden= new object();
		/// <summary>
		/// Category ids, as strings, read from defaultPacks.txt; it stays null while the file is
		/// missing.
		/// </summary>
		private List<string> alertList;
        
        int TEXT_SNIPPET_MAXLENGTH= 130;
        int URL_TEXT_MAXLENGTH= 35;

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose(disposing);
		}

		#region Component Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(UpdateTray));
            this.closeButton = new System.Windows.Forms.Button();
            this.labelPageNumber = new System.Windows.Forms.Label();
            this.newsLink = new System.Windows.Forms.LinkLabel();
            this.Increase = new System.Windows.Forms.Label();
            this.Decrease = new System.Windows.Forms.Label();
            this.textSnippet = new System.Windows.Forms.LinkLabel();
            this.labelCaption = new System.Windows.Forms.LinkLabel();
            this.labelFooter = new System.Windows.Forms.LinkLabel();
            this.SuspendLayout();
            // 
            // closeButton
            // 
            this.closeButton.BackColor = System.Drawing.Color.Snow;
            this.closeButton.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("closeButton.BackgroundImage")));
            this.closeButton.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Center;
            this.closeButton.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.closeButton.Location = new System.Drawing.Point(303, 9);
            this.closeButton.Name = "closeButton";
            this.closeButton.Size = new System.Drawing.Size(12, 12);
            this.closeButton.TabIndex = 6;
            this.closeButton.TabStop = false;
            this.closeButton.TextImageRelation = System.Windows.Forms.TextImageRelation.TextAboveImage;
            this.closeButton.UseVisualStyleBackColor = false;
            this.closeButton.Click += new System.EventHandler(this.closeButton_Click);
            this.closeButton.MouseEnter += new System.EventHandler(this.closeButton_MouseEnter);
            this.closeButton.MouseHover += new System.EventHandler(this.closeButton_MouseHover);
            // 
            // labelPageNumber
            // 
            this.labelPageNumber.BackColor = System.Drawing.Color.Transparent;
            this.labelPageNumber.Location = new System.Drawing.Point(40, 94);
            this.labelPageNumber.Name = "labelPageNumber";
            this.labelPageNumber.Size = new System.Drawing.Size(42, 13);
            this.labelPageNumber.TabIndex = 4;
            this.labelPageNumber.TextAlign = System.Drawing.ContentAlignment.TopCenter;
            this.labelPageNumber.MouseEnter += new System.EventHandler(this.labelPageNumber_MouseEnter);
            // 
            // newsLink
            // 
            this.newsLink.BackColor = System.Drawing.Color.Transparent;
            this.newsLink.Location = new System.Drawing.Point(13, 24);
            this.newsLink.Name = "newsLink";
            this.newsLink.Size = new System.Drawing.Size(285, 18);
            this.newsLink.TabIndex = 2;
            this.newsLink.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.newsLink_LinkClicked);
            this.newsLink.MouseEnter += new System.EventHandler(this.newsLink_MouseEnter);
            // 
            // Increase
            // 
            this.Increase.BackColor = System.Drawing.Color.Transparent;
            this.Increase.Image = ((System.Drawing.Image)(resources.GetObject("Increase.Image")));
            this.Increase.Location = new System.Drawing.Point(86, 93);
            this.Increase.Name = "Increase";
            this.Increase.Size = new System.Drawing.Size(15, 15);
            this.Increase.TabIndex = 11;
            this.Increase.Click += new System.EventHandler(this.Increase_Click);
            this.Increase.MouseEnter += new System.EventHandler(this.Increase_MouseEnter);
            // 
            // Decrease
            // 
            this.Decrease.BackColor = System.Drawing.Color.Transparent;
            this.Decrease.Image = ((System.Drawing.Image)(resources.GetObject("Decrease.Image")));
            this.Decrease.Location = new System.Drawing.Point(20, 93);
            this.Decrease.Name = "Decrease";
            this.Decrease.Size = new System.Drawing.Size(15, 15);
            this.Decrease.TabIndex = 12;
            this.Decrease.Click += new System.EventHandler(this.Decrease_Click);
            this.Decrease.MouseEnter += new System.EventHandler(this.Decrease_MouseEnter);
            // 
            // textSnippet
            // 
            this.textSnippet.ActiveLinkColor = System.Drawing.Color.Black;
            this.textSnippet.BackColor = System.Drawing.Color.Transparent;
            this.textSnippet.DisabledLinkColor = System.Drawing.Color.White;
            this.textSnippet.LinkBehavior = System.Windows.Forms.LinkBehavior.NeverUnderline;
            this.textSnippet.LinkColor = System.Drawing.Color.Black;
            this.textSnippet.Location = new System.Drawing.Point(14, 40);
            this.textSnippet.Name = "textSnippet";
            this.textSnippet.Size = new System.Drawing.Size(307, 52);
            this.textSnippet.TabIndex = 13;
            this.textSnippet.UseCompatibleTextRendering = true;
            this.textSnippet.UseMnemonic = false;
            this.textSnippet.VisitedLinkColor = System.Drawing.Color.Black;
            this.textSnippet.MouseLeave += new System.EventHandler(this.textSnippet_MouseLeave);
            this.textSnippet.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.textSnippet_LinkClicked);
            this.textSnippet.MouseEnter += new System.EventHandler(this.textSnippet_MouseEnter);
            // 
            // labelCaption
            // 
            this.labelCaption.ActiveLinkColor = System.Drawing.Color.Black;
            this.labelCaption.BackColor = System.Drawing.Color.Transparent;
            this.labelCaption.DisabledLinkColor = System.Drawing.Color.Black;
            this.labelCaption.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelCaption.LinkBehavior = System.Windows.Forms.LinkBehavior.NeverUnderline;
            this.labelCaption.LinkColor = System.Drawing.Color.Black;
            this.labelCaption.Location = new System.Drawing.Point(14, 10);
            this.labelCaption.Name = "labelCaption";
            this.labelCaption.Size = new System.Drawing.Size(266, 14);
            this.labelCaption.TabIndex = 14;
            this.labelCaption.VisitedLinkColor = System.Drawing.Color.Black;
            this.labelCaption.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.labelCaption_LinkClicked);
            this.labelCaption.MouseEnter += new System.EventHandler(this.labelCaption_MouseEnter);
            // 
            // labelFooter
            // 
            this.labelFooter.ActiveLinkColor = System.Drawing.SystemColors.ActiveCaption;
            this.labelFooter.BackColor = System.Drawing.Color.Transparent;
            this.labelFooter.Font = new System.Drawing.Font("Verdana", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelFooter.LinkBehavior = System.Windows.Forms.LinkBehavior.NeverUnderline;
            this.labelFooter.LinkColor = System.Drawing.SystemColors.ActiveCaption;
            this.labelFooter.Location = new System.Drawing.Point(139, 92);
            this.labelFooter.Name = "labelFooter";
            this.labelFooter.Size = new System.Drawing.Size(154, 18);
            this.labelFooter.TabIndex = 15;
            this.labelFooter.VisitedLinkColor = System.Drawing.SystemColors.ActiveCaption;
            this.labelFooter.MouseLeave += new System.EventHandler(this.labelFooter_MouseLeave);
            this.labelFooter.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.labelFooter_LinkClicked);
            this.labelFooter.MouseEnter += new System.EventHandler(this.labelFooter_MouseEnter);
            // 
            // UpdateTray
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.White;
            this.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("$this.BackgroundImage")));
            this.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Stretch;
            this.ClientSize = new System.Drawing.Size(322, 112);
            this.Controls.Add(this.labelFooter);
            this.Controls.Add(this.labelCaption);
            this.Controls.Add(this.textSnippet);
            this.Controls.Add(this.Decrease);
            this.Controls.Add(this.Increase);
            this.Controls.Add(this.closeButton);
            this.Controls.Add(this.labelPageNumber);
            this.Controls.Add(this.newsLink);
            this.DoubleBuffered = true;
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "UpdateTray";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
            this.MouseEnter += new System.EventHandler(this.UpdateTray_MouseEnter);
            this.VisibleChanged += new System.EventHandler(this.UpdateTray_VisibleChanged);
            this.MouseLeave += new System.EventHandler(this.UpdateTray_MouseLeave);
            this.MouseHover += new System.EventHandler(this.UpdateTray_MouseHover);
            this.Load += new System.EventHandler(this.UpdateTray_Load);
            this.ResumeLayout(false);
        }
		#endregion

		public UpdateTray()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
			InitForm();
			SafeThread st = new SafeThread("PackTrayNextMsgThread", new TimerCallback(DisplayNextMessage));
			// Created stopped (both times -1); DisplayNextMessage starts it, and HideTrayBallon
			// stops it again.
			hoverTimer = new System.Threading.Timer(new TimerCallback(st.WrapTimerThread),null,-1,-1);
		}
		
		#region form display methods

		public void ShowNews(string packId)
		{
			try 
			{
				// Nothing is shown, and the caller is not blocked, while alerts are switched off
				// in the app settings.
				if(!MelsatiaAppSettings.Instance.ShowMelsatiaAlert)
				{
					return;
				}
				if(alertList==null)
					LoadDefaultPacks();
				
				if(alertList==null ||  !IsValidSubscriptionForAlert(packId))
				{
					return;
				} 
				messageList = new UpdateMessageList();
				SubscriptionBUI.Instance.CreateSearchers(packId,false);
				GenarateAlert alertObj=new GenarateAlert();
				List<UpdateMessage> updateMessages  =alertObj.GetNewsMessages(packId);
				messageList.LoadMessages(updateMessages);
				if (messageList.Count > 0)
				{
					minPage=0;
					// For example, three messages give maxPage 3; the pages then read 1, 2 and 3
					// of 3.
					maxPage = messageList.Count;
					HoverMode = false;
					KeepDisplaying = true;
					//show the first message
					DisplayNextMessage(null);
					LOG.Info("Wait till Pack tray status is hidden");
					lock(waitTillTrayBalloonHidden)
					{
						// Blocks the calling thread until HideTrayBallon pulses, so one pack's
						// news is shown before this call returns.
						Monitor.Wait(waitTillTrayBalloonHidden);
					}
					LOG.Info("Pack tray status is hidden now");
				}
			} 
			catch (Exception e) 
			{
				LOG.Error("Could not show pack news tray staus",e);
			}
		}

		private void CarveDialog()
		{
			//set the form shape to round
			Rectangle bounds = this.ClientRectangle;
			
			using(GraphicsPath path = new GraphicsPath())	
			{
				// 15×15 arcs turn at each corner. For a 322×112 client area the arcs sit at (0,0),
				// (307,0), (307,97) and (0,97), clipping the window into a rounded rectangle.
				Rectangle arc = new Rectangle(bounds.Location,new Size(15,15));
				path.AddArc(arc, 180,90);
				arc.X = bounds.Right - 15;
				path.AddArc(arc, 270, 90);
				arc.Y = bounds.Y + bounds.Height - 15;
				path.AddArc(arc, 0, 90);
				arc.X = bounds.X;
				path.AddArc(arc, 90, 90);
				path.CloseFigure();
				this.Region = new Region(path);
			}
		}
		
		private bool IsValidSubscriptionForAlert(string packID)
		{
			Subscription sub = StoreManager.Instance.GetSubscription(packID);
			foreach(int id in sub.CategoryIds)
			{
				// Ids are compared as strings, so a subscription qualifies when any of its
				// category ids appears in the file.
				if(alertList.Contains(id.ToString()))
					return true;
			}
			return false;
		}

		private void LoadDefaultPacks()
		{
			StreamReader sr = null;
			try 
			{
				// Read from the folder of the executing assembly, not from the working directory.
				string fileName = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location),"defaultPacks.txt");
				if (File.Exists(fileName))
				{
				
					alertList = new List<string>();
					sr = new StreamReader(fileName);
					while (!sr.EndOfStream)
					{
						string category = sr.ReadLine();
						// A line may hold several ids separated by ':'; "12:34" adds "12" and
						// "34", and ids already present are skipped.
						String[] cats = category.Split(':');
				
						foreach (String s in cats)
						{
							if (!alertList.Contains(s))
							{
								alertList.Add(s);
							}
						}
					}
				}
          
			} 
			catch (Exception e) 
			{
				LOG.Error("Could not read default packs file",e);
			}
			finally
			{
				if (sr != null)
				{
					try
					{
						sr.Close();
					}
					catch
					{
					}
				}
			}
		}
        #endregion

		private void HideTrayBallon()
		{
			try 
			{
				// Invoke waits until the form's thread has hidden the popup. A failure is only
				// logged, so the timer is still stopped and the waiter still released.
				this.Invoke(new MethodInvoker(this.Hide));
			} 
			catch(Exception e) 
			{
				LOG.Error("Could not hide pack tray status",e);
			}
			//stop background thread which shows messages
			hoverTimer.Change(-1,-1);
			lock(waitTillTrayBalloonHidden)
			{
				Monitor.Pulse(waitTillTrayBalloonHidden);
			}
		}

		private void closeButton_Click(object sender, System.EventArgs e)
		{
			HideTrayBallon();
		}

		private void InitForm()
		{

			//lower right corner of the screen
			int widthOfScreenWorkingArea;
			int heightOfScreenWorkingArea;
			Rectangle rectangle1 = System.Windows.Forms.Screen.PrimaryScreen.WorkingArea;
			widthOfScreenWorkingArea  = rectangle1.Width;
			heightOfScreenWorkingArea = System.Windows.Forms.Screen.PrimaryScreen.WorkingArea.Height;
			/* Left and Top specifies the X and Y coordinates of the left corner of the window */
			this.Left = widthOfScreenWorkingArea - this.Width;
			this.Top = heightOfScreenWorkingArea - this.Height;
			this.TopMost = true;

			//Set form strings
			labelFooter.Text = rm.GetString("UpdateTray.labelFooter.Text");
			
			//to avoid clossInvalid exception by thread
			CheckForIllegalCrossThreadCalls = false;
		}

		private bool HoverMode 
		{
			get
			{
				bool mode;
				lock(this._lock)
				{
					mode = hoverMode;
				}
				return mode;
			}
			set
			{
				lock(this._lock)
				{
					hoverMode = value;
				}

			}
		}

		private bool KeepDisplaying
		{
			get
			{
				bool _keepDisplaying;
				lock(this._lock)
				{
					_keepDisplaying = keepDisplaying;
				}
				return _keepDisplaying;
			}
			set
			{
				lock(this._lock)
				{
					keepDisplaying = value;
				}
			}
		}
		private void DisplayNextMessage(Object ignore)
		{
			// While hovering or after manual paging, no page is turned and the timer is only
			// re-armed, so paging resumes five seconds after the flags allow it.
			if(!HoverMode && KeepDisplaying)
			{
				if (minPage < maxPage) 
				{
					UpdateMessage message = messageList.GetNextMessageFromList();
					// Returns before the timer is re-armed, so no further tick is scheduled.
					if (message == null)
						return;
					minPage++;
					// With three messages, pages 1, 2 and 3 are shown at 0, 5 and 10 seconds; at
					// 15 seconds minPage equals maxPage and the popup is hidden.
					ShowMessage(message);
				} 
				else 
				{
					messageList.ClearList();
					this.HideTrayBallon();
					return;
				}
			}
			// One-shot: each tick schedules only the next one, 5000 ms later.
			hoverTimer.Change(5000,-1);
		}

		private void ShowMessage(UpdateMessage m)
		{
			try 
			{
				// Timer threads page the messages; the controls are changed on the form's thread.
				if (InvokeRequired)
				{
					// Runs this same method again on the form's thread, where InvokeRequired is
					// false.
					Invoke(new MethodInvoker(delegate { ShowMessage(m); }));
					return;
				}
				labelCaption.Text = m.Title;
				textSnippet.Text = Utils.TruncateString(m.TextSnippet,TEXT_SNIPPET_MAXLENGTH);
				// The "XofYpages" format receives the current page and the page count in that
				// order.
				labelPageNumber.Text = string.Format(rm.GetString("XofYpages"),new object[]{minPage,maxPage});
				newsLink.Text =  Utils.TruncateString(m.LinkText,URL_TEXT_MAXLENGTH);
				newsLink.Links[0].LinkData = m.LinkUrls;
				textSnippet.Links[0].LinkData = m.LinkUrls;
				labelCaption.Links[0].LinkData = m.PackUrl;
			
				Invoke(new MethodInvoker(Show));
			} 
			catch (Exception e) 
			{
				LOG.Error("Could not show pack tray status",e);
			}
			 
		}

		

		private void Increase_Click(object sender, System.EventArgs e)
		{
			// Manual paging stops the automatic paging until a MouseLeave handler sets
			// KeepDisplaying back to true.
			KeepDisplaying = false;
			UpdateMessage m = messageList.GetNextMessageFromList();
			if (m == null)
				return;
			minPage++;
			ShowMessage(m);
		}

		private void newsLink_LinkClicked(object sender, System.Windows.Forms.LinkLabelLinkClickedEventArgs e)
		{
			KeepDisplaying = false;
			try 
			{
				MelsatiaNotifyIcon.OpenPage(newsLink.Links[0].LinkData.ToString());
			} 
			catch (Exception exc) 
			{
				LOG.Error("Could not open news caption page from Pack tray status",exc);
			}
		}

		private void Decrease_Click(object sender, System.EventArgs e)
		{
			KeepDisplaying = false;
			UpdateMessage m = messageList.GetPreviousMessageFromList();
			if (m == null)
				return;
			// Moves the page number back with the message, so the "x of y" text stays in step.
			minPage--;
			ShowMessage(m);
		}

        private void closeButton_MouseHover(object sender, System.EventArgs e)
        {
        }

		private void textSnippet_LinkClicked(object sender, System.Windows.Forms.LinkLabelLinkClickedEventArgs e)
		{
			try 
			{
				MelsatiaNotifyIcon.OpenPage(textSnippet.Links[0].LinkData.ToString());
			} 
			catch (Exception exc) 
			{
				LOG.Error("Could not open excerpt page from Pack tray status",exc);
			}
		}

		private void labelCaption_LinkClicked(object sender, System.Windows.Forms.LinkLabelLinkClickedEventArgs e)
		{	
			try 
			{
				MelsatiaNotifyIcon.OpenPage(labelCaption.Links[0].LinkData.ToString());
			} 
			catch (Exception exc) 
			{
				LOG.Error("Could not open caption page from Pack tray status",exc);
			}
		}
		
		private void labelFooter_LinkClicked(object sender, System.Windows.Forms.LinkLabelLinkClickedEventArgs e)
		{	
			try 
			{
				// A full address with its own host, so OpenPage passes it on unchanged.
				string url = "http://" + Utils.GetLocalhost() + ":" + Utils.MelsatiaPort + Utils.MELSATIA_TOKEN + "/home" ;
				MelsatiaNotifyIcon.OpenPage(url);
			} 
			catch (Exception exc) 
			{
				LOG.Error("Could not open home page from Pack tray status",exc);
			}
		}

		private void closeButton_MouseEnter(object sender, System.EventArgs e)
		{
			HoverMode = true;
		}

		private void labelCaption_MouseEnter(object sender, System.EventArgs e)
		{
			HoverMode = true;
		}

		private void textSnippet_MouseEnter(object sender, System.EventArgs e)
		{
			HoverMode = true;
		}

		private void labelFooter_MouseEnter(object sender, System.EventArgs e)
		{
			HoverMode = true;
		}

		private void labelPageNumber_MouseEnter(object sender, System.EventArgs e)
		{
			HoverMode = true;
		}

		private void Decrease_MouseEnter(object sender, System.EventArgs e)
		{
			HoverMode = true;
		}

		private void Increase_MouseEnter(object sender, System.EventArgs e)
		{
			HoverMode = true;		
		}

		private void UpdateTray_MouseEnter(object sender, System.EventArgs e)
		{
			HoverMode = true;
		}

		private void UpdateTray_MouseLeave(object sender, System.EventArgs e)
		{
			// Leaving the popup restores both flags, so automatic paging resumes on the next tick.
			HoverMode = false;
			KeepDisplaying = true;
		}

		private void newsLink_MouseEnter(object sender, System.EventArgs e)
		{
			HoverMode = true;
		}

		private void UpdateTray_Load(object sender, System.EventArgs e)
		{
			// Run on Load, when the client size is final, so the corner arcs match the form.
			CarveDialog();
		}

		private void labelFooter_MouseLeave(object sender, System.EventArgs e)
		{
			HoverMode = false;
			KeepDisplaying = true;	
		}

		private void textSnippet_MouseLeave(object sender, System.EventArgs e)
		{
			HoverMode = false;
			KeepDisplaying = true;	
		}

		private void UpdateTray_MouseHover(object sender, System.EventArgs e)
		{
			HoverMode = true;
		}

		private void UpdateTray_VisibleChanged(object sender, System.EventArgs e)
		{
			// Each showing recomputes the position and texts, so a change in the working area
			// since the last showing is taken into account.
			if(this.Visible)
				InitForm();
		}
	}
}
