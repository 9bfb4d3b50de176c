namespace Melsatia.Installer
{
    /// <summary>
    /// One custom action of setup: install, upgrade and remove. The result tells whether the
    /// action did its work.
    /// </summary>
    public interface IAction
    {
        bool DoProcessAction();
        bool UpgradeProcessAction();
        bool UndoProcessAction();
    }
}
