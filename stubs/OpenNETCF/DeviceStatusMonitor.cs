// Stand-in for OpenNETCF.Net.DeviceStatusMonitor (Smart Device Framework): the storage-mount notices of the
// device. The card folder (DeviceRoot.cs) is watched; a card folder that appears or goes raises
// DeviceNotification with the card's name.
using System;
using System.Collections;
using System.IO;
using System.Threading;
using OpenNETCF.IO;

namespace OpenNETCF.Net
{
	public class DeviceNotificationArgs : EventArgs
	{
		private readonly string deviceName;
		private readonly bool deviceAttached;

		public DeviceNotificationArgs(string deviceName, bool deviceAttached)
		{
			this.deviceName = deviceName;
			this.deviceAttached = deviceAttached;
		}

		public string DeviceName
		{
			get { return deviceName; }
		}

		public bool DeviceAttached
		{
			get { return deviceAttached; }
		}
	}

	public class DeviceStatusMonitor
	{
		public static readonly Guid STORE_MOUNT_GUID = new Guid("C1115848-46FD-4976-BDE9-D79448457004");
		private const int POLL_MS = 500;

		private readonly Guid deviceClass;
		private readonly bool notifyAll;
		private Thread watcher;
		private volatile bool running;

		public event EventHandler DeviceNotification;

		public DeviceStatusMonitor(Guid deviceClass, bool notifyAll)
		{
			this.deviceClass = deviceClass;
			this.notifyAll = notifyAll;
		}

		public void StartStatusMonitoring()
		{
			if (running)
				return;
			running = true;
			watcher = new Thread(Watch);
			watcher.IsBackground = true;
			watcher.Start();
		}

		public void StopStatusMonitoring()
		{
			running = false;
		}

		private static Hashtable Cards()
		{
			Hashtable cards = new Hashtable();
			foreach (DirectoryInfo card in StorageCard.GetStorageCards())
				cards[card.Name] = card.FullName;
			return cards;
		}

		private void Watch()
		{
			Hashtable known = Cards();
			while (running)
			{
				Thread.Sleep(POLL_MS);
				if (!running)
					break;
				Hashtable now = Cards();
				foreach (string name in now.Keys)
					if (!known.ContainsKey(name))
						Raise(name, true);
				foreach (string name in known.Keys)
					if (!now.ContainsKey(name))
						Raise(name, false);
				known = now;
			}
		}

		private void Raise(string name, bool attached)
		{
			EventHandler handler = DeviceNotification;
			if (handler != null)
				handler(this, new DeviceNotificationArgs(name, attached));
		}
	}
}
