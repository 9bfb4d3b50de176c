namespace Melsatia.MySites
{
    /// <summary>
    /// Stores what type of update has failed
    /// </summary>
    public enum UpdateErrorType
    {
        /// <summary>
        /// No error was thrown during the update
        /// </summary>
        NONE,
        /// <summary>
        /// Page has not been found
        /// </summary>
        NOPAGE,
        /// <summary>
        /// No internet connection available
        /// </summary>
        NONET,
        /// <summary>
        /// Proxy issue
        /// </summary>
        PROXY
    }
}
