/*
 * Signals that no synchronization application could be found, carrying only a message.
 */
namespace Melsatia.Exceptions
{
	using System;
	public class SyncApplicationUnavailableException : ApplicationException
	{
		public SyncApplicationUnavailableException(string strErrorMessage):base(strErrorMessage)
		{
		}
	}
}
