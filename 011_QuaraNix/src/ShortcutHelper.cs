/*
 * Creates a Melsatia start menu shortcut to the DeviceCalroNix executable under the device's
 * program files folder and, on PocketPC, a second one in the Programs folder, then returns a
 * marshalled True or False reply. ProcessRequest calls the native SHCreateShortcut from
 * coredll.dll for each link, deleting any existing Melsatia.lnk first.
 */
using System;
using System.Runtime.InteropServices;
using Melsatia.Utilities;
using System.IO;
using System.Text;
using WrapperServices;
using OpenNETCF;


namespace QuaraNix
{

    /// <summary>
    /// Responsible for creating and deleting start menu shortcut for melsatia server and remove shortcut if present
    /// </summary>
    public class ShortcutHelper
    {
        #region Member Variables
        /// <summary>
        /// Logger
        /// </summary>
        private static readonly log4net.ILog LOG = log4net.LogManager.GetLogger(typeof(ShortcutHelper));
        #endregion

        #region Constructor
        /// <summary>
        /// Dummy Constructor
        /// </summary>
        public ShortcutHelper()
        {
        }
        #endregion

        #region Methods
        /// <summary>
        /// Processess request of creation and deletion of start.lnk
        /// </summary>
        /// <returns>response in the string format</returns>
        public string ProcessRequest()
        {
            string filePath = string.Empty;
            bool retVal = false;
            try
            {
                string melsatiaPath = Utils.GetProgramFilesPathOnDevice();                
                 string targetPath = Path.Combine(melsatiaPath, "CalroNix\\DeviceCalroNix.exe");

                // Defaults to PocketPC if the platform lookup throws, so the PocketPC-only steps
                // still run in that case.
                string platFormName = "PocketPC";
                try
                {
                    platFormName = EnvironmentEx.PlatformName;                    
                }
                catch(Exception exp)
                {
                    LOG.Error("Could not get platform in shortcut helper",exp);
                }

                try
                {
                    filePath = EnvironmentEx.GetFolderPath(EnvironmentEx.SpecialFolder.StartMenu);
                    if (filePath != null)
                    {
                        DirectoryInfo di = new DirectoryInfo(filePath);
                        if (di.Exists)
                        {
                            bool addShortcut = true;
                            if (platFormName == "PocketPC")
                            {
                                // Only 9 icons can be placed in start menu in screen
                                int count = di.GetFiles().Length;
                                // With seven or more files already in the start menu folder, no
                                // start menu link is added.
                                if (count >= 7)
                                {
                                    addShortcut = false;
                                }
                            }
                            if (addShortcut)
                            {
                                filePath = Path.Combine(filePath, "Melsatia.lnk");
                                // An existing link is deleted first so that the new one replaces
                                // it.
                                if (File.Exists(filePath))
                                {
                                    File.Delete(filePath);
                                }
                                // The target is wrapped in quotes so that a path containing spaces
                                // is taken as one target.
                                SHCreateShortcut(filePath, "\"" + targetPath + "\"");
                            }
                        }
                    }
                }
                catch (Exception exception)
                {
                    // A start menu failure is only logged; it does not change the reply.
                    LOG.Error("Could not create start menu shortcut", exception);
                }
                // On PocketPC a link is always written to Programs; an exception here reaches the
                // outer catch and makes the reply False.
                if (platFormName == "PocketPC")
                {
                    string programsPath = EnvironmentEx.GetFolderPath(EnvironmentEx.SpecialFolder.Programs);
                    if (programsPath != null)
                    {
                        filePath = Path.Combine(programsPath, "Melsatia.lnk");
                        if (File.Exists(filePath))
                        {
                            File.Delete(filePath);
                        }
                        SHCreateShortcut(filePath, "\"" + targetPath + "\"");
                    }
                }
                // retVal becomes True once both steps finish without an uncaught exception, even
                // when the start menu step was skipped or failed.
                retVal = true;
            }
            catch (Exception exception)
            {
                retVal = false;
                LOG.Error("Error creating ShortCut in Programs ", exception);
            }
            StringBuilder s = new StringBuilder();
            // Reply: code 5, delimiter, True or False, delimiter.
            s.Append(5);
            s.Append(OwnMarshaller.DELIMITER);
            s.Append(retVal);
            s.Append(OwnMarshaller.DELIMITER);
            return s.ToString();
        }

        /// <summary>
        /// Actual call to create shortcut
        /// </summary>
        /// <param name="shortcut">path of the shortcut to be created</param>
        /// <param name="target">path of the shortcut referenced</param>
        /// <returns>walue denoting success or failure</returns>
        [DllImport("coredll.dll")]
        private static extern bool SHCreateShortcut(string shortcut, string target);

        #endregion
    }
}
