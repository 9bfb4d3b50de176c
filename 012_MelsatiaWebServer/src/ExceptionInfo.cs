/*
 * Carries an exception to WebStatus.ThrowException with a message, a severity and a show flag;
 * each constructor sets only the fields it takes, and the rest keep their defaults.
 */
using System;

namespace Melsatia.WebServer
{
	/// <summary>
	/// Summary description for Exception.
	/// </summary>
	public class ExceptionInfo
	{
		public Exception e = null;
		public string message = "";
		public ExceptionSeverity severity = ExceptionSeverity.SEVERITY_LOW;
		public bool bShow = false; 

		/// <summary>
		/// With this constructor, message stays empty, severity low and bShow false.
		/// </summary>
		public ExceptionInfo(Exception e)
		{
			this.e = e;
		}
		public ExceptionInfo(Exception e, bool bShow, ExceptionSeverity severity)
		{
			this.e = e;
			this.severity = severity; 
			this.bShow = bShow; 
		}
		public ExceptionInfo(Exception e, bool bShow, ExceptionSeverity severity, string message)
		{
			this.e = e;
			this.severity = severity;
			this.message = message; 
			this.bShow = bShow; 
		}
	}
}
