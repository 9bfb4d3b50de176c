/*
 * Stops the running client and deletes its data on uninstall; install and upgrade do nothing here.
 * StopMelsatia finds the client process and asks it to shut down through a local HTTP request. The
 * request uses the Port and Token that AddRemoveSettings.InstallTrackerInfo writes under the
 * machine key; the method then waits for the process to exit and kills it on timeout or failure.
 * RemoveAppData then deletes the tracker key during removal and, unless the dialog checkbox is
 * ticked, the client's data folders. Last it deletes any folder named in content.txt.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Net;
using System.Windows.Forms;
using Microsoft.Win32 ;
using System.Xml.XPath;
using System.Threading;

namespace Melsatia.Installer.CustomActions
{
    class StartUpShutDownAction:IAction
    {
        private string message = "";

        public bool DoProcessAction()
        {
            return true;
        }

        public bool UpgradeProcessAction()
        {
            return true;
        }

        public bool UndoProcessAction()
        {
            // Stopping runs first, so the client is no longer running while RemoveAppData deletes
            // its folders.
            StopMelsatia();
            RemoveAppData();
            return true;
        }

        /// <summary>
        /// Launches the installed client without a window, passing the install language as its
        /// argument; the progress bar advances only if the start succeeds.
        /// </summary>
        private void StartMelsatia()
        {
            try
            {
                Status.Instance.Log.InfoLog("Starting Melsatia");
                message = InstallerResourceManager.Instance.GetResourceString("InstallingMelsatia");
                InstallerUI.Instance.SetlabelText(message);
                Process proc = new Process();
                proc.StartInfo.FileName = Path.Combine(Status.Instance.InstallDirectory, "MelsatiaClient.exe");
                proc.StartInfo.Arguments = Status.Instance.Language;
                proc.StartInfo.WorkingDirectory = Status.Instance.InstallDirectory;
                proc.StartInfo.CreateNoWindow = true;
                proc.Start();
                InstallerUI.Instance.IncrementProgressBarBy(10);
            }
            catch (Exception ex)
            {
                Status.Instance.Log.ErrorLog("Could not start melsatia :" + ex.Message);
            }
        }

        private void StopMelsatia()
        {
            Status.Instance.Log.InfoLog("Stopping Melsatia");
            // The fallback scan below runs only when no process carries this name.
            Process[] wbProcs = Process.GetProcessesByName("MelsatiaClient");
            // Under Mono the client runs as mono: it is the process that has this install's MelsatiaClient.exe loaded
            if (wbProcs.Length == 0)
                wbProcs = Array.FindAll(Process.GetProcesses(), p =>
                {
                    // Each line of /proc/<pid>/maps ends with the mapped file's path, so the
                    // trailing newline matches this install's exact MelsatiaClient.exe and not,
                    // for example, MelsatiaClient.exe.config.
                    try { return File.ReadAllText("/proc/" + p.Id + "/maps").Contains(Path.Combine(Status.Instance.InstallDirectory, "MelsatiaClient.exe") + "\n"); }
                    catch (Exception) { return false; } // not Linux, ended, or not ours to read
                });
            if (wbProcs.Length > 0)
            {
                DialogResult result = DialogResult.OK;
                if (result == DialogResult.OK)
                {
                    // Processes are handled one at a time; one that has already exited is skipped.
                    for (int i = 0; i < wbProcs.Length; i++)
                    {
                        if (!wbProcs[i].HasExited)
                        {
                            try
                            {
                                // A missing tracker key leaves srvKey null, and the resulting
                                // exception goes to the catch, which kills the process instead.
                                RegistryKey srvKey = Registry.LocalMachine.OpenSubKey("Software\\MelsatiaInstall");
                                string port = srvKey.GetValue("Port") as string;
                                string token = srvKey.GetValue("Token") as string;
                                srvKey.Close();

                                string requestGenerator = "http://127.0.0.1:";
                                requestGenerator += port;
                                requestGenerator += "/melsatia/e29f1fe6/shutdown?token=";
                                requestGenerator += token;

                                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(requestGenerator);

                                request.Method = "GET";

                                HttpWebResponse response = (HttpWebResponse)request.GetResponse();

                                StreamReader reader = new StreamReader(response.GetResponseStream());

                                string responseFromServer;

                                // The reply is read to the end and discarded.
                                do
                                {
                                    responseFromServer = reader.ReadLine();
                                } while (responseFromServer != null);

                                reader.Close();

                                // Polls every 200 ms. Once 120000 ms (600 polls) have passed, each
                                // further poll calls Kill until the process is seen as exited.
                                int counter = 0;
                                while (!wbProcs[i].HasExited)
                                {
                                    Thread.Sleep(200);
                                    counter += 200;
                                    if (counter >= 120000)
                                    {
                                        wbProcs[i].Kill();
                                    }
                                }

                            }
                            catch (Exception ex)
                            {
                                // Any failure, such as no tracker key or no answer on the port,
                                // ends the client by force.
                                if (!wbProcs[i].HasExited)
                                    wbProcs[i].Kill();
                                Status.Instance.Log.ErrorLog("Killing Melsatia :" + ex.Message);
                            }
                        }
                    }
                }
            }
        }
        private void RemoveAppData()
        {
            string startupFolder = Status.Instance.InstallDirectory;

            Status.Instance.Log.InfoLog("Removing Appdata");

            if (Status.Instance.CurrentStatus == InstallStatus.REMOVE)
            {
                try
                {
                    RegistryKey uninstallerRegKey = Registry.LocalMachine;
                    uninstallerRegKey = uninstallerRegKey.OpenSubKey("Software", true);
                    // DeleteSubKeyTree throws if the key is already gone, for example after
                    // AddRemoveSettings removed it; that only logs an error.
                    uninstallerRegKey.DeleteSubKeyTree("MelsatiaInstall");
                }
                catch (Exception)
                {
                    Status.Instance.Log.ErrorLog("Error removing MelsatiaInstall key");
                }
            }

            if (!DialogForm.Instance.CheckBoxResult())
            {
                try
                {
                    message = InstallerResourceManager.Instance.GetResourceString("DeletingContent");
                    InstallerUI.Instance.SetlabelText(message);
                    string dataFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Melsatia");

                    string configFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Melsatia");
                    configFilePath = Path.Combine(configFilePath, "Database");
                    configFilePath = Path.Combine(configFilePath, "db.xml");

                    // With a db.xml present, only the folders named by its DataPath elements are
                    // deleted and the Melsatia folder itself stays. Without db.xml the whole
                    // Melsatia folder under application data is removed.
                    if (File.Exists(configFilePath))
                    {
                        XPathDocument doc = new XPathDocument(configFilePath);
                        if (doc != null)
                        {
                            XPathNavigator navigator = doc.CreateNavigator();
                            XPathExpression exp = navigator.Compile("//DataPath");
                            XPathNodeIterator Iterator = navigator.Select(exp);
                            bool dataFileFound = false;
                            // One retry budget serves the whole list: at most 10 one-second waits
                            // in total. A failing entry is retried without advancing the iterator,
                            // so if the first path stays locked for 3 s, 7 retries remain for
                            // later entries. Once the budget is spent, each failing entry is
                            // logged and skipped.
                            int lockingCounter = 0;
                            try
                            {
                                dataFileFound = Iterator.MoveNext();
                            }
                            catch (Exception ex)
                            {
                                Status.Instance.Log.ErrorLog("Error parsing db.xml" + ex.Message);
                            }
                            while (Iterator != null && dataFileFound)
                            {
                                try
                                {
                                    string dataPath = Iterator.Current.Value;

                                    if (Directory.Exists(dataPath))
                                    {
                                        Status.Instance.Log.InfoLog("Deleting :" + dataPath);
                                        Directory.Delete(dataPath, true);
                                    }
                                    else
                                    {
                                        Status.Instance.Log.InfoLog("Data Path not found : " + dataPath);
                                    }
                                    dataFileFound = Iterator.MoveNext();
                                }
                                catch (Exception ex)
                                {
                                    Status.Instance.Log.ErrorLog("Error Deleting Appdata :" + ex.Message);
                                    if (lockingCounter < 10)
                                    {
                                        Status.Instance.Log.ErrorLog("Waiting for lock to be released");
                                        Thread.Sleep(1000);
                                        lockingCounter++;
                                        continue;
                                    }
                                    Status.Instance.Log.ErrorLog("Given up trying to delete file :" + ex.ToString());
                                    dataFileFound = Iterator.MoveNext();
                                    continue;
                                }
                            }
                            InstallerUI.Instance.IncrementProgressBarBy(10); //as weve finished deleting stuff the pb moves forward 10%
                        }
                    }
                    else if (Directory.Exists(dataFilePath))
                    {
                        Directory.Delete(dataFilePath, true);

                    }
                }
                catch (Exception ex)
                {
                    Status.Instance.Log.ErrorLog("Error Deleting MelsatiaPath Appdata :" + ex.Message);
                }
            }


            if (File.Exists(Path.Combine(startupFolder, "content.txt")))
            {
                try
                {
                    StreamReader sr = new StreamReader(Path.Combine(startupFolder, "content.txt"));
                    // Only the first line is used, trimmed, as a folder to delete recursively; an
                    // empty file makes ReadLine return null and the error is logged.
                    string targetDir = sr.ReadLine().Trim();
                    if (Directory.Exists(targetDir))
                    {
                        Directory.Delete(targetDir, true);
                    }
                    // The reader must be closed before the delete, since an open handle on Windows
                    // keeps content.txt from being deleted.
                    sr.Close();
                    File.Delete(Path.Combine(startupFolder, "content.txt"));
                }
                catch (Exception ex)
                {
                    Status.Instance.Log.ErrorLog("Error in RemoveAppData: " + ex.ToString());
                }
            }
        }
    }
}
