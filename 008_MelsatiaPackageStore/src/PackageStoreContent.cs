/*
 * Holds one stored item: its id, a header string and its bytes. The header may embed tagged
 * values. getContentType returns the text before <url>, getUrlCode and getTag return the text
 * between matching tags, and getHeader returns the whole string. DataLength falls back to the byte
 * count until a length is set.
 */
namespace Melsatia.PackageStore
{
	using System;
	using System.Text;

	public class PackageStoreContent
	{
		private System.String m_id;
		private System.String m_contentType;
		private byte[] m_content;
		/// <summary>
		/// A value of -1 means unset, and DataLength then reports the content array's length.
		/// </summary>
		private int dataLen = - 1;
		
		/// <summary> *  This variable indicates the starting position of the content from the
		/// * byte array
		/// </summary>
		private int dataOffset = 0;
	
		/// <summary>
		/// Empty, non-null values let getLength and getContentType run on a new instance.
		/// </summary>
		public PackageStoreContent()
		{
			this.m_id = System.String.Empty;
			this.m_contentType = System.String.Empty;
			this.m_content = new byte[0];
		}
		
		public PackageStoreContent(System.String id, System.String contentType, byte[] content)
		{
			this.m_id = id;
			this.m_contentType = contentType;
			this.m_content = content;
		}
		
		public int DataLength
		{
			get
			{
				// Once a value is set, DataLength returns it; assigning -1 brings back the
				// fallback to getLength.
				if (dataLen == - 1)
				{
					return getLength();
				}
				return dataLen;
			}
			
			set
			{
				dataLen = value;
				return ;
			}
		}
		
		public int DataOffset
		{
			get
			{
				return this.dataOffset;
			}
			
			set
			{
				this.dataOffset = value;
			}
		}
		
		public int getLength()
		{
			return this.m_content.Length;
		}
		
		public byte[] getContent()
		{
			return this.m_content;
		}
		
		public void  setContent(byte[] content)
		{
			this.m_content = content;
		}
		
		public System.String getContentType()
		{
			// Both tags must be present. For "text/html<url>42</url>" this returns "text/html" and
			// getUrlCode returns "42". If either tag is missing, the whole string comes back.
			int startIdx = m_contentType.IndexOf("<url>");
			int endIdx = m_contentType.IndexOf("</url>");
			if (startIdx == - 1 || endIdx == - 1)
			{
				// non-url content
				return m_contentType;
			}
			else
			{
				// url type content
				return m_contentType.Substring(0, (startIdx) - (0));
				// return contentType in String
			}
		}
		
		public System.String getUrlCode()
		{
			int startIdx = m_contentType.IndexOf("<url>");
			int endIdx = m_contentType.IndexOf("</url>");
			if (startIdx == - 1 || endIdx == - 1)
			{
				// non-url content
				return null;
			}
			else
			{
				// url type content
				return m_contentType.Substring(startIdx + 5, (endIdx) - (startIdx + 5));
				// return urlcode
			}
		}
		
		public System.String getTag(System.String tag)
		{
			int startIndex = m_contentType.IndexOf("<" + tag + ">");
			int endIndex = m_contentType.IndexOf("</" + tag + ">");
			if (startIndex == - 1 || endIndex == - 1)
			{
				// no apt tag
				return null;
			}
			else
			{
				// tag found
				startIndex += tag.Length + "<>".Length;
				// For tag "lang" in "<lang>en</lang>", startIndex moves past the six characters of
				// "<lang>", and the substring up to "</lang>" is "en".
				return m_contentType.Substring(startIndex, (endIndex) - (startIndex));
				// return tag
			}
		}

		public System.String getHeader()
		{
			return m_contentType;
		}
		
		public void setContentType(System.String contentType)
		{
			this.m_contentType = contentType;
		}
		
		public System.String getId()
		{
			return this.m_id;
		}
		
		public void  setID(System.String id)
		{
			this.m_id = id;
		}
		
		public override System.String ToString()
		{
			System.Text.StringBuilder buffer = new System.Text.StringBuilder("id=");
			buffer.Append(m_id).Append(", contentType=").Append(m_contentType).Append(", content.Length=").Append(m_content.Length);
			
			return buffer.ToString();
		}
	}
}
