using System;
using System.Collections;
using System.Threading;

using log4net;
using OpenNETCF.Desktop.Communication;

using Melsatia.Settings;
using Melsatia.SystemInfo;
using Melsatia.Utilities;

using AutoDiscoveryService;
using DeviceClientCommunicator;

namespace DeviceManager
{
	/// <summary>
	/// Keeps the devices and memory cards connected to this desktop and tells the client about
	/// them. Devices running Melsatia connect over the network to the MUSServer on
	/// DeviceDownloadPort (the AutoDiscoveryDaemon tells them the ports), a cradled device is
	/// reached over RAPI once ActiveSync reports it, and a memory card put into a slot becomes a
	/// StorageCard. Every new connection raises onConnected; a device whose Melsatia is older than
	/// the bundled one also raises onUpgrade.
	/// </summary>
	public class RemoteDeviceManager
	{
		private static readonly ILog LOG = LogManager.GetLogger(typeof(RemoteDeviceManager));
		private static RemoteDeviceManager self;
		private static object lockObject = new object();

		public event ConnectedDelegate onConnected;
		public event UpgradeDelegate onUpgrade;
		public event ConnectingDelegate deviceArrived;
		public event DeviceRemovedFromCradleDelegate deviceGone;

		private ArrayList devices = new ArrayList();
		private RAPI rapi;
		private Device rapiDevice;
		private MUSServer musServer;
		private AutoDiscoveryDaemon daemon;

		/// <summary>
		/// The first call creates the manager and starts listening for devices and cards.
		/// </summary>
		public static RemoteDeviceManager Instance
		{
			get
			{
				lock (lockObject)
				{
					if (self == null)
					{
						self = new RemoteDeviceManager();
						self.Start();
					}
					return self;
				}
			}
		}

		private RemoteDeviceManager()
		{
		}

		private void Start()
		{
			// ReverseSync is told of every connection before the client's own handlers.
			new ReverseSync().RegisterEvents();

			StorageMediaDetection.Instance.MediaArrival += new MediaArrivalEventHandler(MediaArrived);
			StorageMediaDetection.Instance.MediaRemoval += new MediaRemovalEventHandler(MediaRemoved);
			StorageMediaDetection.Instance.StartDetection();

			try
			{
				rapi = new RAPI();
				rapi.ActiveSync.Active += new ActiveHandler(ActiveSyncActive);
				rapi.ActiveSync.Disconnect += new DisconnectHandler(ActiveSyncGone);
			}
			catch (Exception e)
			{
				LOG.Error("Could not watch ActiveSync", e);
			}

			try
			{
				musServer = new MUSServer();
				// The id a device names this desktop by (its keys.txt holds the key for it).
				musServer.OwnId = Environment.MachineName;
				if (musServer.StartListeningForConnections())
				{
					musServer.ConnCallback = new AsyncCallback(DeviceConnected);
					StartThread("MUSServerThread", new ThreadStart(musServer.AsyncWaitForConnection));
				}
				else
					LOG.Error("Could not listen for devices on port " + musServer.Port);

				daemon = new AutoDiscoveryDaemon();
				daemon.ListenToPort = MelsatiaSettings.Instance.DeviceDiscoveryPort;
				daemon.MUSPort = (ushort)musServer.Port;
				daemon.DeviceInfoPort = (ushort)MelsatiaSettings.Instance.DeviceCommPort;
				StartThread("AutoDiscoveryDaemonThread", new ThreadStart(daemon.StartDaemon));
			}
			catch (Exception e)
			{
				LOG.Error("Could not start the device link", e);
			}
		}

		private static void StartThread(string name, ThreadStart start)
		{
			SafeThread safeThread = new SafeThread(name, start);
			Thread thread = new Thread(new ThreadStart(safeThread.WrapThread));
			thread.Name = name;
			thread.IsBackground = true;
			thread.Start();
		}

		private void Add(IDevice device)
		{
			lock (devices)
				devices.Add(device);
			device.Subscribe(new DisconnectedDelegate(Remove));
		}

		private void Remove(IDevice device)
		{
			lock (devices)
				devices.Remove(device);
		}

		private void RaiseConnected(IDevice device)
		{
			try
			{
				if (onConnected != null)
					onConnected(device);
			}
			catch (Exception e)
			{
				LOG.Error("Error in a device connect handler", e);
			}
		}

		#region Memory cards
		private void MediaArrived(object sender, MediaArrivalEventArgs e)
		{
			StorageCard card = new StorageCard(e);
			LOG.Info(string.Format("Memory card {0} arrived with store {1}", e.DriveID, card.StoreID));
			Add(card);
			RaiseConnected(card);
		}

		private void MediaRemoved(object sender, MediaRemovalEventArgs e)
		{
			foreach (IDevice device in RepopulateRemoteObjects())
			{
				if (device is StorageCard && device.ID == e.DriveID)
					device.Stop();
			}
		}
		#endregion

		#region Devices on the network
		/// <summary>
		/// Called by the MUSServer for each authenticated device connection; the device is asked
		/// for its cards on a thread of its own so the server goes on accepting.
		/// </summary>
		private void DeviceConnected(IAsyncResult result)
		{
			AsyncObject accepted = result as AsyncObject;
			IConnection conn = accepted == null ? null : accepted.AsyncState as IConnection;
			if (conn == null)
				return;
			// A further connection of a device whose link is up is for its downloads: the file
			// server answers it.
			foreach (IDevice linked in RepopulateRemoteObjects())
			{
				if (linked is Device && linked.ID == accepted.remoteId)
				{
					HandleRequests files = new HandleRequests(conn, MelsatiaSettings.Instance.MelsatiaFolder, accepted.remoteId);
					StartThread("HandleRequestsThread", delegate { files.Start(null); });
					return;
				}
			}
			Device device = new Device(conn);
			device.ID = accepted.remoteId;
			device.isDevice = true;
			StartThread("DeviceConnectThread", delegate { SetUpDevice(device); });
		}

		private void SetUpDevice(Device device)
		{
			// A device forwarded through the local ActiveSync link is also reachable over RAPI.
			if (device.isconnectedByRapi && rapi != null && rapi.Connected)
				device.Rapi = rapi;
			Add(device);
			device.getStorageCardsInfo();
			RaiseConnected(device);
			if (device.isConnected && !device.isNewerVersion() && onUpgrade != null)
				onUpgrade(device);
		}
		#endregion

		#region Cradled devices (RAPI)
		private void ActiveSyncActive()
		{
			if (deviceArrived != null)
				deviceArrived(false, 0, 0);
			executeRapiConnect(null);
		}

		private void ActiveSyncGone()
		{
			if (deviceGone != null)
				deviceGone();
		}

		/// <summary>
		/// Connects to the cradled device over RAPI and announces it, unless it is already
		/// connected. The object parameter lets it run as a WaitCallback.
		/// </summary>
		public void executeRapiConnect(object o)
		{
			Device device;
			lock (lockObject)
			{
				if (rapi == null || !rapi.DevicePresent)
					return;
				if (rapiDevice != null && rapiDevice.isConnected)
					return;
				if (!rapi.Connected)
					rapi.Connect();
				if (!rapi.Connected)
					return;
				device = new Device(rapi);
				rapiDevice = device;
			}
			Add(device);
			RaiseConnected(device);
		}

		public Device getRapiDevice()
		{
			return rapiDevice;
		}
		#endregion

		/// <summary>
		/// Drops the devices that have gone and returns the ones still connected.
		/// </summary>
		public IDevice[] RepopulateRemoteObjects()
		{
			ArrayList connected = new ArrayList();
			IDevice[] all;
			lock (devices)
				all = (IDevice[])devices.ToArray(typeof(IDevice));
			foreach (IDevice device in all)
			{
				if (device.isConnected)
					connected.Add(device);
				else
					Remove(device);
			}
			return (IDevice[])connected.ToArray(typeof(IDevice));
		}

		/// <summary>
		/// The device that holds the store: a memory card's own store, or one of the cards of a
		/// device.
		/// </summary>
		public IDevice getDevice(string storeId)
		{
			if (storeId == null)
				return null;
			foreach (IDevice device in RepopulateRemoteObjects())
			{
				foreach (string id in StoreIds(device))
				{
					if (string.Compare(id, storeId, true) == 0)
						return device;
				}
			}
			return null;
		}

		/// <summary>
		/// The store ids of every card of every connected device.
		/// </summary>
		public string[] getAllRemoteStorageDevices()
		{
			ArrayList ids = new ArrayList();
			foreach (IDevice device in RepopulateRemoteObjects())
				ids.AddRange(StoreIds(device));
			return (string[])ids.ToArray(typeof(string));
		}

		private static ArrayList StoreIds(IDevice device)
		{
			ArrayList ids = new ArrayList();
			StorageCard card = device as StorageCard;
			if (card != null)
			{
				ids.Add(card.StoreID);
				return ids;
			}
			CardInfo[] cards = device.getCardInfo;
			if (cards == null && device.isconnectedByRapi == false)
				cards = device.getStorageCardsInfo();
			if (cards != null)
			{
				// A card with no store yet goes by its name, as the library lists it; the device
				// makes its store when a subscription is first added to it.
				foreach (CardInfo info in cards)
				{
					if (info != null && info.storeid != null && info.storeid.Length > 0)
						ids.Add(info.storeid);
					else if (info != null && info.cardname != null && info.cardname.Length > 0)
						ids.Add(info.cardname);
				}
			}
			return ids;
		}
	}
}
