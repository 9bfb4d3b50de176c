using System.Resources;

namespace Melsatia.Installer
{
    /// <summary>
    /// The strings setup shows, from InstallerStrings.resx.
    /// </summary>
    public class InstallerResourceManager
    {
        private static readonly InstallerResourceManager _self = new InstallerResourceManager();
        private readonly ResourceManager rm = new ResourceManager("Melsatia.Installer.InstallerStrings", typeof(InstallerResourceManager).Assembly);

        public static InstallerResourceManager Instance
        {
            get { return _self; }
        }

        public string GetResourceString(string name)
        {
            return rm.GetString(name);
        }
    }
}
