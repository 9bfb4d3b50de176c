/*
 * An exception type with only a parameterless constructor.
 */
using System;

namespace WelraRio
{
	public class SynchronizationException : Exception
	{
		public SynchronizationException():base()
		{
		}
	}
}
