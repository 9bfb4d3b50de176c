// Stands in for the window system behind Windows' user32.dll MessageBox (see user32.c): a host program
// registers how a message box is shown and answered (a console prompt, a dialog, a test's user).
using System.Runtime.InteropServices;

namespace User32
{
    public static class MessageBoxes
    {
        // Same form as user32's MessageBox: owner window, text, caption, MB_* type; returns IDOK (1),
        // IDCANCEL (2), ... or 0 when the box could not be shown.
        public delegate int Handler(int hWnd, string text, string caption, int type);

        private static Handler current;

        [DllImport("user32.dll")]
        private static extern void SetMessageBoxHandler(Handler handler);

        public static void SetHandler(Handler handler)
        {
            current = handler; // kept alive while native code holds it
            SetMessageBoxHandler(handler);
        }
    }
}
