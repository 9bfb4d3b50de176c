namespace DeviceManager
{
	/// <summary>
	/// The sync messages SyncSpooler sends besides the predefined start, info, progress, completed
	/// and exception ones. Kept clear of PredefinedMessages (below 1024) and MiscMessageType
	/// (from 1024).
	/// </summary>
	public enum SyncMessageType
	{
		SYNC_OUT_OF_SPACE = 2048,
		SYNC_SIZE_INFORMATION,
		SYNC_STORE_DISAPPEAR,
		SYNC_DELETE_COMPLETED,
		SYNC_DELETE_STARTED,
		SYNC_CONTENT_COULD_NOT_BE_COPIED
	}
}
