using System;

namespace DeviceManager
{
	/// <summary>
	/// A device registry value could not be read or written.
	/// </summary>
	public class RegistryException : Exception
	{
		public RegistryException()
		{
		}
	}
}
