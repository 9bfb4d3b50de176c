using System;
using System.IO;
using System.Net;

namespace Melsatia.Installer
{
    /// <summary>
    /// Downloads a file setup needs into temp\Melsatia\Installer, the folder CleanUpAction
    /// removes afterwards.
    /// </summary>
    public class FileFetcher
    {
        /// <summary>
        /// Returns the local path of the downloaded file, or an empty string when the download
        /// failed.
        /// </summary>
        public string FetchFile(string url)
        {
            try
            {
                string folder = Path.Combine(Path.GetTempPath(), Path.Combine("Melsatia", "Installer"));
                Directory.CreateDirectory(folder);
                string file = Path.Combine(folder, Path.GetFileName(new Uri(url).LocalPath));
                using (WebClient client = new WebClient())
                {
                    client.DownloadFile(url, file);
                }
                return file;
            }
            catch (Exception ex)
            {
                Status.Instance.Log.ErrorLog("Could not fetch " + url + " : " + ex.Message);
                return string.Empty;
            }
        }
    }
}
