using System;
using System.Configuration;

namespace Melsatia.Installer
{
    /// <summary>
    /// Windows shell folders. Where the platform gives none (Mono leaves Program Files, the
    /// common Start menu and desktop and the system folder empty), the folder comes from the
    /// appSettings of Install.exe.config under the Environment.SpecialFolder name, with
    /// %VARIABLES% expanded.
    /// </summary>
    public class SpecialFolderMappings
    {
        // Under Mono, Shell32's SHGetSpecialFolderPath (stubs/shell32) answers from these folders.
        public SpecialFolderMappings()
        {
            Shell32.SpecialFolders.SetHandler(delegate(int csidl) { return GetFolderPath((Environment.SpecialFolder)csidl); });
        }

        public static string GetFolderPath(Environment.SpecialFolder folder)
        {
            string path = Environment.GetFolderPath(folder);
            if (path == string.Empty && ConfigurationManager.AppSettings[folder.ToString()] != null)
                path = Environment.ExpandEnvironmentVariables(ConfigurationManager.AppSettings[folder.ToString()]);
            return path;
        }
    }
}
