using Melsatia.WebServer;
using Melsatia.Store;
using Melsatia.Searching;
using Melsatia.Settings;
using Melsatia.Globalization;
using Melsatia.Utilities;

namespace Melsatia.WebServer.UI
{
	/// <summary>
	/// A separate type from Melsatia.WebServer.ExceptionSeverity; the two do not convert
	/// implicitly.
	/// </summary>
	public enum ExceptionSeverity {SEVERITY_HIGH = 0 , SEVERITY_LOW}
	public struct WebStatusInfo
	{
		public WebStatusEnum ws ; 
		public string message; 
	}
}
