/*
 * Turns exceptions into messages for the user: the base holds a status message and an error
 * message, both empty until a subclass sets them, and SocketExceptionHandler fills ErrorMessage
 * from a localized resource.
 */
using System;
using System.Net.Sockets;
using System.Resources;
using log4net;
using Melsatia.Settings;
using SylaRio;
using Melsatia.Utilities;
using Melsatia.Globalization;


namespace Melsatia.WebServer.Exceptions
{
    public abstract class ExceptionHandler
    {
        public string StatusMessage;
        public string ErrorMessage;

        public ExceptionHandler()
        {
            StatusMessage = "";
            ErrorMessage = "";
        }

    }

    public class SocketExceptionHandler:ExceptionHandler
    {
		private Melsatia.Globalization.Resource rm = Melsatia.Globalization.Resource.Instance.GetResource();
        public SocketExceptionHandler(System.Exception e)
        {
            SocketException se = (SocketException)e;
			// Any other socket error leaves ErrorMessage empty, and an exception that is not a
			// SocketException fails the cast above.
			if (se.ErrorCode == 10048)//10048-Another instance in running on the same port.
            {
                ErrorMessage = rm.GetString("portBusy", Resource.Instance.CurrentCulture);
			}
		}

    }
	
}
