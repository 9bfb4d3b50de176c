using System;
using System.Collections;
using System.Threading;
using Melsatia.IPC;
using OpenNETCF.Win32;

namespace Melsatia.Update
{
	/// <summary>
	/// The device's update manager: takes the desktop's sync jobs (subscription id, store id and the
	/// desktop's last update ticks, one a line), downloads them one at a time on a thread of its own
	/// (SubscriptionDownload), and tells the web server to reload its packs after a change.
	/// </summary>
	public class UpdateManager
	{
		private static UpdateManager _self = null;
		private static object syncRoot = new object();
		private Queue jobs = Queue.Synchronized(new Queue());
		private string updatingSubscriptionId = null;
		private AutoResetEvent jobAvailable = new AutoResetEvent(false);
		private Thread worker;

		public static UpdateManager Instance
		{
			get
			{
				lock (syncRoot)
				{
					if (_self == null)
						_self = new UpdateManager();
					return _self;
				}
			}
		}

		/// <summary>The subscription being downloaded now, or null.</summary>
		public string UpdatingSubscriptionId
		{
			get { return updatingSubscriptionId; }
		}

		public void EnqueueJob(string job)
		{
			jobs.Enqueue(job);
			jobAvailable.Set();
			lock (syncRoot)
			{
				if (worker == null)
				{
					worker = new Thread(new ThreadStart(Work));
					worker.Name = "UpdateManager";
					worker.IsBackground = true;
					worker.Start();
				}
			}
		}

		private void Work()
		{
			while (true)
			{
				jobAvailable.WaitOne();
				while (jobs.Count > 0)
				{
					SubscriptionDownload download = new SubscriptionDownload((string)jobs.Dequeue());
					updatingSubscriptionId = download.SubscriptionId;
					download.Run();
					updatingSubscriptionId = null;
				}
			}
		}

		/// <summary>
		/// Records what changed ("d,store,sub" or "a,store,sub") under the reload key and signals the
		/// reload event the web server waits on.
		/// </summary>
		public void reloadPackagesOnWebServer(string reloadData)
		{
			RegistryKey rk = Registry.LocalMachine.CreateSubKey("SOFTWARE\\Melsatia");
			rk.SetValue(Constants.MELSATIA_RELOAD_DATA_KEY, reloadData);
			rk.Close();

			IntPtr eventHandle = Core.CreateEvent(false, false, Constants.MELSATIA_RELOAD_EVENT);
			Core.SetEvent(eventHandle);
			Core.CloseHandle(eventHandle);
		}
	}
}
