using System;
using System.Runtime.InteropServices;
using System.Security;
using System.Windows.Forms;

namespace Melsatia.Utilities
{
    /// <summary>
    /// Lets a dialog use the window currently in the foreground as its owner. Mono's dialogs can be owned
    /// only by the program's own windows: when another (or none) is in the foreground, Instance is null and
    /// the dialog has no owner, as on Windows when no window is in the foreground.
    /// </summary>
    public class ForegroundWindow : IWin32Window
    {
        private ForegroundWindow() { }
        private static readonly ForegroundWindow instance = new ForegroundWindow();
        public static ForegroundWindow Instance
        {
            get { return Control.FromHandle(GetForegroundWindow()) != null ? instance : null; }
        }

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
