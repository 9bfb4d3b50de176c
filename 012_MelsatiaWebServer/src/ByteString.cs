using System;
using System.Collections;
using System.Text;

namespace Melsatia.WebServer
{
	/// <summary>
	/// A run of bytes inside a request buffer (a header line, a request-line part or a posted body),
	/// read as text only when asked. Shared by the device and the desktop web servers.
	/// </summary>
	public class ByteString
	{
		private byte[] _bytes;
		private int _offset;
		private int _length;

		public ByteString(byte[] bytes, int offset, int length)
		{
			_bytes = bytes;
			_offset = offset;
			_length = length;
		}

		public bool IsEmpty
		{
			get { return _bytes == null || _length == 0; }
		}

		public string GetString()
		{
			return GetString(Encoding.UTF8);
		}

		public string GetString(Encoding enc)
		{
			if (IsEmpty)
				return string.Empty;
			return enc.GetString(_bytes, _offset, _length);
		}

		/// <summary>The parts between the separator bytes; empty parts (repeated separators) are dropped.</summary>
		public ByteString[] Split(char sep)
		{
			ArrayList parts = new ArrayList();
			int start = _offset, end = _offset + _length;
			for (int i = _offset; i <= end; i++)
			{
				if (i == end || _bytes[i] == (byte)sep)
				{
					if (i > start)
						parts.Add(new ByteString(_bytes, start, i - start));
					start = i + 1;
				}
			}
			return (ByteString[])parts.ToArray(typeof(ByteString));
		}
	}
}
