/*
 * Installs and removes the client's browser buttons and a per-user run file. Install copies the
 * FirefoxToolbar folder into each Firefox profile's extensions folder and registers the IE toolbar
 * assemblies with regsvr32 and the GAC. It then writes run.txt and copies LanguageResources under
 * the user's application data. Uninstall reverses the browser steps in the opposite order and
 * deletes run.txt. Errors are logged per step and never change the returned true, and each browser
 * step advances the progress bar by 10.
 */
using System;
using System.IO;
using System.EnterpriseServices.Internal;
using System.Diagnostics;

namespace Melsatia.Installer.CustomActions
{
    class Toolbars : IAction
    {
        private string message = "";
        public bool DoProcessAction()
        {
            message = InstallerResourceManager.Instance.GetResourceString("InstallingCaptureButton");
            InstallerUI.Instance.SetlabelText(message);
            InstallFirefoxToolbar(true);
            InstallerUI.Instance.IncrementProgressBarBy(10);
            InstallIEToolbar(true);
            InstallerUI.Instance.IncrementProgressBarBy(10);  
            CreateRun();
            return true;
        }
        public bool UpgradeProcessAction()
        {
            // An upgrade repeats the full install, overwriting copied files and registering the
            // assemblies again.
            DoProcessAction();
            return true;
        }
        public bool UndoProcessAction()
        {
            message = InstallerResourceManager.Instance.GetResourceString("RemovingCaptureButton");
            InstallerUI.Instance.SetlabelText(message);
            InstallIEToolbar(false);
            InstallerUI.Instance.IncrementProgressBarBy(10);
            InstallFirefoxToolbar(false);
            InstallerUI.Instance.IncrementProgressBarBy(10);
            DeleteRunFile();
            return true;
        }

        /// <summary>
        /// Walks %AppData%\Mozilla\Firefox\Profiles one level at a time and does nothing if any
        /// level is missing; only profiles that already have an extensions folder are touched.
        /// </summary>
        private void InstallFirefoxToolbar(bool install)
        {
            string firefoxInstallDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Mozilla");
            try
            {
                Status.Instance.Log.InfoLog("Installing Firefox toolbar");
                if (Directory.Exists(firefoxInstallDir))
                {
                    firefoxInstallDir = Path.Combine(firefoxInstallDir, "Firefox");
                    if (Directory.Exists(firefoxInstallDir))
                    {
                        firefoxInstallDir = Path.Combine(firefoxInstallDir, "Profiles");
                        if (Directory.Exists(firefoxInstallDir))
                        {
                            string[] profileContents = Directory.GetDirectories(firefoxInstallDir);
                            for (int i = 0; i < profileContents.Length; i++)
                            {
                                // GetDirectories returns full paths, so Path.Combine returns
                                // profileContents[i] unchanged.
                                string extensionsDir = Path.Combine(firefoxInstallDir, profileContents[i]);
                                extensionsDir = Path.Combine(extensionsDir, "extensions");
                                if (Directory.Exists(extensionsDir))
                                {
                                    if (install)
                                        CopyDirectory(Path.Combine(Status.Instance.InstallDirectory, "FirefoxToolbar"), extensionsDir);
                                    else if (Directory.Exists(Path.Combine(extensionsDir, "button@melsatia.com")))
                                        Directory.Delete(Path.Combine(extensionsDir, "button@melsatia.com"), true);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Status.Instance.Log.ErrorLog("Could not install firebox button" + ex.Message);
            }
        }


        /// <summary>
        /// Removes the run.txt that CreateRun writes; a missing file is skipped.
        /// </summary>
        private void DeleteRunFile()
        {
            string dataFilePath = string.Empty;
            try
            {
                dataFilePath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                dataFilePath = Path.Combine(dataFilePath, "Melsatia");

                dataFilePath = Path.Combine(dataFilePath, "run.txt");
                if (File.Exists(dataFilePath))
                {
                    File.Delete(dataFilePath);
                }
            }
            catch (Exception ex)
            {
                Status.Instance.Log.ErrorLog("Could not delete runfile :" + ex.ToString());
            }
        }
        /// <summary>
        /// Acts only when MelsatiaToolbarHandlers.dll exists in the install's IEToolbar folder. One
        /// Process object runs regsvr32 from the system directory, with /s to register silently or
        /// /u /s to unregister, and each run is waited on before the next step.
        /// </summary>
        private void InstallIEToolbar(bool install)
        {
            string toolbarAssemblyPath = Path.Combine(Status.Instance.InstallDirectory, "IEToolbar");
            toolbarAssemblyPath = Path.Combine(toolbarAssemblyPath, "MelsatiaToolbarHandlers.dll");

            string htmlParserAssemblyPath = Path.Combine(Status.Instance.InstallDirectory, "IEToolbar");
            htmlParserAssemblyPath = Path.Combine(htmlParserAssemblyPath, "Interop.SHDocVw.dll");

            string processorAssemblyPath = Path.Combine(Status.Instance.InstallDirectory, "IEToolbar");
            processorAssemblyPath = Path.Combine(processorAssemblyPath, "ToolbarProcessor.dll");

            string mshtmlAssemblyPath = Path.Combine(Status.Instance.InstallDirectory, "IEToolbar");
            mshtmlAssemblyPath = Path.Combine(mshtmlAssemblyPath, "Microsoft.mshtml.dll");

            string path = Path.Combine(Environment.SystemDirectory, "regsvr32.exe");

            if (File.Exists(toolbarAssemblyPath))
            {
                try
                {
                    Status.Instance.Log.InfoLog("Installing IE toolbar");
                    // Made here, in the try: Mono's Publish throws from its constructor.
                    Publish RegTlb = new Publish();
                    Process proc = new Process();
                    proc.StartInfo.FileName = path;
                    if (install)
                    {
                        try
                        {
                            // ToolbarProcessor.dll is registered first, and its exit is awaited
                            // before the two managed assemblies are added to the GAC and
                            // registered.
                            proc.StartInfo.Arguments = string.Format("/s \"{0}\"", processorAssemblyPath);
                            proc.StartInfo.CreateNoWindow = true;
                            proc.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                            proc.Start();
                            proc.WaitForExit();

                            RegTlb.GacInstall(toolbarAssemblyPath);
                            RegTlb.RegisterAssembly(toolbarAssemblyPath);

                            RegTlb.GacInstall(htmlParserAssemblyPath);
                            RegTlb.RegisterAssembly(htmlParserAssemblyPath);
                        }
                        catch (Exception ex)
                        {
                            Status.Instance.Log.ErrorLog("Error registering " + ex.ToString());
                        }

                        // Runs even if registration failed. Microsoft.mshtml.dll is copied into
                        // Program Files\Internet Explorer, but an existing file there is never
                        // replaced.
                        string ProgramFilesLocation = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
                        ProgramFilesLocation = Path.Combine(ProgramFilesLocation, "Internet Explorer");
                        ProgramFilesLocation = Path.Combine(ProgramFilesLocation, Path.GetFileName(mshtmlAssemblyPath));
                        if (!File.Exists(ProgramFilesLocation))
                            File.Copy(mshtmlAssemblyPath, ProgramFilesLocation);
                    }
                    else
                    {
                        // Removal runs in reverse: the managed assemblies are unregistered and
                        // removed from the GAC, then ToolbarProcessor.dll is unregistered. An
                        // error here has no inner catch, so it reaches the outer one, which also
                        // shows it to the user.
                        RegTlb.UnRegisterAssembly(toolbarAssemblyPath);
                        RegTlb.GacRemove(toolbarAssemblyPath);
                        RegTlb.UnRegisterAssembly(htmlParserAssemblyPath);
                        RegTlb.GacRemove(htmlParserAssemblyPath);

                        proc.StartInfo.Arguments = string.Format("/u /s \"{0}\"", processorAssemblyPath);
                        proc.StartInfo.CreateNoWindow = true;
                        proc.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                        proc.Start();
                        proc.WaitForExit();
                    }
                }
                catch (Exception ex)
                {
                    Status.Instance.Log.ErrorLog("Could not install IE toolbar :" + ex.Message);
                    InstallerUI.Instance.ShowMessage(ex.Message);
                }
            }
        }

        /// <summary>
        /// Copies Src into Dst recursively, creating Dst and any subfolders and overwriting
        /// existing files; a missing Src throws to the caller.
        /// </summary>
        private void CopyDirectory(string Src, string Dst)
        {
            if (!Directory.Exists(Dst))
                Directory.CreateDirectory(Dst);

            string[] files = Directory.GetFileSystemEntries(Src);
            foreach (string element in files)
            {
                if (Directory.Exists(element))
                    CopyDirectory(element, Path.Combine(Dst, Path.GetFileName(element)));
                else
                    File.Copy(element, Path.Combine(Dst, Path.GetFileName(element)), true);
            }
        }

        /// <summary>
        /// Two independent steps, each in its own try, so a failed run.txt does not stop the
        /// language copy.
        /// </summary>
        private void CreateRun()
        {
            string dataFilePath;

            try
            {
                dataFilePath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                dataFilePath = Path.Combine(dataFilePath, "Melsatia");
                dataFilePath = Path.Combine(dataFilePath, "run.txt");
                string startupShortCutPath = "Melsatia_Startup.lnk";

                string temp = dataFilePath;
                Directory.CreateDirectory(Path.GetDirectoryName(temp));

                // The file is overwritten with two lines: a fixed port value, then the full path
                // of the startup link from Shortcuts.MakeShortcuts. For example, an install in
                // D:\Apps\Melsatia gives D:\Apps\Melsatia\Melsatia_Startup.lnk.
                StreamWriter sw = new StreamWriter(temp);
                if (sw != null)
                {
                    string port = "9766";
                    sw.WriteLine(port);
                    sw.WriteLine(Path.Combine(Status.Instance.InstallDirectory, startupShortCutPath));
                    sw.Flush();
                    sw.Close();
                }
            }
            catch (Exception ex)
            {
                Status.Instance.Log.ErrorLog("Could nor create run file :" + ex.Message);
            }
            try
            {
                dataFilePath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                dataFilePath = Path.Combine(dataFilePath, "Melsatia");

                // CleanUpAction.CleanLanguageResources deletes this copy on uninstall.
                CopyDirectory(Path.Combine(Status.Instance.InstallDirectory, "LanguageResources"), Path.Combine(dataFilePath, "LanguageResources"));
            }
            catch (Exception ex)
            {
                Status.Instance.Log.ErrorLog("Could not copy language resources :" + ex.ToString());
            }
        }
    }
}
