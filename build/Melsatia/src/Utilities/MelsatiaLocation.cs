using System;
using System.IO;
using System.Reflection;

namespace Melsatia.Utilities
{
	/// <summary>
	/// Where Melsatia runs from.
	/// </summary>
	public enum Location
	{
		/// <summary>Installed on a fixed disk of this machine (settings in the registry).</summary>
		FIXED,
		/// <summary>Run from a U3 smart drive (the U3 launchpad sets U3_APP_DATA_PATH).</summary>
		U3,
		/// <summary>Run from a removable drive (settings in config.xml beside the data).</summary>
		REMOVABLE,
		/// <summary>A laptop install whose data path is kept relative to the data folder.</summary>
		LaptopLocalMachine,
		/// <summary>A laptop install sharing its data with the device over the network.</summary>
		LaptopMyDeviceNetwork,
		/// <summary>Device locations (a memory card, the device's memory, the Pocket PC and Windows
		/// CE programs) the shared code asks about; the desktop is never in them.</summary>
		MEMORY_CARD,
		INTERNAL_MEMORY,
		MELSATIA_PPC_APP,
		MELSATIA_WINCE
	}

	/// <summary>
	/// Finds the Location of the running program from the drive its assembly is on.
	/// </summary>
	public class MelsatiaLocation
	{
		private static MelsatiaLocation _self = null;
		private static object _syncRoot = new object();

		private Location _location;

		private MelsatiaLocation()
		{
			_location = Detect();
		}

		public static MelsatiaLocation Instance
		{
			get
			{
				lock (_syncRoot)
				{
					if (_self == null)
						_self = new MelsatiaLocation();
					return _self;
				}
			}
		}

		public Location LocationForMelsatia
		{
			get { return _location; }
		}

		private static Location Detect()
		{
			string u3 = Environment.GetEnvironmentVariable("U3_APP_DATA_PATH");
			if (u3 != null && u3.Trim() != string.Empty)
				return Location.U3;
			try
			{
				string exe = Path.GetFullPath(Assembly.GetExecutingAssembly().Location);
				DriveInfo best = null;
				foreach (DriveInfo d in DriveInfo.GetDrives())
				{
					if (exe.StartsWith(d.Name, StringComparison.OrdinalIgnoreCase) && (best == null || d.Name.Length > best.Name.Length))
						best = d;
				}
				if (best != null && best.DriveType == DriveType.Removable)
					return Location.REMOVABLE;
			}
			catch (Exception)
			{
			}
			return Location.FIXED;
		}
	}

	/// <summary>
	/// The folder Melsatia keeps its data under (Melsatia/Database, Melsatia/Packages ...): the
	/// MELSATIA_DATA_PATH environment setting where given, the U3 data folder on a U3 drive, the
	/// program's own folder on a removable drive, else the user's application data folder.
	/// </summary>
	public class DataPath
	{
		private static DataPath _self = null;
		private static object _syncRoot = new object();

		public static DataPath Instance
		{
			get
			{
				lock (_syncRoot)
				{
					if (_self == null)
						_self = new DataPath();
					return _self;
				}
			}
		}

		public string GetDataPath()
		{
			string path = Environment.GetEnvironmentVariable("MELSATIA_DATA_PATH");
			if (path != null && path.Trim() != string.Empty)
				return path;
			switch (MelsatiaLocation.Instance.LocationForMelsatia)
			{
				case Location.U3:
					return Environment.GetEnvironmentVariable("U3_APP_DATA_PATH");
				case Location.REMOVABLE:
					return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
				default:
					return Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
			}
		}
	}
}
