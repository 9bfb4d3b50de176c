using System;
using System.Threading;
using log4net;

namespace Melsatia.Utilities
{
	/// <summary>
	/// Wraps a thread body so that an exception ending it is logged instead of ending the program.
	/// Start the thread on WrapThread.
	/// </summary>
	public class SafeThread
	{
		private static readonly ILog LOG = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
		private readonly string name;
		private readonly ThreadStart body;

		public SafeThread(ThreadStart body)
			: this(null, body)
		{
		}

		public SafeThread(string name, ThreadStart body)
		{
			this.name = name;
			this.body = body;
		}

		public void WrapThread()
		{
			try
			{
				body();
			}
			catch (ThreadAbortException)
			{
			}
			catch (Exception e)
			{
				LOG.Error("Thread " + (name ?? Thread.CurrentThread.Name) + " ended with an error", e);
			}
		}
	}
}
