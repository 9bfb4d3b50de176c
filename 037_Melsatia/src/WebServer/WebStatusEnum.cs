/*
 * Lists web server states and events, numbered 0 to 8; a value is paired with a message in
 * WebStatusInfo and in SetWebStatus.
 */
using Melsatia.Globalization;

namespace Melsatia.WebServer
{
    /// <summary>
    /// Defines the various Web Status
    /// </summary>
    public enum WebStatusEnum
    {
        WS_STARTING = 0,
        WS_RUNNING = 1,
        WS_STOPPING = 2,
        WS_STOPPED = 3,
        WS_SEARCHING = 4,
        WS_STORESET = 5,
        WS_SHOWSTATUS = 6,
        WS_PORTNOTAVAIL = 7,
        WS_UPDATEAPPSETTING = 8
    }
}
