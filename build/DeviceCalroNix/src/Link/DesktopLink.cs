using System;
using System.Collections;
using System.Net;
using System.Threading;
using AutoDiscoveryService;
using DeviceClientCommunicator;
using Melsatia.Settings;
using WrapperServices;
using log4net;

namespace QuaraNix
{
	/// <summary>
	/// The device's link to the desktop. AutoDiscoveryClient asks for a desktop (the daemon port and
	/// the address the request goes to come from the settings) and MUSClient connects to the
	/// MUSServer port of the answer with the handshake. On the link a MessageSwitcher puts each
	/// desktop request (ApiList.DeviceInfo codes) in the queue the DesktopRequests dispatcher
	/// answers, and Device2ClientWrapper sends the notifications. When the link drops the desktop
	/// is looked for again. Downloads open further connections to the same desktop.
	/// </summary>
	public class DesktopLink
	{
		private static readonly ILog LOG = LogManager.GetLogger(typeof(DesktopLink));
		private static readonly int RetryTime = 2000;
		private static DesktopLink self = new DesktopLink();

		private string desktopHost;
		private int desktopPort;
		private bool stopped;
		private string ownId;

		public static DesktopLink Instance
		{
			get { return self; }
		}

		public void Start()
		{
			ownId = OwnId.ownId;
			Thread thread = new Thread(new ThreadStart(Run));
			thread.Name = "DesktopLink";
			thread.IsBackground = true;
			thread.Start();
		}

		public void Stop()
		{
			stopped = true;
			Device2ClientWrapper.Instance.Stop();
		}

		private void Run()
		{
			while (!stopped)
			{
				try
				{
					IConnection conn = FindDesktop();
					if (conn != null)
						Serve(conn);
				}
				catch (Exception e)
				{
					LOG.Error("Desktop link failed", e);
				}
				if (!stopped)
					Thread.Sleep(RetryTime);
			}
		}

		private IConnection FindDesktop()
		{
			AutoDiscoveryClient client = new AutoDiscoveryClient();
			client.DaemonPort = MelsatiaSettings.Instance.DeviceDiscoveryPort;
			if (MelsatiaSettings.Instance.DesktopAddress != null)
				client.BroadcastAddress = IPAddress.Parse(MelsatiaSettings.Instance.DesktopAddress);
			client.WaitTime = (uint)RetryTime;
			foreach (MUSObject desktop in client.Discover())
			{
				IConnection conn = Connect(desktop.ipAddress, desktop.MUSport);
				if (conn != null)
				{
					desktopHost = desktop.ipAddress;
					desktopPort = desktop.MUSport;
					LOG.Info("Linked to the desktop at " + desktopHost + ":" + desktopPort);
					return conn;
				}
			}
			return null;
		}

		private IConnection Connect(string host, int port)
		{
			MUSClient client = new MUSClient();
			client.OwnId = ownId;
			string remoteId;
			return client.ConnectToServer(host, port, out remoteId);
		}

		/// <summary>
		/// A further authenticated connection to the linked desktop (for a download), or null.
		/// </summary>
		public LinkCryptography OpenConnection()
		{
			string host = desktopHost;
			return host == null ? null : Connect(host, desktopPort) as LinkCryptography;
		}

		/// <summary>
		/// Answers the desktop's requests in turn until the link drops.
		/// </summary>
		private void Serve(IConnection link)
		{
			IConnection conn = new SerializedConnection(link);
			MessageQueue mq = new MessageQueue();
			MessageSwitcher ms = new MessageSwitcher(conn, mq, new WaitCallback(Disconnected));
			Device2ClientWrapper wrapper = Device2ClientWrapper.Instance;
			wrapper.Id = ownId;
			wrapper.MessageQ = mq;
			wrapper.MessageSwitcherObject = ms;
			wrapper.Connection = conn;
			Thread switcher = new Thread(new ThreadStart(ms.Start));
			switcher.IsBackground = true;
			switcher.Start();

			DesktopRequests requests = new DesktopRequests();
			while (true)
			{
				int bytesRead;
				byte[] buffer = mq.devGetData(out bytesRead);
				if (buffer == null || bytesRead < 1)
					break;
				byte[] reply = requests.Answer(buffer, bytesRead);
				if (conn.SendData(reply, 0, reply.Length) < 0)
					break;
			}
			ms.Stop();
		}

		private void Disconnected(object o)
		{
			LOG.Info("Link to the desktop closed");
		}

		/// <summary>
		/// The link as the dispatcher and the notifications share it: one message is sent at a
		/// time, so a notification sent from a download never splits a reply.
		/// </summary>
		private class SerializedConnection : IConnection
		{
			private IConnection conn;

			public SerializedConnection(IConnection conn)
			{
				this.conn = conn;
			}

			public bool Connect(string hostname, int port)
			{
				return conn.Connect(hostname, port);
			}

			public void Close()
			{
				conn.Close();
			}

			public bool IsConnected
			{
				get { return conn.IsConnected; }
			}

			public IPAddress getRemoteIP
			{
				get { return conn.getRemoteIP; }
			}

			public int SendData(byte[] data, int offset, int length)
			{
				lock (this)
				{
					return conn.SendData(data, offset, length);
				}
			}

			public byte[] ReceiveData(out int bytesRead)
			{
				return conn.ReceiveData(out bytesRead);
			}
		}
	}
}
