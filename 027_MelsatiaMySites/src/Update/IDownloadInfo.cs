using System;

namespace Melsatia.Update
{
	/// <summary>
	/// The outcome of one download: the file it was written to (if any) and the error, null on success.
	/// </summary>
	public interface IDownloadInfo
	{
		string Destination { get; }
		Exception Error { get; }
	}
}
