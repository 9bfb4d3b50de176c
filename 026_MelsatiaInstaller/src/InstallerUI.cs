using System.Drawing;
using System.Windows.Forms;

namespace Melsatia.Installer
{
    /// <summary>
    /// The progress window of setup: what setup does (install, upgrade, remove, or a problem),
    /// the current step and a progress bar the actions move on.
    /// </summary>
    public class InstallerUI : Form
    {
        private static InstallerUI _self;
        private Label messageLabel = new Label();
        private Label stepLabel = new Label();
        private ProgressBar progressBar = new ProgressBar();

        private InstallerUI()
        {
            Text = InstallerResourceManager.Instance.GetResourceString("SetupTitle");
            ClientSize = new Size(400, 110);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            messageLabel.SetBounds(12, 10, 376, 20);
            stepLabel.SetBounds(12, 38, 376, 20);
            progressBar.SetBounds(12, 66, 376, 22);
            Controls.AddRange(new Control[] { messageLabel, stepLabel, progressBar });
        }

        public static InstallerUI Instance
        {
            get
            {
                if (_self == null)
                    _self = new InstallerUI();
                return _self;
            }
        }

        public void ShowMessage(string message)
        {
            messageLabel.Text = message;
            Application.DoEvents();
        }

        public void SetlabelText(string text)
        {
            stepLabel.Text = text;
            Application.DoEvents();
        }

        public void IncrementProgressBarBy(int step)
        {
            progressBar.Increment(step);
            Application.DoEvents();
        }
    }
}
