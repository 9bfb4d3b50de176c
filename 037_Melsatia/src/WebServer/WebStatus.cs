/*
 * Contract for reporting web server status changes and exceptions through ExceptionInfo.
 */
namespace Melsatia.WebServer
{
    public interface WebStatus
    {
        void SetWebStatus( WebStatusEnum ws, string message );
        void ThrowException( ExceptionInfo ei );
    }
}
