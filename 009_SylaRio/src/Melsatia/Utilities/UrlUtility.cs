using System;
using System.Text;
using System.Web;

namespace Melsatia.Utilities
{
	/// <summary>
	/// URL encoding as the Melsatia pages, the toolbar button and the device use it. A value put in
	/// a Melsatia URL is double encoded: UrlEncodeForCalroNix escapes all but letters, digits and
	/// '#', then UrlEncode escapes what a URL cannot carry; DoubleDecode undoes both.
	/// </summary>
	public class UrlUtility
	{
		private const string URL_SAFE = ":/._-@+;?&=$,!~*')(";

		private static string Escape(string text, string safe)
		{
			if (text == null)
				return string.Empty;
			StringBuilder sb = new StringBuilder();
			foreach (char ch in text)
			{
				if (Char.IsLetterOrDigit(ch) && ch < 0x80 || safe.IndexOf(ch) >= 0)
				{
					sb.Append(ch);
				}
				else
				{
					foreach (byte b in Encoding.UTF8.GetBytes(ch.ToString()))
						sb.Append(String.Format("%{0:x2}", b));
				}
			}
			return sb.ToString();
		}

		/// <summary>
		/// Escapes every character but ASCII letters, digits and '#'.
		/// </summary>
		public static string UrlEncodeForCalroNix(string rawUrl)
		{
			return Escape(rawUrl, "#");
		}

		/// <summary>
		/// Escapes the characters a URL cannot carry as they are (space, '%', '#', '"', '&lt;' ...).
		/// </summary>
		public static string UrlEncode(string url)
		{
			return Escape(url, URL_SAFE);
		}

		public static string UrlDecode(string url)
		{
			return UrlDecode(url, Encoding.UTF8);
		}

		public static string UrlDecode(string url, Encoding encoding)
		{
			if (url == null)
				return string.Empty;
			return HttpUtility.UrlDecode(url, encoding);
		}

		public static string DoubleEncode(string url)
		{
			if (url == null)
				return string.Empty;
			return UrlEncode(UrlEncodeForCalroNix(url));
		}

		public static string DoubleDecode(string url)
		{
			return UrlDecode(UrlDecode(url));
		}

		/// <summary>
		/// Encodes one value (a tag, a name) for a query string.
		/// </summary>
		public static string Encode(string text)
		{
			return UrlEncodeForCalroNix(text);
		}

		public static string Decode(string text)
		{
			return UrlDecode(text);
		}

		/// <summary>
		/// Turns character entities (&amp;amp; &amp;lt; &amp;#65; ...) back into text.
		/// </summary>
		public static string DecodeText(string text)
		{
			if (text == null)
				return string.Empty;
			return HttpUtility.HtmlDecode(text);
		}

		/// <summary>
		/// The domain a host name belongs to: "www.news.example.com" gives "example.com", and
		/// "www.example.co.uk" gives "example.co.uk". An IP address is returned as it is.
		/// </summary>
		public static string TLHfromHost(string host)
		{
			if (host == null)
				return string.Empty;
			System.Net.IPAddress ip;
			if (System.Net.IPAddress.TryParse(host, out ip))
				return host;
			string[] labels = host.Trim('.').Split('.');
			int keep = 2;
			if (labels.Length >= 3 && labels[labels.Length - 1].Length == 2 && labels[labels.Length - 2].Length <= 3)
				keep = 3;
			if (labels.Length <= keep)
				return host;
			return String.Join(".", labels, labels.Length - keep, keep);
		}
	}
}
