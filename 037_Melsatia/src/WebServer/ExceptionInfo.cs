/*
 * Bundles an exception with whether to show it, a severity and a message; fields a constructor
 * does not set keep their defaults, so the one-argument form gives bShow false, severity
 * SEVERITY_LOW and an empty message.
 */
namespace Melsatia.WebServer
{
    using System;

    public class ExceptionInfo
    {
        public ExceptionInfo (Exception e)
        {
            this.e = e;
        }
        public ExceptionInfo (Exception e, bool bShow, ExceptionSeverity severity)
        {
            this.e = e;
            this.severity = severity;
            this.bShow = bShow;
        }

        public ExceptionInfo (Exception e, bool bShow, ExceptionSeverity severity, string message)
        {
            this.e = e;
            this.severity = severity;
            this.message = message;
            this.bShow = bShow;
        }

        public Exception e;
        public bool bShow;        
        public string message = "";
        public ExceptionSeverity severity = ExceptionSeverity.SEVERITY_LOW;        
    }
}
