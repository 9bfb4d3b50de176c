// Stand-in for OpenNETCF.Desktop.Communication.ActiveSync, the ActiveSync connection events of a
// RAPI object. The device is cradled while its folder tree (RAPI.DeviceRoot) exists: a background
// timer looks every half second and raises Active when the folder appears; when it goes, the RAPI link
// is lost (RAPIDisconnected) and Disconnect and Inactive are raised.
using System;
using System.Threading;

namespace OpenNETCF.Desktop.Communication
{
	public delegate void ActiveHandler();
	public delegate void InactiveHandler();
	public delegate void DisconnectHandler();
	public delegate void TerminatedHandler();

	public class ActiveSync
	{
		private readonly RAPI rapi;
		private readonly Timer watch;
		private bool present;

		public event ActiveHandler Active;
		public event InactiveHandler Inactive;
		public event DisconnectHandler Disconnect;
		public event TerminatedHandler Terminated;

		internal ActiveSync(RAPI rapi)
		{
			this.rapi = rapi;
			watch = new Timer(new TimerCallback(Look), null, Timeout.Infinite, Timeout.Infinite);
			watch.Change(0, Timeout.Infinite);
		}

		private void Look(object state)
		{
			try
			{
				bool now = rapi.DevicePresent;
				if (now != present)
				{
					present = now;
					if (now)
					{
						if (Active != null)
							Active();
					}
					else
					{
						rapi.LinkLost();
						if (Disconnect != null)
							Disconnect();
						if (Inactive != null)
							Inactive();
					}
				}
			}
			finally
			{
				// The next look is armed only after the handlers return, so they never overlap.
				watch.Change(500, Timeout.Infinite);
			}
		}
	}
}
