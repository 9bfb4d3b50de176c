namespace Melsatia.Update
{
	/// <summary>
	/// The caller's own object that travels with a request; the download manager attaches the result.
	/// </summary>
	public interface IFetchData
	{
		IDownloadInfo DownloadInfo { get; set; }
	}
}
