/*
 * Holds installer-wide state in a lazily created singleton: install directory, logger, free-space
 * flag, versions, uninstall command and the chosen install action. Init must run before
 * CurrentStatus, Version or the uninstall properties mean anything. It reads the new version from
 * version.txt and, from registry checks for an existing install, picks install, upgrade, no action
 * or removal. An existing install is found either through an Uninstall\Melsatia key, or through a
 * MelsatiaInstall key whose TargetDir holds productcode.txt naming an MSI product. ClientVersion
 * parses dotted version strings and compares them part by part to make the upgrade decision.
 */
using System;
using System.IO;
using System.Windows.Forms;
using IWshRuntimeLibrary;
using Microsoft.Win32;
using System.Resources;
using Melsatia.Installer.Utilities;

namespace Melsatia.Installer
{
    public class Status
    {
        /// <summary>
        /// Singleton
        /// </summary>
        private static object _obj = new object();
        private static Status _self = null;
        /// <summary>
        /// This uses double-checked locking. The outer test skips the lock once the instance
        /// exists, and the inner test stops two threads from both constructing it.
        /// </summary>
        public static Status Instance
        {
            get
            {
                if (_self == null)
                {
                    lock (_obj)
                    {
                        if (_self == null)
                            _self = new Status();
                    }
                }
                return _self;
            }
        }

        

        #region Members

        /// <summary>
        /// This is set by MelsatiaInstalled or, during removal, by GetUninstallString, and stays
        /// empty when no install was found.
        /// </summary>
        private string uninstallString = string.Empty;
        private string installedVersion = string.Empty;
        private string currentVersion = string.Empty;
        private string installDir = string.Empty;
        private string uninstallFile = string.Empty;
        private string uninstallArguments = string.Empty;
        private string productcode = string.Empty;
        private string language = string.Empty;
        /// <summary>
        /// The value stays empty until set through OSLanguage. ContentInstallerAction builds its
        /// XML file name from it.
        /// </summary>
        private string osLanguage = string.Empty;
        private InstallStatus _install;
        private InstallerVersion _installVersion;
        private ClientVersion installedClient;
        private ClientVersion currentClient;
        private bool isDriveFree;
        public SpecialFolderMappings specialFolder;
        private Logger logger;
        #endregion

        #region Constructor
        private Status()
        {
            // installDir must be set and logger created before HasFreeSpaceOnDrive runs, because
            // that method reads the first and logs through the second.
            installDir = GetInstallDir();
            logger = new Logger();
            isDriveFree = HasFreeSpaceOnDrive();
            language = "en-GB";
            specialFolder = new SpecialFolderMappings();
        }
        #endregion

        #region Methods

        #region Public Methods

        /// <summary>
        /// Sets CurrentStatus and Version. Removal records the uninstall string and installed
        /// version, then returns. Otherwise a missing version shows a download failure and throws.
        /// A found install gives UPGRADE only when the new version compares greater, otherwise
        /// NOACTION. When nothing is found, the result is INSTALL.
        /// </summary>
        public void Init(bool uninstall)
        {
            installDir = GetInstallDir();
            if (uninstall)
            {
               // This must be set before GetCurrentVersion, which checks it to read version.txt
               // from the install directory instead of the working folder.
               _install = InstallStatus.REMOVE;
               InstallerUI.Instance.ShowMessage("Remove");
               uninstallString = GetUninstallString();
               currentVersion = GetCurrentVersion();
                return;
            }
            // check version
            currentVersion = GetCurrentVersion();
            if (currentVersion == string.Empty)
            {
                Log.InfoLog("Unable to fetch version");
                Utilities.Utilities.ShowDownloadFailure();
                throw new Exception("Version not found");

            }
            if (MelsatiaInstalled())
            {
                // If an install is found but has no recorded version, this call leaves _install
                // unchanged.
                if (!string.IsNullOrEmpty(installedVersion) && currentVersion != string.Empty)
                {
                    installedClient = new ClientVersion(installedVersion);
                    currentClient = new ClientVersion(currentVersion);
                    if (currentClient > installedClient)
                    {
                        _install = InstallStatus.UPGRADE;
                        InstallerUI.Instance.ShowMessage("Upgrade ");
                        ConsistencyManager.Instance.SetTracker();
                    }
                    else
                        _install = InstallStatus.NOACTION;
                }
            }
            else
                _install = InstallStatus.INSTALL;

            // This message appears on every non-removal path, after the "Upgrade" message when
            // there is one.
            InstallerUI.Instance.ShowMessage("Install");
        }

        /// <summary>
        /// The first character of installDir is used as the drive letter, e.g. "C:\Program
        /// Files\Melsatia" gives "C". Free space must exceed 20971520 bytes (20 MiB). Any error
        /// counts as not enough space.
        /// </summary>
        private bool HasFreeSpaceOnDrive()
        {
            try
            {
                DriveInfo drive = new DriveInfo(installDir.Substring(0, 1));
                if (drive.AvailableFreeSpace > 20971520L)
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                logger.ErrorLog("HasFreeSpaceOnDrive: " + ex.ToString());
            }
            return false;
        }
        /// <summary>
        /// Checks the uninstall key that matches the detected install type: the product code for
        /// MSI, otherwise "Melsatia". A missing key means the product is gone. An error while
        /// opening is treated as still present.
        /// </summary>
        public bool MelsatiaStillPresent()
        {
            string path = "Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\";
            if (Type == InstallerVersion.MSI)
                path += productcode;

            else
                path += "Melsatia";

            try
            {
                Microsoft.Win32.RegistryKey localMachineUninstallKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(path);
                if (null == localMachineUninstallKey)
                    return false;
                // Close the Key
                localMachineUninstallKey.Close();
                return true;
            }
            catch (Exception)
            {
                return true;
            }

        }

       

        #endregion

        #region Private Methods

        private bool MelsatiaInstalled()
        {
            string MelsatiaUninstallKeyPath = "Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\Melsatia";
            string MelsatiaInstallKeyPath = "Software\\MelsatiaInstall";

            try
            {
                Microsoft.Win32.RegistryKey localSysUninstallKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(MelsatiaUninstallKeyPath);
                if (null != localSysUninstallKey)
                {
                    _installVersion = InstallerVersion.MELSATIA;
                    installedVersion = localSysUninstallKey.GetValue("DisplayVersion") as string;
                    uninstallString = localSysUninstallKey.GetValue("UninstallString") as string;
                    uninstallFile = uninstallString.Substring(0, uninstallString.LastIndexOf(" "));
                    uninstallArguments = uninstallString.Substring(uninstallFile.Length);
                    uninstallArguments += " false";
                    // Close the Key
                    localSysUninstallKey.Close();
                    return true;
                }
            }
            catch (Exception ex)
            {
                Status.Instance.Log.ErrorLog("Error in MelsatiaInstalled: " + ex.ToString());
            }

            // The second path needs both TargetDir and Version on the MelsatiaInstall key. If
            // either is missing, the key is deleted and the machine counts as not installed.
            try
            {
                // Check for Cached Build version using registry keys
                Microsoft.Win32.RegistryKey localMachineInstallKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(MelsatiaInstallKeyPath);
                if (null != localMachineInstallKey)
                {
                    string targetDir = localMachineInstallKey.GetValue("TargetDir") as string;
                    installedVersion = localMachineInstallKey.GetValue("Version") as string;
                    // Close the Key
                    localMachineInstallKey.Close();
                    if (targetDir == null || installedVersion == null)
                    {
                        // Delete the Key from the machine
                        try
                        {
                            localMachineInstallKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("Software", true);
                            localMachineInstallKey.DeleteSubKeyTree("MelsatiaInstall");
                            localMachineInstallKey.Close();
                            // Continue to Install
                            return false;
                        }
                        catch (Exception)
                        {
                            // May be user does not have permissions to remove the key
                            return false;
                        }
                    }
                    // A product code from productcode.txt counts as an MSI install only when the
                    // matching Uninstall key also exists.
                    productcode = GetProductCode(targetDir);
                    if (productcode != string.Empty)
                    {
                        string MSIKeyPath = "Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + productcode;
                        Microsoft.Win32.RegistryKey localSysUninstallKey;
                        try
                        {
                            // Check for Current Windows Client using registry keys
                            localSysUninstallKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(MSIKeyPath);
                        }
                        catch (Exception)
                        {
                            // May be user does not have permissions
                            return false;
                        }

                        // If "Uninstall" Key Found
                        if (null != localSysUninstallKey)
                        {
                            // The arguments omit the braces that uninstallString adds around the
                            // product code. For code "ABC" this gives " /passive /xABC" versus
                            // "...msiexec.exe /passive /x{ABC}".
                            uninstallFile = System.IO.Path.Combine(Environment.SystemDirectory, "msiexec.exe");
                            uninstallArguments = " /passive /x" + productcode;
                            uninstallString = System.IO.Path.Combine(Environment.SystemDirectory, "msiexec.exe")
                                + " /passive /x" + "{" + productcode + "}";
                            _installVersion = InstallerVersion.MSI;
                            return true;

                        }
                        return false;
                    }
                    else
                    {
                        return false;
                    }
                }
                return false;
            }
            catch (Exception ex)
            {
                Instance.Log.ErrorLog(ex.ToString());
            }
            return false;
        }

        /// <summary>
        /// This always resolves to Program Files\Melsatia through SpecialFolderMappings. It also
        /// stores the result in installDir as a side effect.
        /// </summary>
        private string GetInstallDir()
        {
            installDir = Path.Combine(SpecialFolderMappings.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Melsatia");
            return installDir;

        }

        /// <summary>
        /// Reads only the Uninstall\Melsatia key. It returns an empty string when that key is
        /// missing or on error, and null when the key lacks an UninstallString value.
        /// </summary>
        private string GetUninstallString()
        {
            string uninstallString = string.Empty;
            try
            {
                // This path matches the uninstall path read in MelsatiaInstalled.
                Microsoft.Win32.RegistryKey MelsatiaInstallKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\Melsatia\\");
                if (MelsatiaInstallKey != null)
                {
                    uninstallString = MelsatiaInstallKey.GetValue("UninstallString") as string;
                    // Close the Key
                    MelsatiaInstallKey.Close();
                }
            }
            catch (Exception)
            {
            }
            return uninstallString;
        }
        
        /// <summary>
        /// Returns the first line of productcode.txt, trimmed. It returns an empty string when the
        /// folder or file is missing or reading fails, including for an empty file, where ReadLine
        /// gives null.
        /// </summary>
        private string GetProductCode(string path)
        {
            string code = string.Empty;
            if (Directory.Exists(path) == true)
            {
                if (File.Exists(Path.Combine(path, "productcode.txt")) == true)
                {
                    try
                    {
                        StreamReader reader = new StreamReader(Path.Combine(path, "productcode.txt"));
                        code = reader.ReadLine().Trim();
                        reader.Close();
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            return (code);
        }

        private string GetCurrentVersion()
        {
            string retVal = string.Empty;
            string versionFile = string.Empty;
            // In removal, the version comes from the installed copy. Otherwise a version.txt in
            // the working directory is used, and if there is none it is downloaded.
            if (_install == InstallStatus.REMOVE)
            {
                versionFile = Path.Combine(Instance.InstallDirectory, "version.txt");
            }
            else if (File.Exists(Path.Combine(Directory.GetCurrentDirectory(), "version.txt")) == false)
            {
                // The value FetchFile returns is used directly as the path of the file to read.
                versionFile = new FileFetcher().FetchFile(Utilities.Utilities.GetFileUrl("version.txt"));
            }
            else
                versionFile = Path.Combine(Directory.GetCurrentDirectory(), "version.txt");
            
            try
            {
                // An unreadable or empty file leaves the result empty, which Init turns into a
                // download failure outside removal.
                StreamReader reader = new StreamReader(versionFile);
                retVal = reader.ReadLine().Trim();
                reader.Close();

                
            }
            catch (Exception ex)
            {
                Instance.Log.ErrorLog(ex.ToString());
            }
            return retVal;
        }
        #endregion

        #endregion

        #region Properties

        public InstallStatus CurrentStatus
        {
            get { return _install; }
        }

        public string Language
        {
            get { return language; }
            set { language = value; }
        }
        public string OSLanguage
        {
            get { return osLanguage; }
            set { osLanguage = value; }
        }
        public Logger Log
        {
            get { return logger; }
            set { logger = value; }
        }

        public bool IsDriveFree
        {
            get { return isDriveFree; }
        }

        public string UninstallFile
        {
            get { return uninstallFile; }
        }

        public string UninstallArguments
        {
            get { return uninstallArguments; }
        }
        public string UninstallString
        {
            get { return uninstallString; }
        }
        public string InstallDirectory
        {
            get { return installDir; }
        }
        public InstallerVersion Type
        {
            get { return _installVersion; }
        }
        public string Version
        {
            get { return currentVersion; }
        }
        #endregion
    }

    /// <summary>
    /// Parses up to four dot-separated numbers as major, minor, build and revision, and Length
    /// records how many parts there were. An empty string becomes "0.0.0", and a single part leaves
    /// every number at 0. A non-numeric part stops parsing but keeps earlier parts: "2.x.5" gives
    /// major 2, the rest 0, and Length 3.
    /// </summary>
    public class ClientVersion
    {
        public ClientVersion(string version)
        {
            if (version.Equals(string.Empty))
                version = "0.0.0";

            string[] versionString = version.Split('.');
            _length = versionString.Length;
            if (Length > 1)
            {
                try
                {
                    _majorVersion = Int64.Parse(versionString[0]);
                    _minorVersion = Int64.Parse(versionString[1]);
                    if (_length > 2)
                        _buildNumber = Int64.Parse(versionString[2]);
                    if (_length > 3)
                        _revision = Int64.Parse(versionString[3]);
                }
                catch (FormatException)
                {
                }
            }
        }

        #region Properties

        public long MajorVersion
        {
            get { return _majorVersion; }
        }

        public long MinorVersion
        {
            get { return _minorVersion; }
        }

        public long BuildNumber
        {
            get { return _buildNumber; }
        }

        public long Revision
        {
            get { return _revision; }
        }

        public int Length
        {
            get { return _length; }
        }

        #endregion

        #region Operators

        /// <summary>
        /// Versions with different part counts never compare greater, so "1.1" &gt; "1.0.5" is
        /// false and Init treats such a pair as NOACTION. Otherwise parts are compared left to
        /// right: 2.0 &gt; 1.9 and 1.2.3 &gt; 1.2.1 are true, but 1.0.9 &gt; 1.1.0 is false.
        /// </summary>
        public static bool operator >(ClientVersion x, ClientVersion y)
        {
            if (x.Length != y.Length)
                return false;

            if (x.MajorVersion > y.MajorVersion)
                return true;
            else if (x.MajorVersion == y.MajorVersion)
            {
                // released versions are represented as x.x
                if (x.MinorVersion > y.MinorVersion)
                    return true;
            }

            // This is reached only when the major parts are not decided upward. It checks major
            // and minor equality before comparing builds.
            if ((x.Length > 2) && (x.MajorVersion == y.MajorVersion) && (x.MinorVersion == y.MinorVersion))
            {
                // builds are represented as x.x.x
                if (x.BuildNumber > y.BuildNumber)
                    return true;
            }

            if ((x.Length > 3) && (x.MajorVersion == y.MajorVersion) && (x.MinorVersion == y.MinorVersion) && (x.BuildNumber == y.BuildNumber))
            {
                if (x.Revision > y.Revision)
                    return true;
            }

            return false;
        }
        /// <summary>
        /// This mirrors &gt; with the operands swapped, including returning false for differing
        /// part counts. Both operators can therefore be false for the same pair.
        /// </summary>
        public static bool operator <(ClientVersion x, ClientVersion y)
        {
            if (x.Length != y.Length)
                return false;

            if (y.MajorVersion > x.MajorVersion)
                return true;
            else if (y.MajorVersion == x.MajorVersion)
            {
                // released versions are represented as x.x
                if (y.MinorVersion > x.MinorVersion)
                    return true;
            }

            if ((y.Length > 2) && (y.MajorVersion == x.MajorVersion) && (y.MinorVersion == x.MinorVersion))
            {
                // builds are represented as x.x.x
                if (y.BuildNumber > x.BuildNumber)
                    return true;
            }

            if ((y.Length > 3) && (y.MajorVersion == x.MajorVersion) && (y.MinorVersion == x.MinorVersion) && (y.BuildNumber == x.BuildNumber))
            {
                if (y.Revision > x.Revision)
                    return true;
            }

            return false;
        }

        #endregion

        private string _platform = string.Empty;
        private long _majorVersion = 0;
        private long _minorVersion = 0;
        private long _buildNumber = 0;
        private long _revision = 0;
        /// <summary>
        /// This counts every split part, even past four. Parts beyond the fourth are ignored but
        /// still affect the length check in the operators.
        /// </summary>
        private int _length = 0;
    }
}
