/*
 * Defines the server's status states and the interface through which status changes and exceptions
 * are reported.
 */
namespace Melsatia.WebServer
{		
	public enum WebStatusEnum 
	{
		WS_STARTING,
		WS_RUNNING, 
		WS_STOPPING, 
		WS_STOPPED, 
		WS_SEARCHING, 
		WS_STORESET,
		WS_SHOWSTATUS,
		WS_PORTNOTAVAIL,
		WS_UPDATEAPPSETTING
	}

	public interface WebStatus 
	{		
		void ThrowException(ExceptionInfo ei);
		void SetWebStatus(WebStatusEnum ws, string message);
	}

}
