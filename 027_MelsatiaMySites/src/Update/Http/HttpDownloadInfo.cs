using System;
using System.Collections.Specialized;

namespace Melsatia.Update.Http
{
	/// <summary>
	/// The result of one HTTP download: the final URL after redirects, the response headers, and the
	/// body either in Bytes or, for a download written to disk, in the file named by Destination.
	/// </summary>
	[Serializable]
	public class HttpDownloadInfo : IDownloadInfo
	{
		private Uri responseUrl;
		private NameValueCollection headers;
		private byte[] bytes;
		private string destination;
		private Exception error;
		private long received;

		public HttpDownloadInfo(Uri responseUrl, NameValueCollection headers, byte[] bytes, string destination)
		{
			this.responseUrl = responseUrl;
			this.headers = headers;
			this.bytes = bytes;
			this.destination = destination;
		}

		public HttpDownloadInfo(Exception error)
		{
			this.error = error;
		}

		/// <summary>
		/// A download still running, with the bytes received so far.
		/// </summary>
		public HttpDownloadInfo(long received)
		{
			this.received = received;
		}

		public long Received
		{
			get { return received; }
		}

		public Uri ResponseUrl
		{
			get { return responseUrl; }
		}

		public NameValueCollection Headers
		{
			get { return headers; }
		}

		public byte[] Bytes
		{
			get { return bytes; }
		}

		public string Destination
		{
			get { return destination; }
		}

		public Exception Error
		{
			get { return error; }
		}
	}
}
