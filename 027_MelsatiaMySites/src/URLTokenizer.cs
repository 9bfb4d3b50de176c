using System;
using System.Text;

namespace Melsatia.Utilities
{
	/// <summary>
	/// Turns a URL into the words it is made of, for the URL_INDEX field: host labels and path,
	/// query and file-name parts, split at every character that is not a letter or digit. The
	/// scheme and "www" are left out.
	/// </summary>
	public class URLTokenizer
	{
		public static string getURLTokens(string url)
		{
			if (url == null)
				return string.Empty;

			int scheme = url.IndexOf("://");
			if (scheme >= 0)
				url = url.Substring(scheme + 3);

			StringBuilder tokens = new StringBuilder();
			StringBuilder word = new StringBuilder();
			foreach (char c in url + " ")
			{
				if (Char.IsLetterOrDigit(c))
				{
					word.Append(Char.ToLowerInvariant(c));
					continue;
				}
				if (word.Length > 0 && word.ToString() != "www")
				{
					if (tokens.Length > 0)
						tokens.Append(' ');
					tokens.Append(word.ToString());
				}
				word.Length = 0;
			}
			return tokens.ToString();
		}
	}
}
