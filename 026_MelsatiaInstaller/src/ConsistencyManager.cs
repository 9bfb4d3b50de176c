using System;
using System.IO;
using Microsoft.Win32;

namespace Melsatia.Installer
{
    /// <summary>
    /// Keeps the build tracker (the id the client reports as BuildTracker) the same across an
    /// upgrade. A new install takes the first line of tracker.txt beside Install.exe, or
    /// 1111111 when there is none, as the client does.
    /// </summary>
    public class ConsistencyManager
    {
        private static readonly ConsistencyManager _self = new ConsistencyManager();
        private int tracker = 1111111;

        private ConsistencyManager()
        {
            try
            {
                StreamReader sr = new StreamReader(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "tracker.txt"));
                tracker = int.Parse(sr.ReadLine().Trim());
                sr.Close();
            }
            catch (Exception)
            {
            }
        }

        public static ConsistencyManager Instance
        {
            get { return _self; }
        }

        public int Tracker
        {
            get { return tracker; }
        }

        /// <summary>
        /// On upgrade the installed copy's tracker, if it has one, is kept.
        /// </summary>
        public void SetTracker()
        {
            try
            {
                RegistryKey key = Registry.LocalMachine.OpenSubKey("Software\\MelsatiaInstall");
                if (key != null)
                {
                    object installed = key.GetValue("BuildTracker");
                    if (installed is int)
                        tracker = (int)installed;
                    key.Close();
                }
            }
            catch (Exception ex)
            {
                Status.Instance.Log.ErrorLog("SetTracker: " + ex.ToString());
            }
        }
    }
}
