using System;
using System.IO;

namespace Melsatia.Utilities
{
	/// <summary>
	/// Summary description for Constants.
	/// </summary>
	public class DeviceConstants
	{
		public static readonly string MELSATIA_ROOT_FOLDER = "MelsatiaStore";
		/// <summary>
		/// Cards that still hold this folder get it renamed to MELSATIA_ROOT_FOLDER by
		/// CardUtils.GetMelsatiaStorageCards.
		/// </summary>
		public static readonly string MELSATIA_ROOT_FOLDER_OLD = "Melsatia";
		public static readonly string CALRONIX = "CalroNix";
		/// <summary>
		/// These paths are relative to a card root and must be combined with a card's full name
		/// before use.
		/// </summary>
		public static readonly string MELSATIA_INDEX_FOLDER = Path.Combine(MELSATIA_ROOT_FOLDER,"Index");
		public static readonly string MELSATIA_PAGE_FOLDER = Path.Combine(MELSATIA_ROOT_FOLDER,"Root");
		
		public static readonly string MELSATIA_INFO_FILE = "Store.xml";
		/// <summary>
		/// Renamed to MELSATIA_INFO_FILE during the folder rename when no Store.xml exists yet.
		/// </summary>
		public static readonly string MELSATIA_INFO_FILE_INTERMEDIATE = "Store_v1_3.xml";
		public static readonly string MELSATIA_INFO = Path.Combine(MELSATIA_ROOT_FOLDER, MELSATIA_INFO_FILE);
		
		public static readonly string MELSATIA_INFO_FILE_TMP = "Store.xml.bak";
		public static readonly string MELSATIA_INFO_TMP = Path.Combine(MELSATIA_ROOT_FOLDER, MELSATIA_INFO_FILE_TMP);
		public static readonly string MELSATIA_USERPROFILE_FOLDER = Path.Combine(MELSATIA_ROOT_FOLDER,"DeviceLog");
		public static readonly string MELSATIA_GPS_FOLDER = Path.Combine(MELSATIA_ROOT_FOLDER, "GPSData");
		public static readonly string MELSATIA_DEVICEREAD_FILE = Path.Combine(MELSATIA_USERPROFILE_FOLDER, "DeviceLogRead.txt");
		public static readonly string MELSATIA_DEVICEWRITE_FILE = Path.Combine(MELSATIA_USERPROFILE_FOLDER, "DeviceLogWrite.txt");
		public static readonly string MELSATIA_LOG_FILE = Path.Combine(MELSATIA_ROOT_FOLDER, "Log.txt");

		/// <summary>
		/// Has the same value as MELSATIA_ROOT_FOLDER_OLD, so the two names are not interchangeable
		/// in meaning even though they match.
		/// </summary>
		public static readonly string MELSATIA_LOG4NET_FOLDER = "Melsatia"; 
		
		public static readonly string MERGED_INDEX = "MergedIndex";
		
		public static readonly string INCOMPLETE_FILE_NAME = ".incomplete";

		public static readonly string WELRARIO_INSTALL_DIR_PATH = "DeviceInstaller";
		public static readonly string WELRARIO_DIR = "CalroNix";
		public static readonly string MELSATIA_SHORTCUT = "Melsatia.lnk";

		public static readonly int MAX_NUMBER_OF_TRIES = 3;

		public static readonly string DEVICEINSTALLATION="DeviceInstaller";
		public static string DeviceCalroNixExe = "DeviceCalroNix.exe";
		/// <summary>
		/// The device's starter program beside DeviceCalroNix.exe; neither can be deleted while it runs.
		/// </summary>
		public static readonly string DEVICE_MELSATIA_INFO_FILE = "DeviceMelsatiaStart.exe";
		public static readonly string DEFAULT_PROGRAM_FILES = "\\Program Files";

		public DeviceConstants()
		{
		}

		/// <summary>
		/// Returns the version file inside the CalroNix folder under the device program files
		/// path.
		/// </summary>
		public static string GetMelsatiaVersionFile()
		{
			string prgPath = Utils.GetProgramFilesPathOnDevice();
			return Path.Combine(prgPath, Path.Combine(CALRONIX, "version.xml"));
		}
	}
}
