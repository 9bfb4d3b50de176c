using System;

namespace Melsatia.WebServer
{
	/// <summary>
	/// The HTTP header names the web servers read and the status texts they send: a known
	/// request header has an index (HttpHeaders keeps its value under it), a response header a name.
	/// Shared by the device and the desktop web servers.
	/// </summary>
	public abstract class HttpHeaderConstants
	{
		public enum HttpResponseHeader
		{
			ContentLength
		}

		private static readonly string[] RequestHeaders = { "Content-Length", "Content-Type", "Referer" };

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
				case 100: return "Continue";
				case 200: return "OK";
				case 302: return "Found";
				case 400: return "Bad Request";
				case 404: return "Not Found";
				case 500: return "Internal Server Error";
			}
			return string.Empty;
		}
	}
}
