using System;

namespace Melsatia.WebServer
{
	/// <summary>
	/// The HTTP header names and status texts the web servers know, after the standard lists: a known
	/// request header has an index (HttpHeaders keeps its value under it), a response header a name.
	/// Shared by the device and the desktop web servers.
	/// </summary>
	public abstract class HttpHeaderConstants
	{
		public enum HttpResponseHeader
		{
			ContentLength
		}

		private static readonly string[] RequestHeaders = {
			"Cache-Control", "Connection", "Date", "Keep-Alive", "Pragma", "Transfer-Encoding",
			"Content-Length", "Content-Type", "Content-Encoding", "Accept", "Accept-Charset",
			"Accept-Encoding", "Accept-Language", "Authorization", "Cookie", "Host",
			"If-Modified-Since", "If-None-Match", "Range", "Referer", "User-Agent"
		};

		private static readonly string[] ResponseHeaders = { "Content-Length" };

		/// <summary>The index of a known request header (names compare without case), else -1.</summary>
		public static int GetKnownRequestHeaderIndex(string header)
		{
			for (int i = 0; i < RequestHeaders.Length; i++)
			{
				if (string.Compare(RequestHeaders[i], header, StringComparison.OrdinalIgnoreCase) == 0)
					return i;
			}
			return -1;
		}

		public static string GetKnownResponseHeaderName(HttpResponseHeader header)
		{
			return ResponseHeaders[(int)header];
		}

		public static string GetStatusDescription(int code)
		{
			switch (code)
			{
				case 200: return "OK";
				case 204: return "No Content";
				case 301: return "Moved Permanently";
				case 302: return "Found";
				case 304: return "Not Modified";
				case 400: return "Bad Request";
				case 401: return "Unauthorized";
				case 403: return "Forbidden";
				case 404: return "Not Found";
				case 405: return "Method Not Allowed";
				case 500: return "Internal Server Error";
				case 501: return "Not Implemented";
				case 503: return "Service Unavailable";
			}
			return string.Empty;
		}
	}
}
