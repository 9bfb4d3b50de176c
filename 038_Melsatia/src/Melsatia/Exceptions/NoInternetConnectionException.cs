using System;

namespace Melsatia.Exceptions
{
	/// <summary>
	/// No connection to the internet.
	/// </summary>
	public class NoInternetConnectionException : ApplicationException
	{
		public NoInternetConnectionException(string strErrorMessage) : base(strErrorMessage)
		{
		}
	}
}
