// Stand-in for OpenNETCF.Threading.MonitorEx (Smart Device Framework): a monitor object with Enter, Exit,
// Wait, Pulse and PulseAll, on System.Threading.Monitor of the full framework.
using System.Threading;

namespace OpenNETCF.Threading
{
	public class MonitorEx
	{
		private readonly object sync = new object();

		public void Enter()
		{
			Monitor.Enter(sync);
		}

		public void Exit()
		{
			Monitor.Exit(sync);
		}

		public bool Wait()
		{
			return Monitor.Wait(sync);
		}

		public void Pulse()
		{
			Monitor.Pulse(sync);
		}

		public void PulseAll()
		{
			Monitor.PulseAll(sync);
		}
	}
}
