using Melsatia.Utilities;
using Melsatia.WebServer.Requests;


namespace Melsatia.WebServer.Requests.Handler
{
	/// <summary>
	/// Callers of the web service will instantiate one of the IRequestHandler objects
	/// Based on the type of request.  Call Process, passing the query strings in the 
	/// request and call SendResponse, passing the connection which can be used to send 
	/// the Response back to the caller 
	/// </summary>
	public interface IRequestHandler
	{
		/// <summary>
		/// Returning false means SendResponse is not called.
		/// </summary>
		bool Process(QueryString qs, HttpHeaders hh, string url, string path,
            string requestType);
		bool SendResponse(Connection conn);
		/// <summary>
		/// Called after every request, even when Process returns false or throws, to release
		/// per-request state.
		/// </summary>
		void Clear();
	}
	
}	
