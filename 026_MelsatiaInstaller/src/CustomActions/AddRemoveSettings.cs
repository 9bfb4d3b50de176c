/*
 * Registers and unregisters the installed client in the registry during install, upgrade and
 * uninstall. Install writes an Add/Remove Programs entry under the machine Uninstall key. It then
 * writes a machine key Software\MelsatiaInstall with the install folder, the version, the client's
 * server port read from Config.xml and a new shutdown token, plus a current-user copy of the port
 * and folder. Upgrade reruns the install path and then flags new features, which needs the machine
 * key to exist already. Uninstall first sweeps every loaded user hive for the tracker key, then
 * removes the Uninstall entry and the tracker keys.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Xml.XPath;
using Microsoft.Win32;

namespace Melsatia.Installer.CustomActions
{
    class AddRemoveSettings : IAction
    {
        private string message = "";
        public AddRemoveSettings()
        {
        }

        public bool DoProcessAction()
        {
            message = InstallerResourceManager.Instance.GetResourceString("CreatingEntries");
            InstallerUI.Instance.SetlabelText(message);
            InstallerUI.Instance.IncrementProgressBarBy(10);
            // The && short-circuits: if the Add/Remove entry can't be written, tracker information
            // is never written and the method returns false.
            return (CreateEntry(true) && InstallTrackerInfo(true));
        }

        public bool UpgradeProcessAction()
        {
            message = InstallerResourceManager.Instance.GetResourceString("CreatingEntries");
            InstallerUI.Instance.SetlabelText(message);
            // DoProcessAction must run first because it recreates Software\MelsatiaInstall, which
            // UpdateRegistry only marks when the key is present. Its result is not used, so this
            // method returns true whatever the registry steps did.
            DoProcessAction();
            UpdateRegistry();
            InstallerUI.Instance.IncrementProgressBarBy(10);
            return true;
        }

        public bool UndoProcessAction()
        {
            message = InstallerResourceManager.Instance.GetResourceString("RemovingEntries");
            InstallerUI.Instance.SetlabelText(message);
            InstallerUI.Instance.IncrementProgressBarBy(10);
            CleanAllCURegistry();
            // As on install, a failed removal of the Uninstall entry skips removing the tracker
            // information.
            return (CreateEntry(false) && InstallTrackerInfo(false));
        }

        /// <summary>
        /// Adds the Add/Remove Programs entry when add is true, or deletes its whole subtree when
        /// false. Returns false on any exception. That includes a missing Uninstall key, because
        /// OpenSubKey then returns null. On removal it also includes a missing Melsatia subkey,
        /// because DeleteSubKeyTree without a flag throws for one.
        /// </summary>
        private bool CreateEntry(bool add)
        {
            bool success = false;
            string regkeyProgramUninstaller = "";
            RegistryKey ARPkey;


            try
            {
                Status.Instance.Log.InfoLog("Trying to create ARP entry " + add);

                ARPkey = Registry.LocalMachine;
                regkeyProgramUninstaller = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall";
                ARPkey = ARPkey.OpenSubKey(regkeyProgramUninstaller, true);

                if (add)
                {

                    // Passed as an int, so NoModify and NoRepair are stored as DWORD values of 1.
                    int DWParam = 1;
                    ARPkey = ARPkey.CreateSubKey("Melsatia");

                    ARPkey.SetValue("DisplayName", "Melsatia");
                    // Path.Combine only appends the text, so the value is the full Install.exe
                    // path followed by a space and the argument, e.g. D:\Apps\Melsatia\Install.exe
                    // uninstall, the same command the uninstall shortcut runs.
                    ARPkey.SetValue("UninstallString", Path.Combine(Status.Instance.InstallDirectory, "Install.exe uninstall"));
                    ARPkey.SetValue("NoModify", DWParam);
                    ARPkey.SetValue("NoRepair", DWParam);
                    ARPkey.SetValue("DisplayIcon", Path.Combine(Status.Instance.InstallDirectory, "melsatia.ico"));
                    ARPkey.SetValue("DisplayVersion", Status.Instance.Version);
                    ARPkey.SetValue("TargetDir", Status.Instance.InstallDirectory);
                    ARPkey.SetValue("Language", Status.Instance.OSLanguage);
                }
                else
                {
                    ARPkey.DeleteSubKeyTree("Melsatia");
                }
                // On install ARPkey has been reassigned to the Melsatia subkey by now, so that is
                // the handle closed; on removal it is the Uninstall key.
                ARPkey.Close();
            }
            catch (Exception ex)
            {
                Status.Instance.Log.ErrorLog("An exception while handling entries in " + add + " mode. Exception :" + ex.Message);
                return success;
            }
            Status.Instance.Log.InfoLog("Done proceesing ARP entries in " + add + " mode.");
            return true;
        }

        /// <summary>
        /// Writes the tracker keys when install is true and deletes them when it is false,
        /// returning whether that finished without an exception. Values are written in order. A
        /// failure part way, such as Config.xml missing or lacking a serverport entry
        /// (SelectSingleNode then returns null), keeps the values already set in the machine key
        /// and skips the current-user key.
        /// </summary>
        private bool InstallTrackerInfo(bool install)
        {
            RegistryKey trackerInfo;
            if (install)
            {
                try
                {
                    Status.Instance.Log.InfoLog("Installing tracker information.");
                    trackerInfo = Registry.LocalMachine.CreateSubKey("Software\\MelsatiaInstall");
                    trackerInfo.SetValue("BuildTracker", ConsistencyManager.Instance.Tracker);
                    trackerInfo.SetValue("TargetDir", Status.Instance.InstallDirectory);
                    trackerInfo.SetValue("Version", Status.Instance.Version);
                    // Only a fresh install asks for the welcome page; an upgrade gets
                    // ShowNewFeatures from UpdateRegistry instead.
                    if (Status.Instance.CurrentStatus == InstallStatus.INSTALL)
                    {
                        trackerInfo.SetValue("ShowWelcomePage", "1");
                    }
                    // The client's port (its Config.xml) and the token its /shutdown asks for
                    string port = new XPathDocument(Path.Combine(Status.Instance.InstallDirectory, "Config.xml")).CreateNavigator()
                        .SelectSingleNode("//add[@key='serverport']/@value").Value;
                    // StopMelsatia reads Port and Token back from this machine key to build its
                    // shutdown request, so both must be written here.
                    trackerInfo.SetValue("Port", port);
                    // A new token on every install or upgrade: 32 hex digits with no hyphens, from
                    // the N format.
                    trackerInfo.SetValue("Token", Guid.NewGuid().ToString("N"));
                    trackerInfo.Close();
                    // What the toolbar button reads: the client's port and the install folder
                    trackerInfo = Registry.CurrentUser.CreateSubKey("Software\\MelsatiaInstall");
                    trackerInfo.SetValue("Port", port);
                    trackerInfo.SetValue("TargetDir", Status.Instance.InstallDirectory);
                    trackerInfo.Close();
                }
                catch (Exception ex)
                {
                    Status.Instance.Log.ErrorLog("Error in processing trcker information :" + ex.Message);
                    return false;
                }
                Status.Instance.Log.InfoLog("Finished installing tracker information: Success");
                return true;
            }
            else
            {
                try
                {
                    Status.Instance.Log.InfoLog("Trying to delete tracker information");
                    // The current user's key too: under Mono, Registry.Users (CleanAllCURegistry) holds no users
                    Registry.CurrentUser.DeleteSubKeyTree("Software\\MelsatiaInstall", false);
                    // Unlike the current-user call above, this DeleteSubKeyTree throws when
                    // MelsatiaInstall is absent, so a repeated uninstall logs the failure and
                    // returns false.
                    trackerInfo = Registry.LocalMachine.OpenSubKey("Software", true);
                    trackerInfo.DeleteSubKeyTree("MelsatiaInstall");
                    trackerInfo.Close();
                }
                catch (Exception ex)
                {
                    Status.Instance.Log.InfoLog("Could not delete Tracker information :" + ex.Message);
                    return false;
                }
                Status.Instance.Log.InfoLog("Deleted tracker information from registry");
                return true;
            }
        }

        /// <summary>
        /// Removes the client's Run value for the current user, then deletes
        /// Software\MelsatiaInstall from every hive loaded under HKEY_USERS. Each step has its own
        /// try, so a failure on one hive or one close doesn't stop the others; errors are only
        /// logged.
        /// </summary>
        private void CleanAllCURegistry()
        {
            string regHis = @"Software\Microsoft\Windows\CurrentVersion\Run";
            try
            {
                RegistryKey hisKey = Registry.CurrentUser.OpenSubKey(regHis, true);
                // Passing false makes a missing value a no-op; a missing Run key leaves hisKey
                // null, and the resulting exception lands in the catch.
                hisKey.DeleteValue("melsatia", false);
                hisKey.Close();
            }
            catch (Exception ex)
            {
                Status.Instance.Log.ErrorLog("Error deleting startup entry:" + ex.ToString());
            }


            string subKey = @"Software\MelsatiaInstall";
            string soft = "Software";
            string[] sest = Registry.Users.GetSubKeyNames();
            string parentKey;
            RegistryKey regkey;

            foreach (string s in sest)
            {
                try
                {
                    parentKey = Path.Combine(s, subKey);
                    // Opened only to test whether the key exists. The deletion goes through the
                    // parent Software key, because DeleteSubKeyTree removes a named child of the
                    // key it is called on.
                    regkey = Registry.Users.OpenSubKey(parentKey, true);
                    if (regkey != null)
                    {
                        try
                        {
                            regkey.Close();
                        }
                        catch (Exception ex)
                        {
                            Status.Instance.Log.ErrorLog("Unable to close regkey: " + ex.ToString());
                        }
                        try
                        {
                            parentKey = Path.Combine(s, soft);
                            regkey = Registry.Users.OpenSubKey(parentKey, true);
                            if (regkey != null)
                            {
                                regkey.DeleteSubKeyTree("MelsatiaInstall");
                            }
                        }
                        catch (Exception ex)
                        {
                            Status.Instance.Log.ErrorLog("Unable to delete melsatiaInstall key: " + ex.ToString());
                        }
                        finally
                        {
                            try
                            {
                                if (regkey != null)
                                {
                                    regkey.Close();
                                }
                            }
                            catch (Exception ex)
                            {
                                Status.Instance.Log.ErrorLog("Unable to close regkey: " + ex.ToString());
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Status.Instance.Log.ErrorLog("Error opening key: " + ex.ToString());
                }
            }
        }

        /// <summary>
        /// Sets ShowNewFeatures on the machine tracker key. For the MELSATIA installer type it also
        /// removes a current-user UpgradeOn subkey. The inner try keeps a failure on the machine
        /// key from skipping the UpgradeOn step.
        /// </summary>
        private void UpdateRegistry()
        {
            try
            {
                try
                {
                    RegistryKey infoKey = Registry.LocalMachine.OpenSubKey("Software\\MelsatiaInstall", true);
                    if (infoKey != null)
                    {
                        infoKey.SetValue("ShowNewFeatures", "1");
                        infoKey.Close();
                    }
                }
                catch (Exception ex)
                {
                    Status.Instance.Log.ErrorLog("Could not update registry information :" + ex.Message);
                }
                if (Status.Instance.Type == InstallerVersion.MELSATIA)
                {
                    // Opened read-only just to see whether it exists; it is then closed and its
                    // parent reopened writable to delete it.
                    RegistryKey upgradeOnKey = Registry.CurrentUser.OpenSubKey("Software\\MelsatiaInstall\\UpgradeOn");
                    if (upgradeOnKey != null)
                    {
                        upgradeOnKey.Close();
                        RegistryKey melsatiaInstallKey = Registry.CurrentUser;

                        melsatiaInstallKey = melsatiaInstallKey.OpenSubKey("Software\\MelsatiaInstall", true);
                        melsatiaInstallKey.DeleteSubKeyTree("UpgradeOn");
                        melsatiaInstallKey.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                Status.Instance.Log.ErrorLog("Could not update registry information :" + ex.Message);
            }
        }
    }
}
