namespace Melsatia.Installer
{
    /// <summary>
    /// What setup does on this run, as Status.Init decides it.
    /// </summary>
    public enum InstallStatus
    {
        INSTALL,
        UPGRADE,
        NOACTION,
        REMOVE
    }

    /// <summary>
    /// Which installer put the installed copy on the machine: an MSI package (found through
    /// productcode.txt) or this installer (its own uninstall entry).
    /// </summary>
    public enum InstallerVersion
    {
        MSI,
        MELSATIA
    }
}
