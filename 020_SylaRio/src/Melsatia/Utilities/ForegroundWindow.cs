using System;
using System.Runtime.InteropServices;
using System.Security;
using System.Windows.Forms;

namespace Melsatia.Utilities
{
    /// <summary>
    /// Lets a dialog use whatever window is currently in the foreground as its owner.
    /// </summary>
    public class ForegroundWindow : IWin32Window
    {
        private ForegroundWindow() { }
        public static readonly ForegroundWindow Instance = new ForegroundWindow();

        [DllImport("user32.dll")]
        static extern IntPtr GetForegroundWindow();

        #region IWin32Window Members

        IntPtr IWin32Window.Handle
        {
            // Read on every access, so the handle reflects the foreground window at that moment
            // and may be zero.
            get { return GetForegroundWindow(); }
        }

        #endregion
    }
}
