/*
 * Installs, launches and uninstalls an application on a connected device, and reports progress to
 * listeners through started, progress, completed and exception events. installMelsatia writes a
 * language description XML to a local temp folder and, when a started listener exists, counts the
 * files to be copied so that event can report a total. It then clears the old device directory and
 * copies the installer tree and the language resources listed in ListOfFiles.xml through the
 * shared Device object. installMelsatia begins a vital operation on the device and leaves it open;
 * addAllRegistryKeys registers the install path and ends it. unInstallMelsatia stops the
 * application and removes shortcuts, the install directory and registry settings, returning false
 * and raising the exception event on failure.
 */
#region

using OpenNETCF.Desktop.Communication;
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Xml;
using log4net;
using Melsatia.Installer;
using Melsatia.LanguageSetting;
using Melsatia.Utilities;

#endregion

namespace DeviceManager
{
    public class DeviceInstaller
    {
        #region Events

        private event InstallStartedEvent onInstallStartedEvent;

        /// <summary>
        /// Public subscription point for the started event; the handler receives the total number
        /// of progress ticks the install expects. The add and remove accessors are Synchronized, so
        /// they lock on this instance while changing the handler list.
        /// </summary>
        public event InstallStartedEvent installStartedEvent
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                onInstallStartedEvent += value;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                onInstallStartedEvent -= value;
            }
        }

        private event InstallProgressEvent onInstallProgressEvent;

        /// <summary>
        /// Progress subscribers are not invoked from this class directly; copyMelsatiaFiles turns
        /// their invocation list into an array that the device copy methods receive.
        /// </summary>
        public event InstallProgressEvent installProgressEvent
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                onInstallProgressEvent += value;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                onInstallProgressEvent -= value;
            }
        }

     
        private event InstallCompletedEvent onInstallCompletedEvent;

        /// <summary>
        /// Raised only at the end of installMelsatia, after every copy step has succeeded without
        /// an exception.
        /// </summary>
        public event InstallCompletedEvent installCompletedEvent
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                onInstallCompletedEvent += value;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                onInstallCompletedEvent -= value;
            }
        }

        private event InstallExceptionEvent onInstallExceptionEvent;

        /// <summary>
        /// Raised on every failure path of install and uninstall, and also when uninstall finds a
        /// connected device with the application installed that is not connected by RAPI.
        /// </summary>
        public event InstallExceptionEvent installExceptionEvent
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                onInstallExceptionEvent += value;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                onInstallExceptionEvent -= value;
            }
        }

        #endregion

        #region INSTANCE VARIABLES
        private static String m_strInstallationDir = @"DeviceInstaller\POCKETPCSDK2003\arm\";
        private static String m_strInstallationFiles = m_strInstallationDir + DeviceConstants.WELRARIO_DIR + @"\InstallationFiles.xml";
        private const string LIST_OF_FILE_XML = "ListOfFiles.xml";
        private const string LANGUAGE_XML = "DeviceLanguage.xml";
        private const string DEVICE = "DEVICE";
        /// <summary>
        /// Any '%' left in a destination after the known tokens are replaced marks it as still
        /// holding a placeholder. Replacement is case sensitive, so "%AppData%" would not match
        /// APPDATA and the entry would stay unresolved.
        /// </summary>
        private const string SPECIAL_CHAR = "%";
        private const string APPDATA = "%appdata%";
        private const string CULTURE_INFO = "%cultureinfo%";
        /// <summary>
        /// Stands for "every subdirectory at this point"; the copy is repeated once for each
        /// directory found there.
        /// </summary>
        private const string ALL_FOLDER = "%all%";
        private const string DEVICE_TARGET_DIR = "%devicetargetdir%";

        /// <summary>
        /// Install folder on the device, fixed at construction from the device's program files
        /// folder; used by install, shortcut creation, deleteDir and registration.
        /// </summary>
        private string installPath;
        private int noOfFiles;
        private Hashtable installFiles;
        private bool stopInstaller;
        private Device device = null;
        #endregion

        private enum FileType : int
        {
            Melsatia = 0,
            System = 1,
            Directory = 2
        }

        /// <summary>
        /// Logger named after the declaring type, shared by all instances.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Lets a caller check whether this installer was built for a given device, comparing with
        /// the == operator of Device.
        /// </summary>
        public bool sameDevice(Device d)
        {
            if (device == d) return true;
            return false;
        }

        public DeviceInstaller(Device device)
        {
            this.device = device;
            // Computed once, so a later change in the device's program files folder is not seen by
            // this instance.
            this.installPath = Path.Combine(device.getDeviceProgramFilesFolderPath(), DeviceConstants.WELRARIO_DIR);
        }

        private void initialize()
        {
        }

        /// <summary>
        /// Writes DeviceLanguage.xml into clientInstallPath, creating the folder if needed. The
        /// file holds the current language, culture code and encoding as one line, for example
        /// &lt;languageinformation&gt;&lt;language&gt;…&lt;/language&gt;&lt;languageculture&gt;…&lt;/languageculture&gt;&lt;languageencoding&gt;…&lt;/languageencoding&gt;&lt;/languageinformation&gt;.
        /// </summary>
        private void createLanguageXml(string clientInstallPath)
        {
            string cultureInfo = LanguageOptions.GetLanguageCountryCode();
            string currentCultureName = LanguageOptions.GetLanguage();
            string encoding = LanguageOptions.GetEncoding();

            string languageInfoFile = Path.Combine(clientInstallPath, LANGUAGE_XML);

            if (!Directory.Exists(clientInstallPath))
            {
                Directory.CreateDirectory(clientInstallPath);
            }

            StringBuilder languageInfoBuilder = new StringBuilder();
            languageInfoBuilder.Append("<languageinformation>");
            languageInfoBuilder.Append("<language>" + currentCultureName + "</language>");
            languageInfoBuilder.Append("<languageculture>" + cultureInfo + "</languageculture>");
            languageInfoBuilder.Append("<languageencoding>" + encoding + "</languageencoding>");
            languageInfoBuilder.Append("</languageinformation>");

            // FileMode.Create replaces any file left from an earlier install.
            FileStream fs = new FileStream(languageInfoFile, FileMode.Create, FileAccess.Write);

            // Encoding.UTF8.GetBytes writes no byte order mark, so the file starts directly with
            // the root element.
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(languageInfoBuilder.ToString());

            fs.Write(bytes, 0, bytes.Length);

            fs.Close();
        }

        /// <summary>
        /// Copies, or only counts, the language resources for the culture currently selected in
        /// LanguageOptions; a false result is logged here with that culture and passed back to the
        /// caller.
        /// </summary>
        public bool CopyResources(string clientXmlFilePath, string deviceInstallPath, InstallProgressEvent[] delegateList, bool onlyFilecount, ref int filecount)
        {
            string languageCultureInfo = LanguageOptions.GetLanguageCountryCode();
            bool copySuccess = CopyLanguageSpecificResources(languageCultureInfo, clientXmlFilePath, deviceInstallPath, delegateList, onlyFilecount, ref filecount);
            if (!copySuccess)
            {
                log.Error("Error in copying language resouces of culture " + languageCultureInfo);
            }
            return copySuccess;
        }

        /// <summary>
        /// Reads ListOfFiles.xml from the language resource directory and handles each file entry
        /// of type DEVICE. With onlyFilecount true nothing is copied and filecount is raised by the
        /// number of files that would be copied; otherwise each entry is copied to its resolved
        /// destination. Returns false if the list file is missing, an entry fails, or an exception
        /// occurs.
        /// </summary>
        public bool CopyLanguageSpecificResources(string languageCultureInfo, string clientXmlFilePath, string deviceInstallPath, InstallProgressEvent[] delegateList, bool onlyFilecount, ref int filecount)
        {
            //Language setting

            string deviceResourcesDir = LanguageOptions.GetLanguageResourceDir();

            string resourceFile = Path.Combine(deviceResourcesDir, LIST_OF_FILE_XML);
            bool copySuccess = true;


            try
            {
                XmlDocument doc = new XmlDocument();

                // A missing list returns false at once, leaving filecount unchanged and skipping
                // the language XML copies at the end.
                if (File.Exists(resourceFile) == false)
                {
                    return false;
                }

                doc.Load(resourceFile);
                XmlElement xmlInstallationFiles = doc.DocumentElement;

                foreach (XmlNode n in xmlInstallationFiles.ChildNodes)
                {
                    XmlElement e = n as XmlElement;
                    // The element name is compared case insensitively, but the type attribute must
                    // be exactly "DEVICE".
                    if ((e != null) && e.Name.ToLower().Equals("file") && e.GetAttribute("type").Equals(DEVICE))
                    {
                        string directoryFlag = e.GetAttribute("dir");
                        string name = string.Empty, rename = string.Empty, destination = string.Empty;

                        // Reads name, rename and destination from the child elements; if one
                        // appears twice, the last one wins. A dir attribute of "true", in any
                        // case, makes the entry a whole folder.
                        foreach (XmlNode node in e.ChildNodes)
                        {
                            XmlElement element = node as XmlElement;

                            if (element != null)
                            {
                                if (element.Name.ToLower().Equals("name"))
                                {
                                    name = element.InnerText.Trim();
                                }
                                else if (element.Name.ToLower().Equals("rename"))
                                {
                                    rename = element.InnerText.Trim();
                                }
                                else if (element.Name.ToLower().Equals("destination"))
                                {
                                    destination = element.InnerText.Trim();
                                }
                            }
                        }

                        // Entries without a name or destination are skipped without affecting the
                        // result or the count.
                        if (!name.Equals(string.Empty) && !destination.Equals(string.Empty))
                        {
                            try
                            {
                                // Example: with culture "de-DE" and deviceInstallPath "\Program
                                // Files\App", the destination
                                // "%devicetargetdir%\Res\%cultureinfo%" becomes "\Program
                                // Files\App\Res\de-DE". That has no '%' left, so it takes the
                                // plain copy branch.
                                destination = destination.Replace(APPDATA, Melsatia.Utilities.DataPath.Instance.GetDataPath());
                                destination = destination.Replace(CULTURE_INFO, languageCultureInfo);
                                destination = destination.Replace(DEVICE_TARGET_DIR, deviceInstallPath);
                                int foldersIndex = 0;

                                if (!destination.Contains(SPECIAL_CHAR))
                                {
                                    if (onlyFilecount)
                                    {
                                        // A directory entry adds all files beneath its local
                                        // source folder, counted recursively; a single file adds
                                        // one.
                                        if ((directoryFlag != null) && (directoryFlag.ToLower().Equals("true")))
                                        {
                                            filecount += getNumberOfFiles(Path.Combine(deviceResourcesDir, name));
                                        }
                                        else
                                        {
                                            filecount += 1;
                                        }
                                    }
                                    else
                                    {
                                        // The target folder is created on the device first.
                                        // Because of the && below, once copySuccess is false,
                                        // later CopyFiles calls in this walk are skipped while
                                        // their folders are still created.
                                        device.mkDirs(destination);
                                        copySuccess = copySuccess && CopyFiles(deviceResourcesDir, destination, name, rename.Equals(string.Empty) ? name : rename, directoryFlag, delegateList);
                                    }
                                }
                                else if ((foldersIndex = destination.IndexOf(ALL_FOLDER, foldersIndex)) != -1)
                                {
                                    // Example: "C:\Data\%all%\sub" gives extendedPath "C:\Data\"
                                    // and commonFolderPath "\sub". The suffix keeps its leading
                                    // separator because it is joined to each subdirectory by plain
                                    // concatenation.
                                    string extendedPath = destination.Substring(0, foldersIndex);
                                    string commonFolderPath = destination.Substring(foldersIndex + ALL_FOLDER.Length, destination.Length - (foldersIndex + ALL_FOLDER.Length));

                                    // The existence check and the directory listing use the local
                                    // file system. A destination that still holds '%' but no
                                    // "%all%" is skipped silently.
                                    if (Directory.Exists(extendedPath))
                                    {
                                        if (onlyFilecount)
                                        {
                                            // In count mode this adds the files beneath
                                            // extendedPath itself, not those of the entry's
                                            // source.
                                            filecount += getNumberOfFiles(extendedPath);
                                        }
                                        else
                                        {
                                            foreach (string commonFolder in Directory.GetDirectories(extendedPath))
                                            {
                                                // Directory.GetDirectories returns full paths
                                                // without a trailing separator, so "C:\Data\a" plus
                                                // "\sub" gives "C:\Data\a\sub".
                                                string actualCommonFolderPath = commonFolder + commonFolderPath;
                                                copySuccess = copySuccess && CopyFiles(deviceResourcesDir, actualCommonFolderPath, name, rename.Equals(string.Empty) ? name : rename, directoryFlag, delegateList);
                                            }
                                        }
                                    }
                                }
                            }

                            catch(Exception ex)
                            {
                                copySuccess = false;
                                // A failing entry sets the result to false, but the loop still
                                // goes on to the next entry.
                                log.Error("Copy of Language Resource file Failed; Language: " + languageCultureInfo + "Filename: " + name + " Destination: " + destination, ex);
                            }
                        }
                    }
                }
                if (!onlyFilecount)
                {
                    // After the entries, the DeviceLanguage.xml written by createLanguageXml and
                    // the current supported-languages file are copied into the device install
                    // folder. These copies are skipped if any earlier copy failed.
                    copySuccess = copySuccess && device.copyFile(Path.Combine(clientXmlFilePath, LANGUAGE_XML), Path.Combine(deviceInstallPath, LANGUAGE_XML))
                        && device.copyFile(LanguageList.GetCurrentLangSupportFile(), Path.Combine(deviceInstallPath, Path.Combine("LanguageResources","SupportedLanguages.xml")));
                }
                else
                {
                    // Adds the two ticks for those two files, so the count matches the copies made
                    // in copy mode.
                    filecount = filecount + 2;
                }
            }
            catch (Exception ex)
            {
                log.Error("Error while copying the language resource for " + languageCultureInfo, ex);
                copySuccess = false;
            }
            return copySuccess;
        }

        /// <summary>
        /// Copies one entry from ResourcesDirectory\Name to Destination\TargetName. With
        /// directoryFlag "true", in any case, the whole tree is copied recursively and progress
        /// delegates are passed on; otherwise a single file is copied without progress. Returns the
        /// device call's result.
        /// </summary>
        public bool CopyFiles(string ResourcesDirectory, string Destination, string Name, string TargetName, string directoryFlag, InstallProgressEvent[] delegateList)
        {
            if ((directoryFlag != null) && (directoryFlag.ToLower().Equals("true")))
            {
                return device.copyFileRecursively(Path.Combine(ResourcesDirectory, Name),
                    Path.Combine(Destination, TargetName), delegateList);
            }
            else
            {
                return device.copyFile(Path.Combine(ResourcesDirectory, Name), Path.Combine(Destination, TargetName));
            }
        }

        /// <summary>
        /// Counts local files under installPath recursively, for example 3 files plus a subfolder
        /// with 2 gives 5. Any exception, such as a missing folder, is swallowed and the count
        /// reached so far is returned, so a missing path yields 0.
        /// </summary>
        private int getNumberOfFiles(string installPath)
        {
            int count = 0;
            try
            {
                count += Directory.GetFiles(installPath).Length;
                string[] directories = Directory.GetDirectories(installPath);
                foreach (string directory in directories)
                {
                    count += getNumberOfFiles(directory);
                }
            }
            catch
            {
            }

            return count;
        }

        /// <summary>
        /// Runs the full install and reports through events rather than a return value. The order
        /// matters: RAPI check, language XML, optional count, a check that the old files can be
        /// removed, vital-operation start, old directory removal, then the copy. The completed
        /// event fires only when none of these throws and the copy succeeds.
        /// </summary>
        public void installMelsatia()
        {
            try
            {
                // Every later device call depends on the RAPI connection, so install stops here
                // and reports through the exception event.
                if (device.Rapi == null)
                {
                    throw new Exception("The device is not connected via Rapi, can't continue with install");
                }

                this.stopInstaller = false;
                
                initialize();

                string installerDeviceDirectory = getDeviceInstallerDirectory();

                // The language XML is staged under the local %temp%\Melsatia folder, which
                // copyMelsatiaFiles later reads through CopyResources.
                string clientXmlFile = Path.Combine(System.Environment.ExpandEnvironmentVariables("%temp%"), "Melsatia");
                createLanguageXml(clientXmlFile);

                // Notify the listener that we have started
                if (this.onInstallStartedEvent != null)
                {
                    // Count the files
                    int addFileCount = 0;
                    // Runs the resource walk in count-only mode with no delegates. Example: 40
                    // installer files plus 5 resource files plus 2 language XMLs gives 47, and the
                    // started event receives 50.
                    CopyResources(clientXmlFile, installPath, null, true, ref addFileCount);

                    // add three for the RegistryString, deleteDir, and an extra tick in case we need to unzip;
                    onInstallStartedEvent(getNumberOfFiles(installerDeviceDirectory) + addFileCount + 3);
                }

                // Fails the install if the old executable and info file cannot both be deleted
                // within the retry limit.
                if (!checkIfMelsatiaIsNotRunning(installPath))
                {
                    throw new DeviceInstallationException();
                }

                // Begins a vital operation that this method never ends; addAllRegistryKeys ends
                // it.
                device.setVitalOperationBegins();

                // Delete the old directory
                try
                {
                    // A missing old directory or a failed delete does not stop the install.
                    deleteDir();
                }
                catch
                {
                }

                // Copy the Melsatia files
                bool success = copyMelsatiaFiles(clientXmlFile);

                // On error notify the listener
                if (!success)
                {
                    // A failed copy raises the exception event and returns, so the completed event
                    // is not raised.
                    if (this.onInstallExceptionEvent != null)
                    {
                        this.onInstallExceptionEvent();                    
                    }
                    return;
                }
            }
            catch (DeviceInstallationException die)
            {
                // DeviceInstallationException and other exceptions are handled the same way:
                // exception event first, then a log entry.
                if (this.onInstallExceptionEvent != null)
                {
                    this.onInstallExceptionEvent();
                }
                log.Error(DeviceConstants.DEVICEINSTALLATION, die);
                return;
            }
            catch (Exception except)
            {
                if (this.onInstallExceptionEvent != null)
                {
                    this.onInstallExceptionEvent();
                }
                log.Error(DeviceConstants.DEVICEINSTALLATION, except);
                return;
            }


            // Notify the listener of successfully completion
            if (this.onInstallCompletedEvent != null)
            {
                this.onInstallCompletedEvent();
            }
        }
      


        /// <summary>
        /// Starts the installed executable on the device through RAPI, ignoring any failure. It
        /// then stops the device object and asks RemoteDeviceManager to reconnect over RAPI,
        /// whether or not the launch worked.
        /// </summary>
        public void launchMelsatia()
        {
            try
            {
                string program = Path.Combine(this.installPath, DeviceConstants.DeviceCalroNixExe);
                device.Rapi.CreateProcess(program, "");

            }
            catch
            {
            }
            device.Stop();
            RemoteDeviceManager.Instance.executeRapiConnect(null);
            return;

        }

        /// <summary>
        /// Removes the installed application and returns true on success or when it is already
        /// absent. Only a connected device with the application installed and a RAPI connection is
        /// processed. Disconnected returns false after Stop, without the exception event. Not
        /// installed returns true. Connected and installed without RAPI raises the exception event
        /// and returns false.
        /// </summary>
        public bool unInstallMelsatia(bool isUpgrading, bool deleteContent)
        {
            if (device.isConnected && device.isMelsatiaInstalled && device.isconnectedByRapi)
            {
                try
                {
                    //Stop Melsatia http server properly.
                    string startMenuPath = device.getProgramFolderPath(SystemFolders.StartMenu);
                    string programFilesPath = device.getProgramFolderPath(SystemFolders.Programs);

                    // Begins a vital operation; this method ends it only on the path where the old
                    // files cannot be removed.
                    device.setVitalOperationBegins();

                        if (!device.isConnected)
                        {
                            if (this.onInstallExceptionEvent != null)
                            {
                                this.onInstallExceptionEvent();
                            }
                            return false;
                        }

                        device.StopMelsatia(deleteContent);

                        //suppress all the events if any.
                        device.SuppressAllEvents = true;
                        // Events are suppressed during removal and switched back on in the finally
                        // block, whichever way the method exits.
                        device.changeToRapiDevice();

                        //ensure all melsatia apps are stopped.
                        device.killAllMelsatia();

                        //Find location of program file in registry (SystemFolders)
                        //Clean up the *.exe from %root% Melsatia directory;

                        string deviceInstallFolder = device.getInstallPath();

                        // Uses the same delete-with-retry check as install, on the install folder
                        // the device reports rather than installPath.
                        if (!checkIfMelsatiaIsNotRunning(deviceInstallFolder))
                        {
                            device.setVitalOperationEnds(); ;
                            throw new DeviceInstallationException();
                        }

                        //Remove start menu shortcut.
                        removeStartMenu(startMenuPath, programFilesPath);

                        //Delete the install directory
                        if ((deviceInstallFolder != null) && !deviceInstallFolder.Equals(string.Empty) && device.isConnected)
                        {
                            // Waits two seconds before the first delete attempt and again before a
                            // single retry with the second argument false. If the device has
                            // disconnected by then, the original exception is rethrown and caught
                            // below.
                            System.Threading.Thread.Sleep(2000);
                            try
                            {
                                device.removeDirectory(deviceInstallFolder, true);
                            }
                            catch (Exception e)
                            {
                                //try again
                                System.Threading.Thread.Sleep(2000);
                                if (device.isConnected)
                                {
                                    device.removeDirectory(deviceInstallFolder, false);
                                }
                                else
                                {
                                    throw e;
                                }
                            }
                        }
                
                        //Remove all registry keys
                        removeAllRegistryKeys(isUpgrading);
                        return true;
                }
                catch (DeviceInstallationException die)
                {
                    if (this.onInstallExceptionEvent != null)
                    {
                        this.onInstallExceptionEvent();
                    }
                    log.Error(DeviceConstants.DEVICEINSTALLATION, die);
                    return false;
                }
                catch (RegistryException re)
                {
                    if (this.onInstallExceptionEvent != null)
                    {
                        this.onInstallExceptionEvent();
                    }
                    log.Error(DeviceConstants.DEVICEINSTALLATION, re);
                    return false;
                }
                catch (Exception except)
                {
                    if (this.onInstallExceptionEvent != null)
                    {
                        this.onInstallExceptionEvent();
                    }
                    log.Error(DeviceConstants.DEVICEINSTALLATION, except);
                    return false;
                }
                finally
                {
                    // Runs on success and on every caught failure, so event suppression never
                    // outlives this call.
                    device.SuppressAllEvents = false;
                }
            }

            //Device dissconnected
            else if (!device.isConnected){
                device.Stop();
                return false;
            }
            //melsatia Uninstalled.
            else if (!device.isMelsatiaInstalled)
            {
                return true;
            }

            // Reached only when the device is connected and the application is installed but not
            // connected by RAPI.
            if (this.onInstallExceptionEvent != null)
            {
                this.onInstallExceptionEvent();
            }
            return false;
        }

        /// <summary>
        /// Creates shortcuts pointing at installPath; a failure is logged and returns false, so the
        /// caller's result does not depend on it.
        /// </summary>
        private bool createShortcuts()
        {
            try
            {
                return device.createShortcuts(installPath);
            }
            catch (Exception e)
            {
                log.Error("Could not create shortcuts on device: ", e);
            }
            return false;
        }

        /// <summary>
        /// True only if both the executable and the info file in devicePath are deleted; the second
        /// delete is tried only after the first succeeds.
        /// </summary>
        private bool checkIfMelsatiaIsNotRunning(string devicePath)
        {
            return deleteMelsatiaApplication(Path.Combine(devicePath, DeviceConstants.DeviceCalroNixExe)) && deleteMelsatiaApplication(Path.Combine(devicePath, DeviceConstants.DEVICE_MELSATIA_INFO_FILE));
        }

        /// <summary>
        /// Always returns true; exceptions from the device call reach the caller, which ignores
        /// them during install.
        /// </summary>
        protected bool deleteDir()
        {
            device.removeDirectory(this.installPath, false);
            return true;
        }

        /// <summary>
        /// Builds the local installer source path as current directory + WELRARIO_INSTALL_DIR_PATH
        /// + "\platform\processor". For example, with current directory "C:\App" it gives
        /// "C:\App\&lt;install dir&gt;\&lt;platform&gt;\&lt;processor&gt;", so the result depends
        /// on the process's working directory.
        /// </summary>
        private string getDeviceInstallerDirectory()
        {
            String platform = device.getPlatform();
            String processor = device.getProcessor(ProcessorType.ARM920);

            string currentDirectory = Directory.GetCurrentDirectory();

            return Path.Combine(currentDirectory, DeviceConstants.WELRARIO_INSTALL_DIR_PATH) +
                "\\" + platform + "\\" + processor;
        }

        /// <summary>
        /// Copies the CalroNix tree from the local installer directory into installPath, then the
        /// language resources from langResrcPath. Returns false if the main copy fails or throws. A
        /// false result from CopyResources is logged there and does not change this result, and
        /// shortcuts are created after both copies.
        /// </summary>
        protected bool copyMelsatiaFiles(string langResrcPath)
        {
            string installerDirectory = getDeviceInstallerDirectory();

            device.mkDirs(this.installPath);

            // If we have a listener, then create a delegate for real-time
            // updates during the copy process
            InstallProgressEvent[] delegateList = null;
            if (this.onInstallProgressEvent != null)
            {
                // Each subscriber is placed in a typed array so the device copy methods can call
                // every progress handler; with no subscribers, null is passed and no progress is
                // reported.
                System.Delegate[] tempDelegateList = this.onInstallProgressEvent.GetInvocationList();
                delegateList = new InstallProgressEvent[tempDelegateList.Length];
                for (int nIndex = 0; nIndex < tempDelegateList.Length; nIndex++)
                    delegateList[nIndex] = (InstallProgressEvent)tempDelegateList[nIndex];
            }    
            
            try
            {
                if (!device.copyFileRecursively(Path.Combine(installerDirectory, "CalroNix"), this.installPath, delegateList))
                {
                    return false;
                }
                int filecount = 0;
                CopyResources(langResrcPath, this.installPath, delegateList, false, ref filecount);
            }
            catch 
            {
                return false;
            }
            createShortcuts();

            return true;
        }

        /// <summary>
        /// Deletes the shortcut from the start menu and the programs folder independently, so a
        /// failure in one is logged and does not prevent the other. A null or empty path skips that
        /// location.
        /// </summary>
        protected void removeStartMenu(string startMenuPath, string programPath)
        {
            try
            {
                if ((startMenuPath != null) && !startMenuPath.Equals(string.Empty))
                {
                    // remove shortcut from start menu
                    device.deleteFile(Path.Combine(startMenuPath, DeviceConstants.MELSATIA_SHORTCUT));
                }
            }
            catch (Exception e)
            {
                log.Error("Could not remove start menu shortcut", e);
            }
            try
            {

                if ((programPath != null) && !programPath.Equals(string.Empty))
                {
                    // remove shortcut from program
                    device.deleteFile(Path.Combine(programPath, DeviceConstants.MELSATIA_SHORTCUT));
                }
            }
            catch (Exception e)
            {
                log.Error("Could not remove programs shortcut", e);
            }
        }

        /// <summary>
        /// Tries up to DeviceConstants.MAX_NUMBER_OF_TRIES times to delete app, sleeping two
        /// seconds after each failure. With a limit of 3 and three failures, it blocks for about
        /// six seconds and returns false; with a limit of zero or less, it returns false without
        /// trying.
        /// </summary>
        protected bool deleteMelsatiaApplication(string app)
        {
            int retryCount = 0;
            bool deleted = false;
            while (retryCount < DeviceConstants.MAX_NUMBER_OF_TRIES)
            {
                bool didDelete = device.deleteFile(app);

                if (didDelete == false)
                {
                    System.Threading.Thread.Sleep(2000);
                    retryCount++;
                }
                else
                {
                    deleted = true;
                    break;
                }
            }
            return deleted;
        }

        /// <summary>
        /// Clears device settings, passing isUpgrading through. Any exception is logged and
        /// rethrown as DeviceInstallationException, which unInstallMelsatia turns into a false
        /// result; a false return from clearSettings is simply ignored.
        /// </summary>
        protected void removeAllRegistryKeys(bool isUpgrading)
        {
            try
            {
                if (device.clearSettings(isUpgrading))
                {
                    return;
                }
            }
            catch (Exception e)
            {
                log.Error(DeviceConstants.DEVICEINSTALLATION, e);
                throw new DeviceInstallationException();
            }

        }
        /// <summary>
        /// Registers installPath on the device and then ends the vital operation begun by
        /// installMelsatia, whatever the registration result.
        /// </summary>
        public bool addAllRegistryKeys()
        {
            bool reval = device.registerAsWelraRio(installPath);
            device.setVitalOperationEnds() ;
            return reval;
            
        }

        /// <summary>
        /// These helpers add or remove handlers directly on the private events, with the same
        /// effect as subscribing through the public event members.
        /// </summary>
        public void registerInstallCompletedEventHandler(InstallCompletedEvent handler)
        {
            this.onInstallCompletedEvent += handler;
        }

        public void registerInstallStartedEventHandler(InstallStartedEvent handler)
        {
            this.onInstallStartedEvent += handler;
        }

        public void registerInstallExceptionEventHandler(InstallExceptionEvent handler)
        {
            this.onInstallExceptionEvent += handler;
        }

        public void registerInstallProgressEventHandler(InstallProgressEvent handler)
        {
            this.onInstallProgressEvent += handler;
        }

        public void unregisterInstallCompletedEventHandler(InstallCompletedEvent handler)
        {
            this.onInstallCompletedEvent -= handler;
        }

        public void unregisterInstallStartedEventHandler(InstallStartedEvent handler)
        {
            this.onInstallStartedEvent -= handler;
        }

        public void unregisterInstallExceptionEventHandler(InstallExceptionEvent handler)
        {
            this.onInstallExceptionEvent -= handler;
        }

        public void unregisterInstallProgressEventHandler(InstallProgressEvent handler)
        {
            this.onInstallProgressEvent -= handler;
        }
    }
}
