using System.Collections;

namespace Melsatia.Update
{
	/// <summary>
	/// Hands out one shared download manager per fetch type; a disposed manager is replaced by a new
	/// one on the next request.
	/// </summary>
	public class DownloadManagerFactory
	{
		private static readonly DownloadManagerFactory _instance = new DownloadManagerFactory();
		private Hashtable managers = new Hashtable();

		public static DownloadManagerFactory Instance
		{
			get { return _instance; }
		}

		public IDownloadManager GetDownloadService(IFetchType fetchType)
		{
			lock (managers)
			{
				DownloadManager manager = managers[fetchType.Name] as DownloadManager;
				if (manager == null || manager.Disposed)
				{
					manager = (DownloadManager)fetchType.CreateDownloadManager();
					managers[fetchType.Name] = manager;
				}
				return manager;
			}
		}
	}
}
