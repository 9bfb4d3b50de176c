/*
 * Deletes folders the installer leaves behind. Install and upgrade remove the Melsatia\Installer
 * folder under the temp directory. Uninstall removes the LanguageResources copy that
 * Toolbars.CreateRun places under the user's application data. Both helpers return false after
 * logging an exception, but the action methods return true regardless.
 */
using System;
using System.IO;

namespace Melsatia.Installer.CustomActions
{
    class CleanUpAction : IAction
    {
        public bool DoProcessAction()
        {
            CleanUp();
            return true;
        }
        public bool UpgradeProcessAction()
        {
            CleanUp();
            return true;
        }
        public bool UndoProcessAction()
        {
            CleanLanguageResources();
            return true;
        }
     
        public bool CleanLanguageResources()
        {
            try
            {
                string theShortcutItem = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Melsatia\\LanguageResources");
                if (Directory.Exists(theShortcutItem))
                    Directory.Delete(theShortcutItem, true);
                return true;
            }
            catch (Exception ex)
            {
                Status.Instance.Log.ErrorLog("CleanUp Language Resources Failed: " + ex.ToString());
                return false;
            }
        }

        public bool CleanUp()
        {
            try
            {
                // If the temp variable is unset, GetEnvironmentVariable returns null and
                // Path.Combine throws, which ends in the catch.
                string theShortcutItem = Path.Combine(Environment.GetEnvironmentVariable("temp"), "Melsatia\\Installer");
                if (Directory.Exists(theShortcutItem))
                    Directory.Delete(theShortcutItem, true);
                return true;
            }
            catch (Exception ex)
            {
                Status.Instance.Log.ErrorLog("CleanUpACtion Failed: " + ex.ToString());
                return false;
            }
        }
    }
}
