using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using Melsatia.Settings;
using Melsatia.Utilities;

namespace Melsatia.Update.Http
{
	/// <summary>
	/// Fetches HTTP requests through the proxy of the application settings, following redirects.
	/// Errors come back in the download info: the WebException of the request, or an exception whose
	/// message is NO_REQUEST_CREATED, USE_CHUNKED or FILE_SIZE_EXCEEDED.
	/// </summary>
	public class HttpDownloadManager : DownloadManager
	{
		private const int WORKERS = 4;
		private const int TIMEOUT = 60000;
		private readonly bool toDisk;

		public HttpDownloadManager(string name, bool toDisk)
			: base(name, WORKERS)
		{
			this.toDisk = toDisk;
		}

		protected override IDownloadInfo Failed(IFetchInfo fetchInfo, Exception error)
		{
			return new HttpDownloadInfo(error);
		}

		protected override IDownloadInfo Fetch(IFetchInfo fetchInfo, Transfer transfer)
		{
			try
			{
				return Download(fetchInfo, transfer);
			}
			catch (Exception e)
			{
				// However the aborted request failed (closed stream, disposed socket), it is a cancel.
				if (transfer.Aborted && !(e is WebException && ((WebException)e).Status == WebExceptionStatus.RequestCanceled))
					throw new WebException("Download cancelled", e, WebExceptionStatus.RequestCanceled, null);
				throw;
			}
		}

		private IDownloadInfo Download(IFetchInfo fetchInfo, Transfer transfer)
		{
			HttpWebRequest request = null;
			try
			{
				request = WebRequest.Create(fetchInfo.Url) as HttpWebRequest;
			}
			catch (Exception)
			{
			}
			if (request == null)
				return new HttpDownloadInfo(new Exception("NO_REQUEST_CREATED"));

			request.Proxy = MelsatiaAppSettings.Instance.Proxy;
			request.AllowAutoRedirect = true;
			request.Timeout = TIMEOUT;
			request.ReadWriteTimeout = TIMEOUT;
			transfer.OnAbort(new System.Threading.ThreadStart(request.Abort));

			WebResponse answer;
			try
			{
				answer = request.GetResponse();
			}
			catch (WebException e)
			{
				// An error status still carries a response, which holds the connection until closed.
				if (e.Response != null)
					e.Response.Close();
				throw;
			}

			using (HttpWebResponse response = (HttpWebResponse)answer)
			{
				long length = response.ContentLength;
				if (!toDisk && (length < 0 || length > (long)Utils.MB))
					return new HttpDownloadInfo(new Exception("USE_CHUNKED"));
				if (length >= 0 && !SizeAllowed(fetchInfo, length, response.ContentType))
					return new HttpDownloadInfo(new Exception("FILE_SIZE_EXCEEDED"));

				NameValueCollection headers = new NameValueCollection(response.Headers);
				using (Stream body = response.GetResponseStream())
				{
					if (!toDisk)
						return new HttpDownloadInfo(response.ResponseUri, headers, Read(body, length, fetchInfo, transfer), null);

					string file = Path.GetTempFileName();
					long written;
					try
					{
						using (FileStream output = File.Create(file))
							written = Copy(body, output, fetchInfo, transfer);
						if (length < 0 && !SizeAllowed(fetchInfo, written, response.ContentType))
							throw new Exception("FILE_SIZE_EXCEEDED");
					}
					catch
					{
						File.Delete(file);
						throw;
					}
					return new HttpDownloadInfo(response.ResponseUri, headers, null, file);
				}
			}
		}

		/// <summary>
		/// Checks the per-file limit, then asks the update service to count the size (scaled as the
		/// package store will hold it) against the site's total.
		/// </summary>
		private static bool SizeAllowed(IFetchInfo fetchInfo, long length, string contentType)
		{
			if (fetchInfo.FileSizeLimit != -1 && length > fetchInfo.FileSizeLimit)
				return false;
			return fetchInfo.UpdateService.DownloadSizeInLimits(length / Utils.ReturnDivisor(contentType, true), fetchInfo.FetchData);
		}

		private static byte[] Read(Stream body, long length, IFetchInfo fetchInfo, Transfer transfer)
		{
			MemoryStream data = new MemoryStream(length > 0 ? (int)length : 4096);
			Copy(body, data, fetchInfo, transfer);
			return data.ToArray();
		}

		private static long Copy(Stream body, Stream output, IFetchInfo fetchInfo, Transfer transfer)
		{
			byte[] buffer = new byte[64 * 1024];
			long total = 0;
			int read;
			while ((read = body.Read(buffer, 0, buffer.Length)) > 0)
			{
				if (transfer.Aborted)
					throw new WebException("Download cancelled", WebExceptionStatus.RequestCanceled);
				output.Write(buffer, 0, read);
				total += read;
				if (fetchInfo.FileSizeLimit != -1 && total > fetchInfo.FileSizeLimit)
					throw new Exception("FILE_SIZE_EXCEEDED");
				// The service reads the bytes so far from the request's info until the result replaces it.
				fetchInfo.FetchData.DownloadInfo = new HttpDownloadInfo(total);
				fetchInfo.UpdateService.DownloadProgress(fetchInfo);
			}
			return total;
		}
	}
}
