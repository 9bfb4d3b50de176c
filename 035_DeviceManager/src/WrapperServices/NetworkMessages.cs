namespace WrapperServices
{
	/// <summary>
	/// The notifications a device sends over its link while it downloads or deletes a
	/// subscription: the ApiList.Action codes Device2ClientWrapper writes.
	/// </summary>
	public enum NetworkMessages
	{
		DEVICE_POLICY_DOWNLOAD_STARTED = ApiList.Action.doNotifyDownloadStarted,
		DEVICE_POLICY_DOWNLOAD_PROGESS = ApiList.Action.downloadProgress,
		DEVICE_POLICY_DOWNLOAD_FINISHED = ApiList.Action.doNotifyDownloadFinished,
		DEVICE_POLICY_DELETE_STARTED = ApiList.Action.deleteStarted,
		DEVICE_POLICY_DELETE_ENDED = ApiList.Action.deleteEnded
	}

	/// <summary>
	/// The requests a device sends to the desktop's file server (HandleRequests): the
	/// ApiList.FileDownloader codes.
	/// </summary>
	public class ConstantManager
	{
		public const int PACKAGE_QUERY_REQUEST = (int)ApiList.FileDownloader.getPackageList;
		public const int PKG_LIST_REQUEST = (int)ApiList.FileDownloader.getPackageStoreList;
		public const int INDEX_LIST_REQUEST = (int)ApiList.FileDownloader.getIndexList;
		public const int FILE_REQUEST = (int)ApiList.FileDownloader.getFile;
		public const int COMPACT_INDICES = (int)ApiList.FileDownloader.startMerge;
		public const int INDEX_MERGE_FILES = (int)ApiList.FileDownloader.getMergedIndexList;
	}
}
