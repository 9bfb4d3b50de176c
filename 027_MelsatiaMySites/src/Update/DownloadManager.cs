using System;
using System.Collections;
using System.Threading;
using log4net;

namespace Melsatia.Update
{
	/// <summary>
	/// The queue and worker threads shared by every kind of download manager; a subclass does the
	/// transfer itself in Fetch and reports through the request's update service.
	/// </summary>
	public abstract class DownloadManager : IDownloadManager
	{
		private static readonly ILog LOG = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

		private readonly Queue queue = new Queue();
		private readonly ArrayList running = new ArrayList();
		private readonly Thread[] workers;
		private volatile bool disposed;
		private int generation;

		protected DownloadManager(string name, int workerCount)
		{
			workers = new Thread[workerCount];
			for (int i = 0; i < workerCount; i++)
			{
				Melsatia.Utilities.SafeThread wrap = new Melsatia.Utilities.SafeThread(name + "DownloadThread", new ThreadStart(Work));
				workers[i] = new Thread(new ThreadStart(wrap.WrapThread));
				workers[i].Name = name + "DownloadThread";
				workers[i].IsBackground = true;
				workers[i].Start();
			}
		}

		public bool Disposed
		{
			get { return disposed; }
		}

		public void AddToFetchQueue(IFetchInfo fetchInfo)
		{
			lock (queue)
			{
				if (disposed)
					throw new ObjectDisposedException(GetType().Name);
				queue.Enqueue(fetchInfo);
				Monitor.Pulse(queue);
			}
		}

		public void CancelDownloads()
		{
			lock (queue)
			{
				queue.Clear();
				generation++;
			}
			AbortRunning();
		}

		public void Dispose()
		{
			lock (queue)
			{
				disposed = true;
				queue.Clear();
				generation++;
				Monitor.PulseAll(queue);
			}
			AbortRunning();
		}

		private void AbortRunning()
		{
			lock (running)
			{
				foreach (Transfer t in running)
					t.Abort();
			}
		}

		private void Work()
		{
			while (true)
			{
				IFetchInfo fetchInfo;
				int startedIn;
				lock (queue)
				{
					while (queue.Count == 0 && !disposed)
						Monitor.Wait(queue);
					if (disposed)
						return;
					fetchInfo = (IFetchInfo)queue.Dequeue();
					startedIn = generation;
				}

				Transfer transfer = new Transfer();
				lock (running)
					running.Add(transfer);
				try
				{
					fetchInfo.UpdateService.DownloadStarted(fetchInfo);
					IDownloadInfo info;
					try
					{
						info = Fetch(fetchInfo, transfer);
					}
					catch (Exception e)
					{
						info = Failed(fetchInfo, e);
					}
					fetchInfo.FetchData.DownloadInfo = info;
				}
				catch (Exception e)
				{
					LOG.Error("Download of " + fetchInfo.Url, e);
				}
				finally
				{
					lock (running)
						running.Remove(transfer);
				}

				// A request cancelled or disposed while it ran is reported as interrupted.
				bool interrupted;
				lock (queue)
					interrupted = startedIn != generation;
				try
				{
					if (interrupted)
						fetchInfo.UpdateService.DownloadInterrupted(fetchInfo);
					else
						fetchInfo.UpdateService.DownloadCompleted(fetchInfo);
				}
				catch (Exception e)
				{
					LOG.Error("Download callback for " + fetchInfo.Url, e);
				}
			}
		}

		/// <summary>
		/// Fetches one request; a failure may be returned as an info with Error set or thrown.
		/// </summary>
		protected abstract IDownloadInfo Fetch(IFetchInfo fetchInfo, Transfer transfer);

		/// <summary>
		/// The info that carries a thrown error.
		/// </summary>
		protected abstract IDownloadInfo Failed(IFetchInfo fetchInfo, Exception error);

		/// <summary>
		/// A running transfer; Abort runs the action the transfer registered (closing its request).
		/// </summary>
		protected class Transfer
		{
			private ThreadStart abort;
			private bool aborted;

			public bool Aborted
			{
				get { lock (this) return aborted; }
			}

			public void OnAbort(ThreadStart action)
			{
				bool now;
				lock (this)
				{
					abort = action;
					now = aborted;
				}
				if (now) action();
			}

			public void Abort()
			{
				ThreadStart action;
				lock (this)
				{
					aborted = true;
					action = abort;
				}
				if (action != null) action();
			}
		}
	}
}
