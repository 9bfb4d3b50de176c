namespace Melsatia.Update
{
	/// <summary>
	/// What a download manager tells the service that queued a request.
	/// </summary>
	public interface IUpdateService
	{
		void DownloadStarted(IFetchInfo fetchInfo);
		void DownloadProgress(IFetchInfo fetchInfo);
		void DownloadCompleted(IFetchInfo fetchInfo);
		void DownloadInterrupted(IFetchInfo fetchInfo);
		/// <summary>
		/// Asked before a response body is read; false drops the response.
		/// </summary>
		bool DownloadSizeInLimits(long expectedSize, object fetchData);
	}
}
