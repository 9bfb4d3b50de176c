// Stand-in for OpenNETCF.EnvironmentEx and OpenNETCF.GuidEx (Smart Device Framework), mapped onto
// System.Environment and System.Guid of the full framework.
using System;

namespace OpenNETCF
{
	public static class EnvironmentEx
	{
		/// <summary>CSIDL numbers, the same as System.Environment.SpecialFolder uses.</summary>
		public enum SpecialFolder
		{
			Programs = 2,
			Personal = 5,
			Favorites = 6,
			Startup = 7,
			Recent = 8,
			StartMenu = 11,
			DesktopDirectory = 16,
			Fonts = 20,
			ApplicationData = 26,
			Windows = 36,
			ProgramFiles = 38
		}

		public static OperatingSystem OSVersion
		{
			get { return Environment.OSVersion; }
		}

		/// <summary>
		/// The platform name: the OPENNETCF_PLATFORM environment variable where set (PocketPC or
		/// SmartPhone for a device run), else the platform of the running system.
		/// </summary>
		public static string PlatformName
		{
			get
			{
				string name = Environment.GetEnvironmentVariable("OPENNETCF_PLATFORM");
				if (name != null && name.Trim().Length > 0)
					return name.Trim();
				return Environment.OSVersion.Platform.ToString();
			}
		}

		/// <summary>On a device folder (DeviceRoot.cs) the device's own folders, else the system's.</summary>
		public static string GetFolderPath(SpecialFolder folder)
		{
			string devicePath = DeviceRoot.FolderPath(folder);
			if (devicePath != null)
				return devicePath;
			return Environment.GetFolderPath((Environment.SpecialFolder)(int)folder);
		}
	}

	public static class GuidEx
	{
		public static Guid NewGuid()
		{
			return Guid.NewGuid();
		}
	}
}
