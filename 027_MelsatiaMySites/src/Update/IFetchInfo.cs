using System;

namespace Melsatia.Update
{
	/// <summary>
	/// One request handed to a download manager: where to fetch, who is told, and the limits that
	/// apply. The manager fills FetchData.DownloadInfo before it calls the update service back.
	/// </summary>
	public interface IFetchInfo
	{
		Uri Url { get; set; }
		IUpdateService UpdateService { get; set; }
		IFetchData FetchData { get; set; }
		IFetchType FetchType { get; set; }
		string SubscriptionId { get; set; }
		/// <summary>
		/// Largest single response in bytes; -1 means no limit.
		/// </summary>
		int FileSizeLimit { get; set; }
		long TotalSizeLimit { get; set; }
		/// <summary>
		/// Decimal-digit flags of the file kinds wanted (see Utils.ContentTypeValid).
		/// </summary>
		string FileType { get; set; }
		string[] FallbackUrls { get; set; }
		int CurrentDepth { get; set; }
	}
}
