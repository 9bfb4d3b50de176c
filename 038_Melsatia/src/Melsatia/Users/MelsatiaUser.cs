namespace Melsatia.Users
{
    /// <summary>
    /// These delegates take no arguments and return nothing.
    /// </summary>
    public delegate void LoginDone();
    public delegate void LoginToUpdateServer();
}
