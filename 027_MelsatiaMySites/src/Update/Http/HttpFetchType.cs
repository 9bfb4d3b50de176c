namespace Melsatia.Update.Http
{
	/// <summary>
	/// HTTP downloads held in memory; a response without a length or over a megabyte is refused with
	/// "USE_CHUNKED" so the caller can hand it to the chunked manager.
	/// </summary>
	public class HttpFetchType : IFetchType
	{
		public virtual string Name
		{
			get { return "HTTP"; }
		}

		public virtual IDownloadManager CreateDownloadManager()
		{
			return new HttpDownloadManager(Name, false);
		}
	}

	/// <summary>
	/// HTTP downloads streamed to a file under the temp folder, for responses of any length.
	/// </summary>
	public class HttpChunkedFetchType : HttpFetchType
	{
		public override string Name
		{
			get { return "HTTP_CHUNKED"; }
		}

		public override IDownloadManager CreateDownloadManager()
		{
			return new HttpDownloadManager(Name, true);
		}
	}
}
