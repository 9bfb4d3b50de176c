using System;
using System.Threading;
using log4net;

namespace Melsatia.Utilities
{
	/// <summary>
	/// Wraps a thread body so that an exception ending it is logged instead of ending the program.
	/// Start the thread on WrapThread; a body that takes a state (pool work item, parameterized
	/// thread, timer) runs through WrapPoolThread, WrapParamThread or WrapTimerThread.
	/// </summary>
	public class SafeThread
	{
		private static readonly ILog LOG = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
		private readonly string name;
		private readonly ThreadStart body;
		private readonly WaitCallback stateBody;

		public SafeThread(ThreadStart body)
			: this(null, body)
		{
		}

		public SafeThread(string name, ThreadStart body)
		{
			this.name = name;
			this.body = body;
		}

		public SafeThread(string name, WaitCallback body)
		{
			this.name = name;
			this.stateBody = body;
		}

		public SafeThread(string name, ParameterizedThreadStart body)
			: this(name, new WaitCallback(body.Invoke))
		{
		}

		public SafeThread(string name, TimerCallback body)
			: this(name, new WaitCallback(body.Invoke))
		{
		}

		public void WrapPoolThread(object state)
		{
			Run(state);
		}

		public void WrapParamThread(object state)
		{
			Run(state);
		}

		public void WrapTimerThread(object state)
		{
			Run(state);
		}

		public void WrapThread()
		{
			Run(null);
		}

		private void Run(object state)
		{
			try
			{
				if (stateBody != null)
					stateBody(state);
				else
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
