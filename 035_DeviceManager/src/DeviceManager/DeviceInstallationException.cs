/*
 * Defines an exception type with no message or data of its own.
 */
using System;

namespace DeviceManager
{
	public class DeviceInstallationException : Exception
	{
		public DeviceInstallationException()
		{
		}
	}
}
