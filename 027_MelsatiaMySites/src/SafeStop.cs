using System.Threading;

namespace Melsatia.Utilities
{
	/// <summary>
	/// A stop request shared between a worker and whoever stops it: StopRequested is raised by the
	/// stopper, CanStop is lowered by the worker while it is in a part that must not be cut short.
	/// A worker waits in WaitTillStopDone until the stopper has finished (StopRequested lowered).
	/// </summary>
	public class SafeStop
	{
		private readonly object stopLock = new object();
		private bool stopRequested;
		private bool canStop = true;

		public bool StopRequested
		{
			get { lock (stopLock) return stopRequested; }
			set
			{
				lock (stopLock)
				{
					stopRequested = value;
					Monitor.PulseAll(stopLock);
				}
			}
		}

		public bool CanStop
		{
			get { lock (stopLock) return canStop; }
			set { lock (stopLock) canStop = value; }
		}

		public void WaitTillStopDone()
		{
			lock (stopLock)
			{
				while (stopRequested)
					Monitor.Wait(stopLock);
			}
		}

		/// <summary>
		/// Back to the state of no stop asked for.
		/// </summary>
		public void ResetState()
		{
			lock (stopLock)
			{
				canStop = true;
				stopRequested = false;
				Monitor.PulseAll(stopLock);
			}
		}
	}
}
