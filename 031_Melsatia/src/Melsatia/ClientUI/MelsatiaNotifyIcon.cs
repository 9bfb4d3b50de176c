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
        private Resource rm=Resource.Instance.GetResource();

	

        public AboutMelsatiaForm()
        {
            //
            // Required for Windows Form Designer support
            //
            InitializeComponent();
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

        /// <summary>
        /// This is public, so it can be called again to refresh every caption from
        /// Resource.Instance.CurrentCulture.
        /// </summary>
        public void InitializeStrings()
        {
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
            // The token path is passed without a host, and OpenPage receives it as is.
            MelsatiaNotifyIcon.OpenPage(Utils.MELSATIA_TOKEN + "/policy");
        }

        private void creditsLinkLabel_LinkClicked(object sender, System.Windows.Forms.LinkLabelLinkClickedEventArgs e)
        {
            MelsatiaNotifyIcon.OpenPage(Utils.MELSATIA_TOKEN + "/credits");
        }

        private void AboutMelsatiaForm_Load(object sender, System.EventArgs e)
        {
            // The version text is set at Load, as the BuildNumber resource prefix followed by
            // Utils.VersionString.
            versionLabel.Text = rm.GetString("BuildNumber", Resource.Instance.CurrentCulture) + Utils.VersionString;
        }
    }
    public class ApplicationInvoker
    {
        /// <summary>
        /// The constructor is internal because callers use only the static InvokeSyncApp.
        /// </summary>
        internal ApplicationInvoker() { }
        /// <summary>
        /// Looks up the sync application for the Pocket PC device type and starts it with /SYNCNOW.
        /// It does not wait for the process to exit.
        /// </summary>
        static public void InvokeSyncApp()
        {
            try 
            {
                string path = RegistryReader.GetSychronizationApplication(DeviceType.POCKETPC);
                System.Diagnostics.Process proc = new System.Diagnostics.Process();
                proc.StartInfo.FileName = path;
                proc.StartInfo.RedirectStandardOutput = false;
                proc.StartInfo.Arguments="/SYNCNOW";
                // Shell execute lets the shell resolve the registry path. Output redirection must
                // stay false, because Process.Start throws when redirection is combined with shell
                // execute.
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
}
