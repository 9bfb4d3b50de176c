/*
 * Holds one stored page: its chunk id, a type string and the content bytes, which the stores
 * replace through setContent after decompressing or rebuilding them. The type string can carry
 * extra fields written as <tag>value</tag> after the plain content type. getContentType returns
 * the part before <url>, getUrlCode and getTag return the text between matching tags, and
 * getHeader returns the raw string. For example, "text/html<url>abc</url>" gives text/html and
 * abc.
 */
using System;
using System.Text;

using CM = Melsatia.PackageStore.Compression.CompressionManager;


namespace Melsatia.PackageStore {
	/// <summary>
	/// This class holds a page from the package store.
	/// </summary>
	public class PackageStoreContent {

		private String m_id;        //  Id of the page.
		private String m_contentType;   // Contenttype of the page as received from the http server.
		private byte[] m_content;       // Content of the page.

		private int dataOffset;
		/// <summary>
		/// -1 marks the length as unset, so DataLength falls back to the content length.
		/// </summary>
		private int dataLen=-1;

        
        // Avoids NullReferenceExceptions on an empty content.
		public PackageStoreContent() {
            m_id = String.Empty;
            m_contentType = String.Empty;
            m_content = new Byte[0];
		}


		/// <summary>
		/// Constructs a package store content.
		/// </summary>
		/// <param name="id">Id of the page</param>
		/// <param name="contentType">Contenttype of the page as received from the http server</param>
		/// <param name="content">Content extracted form the html file.</param> 
		public PackageStoreContent(String id, String contentType, byte[] content) {
			m_id = id;
			m_contentType = contentType;
			m_content = content;
		}
		
		public int DataLength {
			get {
				if(dataLen==-1) {
					// Setting DataLength back to -1 restores this fallback.
					return getLength();
				}
				return dataLen;
			}
			set {
				dataLen = value;
			}
		}
		public int DataOffset {			
			get {
				return dataOffset;
			}
			set {
				dataOffset=value;
			}
		}
		/// <summary>
		/// Returns the length of the content.
		/// </summary>
		/// <returns></returns>
		public int getLength() {
			// This is the length of the current bytes, which may have been replaced by setContent
			// since the page was read.
			return m_content.Length;
		}

		/// <summary>
		/// Returns the content (i.e. the text extracted form the html page)
		/// </summary>
		/// <returns></returns>
		public byte[] getContent() {
			return m_content;
		}

		public void setContent(byte[] content) {
			m_content = content;
		}

		/// <summary>
		/// The content type as received from the http server.
		/// </summary>
		/// <returns></returns>
		public String getContentType() {
			int idx = m_contentType.IndexOf("<url>");
			int ridx = m_contentType.IndexOf("</url>");
			// Both tags must be present; otherwise the whole string is treated as the content
			// type.
			if(idx==-1 || ridx==-1) {
				return m_contentType;
			} else {
				return m_contentType.Substring(0,idx);
			}
		}

		/// <summary>
		/// Returns the url.
		/// </summary>
		/// <returns></returns>
		public String getUrlCode() {
			int idx = m_contentType.IndexOf("<url>");
			int ridx = m_contentType.IndexOf("</url>");
			if(idx==-1 || ridx==-1) {
				return null;
			} else {
				// idx+5 skips the five characters of <url>.
				return m_contentType.Substring(idx+5,ridx-(idx+5));
			}
		}
		public string getTag(string tag) {
			string start = "<"+tag+">";
			string end = "</"+tag+">";
			int idx = m_contentType.IndexOf(start);
			int ridx = m_contentType.IndexOf(end);
			if(idx==-1 || ridx==-1) {
				return null;
			} else {
				// tag.Length+2 is the length of the opening tag including its angle brackets, for
				// example 5 for <url>.
				int offset = tag.Length+2;
				return m_contentType.Substring(idx+offset,ridx-(idx+offset));
			}

		}
		/// <summary>
		/// Returns the content type of the page received from the http server.
		/// </summary>
		/// <returns></returns>
		public string getHeader() {
			return m_contentType;
		}

		public void setContentType(String contentType) {
			m_contentType = contentType;
		}
		/// <summary>
		/// Returns the chunk id.
		/// </summary>
		/// <returns></returns>
		public string getId() {
			return m_id;
		}
		public void setID(string id) {
			m_id=id;
		}

		public override string ToString() {
			StringBuilder sb = new StringBuilder("id=");
			sb.Append(m_id).Append(", contentType=").
				Append(m_contentType).Append(", content.Length=").
				Append(m_content.Length);
			return sb.ToString();
		}
	}
	
}
