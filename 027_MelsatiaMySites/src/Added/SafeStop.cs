namespace Melsatia.Utilities
{
	/// <summary>
	/// A stop request shared between a worker and whoever stops it: StopRequested is raised by the
	/// stopper, CanStop is lowered by the worker while it is in a part that must not be cut short.
	/// </summary>
	public class SafeStop
	{
		private readonly object stopLock = new object();
		private bool stopRequested;
		private bool canStop = true;

		public bool StopRequested
		{
			get { lock (stopLock) return stopRequested; }
			set { lock (stopLock) stopRequested = value; }
		}

		public bool CanStop
		{
			get { lock (stopLock) return canStop; }
			set { lock (stopLock) canStop = value; }
		}
	}
}
