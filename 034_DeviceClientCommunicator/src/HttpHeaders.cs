using System;
using System.Text;

namespace DeviceClientCommunicator
{
	/// <summary>
	/// The header that HttpConnection puts before each piece of content: a request line, the host
	/// and the content length, ended by an empty line (CRLF CRLF, which GetNextHeader looks for).
	/// </summary>
	public class HttpHeaders
	{
		private const string CONTENT_LENGTH = "Content-Length:";

		/// <summary>
		/// With no request target the header is a POST of the content; otherwise a GET of it.
		/// </summary>
		public static string CreateHeader(string get, string host, long contentLength)
		{
			StringBuilder sb = new StringBuilder();
			if (get == null)
				sb.Append("POST / HTTP/1.0\r\n");
			else
				sb.Append("GET " + get + " HTTP/1.0\r\n");
			sb.Append("Host: " + host + "\r\n");
			sb.Append(CONTENT_LENGTH + " " + contentLength + "\r\n");
			sb.Append("\r\n");
			return sb.ToString();
		}

		/// <summary>
		/// The Content-Length value of the header held in buffer[offset..offset+length), or -1 when
		/// the header has none.
		/// </summary>
		public static long GetContentLength(byte[] buffer, int offset, int length)
		{
			string header = Encoding.UTF8.GetString(buffer, offset, length);
			foreach (string line in header.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries))
			{
				if (line.StartsWith(CONTENT_LENGTH, StringComparison.OrdinalIgnoreCase))
				{
					long value;
					if (long.TryParse(line.Substring(CONTENT_LENGTH.Length).Trim(), out value))
						return value;
				}
			}
			return -1;
		}
	}
}
