using System;

namespace Melsatia.Exceptions
{
	/// <summary>
	/// The configured proxy server failed.
	/// </summary>
	public class ProxyException : ApplicationException
	{
		public ProxyException(string strErrorMessage) : base(strErrorMessage)
		{
		}
	}
}
