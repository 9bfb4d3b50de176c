/*
 * Keeps at most one static DeviceStatusMonitor watching storage-mount notifications. Start creates
 * and starts it with the caller's handler, and Stop halts it and clears the field so Start can run
 * again.
 */
using System;

using OpenNETCF.Net;



namespace Melsatia.Utilities
{
	public class CardNotification
	{
		static public void Start(EventHandler notificationHandler)
		{
			if(devmon != null)
				return;

			devmon = new DeviceStatusMonitor(DeviceStatusMonitor.STORE_MOUNT_GUID, false);
			devmon.DeviceNotification += notificationHandler;
			devmon.StartStatusMonitoring();
		}

		static public void Stop()
		{
			if(devmon == null)
				return;

			devmon.StopStatusMonitoring();
			devmon = null;
		}
		static private OpenNETCF.Net.DeviceStatusMonitor devmon = null;
	}
}
