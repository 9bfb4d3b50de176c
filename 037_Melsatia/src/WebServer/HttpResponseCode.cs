namespace Melsatia.WebServer
{
	/// <summary>
	/// HTTP status codes the handlers answer with, by name.
	/// </summary>
	public enum HttpResponseCode
	{
		OK = 200
	}
}
