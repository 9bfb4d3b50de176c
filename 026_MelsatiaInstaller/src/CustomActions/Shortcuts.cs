/*
 * Creates and removes the client's shortcuts through the Windows Script Host shell object, finding
 * shell folders with SHGetSpecialFolderPath. MakeShortcuts puts a launch link and a localized
 * uninstall link in a Melsatia folder, and a startup link and a launch link in the install folder.
 * It then copies that launch link to a second shell folder. CleanupShortcuts removes the same set
 * plus a link in the user's Startup folder. The startup link's path is what Toolbars.CreateRun
 * records in run.txt.
 */
using System;
using System.Text;
using System.IO;
using IWshRuntimeLibrary;
using System.Runtime.InteropServices;

namespace Melsatia.Installer.CustomActions
{
    class Shortcuts : IAction
    {
        /// <summary>
        /// Writes the path of the shell folder chosen by nFolder into the caller's StringBuilder;
        /// callers here allocate 250 characters for it, and the returned int is not examined.
        /// </summary>
        [DllImport("Shell32.dll")]
        public static extern int SHGetSpecialFolderPath(IntPtr hwndOwner, StringBuilder lpszPath, int nFolder, int fCreate);
        private string message = "";

        public bool DoProcessAction()
        {
            MakeShortcuts();
            return true;            
        }
        public bool UpgradeProcessAction()
        {
            MakeShortcuts();
            return true;
        }
        public bool UndoProcessAction()
        {
            CleanupShortcuts();
            return true;
        }

        /// <summary>
        /// Every shortcut is made inside one try, so the first failure skips the remaining ones and
        /// is logged and shown to the user; the progress bar advances by 10 either way.
        /// </summary>
        private void MakeShortcuts()
        {
            Status.Instance.Log.InfoLog("Creating shortcuts...");
            message = InstallerResourceManager.Instance.GetResourceString("CreatingShortcuts");
            InstallerUI.Instance.SetlabelText(message);

            try
            {
                StringBuilder sb = new StringBuilder(250);
                string theShortcutItem = string.Empty;

                WshShellClass wsret = new WshShellClass();

                //create Windows' Start Menu shortcut
                SHGetSpecialFolderPath(IntPtr.Zero, sb, 0x17, 0);
                theShortcutItem = sb.ToString();
                // The Melsatia subfolder is created when missing so both links below have a folder
                // to be saved into.
                theShortcutItem = Path.Combine(theShortcutItem, "Melsatia");

                if (!Directory.Exists(theShortcutItem))
                    Directory.CreateDirectory(theShortcutItem);

                theShortcutItem = Path.Combine(theShortcutItem, "Melsatia.lnk");

                IWshShortcut shortcut = (IWshShortcut)wsret.CreateShortcut(theShortcutItem);
                shortcut.TargetPath = Path.Combine(Status.Instance.InstallDirectory, "MelsatiaClient.exe");
                shortcut.IconLocation = Path.Combine(Status.Instance.InstallDirectory, "melsatia.ico");
                shortcut.WorkingDirectory = Status.Instance.InstallDirectory;
                shortcut.Save();

                // sb still holds the folder from the first lookup, so the uninstall link lands in
                // the same Melsatia subfolder. Its file name comes from the UninstallMelsatia
                // resource, so it follows the install language.
                theShortcutItem = sb.ToString();
                theShortcutItem = Path.Combine(theShortcutItem, "Melsatia");
                theShortcutItem = Path.Combine(theShortcutItem, InstallerResourceManager.Instance.GetResourceString("UninstallMelsatia") + ".lnk");

                IWshShortcut shortcutUninstall = (IWshShortcut)wsret.CreateShortcut(theShortcutItem);
                shortcutUninstall.TargetPath = Path.Combine(Status.Instance.InstallDirectory, "Install.exe");
                shortcutUninstall.Arguments = "uninstall";
                shortcutUninstall.IconLocation = Path.Combine(Status.Instance.InstallDirectory, "msiexec.ico");
                shortcutUninstall.Save();

                //create startup shortcut

                theShortcutItem = Status.Instance.InstallDirectory;
                // Saved in the install folder, not a shell folder, and the only link that passes
                // DONT_OPEN_HOME_PAGE to the client.
                theShortcutItem = Path.Combine(theShortcutItem, "Melsatia_Startup.lnk");

                shortcut = (IWshShortcut)wsret.CreateShortcut(theShortcutItem);
                shortcut.TargetPath = Path.Combine(Status.Instance.InstallDirectory, "MelsatiaClient.exe");
                shortcut.IconLocation = Path.Combine(Status.Instance.InstallDirectory, "melsatia.ico");
                shortcut.WorkingDirectory = Status.Instance.InstallDirectory;
                shortcut.Arguments = "DONT_OPEN_HOME_PAGE";
                shortcut.Save();

                //create desktop shortcut
                SHGetSpecialFolderPath(IntPtr.Zero, sb, 0x19, 0);

                // The second lookup has overwritten sb, yet the link is first saved as
                // Melsatia.lnk in the install folder. It is then copied into the folder now in sb,
                // replacing any existing copy; CleanupShortcuts deletes both files.
                theShortcutItem = Status.Instance.InstallDirectory;
                theShortcutItem = Path.Combine(theShortcutItem, "Melsatia.lnk");

                shortcut = (IWshShortcut)wsret.CreateShortcut(theShortcutItem);
                shortcut.TargetPath = Path.Combine(Status.Instance.InstallDirectory, "MelsatiaClient.exe");
                shortcut.IconLocation = Path.Combine(Status.Instance.InstallDirectory, "melsatia.ico");
                shortcut.WorkingDirectory = Status.Instance.InstallDirectory;
                shortcut.Save();

                File.Copy(theShortcutItem, Path.Combine(sb.ToString(), "Melsatia.lnk"), true);

            }
            catch (Exception ex)
            {
                Status.Instance.Log.ErrorLog("Could not create all shortcuts :" + ex.Message);
                InstallerUI.Instance.ShowMessage(ex.Message);
            }
            InstallerUI.Instance.IncrementProgressBarBy(10);
        }


        /// <summary>
        /// Each removal has its own try, so a missing or locked item is logged and shown without
        /// stopping the others. A missing item is turned into an exception so it is reported the
        /// same way. The progress bar advances only if no error reaches the outer catch.
        /// </summary>
        private void CleanupShortcuts()
        {
            try
            {
                StringBuilder sb = new StringBuilder(250);

                Status.Instance.Log.InfoLog("Cleaning up all the shortcuts.....");

                message = InstallerResourceManager.Instance.GetResourceString("RemovingShortcuts");
                InstallerUI.Instance.SetlabelText(message);


                SHGetSpecialFolderPath(IntPtr.Zero, sb, 0x17, 0);
                string theShortcutItem = sb.ToString();
                theShortcutItem = Path.Combine(theShortcutItem, "Melsatia");

                try
                {
                    // Deleting the folder recursively removes the launch and uninstall links
                    // together.
                    if (Directory.Exists(theShortcutItem))
                        Directory.Delete(theShortcutItem, true);
                    else
                        throw (new Exception("Shortcut Directory not found " + theShortcutItem));
                }
                catch (Exception ex)
                {
                    Status.Instance.Log.ErrorLog("Could not delete shortcut " + theShortcutItem + " got :" + ex.Message);
                    InstallerUI.Instance.ShowMessage(ex.Message);
                }

                //delete desktop shortcut

                SHGetSpecialFolderPath(IntPtr.Zero, sb, 0x19, 0);
                theShortcutItem = sb.ToString();
                theShortcutItem = Path.Combine(theShortcutItem, "Melsatia.lnk");

                try
                {
                    if (File.Exists(theShortcutItem))
                        File.Delete(theShortcutItem);
                    else
                        throw (new Exception("Shortcut Directory not found " + theShortcutItem));
                }
                catch (Exception ex)
                {
                    Status.Instance.Log.ErrorLog("Could not delete shortcut " + theShortcutItem + " got :" + ex.Message);
                    InstallerUI.Instance.ShowMessage(ex.Message);
                }

                //delete install directory shortcut

                theShortcutItem = Path.Combine(Status.Instance.InstallDirectory, "Melsatia.lnk");

                try
                {
                    if (File.Exists(theShortcutItem))
                        File.Delete(theShortcutItem);
                    else
                        throw (new Exception("Shortcut Directory not found " + theShortcutItem));
                }
                catch (Exception ex)
                {
                    Status.Instance.Log.ErrorLog("Could not delete shortcut " + theShortcutItem + " got :" + ex.Message);
                    InstallerUI.Instance.ShowMessage(ex.Message);
                }

                //delete startup shortcut

                theShortcutItem = Path.Combine(Status.Instance.InstallDirectory, "Melsatia_Startup.lnk");

                try
                {
                    if (File.Exists(theShortcutItem))
                        File.Delete(theShortcutItem);
                    else
                        throw (new Exception("Shortcut Directory not found " + theShortcutItem));
                }
                catch (Exception ex)
                {
                    Status.Instance.Log.ErrorLog("Could not delete shortcut " + theShortcutItem + " got :" + ex.Message);
                    InstallerUI.Instance.ShowMessage(ex.Message);
                }

                // Removes melsatia.lnk from the current user's Startup folder when one is there.
                theShortcutItem = Environment.GetFolderPath(Environment.SpecialFolder.Startup);
                theShortcutItem = Path.Combine(theShortcutItem, "melsatia.lnk");

                try
                {
                    if (File.Exists(theShortcutItem))
                        File.Delete(theShortcutItem);
                    else
                        throw (new Exception("Shortcut Directory not found " + theShortcutItem));
                }
                catch (Exception ex)
                {
                    Status.Instance.Log.ErrorLog("Could not delete shortcut " + theShortcutItem + " got :" + ex.Message);
                    InstallerUI.Instance.ShowMessage(ex.Message);
                }

                InstallerUI.Instance.IncrementProgressBarBy(10);
            }
            catch (Exception ex)
            {
                Status.Instance.Log.ErrorLog("Could not delete shortcuts :" + ex.Message);
                InstallerUI.Instance.ShowMessage(ex.Message);
            }
        }

    }
}
