// Stand-in for OpenNETCF.Win32.Registry and RegistryKey (Smart Device Framework), mapped onto
// Microsoft.Win32 of the full framework (under Mono: its file-backed registry).
using System;

namespace OpenNETCF.Win32
{
	public static class Registry
	{
		public static readonly RegistryKey LocalMachine = new RegistryKey(Microsoft.Win32.Registry.LocalMachine);
		public static readonly RegistryKey CurrentUser = new RegistryKey(Microsoft.Win32.Registry.CurrentUser);
		public static readonly RegistryKey ClassesRoot = new RegistryKey(Microsoft.Win32.Registry.ClassesRoot);
	}

	public class RegistryKey : IDisposable
	{
		private readonly Microsoft.Win32.RegistryKey key;

		internal RegistryKey(Microsoft.Win32.RegistryKey key)
		{
			this.key = key;
		}

		private static RegistryKey Wrap(Microsoft.Win32.RegistryKey k)
		{
			return k == null ? null : new RegistryKey(k);
		}

		public string Name
		{
			get { return key.Name; }
		}

		public int SubKeyCount
		{
			get { return key.SubKeyCount; }
		}

		public int ValueCount
		{
			get { return key.ValueCount; }
		}

		public RegistryKey OpenSubKey(string name)
		{
			return Wrap(key.OpenSubKey(name));
		}

		public RegistryKey OpenSubKey(string name, bool writable)
		{
			return Wrap(key.OpenSubKey(name, writable));
		}

		public RegistryKey CreateSubKey(string name)
		{
			return Wrap(key.CreateSubKey(name));
		}

		public void DeleteSubKey(string name)
		{
			key.DeleteSubKey(name);
		}

		public void DeleteSubKeyTree(string name)
		{
			key.DeleteSubKeyTree(name);
		}

		public object GetValue(string name)
		{
			return key.GetValue(name);
		}

		public object GetValue(string name, object defaultValue)
		{
			return key.GetValue(name, defaultValue);
		}

		public void SetValue(string name, object value)
		{
			key.SetValue(name, value);
		}

		public void DeleteValue(string name)
		{
			key.DeleteValue(name);
		}

		public string[] GetSubKeyNames()
		{
			return key.GetSubKeyNames();
		}

		public string[] GetValueNames()
		{
			return key.GetValueNames();
		}

		public void Flush()
		{
			key.Flush();
		}

		public void Close()
		{
			key.Close();
		}

		public void Dispose()
		{
			Close();
		}

		public override string ToString()
		{
			return key.ToString();
		}
	}
}
