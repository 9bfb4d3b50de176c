using System;
using System.Text;

namespace Melsatia.Utilities
{
	/// <summary>
	/// Writes a JSON text piece by piece: the caller writes the braces, names, values and the commas
	/// between members itself. A null value is written as null.
	/// </summary>
	public class JSONUtils
	{
		private StringBuilder _json = new StringBuilder();

		public string JSONString
		{
			get { return _json.ToString(); }
		}

		public void JSONWriteObjectStartElement()
		{
			_json.Append('{');
		}

		public void JSONWriteObjectEndElement()
		{
			_json.Append('}');
		}

		public void JSONWriteArrayStartElement()
		{
			_json.Append('[');
		}

		public void JSONWriteArrayEndElement()
		{
			_json.Append(']');
		}

		public void JSONWriteSeparator()
		{
			_json.Append(',');
		}

		public void JSONWriteNameElement(string name)
		{
			WriteString(name);
			_json.Append(':');
		}

		public void JSONWriteValueElement(string value)
		{
			if (value == null)
				_json.Append("null");
			else
				WriteString(value);
		}

		public void JSONWriteNameValueElement(string name, string value)
		{
			JSONWriteNameElement(name);
			JSONWriteValueElement(value);
		}

		/// <summary>Writes the strings as one array value.</summary>
		public void JSONWriteStringArray(string[] values)
		{
			JSONWriteArrayStartElement();
			for (int i = 0; i < values.Length; i++)
			{
				if (i > 0)
					JSONWriteSeparator();
				JSONWriteValueElement(values[i]);
			}
			JSONWriteArrayEndElement();
		}

		/// <summary>Drops what was written, to start again.</summary>
		public void clear()
		{
			_json.Length = 0;
		}

		private void WriteString(string s)
		{
			_json.Append('"');
			foreach (char c in s)
			{
				switch (c)
				{
					case '"': _json.Append("\\\""); break;
					case '\\': _json.Append("\\\\"); break;
					case '\n': _json.Append("\\n"); break;
					case '\r': _json.Append("\\r"); break;
					case '\t': _json.Append("\\t"); break;
					default:
						if (c < ' ')
							_json.AppendFormat("\\u{0:x4}", (int)c);
						else
							_json.Append(c);
						break;
				}
			}
			_json.Append('"');
		}
	}
}
