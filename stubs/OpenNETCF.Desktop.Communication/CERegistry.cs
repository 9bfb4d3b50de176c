// Stand-in for OpenNETCF.Desktop.Communication.CERegistry / CERegistryKey, the device registry read
// and written through RAPI. The device registry is one XML file, RegistryFileName, in the root of the
// device folder tree (RAPI.DeviceRoot):
//   <registry><key path="HKEY_LOCAL_MACHINE\SOFTWARE\Melsatia"><value name="IsInstalled" type="dword">2</value></key></registry>
// DWORD values come back as uint, strings as string.
using System;
using System.Collections;
using System.IO;
using System.Xml;

namespace OpenNETCF.Desktop.Communication
{
	/// <summary>
	/// Every key operation loads the whole XML file under one lock and finds the key element by a
	/// case-insensitive path. It then runs a delegate on that element and saves when asked, or when
	/// the key was just created. Keys are only path strings, so nothing stays open between calls.
	/// </summary>
	public sealed class CERegistry
	{
		public const string RegistryFileName = ".registry.xml";

		public static readonly CERegistryKey LocalMachine = new CERegistryKey("HKEY_LOCAL_MACHINE");
		public static readonly CERegistryKey CurrentUser = new CERegistryKey("HKEY_CURRENT_USER");

		private static readonly object fileLock = new object();

		private CERegistry() { }

		private static string FilePath
		{
			get
			{
				if (RAPI.DeviceRoot == null || !Directory.Exists(RAPI.DeviceRoot))
					throw new RAPIException("No device connected");
				return Path.Combine(RAPI.DeviceRoot, RegistryFileName);
			}
		}

		/// <summary>Runs an action on the registry document; saves it when the action says so.</summary>
		internal static object Use(string keyPath, bool create, Func<XmlElement, object> action, bool save)
		{
			lock (fileLock)
			{
				string file = FilePath;
				XmlDocument doc = new XmlDocument();
				if (File.Exists(file))
					doc.Load(file);
				else
					doc.AppendChild(doc.CreateElement("registry"));
				XmlElement key = null;
				foreach (XmlElement e in doc.DocumentElement.ChildNodes)
				{
					if (string.Compare(e.GetAttribute("path"), keyPath, true) == 0)
						key = e;
				}
				if (key == null)
				{
					if (!create)
						return null;
					key = doc.CreateElement("key");
					key.SetAttribute("path", keyPath);
					doc.DocumentElement.AppendChild(key);
					save = true;
				}
				object result = action(key);
				if (save)
					doc.Save(file);
				return result;
			}
		}
	}

	public sealed class CERegistryKey : IDisposable
	{
		private readonly string path;

		internal CERegistryKey(string path)
		{
			this.path = path;
		}

		public string Name
		{
			get { return path; }
		}

		private string Child(string subKey)
		{
			return path + "\\" + subKey.Trim('\\');
		}

		public CERegistryKey CreateSubKey(string subKey)
		{
			string child = Child(subKey);
			CERegistry.Use(child, true, delegate(XmlElement key) { return null; }, false);
			return new CERegistryKey(child);
		}

		public CERegistryKey OpenSubKey(string subKey)
		{
			string child = Child(subKey);
			object found = CERegistry.Use(child, false, delegate(XmlElement key) { return key; }, false);
			return found == null ? null : new CERegistryKey(child);
		}

		private static XmlElement Find(XmlElement key, string name)
		{
			foreach (XmlElement v in key.ChildNodes)
			{
				if (string.Compare(v.GetAttribute("name"), name, true) == 0)
					return v;
			}
			return null;
		}

		public object GetValue(string name)
		{
			return CERegistry.Use(path, false, delegate(XmlElement key)
			{
				XmlElement v = Find(key, name);
				if (v == null)
					return null;
				if (v.GetAttribute("type") == "dword")
					return uint.Parse(v.InnerText);
				return v.InnerText;
			}, false);
		}

		public void SetValue(string name, object value)
		{
			CERegistry.Use(path, true, delegate(XmlElement key)
			{
				XmlElement v = Find(key, name);
				if (v == null)
				{
					v = key.OwnerDocument.CreateElement("value");
					v.SetAttribute("name", name);
					key.AppendChild(v);
				}
				bool dword = value is uint || value is int;
				v.SetAttribute("type", dword ? "dword" : "string");
				v.InnerText = dword ? Convert.ToUInt32(value).ToString() : Convert.ToString(value);
				return null;
			}, true);
		}

		public string[] GetValueNames()
		{
			object names = CERegistry.Use(path, false, delegate(XmlElement key)
			{
				ArrayList list = new ArrayList();
				foreach (XmlElement v in key.ChildNodes)
					list.Add(v.GetAttribute("name"));
				return (string[])list.ToArray(typeof(string));
			}, false);
			return names == null ? new string[0] : (string[])names;
		}

		public void DeleteValue(string name)
		{
			object deleted = CERegistry.Use(path, false, delegate(XmlElement key)
			{
				XmlElement v = Find(key, name);
				if (v != null)
					key.RemoveChild(v);
				return v;
			}, true);
			if (deleted == null)
				throw new ArgumentException("No value " + name + " under " + path);
		}

		/// <summary>
		/// Does nothing in this stub, since no handle is held; the real key releases its device
		/// handle.
		/// </summary>
		public void Close()
		{
		}

		public void Dispose()
		{
			Close();
		}
	}
}
