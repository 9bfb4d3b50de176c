using System;

namespace Melsatia.Exceptions
{
	/// <summary>
	/// The user name or password was not accepted.
	/// </summary>
	public class InCorrectUserNamePasswordException : ApplicationException
	{
		public InCorrectUserNamePasswordException(string strErrorMessage) : base(strErrorMessage)
		{
		}
	}
}
