// Stand-in for OpenNETCF.Win32.Registry and RegistryKey (Smart Device Framework), mapped onto
// Microsoft.Win32 of the full framework (under Mono: its file-backed registry).
using System;

namespace OpenNETCF.Win32
{
	public static class Registry
	{
		public static readonly RegistryKey LocalMachine = new RegistryKey(Microsoft.Win32.Registry.LocalMachine);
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

		public object GetValue(string name)
		{
			return key.GetValue(name);
		}

		public void SetValue(string name, object value)
		{
			key.SetValue(name, value);
		}

		public void Close()
		{
			key.Close();
		}

		public void Dispose()
		{
			Close();
		}
	}
}
