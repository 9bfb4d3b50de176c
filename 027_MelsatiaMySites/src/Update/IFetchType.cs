namespace Melsatia.Update
{
	/// <summary>
	/// A kind of transfer; DownloadManagerFactory keeps one download manager per kind.
	/// </summary>
	public interface IFetchType
	{
		string Name { get; }
		IDownloadManager CreateDownloadManager();
	}
}
