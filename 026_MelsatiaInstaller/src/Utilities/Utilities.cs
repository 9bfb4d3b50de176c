using System;
using System.Configuration;
using System.IO;
using System.Windows.Forms;
using ICSharpCode.SharpZipLib.GZip;

namespace Melsatia.Installer.Utilities
{
    public class Utilities
    {
        /// <summary>
        /// Address of a setup file on the download server: the DownloadUrl setting of
        /// Install.exe.config followed by the file name.
        /// </summary>
        public static string GetFileUrl(string fileName)
        {
            return ConfigurationManager.AppSettings["DownloadUrl"] + fileName;
        }

        public static void ShowDownloadFailure()
        {
            MessageBox.Show(InstallerResourceManager.Instance.GetResourceString("DownloadFailure"),
                InstallerResourceManager.Instance.GetResourceString("SetupTitle"), MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        /// <summary>
        /// Un-gzips inFile into outFile. False when the data is not gzip.
        /// </summary>
        public static bool Decompress(Stream inFile, Stream outFile)
        {
            try
            {
                GZip.Decompress(inFile, outFile, false);
                return true;
            }
            catch (Exception ex)
            {
                Status.Instance.Log.ErrorLog("Decompress: " + ex.Message);
                return false;
            }
        }
    }
}
