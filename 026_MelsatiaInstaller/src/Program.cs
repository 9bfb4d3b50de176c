using System;
using System.Globalization;
using System.Windows.Forms;
using Melsatia.Installer.CustomActions;
using Melsatia.Installer.Singleton;

namespace Melsatia.Installer
{
    /// <summary>
    /// Install.exe, run by the setup package once the files are in the install folder, and by the
    /// uninstall entry and shortcut as "Install.exe uninstall". It runs the custom actions in
    /// order for what Status decides: install, upgrade, or removal in reverse order.
    /// </summary>
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            using (SingleProgramInstance single = new SingleProgramInstance("Setup"))
            {
                if (!single.IsOwned)
                {
                    single.RaiseOtherProcess();
                    return;
                }
                bool uninstall = args.Length > 0 && args[0] == "uninstall";
                Status.Instance.OSLanguage = CultureInfo.CurrentUICulture.Name;
                try
                {
                    Status.Instance.Init(uninstall);
                }
                catch (Exception ex)
                {
                    Status.Instance.Log.ErrorLog("Setup stopped: " + ex.Message);
                    return;
                }
                if (Status.Instance.CurrentStatus == InstallStatus.NOACTION)
                {
                    Status.Instance.Log.InfoLog("Melsatia " + Status.Instance.Version + " is installed already");
                    return;
                }
                if (uninstall && DialogForm.Instance.ShowDialog() != DialogResult.OK)
                    return;

                IAction[] actions = { new AddRemoveSettings(), new MobilizerCustomActions(), new Shortcuts(),
                    new ContentInstallerAction(), new Toolbars(), new CleanUpAction(), new StartUpShutDownAction() };
                if (uninstall)
                    Array.Reverse(actions);
                InstallerUI.Instance.Show();
                foreach (IAction action in actions)
                {
                    try
                    {
                        bool done;
                        if (Status.Instance.CurrentStatus == InstallStatus.REMOVE)
                            done = action.UndoProcessAction();
                        else if (Status.Instance.CurrentStatus == InstallStatus.UPGRADE)
                            done = action.UpgradeProcessAction();
                        else
                            done = action.DoProcessAction();
                        if (!done)
                            Status.Instance.Log.ErrorLog(action.GetType().Name + " did not complete");
                    }
                    catch (Exception ex)
                    {
                        Status.Instance.Log.ErrorLog(action.GetType().Name + ": " + ex.ToString());
                    }
                }
                InstallerUI.Instance.Close();
                Status.Instance.Log.InfoLog("Setup done: " + Status.Instance.CurrentStatus);
            }
        }
    }
}
