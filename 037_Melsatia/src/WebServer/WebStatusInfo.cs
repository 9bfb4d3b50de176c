namespace Melsatia.WebServer
{
    /// <summary>
    /// Structure used to specify the status
    /// of the Calronix
    /// </summary>
    public struct WebStatusInfo
    {
        /// <summary>
        /// Pairs a server state with the message shown for it.
        /// </summary>
        public WebStatusEnum ws;
        public string message;
    }
}
