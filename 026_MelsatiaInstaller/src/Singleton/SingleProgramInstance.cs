using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Threading;

namespace Melsatia.Installer.Singleton
{
    /// <summary>
    /// Ensures that only one instance of your application is running.
    /// </summary>
    public class SingleProgramInstance : IDisposable
    {
        private const int SW_RESTORE = 9;
        Mutex _processSync;
        Mutex _melsatiaRunningProcess;
        bool _owned;

        /// <summary>
        /// Sets the given window as the foreground window
        /// </summary>
        /// <param name="hWnd">specify handle to the window
        /// to be brought into the foreground.</param>
        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd); // Sets window as the foreground window

        [DllImport("user32.dll")]
        private static extern bool ShowWindowAsync(IntPtr hWnd, int nCmdShow);

        [DllImport("user32.dll")]
        private static extern bool IsIconic(IntPtr hWnd);

        /// <summary>
        /// Construct an instance of the object. If you also set the "identifier" parameter, you can prevent two different programs from managing the lock.
        /// </summary>
        /// <param name="identifier">An identifier which uniquely identifies your application</param>

        public SingleProgramInstance(string identifier)
        {
            // The mutex name is the assembly name plus the identifier. _owned is true only when
            // this process created the mutex and now owns it.
            _processSync = new Mutex(true, (Assembly.GetExecutingAssembly().GetName().Name + identifier), out _owned);
        }

        /// <summary>
        /// Finaliser which allows naked instances of this class to release the lock automatically
        /// </summary>
        /// <seealso cref="Dispose"/>
        ~SingleProgramInstance()
        {
            Release();
        }

        /// <summary>
        /// Whether the application has a lock on the relevant mutex
        /// </summary>
        public bool IsOwned
        {
            get { return _owned; }
        }

        /// <summary>
        /// Finds another running process of the same application
        /// and raises its main window to the front
        /// </summary>
        public void RaiseOtherProcess()
        {
            Process current = Process.GetCurrentProcess();
            string namespaceName = Assembly.GetExecutingAssembly().GetName().Name;
            IntPtr hWnd;
            
            // Get all other Process
            foreach (Process p in Process.GetProcessesByName(namespaceName))
            {
                // The first other process with the same name is brought forward. If its window is
                // minimised, it is restored first.
                if (current.Id != p.Id)
                {
                    // get the main window handle when id doesn't match
                    hWnd = p.MainWindowHandle;
                    // check if iconized, restore
                    if (IsIconic(hWnd) == true)
                        ShowWindowAsync(hWnd, SW_RESTORE);
                    // bring to front
                    SetForegroundWindow(hWnd);
                    // Only one window is raised, even if several processes share the name.
                    break;
                }
            }


        }

        private void Release()
        {
            // Only the owning thread may release the mutex. Exceptions, such as releasing from a
            // finaliser thread, are ignored.
            if (_owned)
            {
                try
                {
                    _processSync.ReleaseMutex();
                }
                catch (Exception)
                {

                }
                _owned = false;
            }
        }

        public void Dispose()
        {
            Release();
            // Once released, the finaliser is not needed, so it is suppressed.
            GC.SuppressFinalize(this);
        }
    }
}
