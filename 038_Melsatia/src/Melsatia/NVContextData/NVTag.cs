using System;
using System.Collections;

using Melsatia.Utilities;

namespace Melsatia.NVContextData
{
	/// <summary>
	/// A data class containing information extracted from a tag cloud context data structure.
	/// </summary>
	public class NVTag : IComparable
	{
		private string title;
		public string Title { get { return title; } set { title = value; } }
		private string truncatedtitle;
		public string TruncatedTitle { get { return truncatedtitle; } set { truncatedtitle = value; } }
		private int refCount;
		public int RefCount { get { return refCount; } set { refCount = value; } }
		private string url;
		public string Url { get { return url; } set { url = value; } }		

		public NVTag(string title, string url, int refCount)
		{
			this.title = NVUtils.EscapeNVText( title );
			this.url = url;
			this.refCount = refCount;
			// Truncate the raw title before escaping, so escape sequences are never cut in half.
			this.truncatedtitle = NVUtils.EscapeNVText(
				Utils.TruncateLine( title, 37, 17 ) );
		}

		/// <summary>
		/// Performs a string comparison on the tags for sorting purposes.
		/// </summary>
		public int CompareTo(object other)
		{
			// A non-NVTag argument throws InvalidCastException; null passes through to the typed
			// overload.
			return CompareTo((NVTag) other);
		}

		public int CompareTo(NVTag other)
		{
			// Compares the escaped titles, ignoring case under the current culture.
			return ( new CaseInsensitiveComparer().Compare(Title, other.Title) );
		}
	}
}
