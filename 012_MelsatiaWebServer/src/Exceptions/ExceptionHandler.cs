/*
 * Holds a status message and an error message, both empty by default. The socket subclass fills
 * ErrorMessage from the localized resources with the "portBusy" string when the error is
 * AddressAlreadyInUse.
 */
using System;
using Melsatia.WebServer;
using System.Net.Sockets;

namespace Melsatia.WebServer.Exceptions
{
	/// <summary>
	/// Summary description for ExceptionHandler.
	/// </summary>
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

	public class SocketExceptionHandler : ExceptionHandler
	{

		Melsatia.Globalization.Resource rm =  Melsatia.Globalization.Resource.Instance.GetResource(); 

		public SocketExceptionHandler(Exception e)
		{
			// The cast assumes a SocketException; any other exception type throws here.
			SocketException se = (SocketException) e; 
			if(se.ErrorCode == (int)SocketError.AddressAlreadyInUse)   // Port busy
			{
				ErrorMessage = rm.GetString("portBusy", Melsatia.Globalization.Resource.Instance.CurrentCulture);
			}
		}
	}

}
