namespace Melsatia.Users
{
    /// <summary>
    /// These delegates take no arguments and return nothing.
    /// </summary>
#if false // repeated: UserProfileManager.cs declares the LoginDone that is built
    public delegate void LoginDone();
#endif
    public delegate void LoginToUpdateServer();
}
