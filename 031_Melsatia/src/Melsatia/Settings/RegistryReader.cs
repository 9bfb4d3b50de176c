/*
 * Finds the synchronization application by reading the default value of a registry key under
 * HKEY_LOCAL_MACHINE.
 */
namespace Melsatia.Settings
{
	using System;
	using Microsoft.Win32;
	using Melsatia.Security;
	using Melsatia.Exceptions;
	
	public class RegistryReader
	{
		public RegistryReader()
		{
		}
		
		public static string GetSychronizationApplication(DeviceType enumDeviceType)
		{
			try
			{
				RegistryKey registryKey = null;
				// Only WindowsCE opens a key; any other device type leaves it null and throws the
				// unavailable exception.
				if (enumDeviceType == DeviceType.WindowsCE)
					registryKey = Registry.LocalMachine.OpenSubKey(m_strMSActiveSyncRegKey);
				
				if (registryKey == null)
					throw new SyncApplicationUnavailableException("Synchronization Application Unavailable");
				
				// An empty name reads the key's default value.
				object objectValue = registryKey.GetValue("");
				return objectValue.ToString();
			}
			catch (SyncApplicationUnavailableException exceptionReg)
			{
				// that happens if you don't have ActiveSync installed! 
				throw exceptionReg;
			}
			catch (Exception exception)
			{
				// Other failures, such as a missing default value making ToString throw, become an
				// ApplicationException with the original message appended.
				throw new ApplicationException("Error Reading Registy \r\n" + exception.Message);
			}
		}
		
		#region Private Members
		private static string m_strMSActiveSyncRegKey = @"Software\Microsoft\Windows\CurrentVersion\App Paths\WCESMGR.EXE";
		
		#endregion
	}
}
