using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Xml;

namespace SylaRio
{
	/// <summary>
	/// The wire format between YmlServiceWrapper and the update server: one XML document per
	/// request (&lt;call function="..."&gt;) and per reply (&lt;reply&gt;), each a list of
	/// named values. A value is written with its kind (t): n null, s string, b bool, i int,
	/// l long, d double, a typed array (e = element type), L ArrayList, o object (c = class; its
	/// public fields and read/write properties as named values). The server stand-in compiles
	/// this same file.
	/// </summary>
	internal class YmlWire
	{
		/// <summary>
		/// An object whose class is not loaded on this side: its class name and its members.
		/// </summary>
		internal class Record
		{
			public string Type;
			public Hashtable Fields = new Hashtable();

			public Record(string type)
			{
				Type = type;
			}

			public object this[string name]
			{
				get { return Fields[name]; }
				set { Fields[name] = value; }
			}
		}

		/// <summary>
		/// A list written as an array of the named class (also when empty).
		/// </summary>
		internal class Records : ArrayList
		{
			public string Type;

			public Records(string type)
			{
				Type = type;
			}
		}

		private static readonly Hashtable types = new Hashtable();

		public static byte[] Write(string root, string function, Hashtable values)
		{
			MemoryStream ms = new MemoryStream();
			XmlTextWriter w = new XmlTextWriter(ms, new UTF8Encoding(false));
			w.WriteStartElement(root);
			if (function != null)
				w.WriteAttributeString("function", function);
			if (values != null)
			{
				foreach (DictionaryEntry e in values)
					WriteValue(w, e.Key.ToString(), e.Value);
			}
			w.WriteEndElement();
			w.Flush();
			return ms.ToArray();
		}

		/// <summary>
		/// Reads a document written by Write; function is the root's function attribute, if any.
		/// </summary>
		public static Hashtable Read(Stream input, out string function)
		{
			return Read(input, out function, true);
		}

		/// <summary>
		/// With resolve false every object is read as a Record, whatever classes are loaded.
		/// </summary>
		public static Hashtable Read(Stream input, out string function, bool resolve)
		{
			XmlDocument doc = new XmlDocument();
			doc.XmlResolver = null;
			doc.Load(input);
			function = doc.DocumentElement.GetAttribute("function");
			Hashtable values = new Hashtable();
			foreach (XmlNode n in doc.DocumentElement.ChildNodes)
			{
				XmlElement e = n as XmlElement;
				if (e != null)
					values[e.GetAttribute("k")] = ReadValue(e, resolve);
			}
			return values;
		}

		private static void WriteValue(XmlTextWriter w, string key, object value)
		{
			w.WriteStartElement("v");
			if (key != null)
				w.WriteAttributeString("k", key);
			if (value == null)
				w.WriteAttributeString("t", "n");
			else if (value is string)
				Text(w, "s", (string)value);
			else if (value is bool)
				Text(w, "b", (bool)value ? "true" : "false");
			else if (value is int)
				Text(w, "i", ((int)value).ToString(CultureInfo.InvariantCulture));
			else if (value is long)
				Text(w, "l", ((long)value).ToString(CultureInfo.InvariantCulture));
			else if (value is double)
				Text(w, "d", ((double)value).ToString("R", CultureInfo.InvariantCulture));
			else if (value is Enum)
				Text(w, "i", Convert.ToInt32(value).ToString(CultureInfo.InvariantCulture));
			else if (value is DateTime)
				Text(w, "l", ((DateTime)value).Ticks.ToString(CultureInfo.InvariantCulture));
			else if (value is Array)
			{
				Array a = (Array)value;
				string element = a.GetType().GetElementType().FullName;
				w.WriteAttributeString("t", "a");
				w.WriteAttributeString("e", element);
				foreach (object o in a)
					WriteValue(w, null, o);
			}
			else if (value is Records)
			{
				w.WriteAttributeString("t", "a");
				w.WriteAttributeString("e", ((Records)value).Type);
				foreach (object o in (Records)value)
					WriteValue(w, null, o);
			}
			else if (value is ArrayList)
			{
				w.WriteAttributeString("t", "L");
				foreach (object o in (ArrayList)value)
					WriteValue(w, null, o);
			}
			else if (value is Record)
			{
				w.WriteAttributeString("t", "o");
				w.WriteAttributeString("c", ((Record)value).Type);
				foreach (DictionaryEntry e in ((Record)value).Fields)
					WriteValue(w, (string)e.Key, e.Value);
			}
			else
			{
				Type type = value.GetType();
				w.WriteAttributeString("t", "o");
				w.WriteAttributeString("c", type.FullName);
				foreach (FieldInfo f in type.GetFields(BindingFlags.Public | BindingFlags.Instance))
					WriteValue(w, f.Name, f.GetValue(value));
				foreach (PropertyInfo p in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
				{
					if (!p.CanRead || !p.CanWrite || p.GetIndexParameters().Length > 0 || !Plain(p.PropertyType))
						continue;
					object v;
					try
					{
						v = p.GetValue(value, null);
					}
					catch
					{
						continue;
					}
					WriteValue(w, p.Name, v);
				}
			}
			w.WriteEndElement();
		}

		/// <summary>
		/// Properties of objects travel only when they hold simple values or arrays of them.
		/// </summary>
		private static bool Plain(Type t)
		{
			if (t.IsArray)
				return Plain(t.GetElementType());
			return t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(DateTime);
		}

		private static void Text(XmlTextWriter w, string kind, string text)
		{
			w.WriteAttributeString("t", kind);
			w.WriteString(text);
		}

		private static object ReadValue(XmlElement e, bool resolve)
		{
			string t = e.GetAttribute("t");
			switch (t)
			{
				case "n": return null;
				case "s": return e.InnerText;
				case "b": return e.InnerText == "true";
				case "i": return int.Parse(e.InnerText, CultureInfo.InvariantCulture);
				case "l": return long.Parse(e.InnerText, CultureInfo.InvariantCulture);
				case "d": return double.Parse(e.InnerText, CultureInfo.InvariantCulture);
				case "a":
				case "L":
				{
					ArrayList items = new ArrayList();
					foreach (XmlNode n in e.ChildNodes)
					{
						if (n is XmlElement)
							items.Add(ReadValue((XmlElement)n, resolve));
					}
					if (t == "L")
						return items;
					Type element = resolve ? Find(e.GetAttribute("e")) : null;
					if (element == null)
						return items.ToArray();
					Array a = Array.CreateInstance(element, items.Count);
					for (int i = 0; i < items.Count; i++)
						a.SetValue(To(items[i], element), i);
					return a;
				}
				case "o":
				{
					string c = e.GetAttribute("c");
					Type type = resolve ? Find(c) : null;
					Record record = new Record(c);
					foreach (XmlNode n in e.ChildNodes)
					{
						if (n is XmlElement)
							record[((XmlElement)n).GetAttribute("k")] = ReadValue((XmlElement)n, resolve);
					}
					if (type == null || type.GetConstructor(Type.EmptyTypes) == null)
						return record;
					object o = Activator.CreateInstance(type);
					foreach (DictionaryEntry f in record.Fields)
						Set(o, type, (string)f.Key, f.Value);
					return o;
				}
			}
			throw new FormatException("Unknown value kind: " + t);
		}

		private static void Set(object o, Type type, string name, object value)
		{
			try
			{
				FieldInfo f = type.GetField(name, BindingFlags.Public | BindingFlags.Instance);
				if (f != null)
				{
					f.SetValue(o, To(value, f.FieldType));
					return;
				}
				PropertyInfo p = type.GetProperty(name, BindingFlags.Public | BindingFlags.Instance);
				if (p != null && p.CanWrite)
					p.SetValue(o, To(value, p.PropertyType), null);
			}
			catch
			{
				// A member this side cannot take is left at its default.
			}
		}

		private static object To(object value, Type type)
		{
			if (value == null || type.IsInstanceOfType(value))
				return value;
			if (type.IsEnum)
				return Enum.ToObject(type, Convert.ToInt32(value));
			if (type == typeof(DateTime))
				return new DateTime(Convert.ToInt64(value));
			return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// Finds a class by its full name in the assemblies loaded here; null if none has it.
		/// </summary>
		private static Type Find(string name)
		{
			lock (types)
			{
				if (types.ContainsKey(name))
					return (Type)types[name];
				Type found = Type.GetType(name);
				if (found == null)
				{
					foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
					{
						found = a.GetType(name);
						if (found != null)
							break;
					}
				}
				types[name] = found;
				return found;
			}
		}
	}
}
