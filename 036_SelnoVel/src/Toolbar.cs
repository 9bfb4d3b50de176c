/*
 * Implements the browser button as a COM object. Register writes the keys that make the browser
 * show a button bound to this class, and the browser calls QueryStatus to learn that the command
 * is enabled. A click arrives as Exec, which takes the attached browser's HTML document and hands
 * it, together with the browser, to Handlers.HandleExec on a new thread. The click call therefore
 * returns while the capture waits and polls. The site interfaces carry the host objects that the
 * toolbar keeps.
 */
using System;
using System.Runtime.InteropServices;
using mshtml;
using SHDocVw;
using Microsoft.Win32;
using System.Drawing;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;

namespace SelnoVel
{
    /// <summary>
    /// These COM interface declarations use fixed GUIDs and the IUnknown layout; the method order
    /// must not change, since callers reach each method by its slot.
    /// </summary>
    [ComImport]
    [Guid("f1db8392-7331-11d0-8c99-00a0c92dbfe8")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IInputObjectSite
    {
        [PreserveSig]
        int OnFocusChangeIS([MarshalAs(UnmanagedType.IUnknown)] object punkObj, int fSetFocus);
    }

    [ComImport, Guid("FC4801A3-2BA9-11CF-A229-00AA003D7352"),
    InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IObjectWithSite
    {
        void SetSite([In, MarshalAs(UnmanagedType.IUnknown)] object pUnkSite);
        void GetSite(ref Guid riid, [MarshalAs(UnmanagedType.IUnknown)] out object ppvSite);
    }

    [ComImport, Guid("b722bccb-4e68-101b-a2bc-00aa00404770"),
    InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IOleCommandTarget
    {
        /// <summary>
        /// PreserveSig keeps the HRESULT as the int return value, so the 0 returned by QueryStatus
        /// reaches the caller as success.
        /// </summary>
        [PreserveSig]
        int QueryStatus([In, MarshalAs(UnmanagedType.Struct)] ref Guid pguidCmdGroup, [MarshalAs(UnmanagedType.U4)] int cCmds, [In, Out] IntPtr prgCmds, [In, Out] IntPtr pCmdText);

        void Exec(ref Guid pguidCmdGroup, uint nCmdID, uint nCmdExecOpt, object[] pvaIn, [In, Out, MarshalAs(UnmanagedType.LPArray)] object[] pvaOut);
    }

    //////////////////////////
    //// Start of Toolbar ////
    //////////////////////////
    [Guid("670fc370-fcfe-11da-92e3-0800200c9a66")]
    public partial class Toolbar : IObjectWithSite, IOleCommandTarget
    {
        /// <summary>
        /// Native user32 entry points; the SendMessage overloads differ only in how lParam is
        /// marshalled.
        /// </summary>
        [DllImport("user32.Dll", EntryPoint = "GetCursorPos")]
        public static extern bool GetCursorPos(ref System.Drawing.Point lpPoint);

        [DllImport("user32.DLL", EntryPoint = "SetCursorPos")]
        public static extern bool SetCursorPos(int X, int Y);

        [DllImport("user32.DLL", EntryPoint = "WindowFromPoint")]
        public static extern IntPtr WindowFromPoint(System.Drawing.Point Point);

        [DllImport("user32.DLL", EntryPoint = "SendMessage")]
        public static extern int SendMessage(IntPtr hWnd, uint msg, int wParam,ref Rectangle lParam);

        [DllImport("user32.DLL", EntryPoint = "SendMessage")]
        public static extern int SendMessage(IntPtr hWnd, uint msg, int wParam, ref string str);

        [DllImport("user32.DLL", EntryPoint = "SendMessage")]
        public static extern int SendMessage(IntPtr hWnd, int msg, int wParam, ref TBBUTTONINFO tbb);

        [DllImport("user32.DLL", EntryPoint = "SendMessage")]
        public static extern int SendMessage(IntPtr hWnd, uint msg, int wParam, bool tbb);

        [DllImport("user32.DLL", EntryPoint = "ScreenToClient")]
        public static extern int ScreenToClient(IntPtr hWnd, ref System.Drawing.Point pt);

        [DllImport("user32.DLL", EntryPoint = "PtInRect")]
        public static extern bool PtInRect(ref System.Drawing.Rectangle rect, System.Drawing.Point pt);

        [DllImport("user32.DLL", EntryPoint = "ClientToScreen")]
        public static extern int ClientToScreen(IntPtr hWnd, ref System.Drawing.Point pt);

        [DllImport("user32.DLL", EntryPoint = "TrackPopupMenu")]
        public static extern int TrackPopupMenu(IntPtr hMenu, int wFlags, int x, int y, int nReserved, IntPtr hwnd, ref Rectangle lprc);

        [DllImport("user32.DLL", EntryPoint = "CreatePopupMenu")]
        public static extern int CreatePopupMenu();

        [DllImport("user32.DLL", EntryPoint = "DestroyMenu")]
        public static extern int DestroyMenu(IntPtr hMenu);

        [DllImport("user32.DLL", EntryPoint = "AppendMenu")]
        public static extern int AppendMenu(IntPtr MenuHandle, int Flags, int NewID, string Item);

        /// <summary>
        /// The sequential layout mirrors the native struct's field order, and lpszText is
        /// marshalled as a platform string pointer.
        /// </summary>
        [Serializable, StructLayout(LayoutKind.Sequential)]
        public struct TBBUTTONINFO
        {
            public UInt32 cbSize;
            public System.UInt32 dwMask;
            public Int32 idCommand;
            public Int32 iImage;
            public Byte fsState;
            public Byte fsStyle;
            public Int16 cx;
            public UIntPtr lParam;
            [MarshalAs(UnmanagedType.LPTStr)]
            public string lpszText;
            public Int32 cchText;
        }

        /// <summary>
        /// Raised through OnExplorerAttached, and only when handlers are subscribed.
        /// </summary>
        public event EventHandler ExplorerAttached;

        /// <summary>
        /// Returns the stored site for any requested riid without checking which interface was
        /// asked for.
        /// </summary>
        public virtual void GetSite(ref Guid riid, out object ppvSite)
        {
            ppvSite = ToolbarSite;
        }

        /// <summary>
        /// Marks the command as supported and enabled by reading the first OLECMD at prgCmds,
        /// setting its cmdf to 3, and writing it back. Only that first entry changes, whatever
        /// cCmds says, and pCmdText is left untouched. The return value 0 is S_OK.
        /// </summary>
        public int QueryStatus(ref Guid pguidCmdGroup,
        int cCmds, IntPtr prgCmds, IntPtr pCmdText)
        {
            OLECMD cmd;
            cmd = (OLECMD)Marshal.PtrToStructure(prgCmds, typeof(OLECMD));
            // OLECMDF_SUPPORTED | OLECMDF_ENABLED
            cmd.cmdf = 3;
            Marshal.StructureToPtr(cmd, prgCmds, false);
            return 0;
        }

        /// <summary>
        /// Runs on a click. When the browser has a document, Exec stores it in the document field
        /// and starts a named worker thread on checkFlag, so the capture's waits and blocking
        /// requests do not hold up this call. Without a document the click is ignored.
        /// </summary>
        public virtual void Exec(ref Guid pguidCmdGroup, uint nCmdId, uint nCmdExecOpt, object[] pvaIn, [In, Out, MarshalAs(UnmanagedType.LPArray)] object[] pvaOut)
        {
            if (Explorer.Document != null)
            {
                this.document = new HTMLDocumentClass();
                this.document = (mshtml.HTMLDocument)Explorer.Document;
                Thread checkFlagThread = new Thread(checkFlag);
                checkFlagThread.Name = "MelsatiaExec";
                checkFlagThread.Start();
            }
        }

        /// <summary>
        /// Thread body; passes the current document field and the browser to HandleExec.
        /// </summary>
        private void checkFlag()
        {
            Handlers.HandleExec(document, Explorer);
        }

        protected virtual void OnExplorerAttached(EventArgs ea)
        {
            if (ExplorerAttached != null)
            {
                ExplorerAttached(this, ea);
            }
        }

        /// <summary>
        /// Exec reads Explorer as the attached browser, GetSite returns ToolbarSite, and document
        /// is written by Exec and read by the worker thread that Exec starts.
        /// </summary>
        protected WebBrowserClass Explorer;
        protected IInputObjectSite ToolbarSite;
        protected mshtml.HTMLDocument document;

        /// <summary>
        /// Runs at COM registration. It names the CLSID under HKCR and creates the browser
        /// extension key holding the button text, tooltip and icon paths. The icon paths come from
        /// TargetDir in the current user's install key, so registration throws if that key or value
        /// is missing.
        /// </summary>
        [ComRegisterFunction]
        public static void Register(Type t)
        {
            RegistryKey rkPath = Registry.ClassesRoot.CreateSubKey("CLSID\\{670fc370-fcfe-11da-92e3-0800200c9a66}");
            rkPath.SetValue(null, "Melsatia");

            RegistryKey rkPath1 = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Internet Explorer\Extensions\{670fc370-fcfe-11da-92e3-0800200c9a66}");
            RegistryKey TargetDirPath = Registry.CurrentUser.OpenSubKey(@"Software\MelsatiaInstall");
            rkPath1.SetValue("ButtonText", "Melsatia: Capture Page");
            // CLSID holds a fixed GUID value, while ClsidExtension points back to this class's own
            // GUID.
            rkPath1.SetValue("CLSID", "{1FBA04EE-3024-11D2-8F1F-0000F87ABD16}");
            rkPath1.SetValue("ClsidExtension", "{670fc370-fcfe-11da-92e3-0800200c9a66}");
            rkPath1.SetValue("Default Visible", "Yes");
            rkPath1.SetValue("ToolTip", "Add a copy of current page to Melsatia");
            rkPath1.SetValue("Icon",  Path.Combine(TargetDirPath.GetValue("TargetDir").ToString(), "melsatia_add.ico"));
            rkPath1.SetValue("HotIcon", Path.Combine(TargetDirPath.GetValue("TargetDir").ToString(), "melsatia_add.ico"));
        }

        /// <summary>
        /// Removes the extension key and the CLSID tree that Register wrote; DeleteSubKey throws if
        /// the extension key is already gone.
        /// </summary>
        [ComUnregisterFunction]
        public static void Unregister(Type t)
        {
            RegistryKey rkPath1 = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Internet Explorer\Extensions");
            rkPath1.DeleteSubKey("{670fc370-fcfe-11da-92e3-0800200c9a66}");
            RegistryKey rkPath = Registry.ClassesRoot.CreateSubKey("CLSID");
            rkPath.DeleteSubKeyTree("{670fc370-fcfe-11da-92e3-0800200c9a66}");
        }
    }
#pragma warning restore 1591
}
