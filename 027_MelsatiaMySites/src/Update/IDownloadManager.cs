using System;

namespace Melsatia.Update
{
	/// <summary>
	/// A queue of requests worked off in the background; each one ends in a DownloadCompleted call
	/// (or DownloadInterrupted when the manager is disposed under it).
	/// </summary>
	public interface IDownloadManager : IDisposable
	{
		void AddToFetchQueue(IFetchInfo fetchInfo);
		/// <summary>
		/// Drops the queued requests and aborts the running ones; the manager stays usable.
		/// </summary>
		void CancelDownloads();
	}
}
