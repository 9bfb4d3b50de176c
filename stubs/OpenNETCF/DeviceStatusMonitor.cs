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

		public DeviceNotificationArgs(string deviceName)
		{
			this.deviceName = deviceName;
		}

		public string DeviceName
		{
			get { return deviceName; }
		}
	}

	public class DeviceStatusMonitor
	{
		public static readonly Guid STORE_MOUNT_GUID = new Guid("C1115848-46FD-4976-BDE9-D79448457004");
		private const int POLL_MS = 500;

		private Thread watcher;
		private volatile bool running;

		public event EventHandler DeviceNotification;

		/// <summary>
		/// Both arguments are ignored in this stub, which only polls the storage-card folders; the
		/// library's monitor instead follows the device class it is given.
		/// </summary>
		public DeviceStatusMonitor(Guid deviceClass, bool notifyAll)
		{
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
						Raise(name);
				foreach (string name in known.Keys)
					if (!now.ContainsKey(name))
						Raise(name);
				known = now;
			}
		}

		private void Raise(string name)
		{
			EventHandler handler = DeviceNotification;
			if (handler != null)
				handler(this, new DeviceNotificationArgs(name));
		}
	}
}
