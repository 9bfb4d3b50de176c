/*
 * Adds and removes the "melsatia:" URL protocol under HKEY_CLASSES_ROOT, with its open command
 * pointing at ClientLauncher.exe in the install directory. It also adds and removes a
 * "Melsatia/<version>" value under the Internet Explorer Post Platform user-agent key. Install,
 * upgrade and removal each call both helpers with a flag. A helper's error is shown to the user
 * and logged, but the action methods still return true.
 */
using System;
using System.IO;
using IWshRuntimeLibrary;
using Microsoft.Win32;
using System.Windows.Forms;
namespace Melsatia.Installer.CustomActions
{
    /// <summary>
    /// Registers the "melsatia:" URL protocol and a user-agent entry. Both install and upgrade
    /// overwrite the existing values.
    /// </summary>
    class MobilizerCustomActions:IAction
    {
        /// <summary>
        /// Registers protocol handler, uri for melsatia
        /// useragent for IE
        /// </summary>
        public bool DoProcessAction()
        {
            RegisterProtocolHandler(true);
            EditIEUserAgent(true);
            return true;
        }
        /// <summary>
        /// Upgrades protocol handler and useragent
        /// </summary>
        public bool UpgradeProcessAction()
        {
            RegisterProtocolHandler(true);
            EditIEUserAgent(true);
            return true;
        }
        /// <summary>
        /// Removal deletes the protocol key tree and the value named after the current version,
        /// using the same helpers with false.
        /// </summary>
        public bool UndoProcessAction()
        {
            RegisterProtocolHandler(false);
            EditIEUserAgent(false);
            return true;
        }
        /// <summary>
        /// register melsatia: protocol
        /// </summary>
        private bool RegisterProtocolHandler(bool install)
        {
            try
            {
                if (install)
                {
                    Status.Instance.Log.InfoLog("Installing protocol handlers");
                    // The default value and an empty "URL Protocol" value are what make Windows
                    // treat this class key as a URL scheme.
                    RegistryKey protocolKey = Registry.ClassesRoot.CreateSubKey("melsatia");
                    protocolKey.SetValue(null, "URL:Melsatia Protocol");
                    protocolKey.SetValue("URL Protocol", string.Empty);
                    RegistryKey protocolHandlerKey = Registry.ClassesRoot.CreateSubKey("melsatia\\shell\\open\\command");
                    // The command is plain string joining, e.g. "C:\Program
                    // Files\Melsatia\ClientLauncher.exe DONT_OPEN_HOME_PAGE". No %1 placeholder is
                    // included, so the clicked URL is not passed on the command line.
                    protocolHandlerKey.SetValue(null, Path.Combine(Status.Instance.InstallDirectory, "ClientLauncher.exe DONT_OPEN_HOME_PAGE"));
                    protocolHandlerKey.Close();
                    protocolKey.Close();
                    Status.Instance.Log.InfoLog("Installed Protocol handlers");

                    return true;

                }
                else
                {
                    Status.Instance.Log.InfoLog("Removing protocol handler...");
                    RegistryKey root = Registry.ClassesRoot;
                    // DeleteSubKeyTree throws when the key is absent, which lands in the catch and
                    // shows the message to the user.
                    root.DeleteSubKeyTree("melsatia");
                    root.Close();
                    Status.Instance.Log.InfoLog("Removed protocol handler..");
                    return true;
                }
            }
            catch (Exception e)
            {
                InstallerUI.Instance.ShowMessage(e.Message);
                Status.Instance.Log.ErrorLog("Could not process protocol handlers :" + e.Message);
                return false;
            }
        }



        private bool EditIEUserAgent(bool install)
        {
            try
            {
                if (install)
                {
                    Status.Instance.Log.InfoLog("Installing IE useragent..");
                    // CreateSubKey opens the key if it exists. Installing a new version adds its
                    // value beside any older "Melsatia/..." value rather than replacing it.
                    RegistryKey key = Registry.LocalMachine.CreateSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Internet Settings\\User Agent\\Post Platform");
                    // Path.Combine is used only to join strings, e.g. "Melsatia/" plus "1.2.3"
                    // gives "Melsatia/1.2.3".
                    key.SetValue(System.IO.Path.Combine("Melsatia/", Status.Instance.Version), string.Empty);
                    key.Close();
                    Status.Instance.Log.InfoLog("Installed IE useragent..");
                    return true;
                }
                else
                {
                    Status.Instance.Log.InfoLog("Removing IE useragent..");

                    // OpenSubKey returns null when the key is absent. The next call then throws,
                    // and the catch shows and logs the error.
                    RegistryKey keyLocalHost = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Internet Settings\\User Agent\\Post Platform", true);
                    // The value name must match the version recorded at install time. During
                    // removal, that version comes from the installed version.txt.
                    keyLocalHost.DeleteValue(System.IO.Path.Combine("Melsatia/", Status.Instance.Version));
                    keyLocalHost.Close();
                    Status.Instance.Log.InfoLog("Removed IE useragent..");
                    return true;
                }

            }
            catch (Exception e)
            {
                InstallerUI.Instance.ShowMessage(e.Message);
                Status.Instance.Log.ErrorLog("Could not process IE useragent :" + e.Message);
                return false;
            }
        }
    }
}
