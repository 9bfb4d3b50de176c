using System;
using System.Net.Sockets;
using System.Text;
using System.Collections;

using Melsatia.Logging;
using Melsatia.Utilities;
using Melsatia.Store;
using Melsatia.WebServer.Requests;

namespace Melsatia.WebServer
{
	#region class HttpHeaders

	/// <summary>
	/// Wraps HTTP headers.
	/// </summary>
	public class HttpHeaders : HttpHeaderConstants 
	{
		ArrayList _headerByteStrings;
		Hashtable  _knownRequestHeaders;

		public HttpHeaders(ArrayList headerByteStrings)
		{
			_headerByteStrings = headerByteStrings;
		}

		//This is designed to parse requests and responses
		//for the requet they need to look like this:
		//GET /Search.html?Search-Terms=t34+t minor HTTP/1.0

		public void ParseHeaders()
		{
			// Keys are the known-header indexes, not names; unknown headers are dropped.
			_knownRequestHeaders = new Hashtable(7);

			// Line 0 is the request or status line, so it is skipped.
			for (int i = 1; i < _headerByteStrings.Count; i++)
			{
				// Read header name until ':' 

				string headerStr = ((ByteString) _headerByteStrings[i]).GetString();
				int ind = headerStr.IndexOf(':');

				if (ind >= 0)
				{
					// Only the first ':' splits, so values such as "Host: a:80" keep their colons.
					string name = headerStr.Substring(0, ind).Trim();
					string val = headerStr.Substring(ind+1).Trim();

					// Lookup known header
					int knownIndex = GetKnownRequestHeaderIndex(name);

					// A repeated header keeps the last value.
					if (knownIndex >= 0)
						_knownRequestHeaders[knownIndex] = val;
				}
			}
		}
		public string GetValue(string header)
		{
			int index = GetKnownRequestHeaderIndex(header);
			if (index != -1)
			{
				// A known header not in the request gives null, while an unknown name gives an
				// empty string.
				return _knownRequestHeaders[index] as string;
			}
			return string.Empty;
		}
	}
	#endregion

	#region class ByteParser

	/// <summary>
	/// Wraps parsing most of the bytes
	/// </summary>
	internal class ByteParser 
	{
		byte[] _bytes;
		int    _pos;
		public ByteParser(byte[] bytes)
		{
			_bytes = bytes;
			_pos = 0;
		}
		public int CurrentOffset
		{
			get 
			{ 
				return _pos; 
			}
		}
		public ByteString ReadLine()
		{
			ByteString line = null;
			for (int i = _pos; i < _bytes.Length; i++)
			{
				if (_bytes[i] == 0xA)
				{
					// eol reached, return string
					int count = i - _pos;
					// A CR before the LF is dropped, so both CRLF and bare LF lines work.
					if (count > 0 && _bytes[i-1] == 0xD)
						count--;

					line = new ByteString(_bytes, _pos, count);
					_pos = i + 1;
					return line;
				}

			}
			// Text after the last LF comes back as a final line; once the end is reached this
			// returns null.
			if (_pos < _bytes.Length)
				line = new ByteString(_bytes, _pos, _bytes.Length - _pos);
			_pos = _bytes.Length;
			return line;
		}
	}
	#endregion
}
