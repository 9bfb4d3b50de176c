using System;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;

namespace Melsatia.Utilities
{
	/// <summary>
	/// The desktop's part of Utils: version and licence state, network and storage checks, and
	/// the constants of the desktop pages.
	/// </summary>
	public partial class Utils
	{
		#region Query string names of the search and topic pages
		public const string LUCENE_SEARCHERID = "searcherid";
		public const string LUCENE_FLT = "flt";
		public const string LUCENE_SLT = "slt";
		public const string LUCENE_OFFSET = "offset";
		public const string LUCENE_LEN = "len";
		public const string LUCENE_SID = "sid";
		public const string LUCENE_CHANNELID = "channelid";
		public const string LUCENE_SUBTOPIC = "subtopic";
		#endregion

		#region How many packs and sites the pages list
		public const int NO_OF_PACKS_TO_DISPLAY_SEARCHHOME = 8;
		public const int NO_OF_PACK_COLUMNS_TO_DISPLAY_SEARCHHOME = 4;
		public const int NO_OF_SITES_TO_DISPLAY_SEARCHHOME = 8;
		public const int NO_OF_PACKS_TO_DISPLAY_ALLWEBPACKS = 20;
		public const int NO_OF_PACK_COLUMNS_TO_DISPLAY_ALLWEBPACKS = 4;
		public const int NO_OF_SITES_TO_DISPLAY_ALLWEBSITES = 20;
		#endregion

		/// <summary>
		/// State of a pack, site or sync shown by the status pages.
		/// </summary>
		public enum UIStatus
		{
			NORMAL = 0,
			AVAILABLE,
			INQUEUE,
			INPROGRESS,
			COMPLETED,
			ERROR,
			SYNC_QUEUED,
			SYNC_STARTED,
			SYNC_INPROGRESS,
			SYNC_COMPLETE
		}

		/// <summary>
		/// The status of one subscription in one store. Two are equal when they name the same
		/// subscription and store.
		/// </summary>
		public class UIStatusDetails
		{
			public string SubId;
			public string StoreId;
			public int Status;
			public string Message;
			public string LastUpdatedTime;

			public UIStatusDetails(string subId, string storeId, int status, string message, string lastUpdatedTime)
			{
				SubId = subId;
				StoreId = storeId;
				Status = status;
				Message = message;
				LastUpdatedTime = lastUpdatedTime;
			}

			public override bool Equals(object obj)
			{
				UIStatusDetails other = obj as UIStatusDetails;
				return other != null && other.SubId == SubId && other.StoreId == StoreId;
			}

			public override int GetHashCode()
			{
				return (SubId + "|" + StoreId).GetHashCode();
			}
		}

		#region Version and licence

		private static string FirstLine(string file)
		{
			try
			{
				if (File.Exists(file))
				{
					using (StreamReader sr = new StreamReader(file))
					{
						string line = sr.ReadLine();
						if (line != null)
							return line.Trim();
					}
				}
			}
			catch (Exception e)
			{
				LOG.Error("Could not read " + file, e);
			}
			return string.Empty;
		}

		/// <summary>
		/// The version of the running program: the first line of version.txt in the program
		/// folder (the working directory).
		/// </summary>
		public static string VersionString
		{
			get { return FirstLine(Path.Combine(Directory.GetCurrentDirectory(), "version.txt")); }
		}

		/// <summary>
		/// The version installed on this machine.
		/// </summary>
		public static string GetInstalledVersion()
		{
			return VersionString;
		}

		/// <summary>
		/// The version of the copy being run from a disc or removable drive: version.txt beside the
		/// library.
		/// </summary>
		public static string GetDiscVersion()
		{
			return FirstLine(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "version.txt"));
		}

		/// <summary>
		/// The licence is accepted when "eulasigned" holds the version that was running when it
		/// was accepted, and that is the version now running ("0" or empty: not accepted).
		/// </summary>
		public static bool IsEulaSigned()
		{
			string signed = DiskConfigurationManager.Instance.getCUValue("eulasigned");
			if (signed == null || signed.Trim() == string.Empty || signed.Trim() == "0")
				return false;
			string running = MelsatiaLocation.Instance.LocationForMelsatia == Location.FIXED
				? GetInstalledVersion() : GetDiscVersion();
			return signed.Trim() == running;
		}

		/// <summary>
		/// The build tracker id the client reports to the server: the BuildTracker setting, else the
		/// first line of tracker.txt beside the library.
		/// </summary>
		public static string GetTrackerID()
		{
			string id = null;
			try
			{
				id = DiskConfigurationManager.Instance.getValue("BuildTracker");
			}
			catch (Exception e)
			{
				LOG.Error("Could not read the build tracker", e);
			}
			if (id == null || id.Trim() == string.Empty)
				id = FirstLine(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "tracker.txt"));
			return id;
		}

		#endregion

		#region Network

		/// <summary>
		/// True when a network interface other than loopback is up.
		/// </summary>
		public static bool IsConnectedToInternet()
		{
			try
			{
				if (!NetworkInterface.GetIsNetworkAvailable())
					return false;
				foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
				{
					if (ni.OperationalStatus == OperationalStatus.Up
						&& ni.NetworkInterfaceType != NetworkInterfaceType.Loopback
						&& ni.NetworkInterfaceType != NetworkInterfaceType.Tunnel)
						return true;
				}
			}
			catch (Exception e)
			{
				LOG.Error("Could not list the network interfaces", e);
			}
			return false;
		}

		/// <summary>
		/// True when the network can be reached: through the proxy when one is set (its port
		/// answers), else as IsConnectedToInternet.
		/// </summary>
		public static bool NetConnectionAvailable(WebProxy proxy)
		{
			if (proxy == null || proxy.Address == null)
				return IsConnectedToInternet();
			try
			{
				using (TcpClient client = new TcpClient())
				{
					IAsyncResult ar = client.BeginConnect(proxy.Address.Host, proxy.Address.Port, null, null);
					if (!ar.AsyncWaitHandle.WaitOne(5000))
						return false;
					client.EndConnect(ar);
					return true;
				}
			}
			catch (Exception)
			{
				return false;
			}
		}

		#endregion

		#region Files and storage

		/// <summary>
		/// Copies a folder with its subfolders into dest (created where missing), overwriting
		/// files. False when anything could not be copied.
		/// </summary>
		public static bool CopyRecursively(string src, string dest)
		{
			try
			{
				if (!Directory.Exists(src))
					return false;
				Directory.CreateDirectory(dest);
				foreach (string file in Directory.GetFiles(src))
					File.Copy(file, Path.Combine(dest, Path.GetFileName(file)), true);
				foreach (string dir in Directory.GetDirectories(src))
				{
					if (!CopyRecursively(dir, Path.Combine(dest, Path.GetFileName(dir))))
						return false;
				}
				return true;
			}
			catch (Exception e)
			{
				LOG.Error("Could not copy " + src + " to " + dest, e);
				return false;
			}
		}

		/// <summary>
		/// Free bytes on the drive that holds the path (0 when it cannot be read).
		/// </summary>
		public static long GetFreeStorage(string path)
		{
			try
			{
				string full = Path.GetFullPath(path);
				DriveInfo best = null;
				foreach (DriveInfo d in DriveInfo.GetDrives())
				{
					if (d.IsReady && full.StartsWith(d.Name, StringComparison.OrdinalIgnoreCase)
						&& (best == null || d.Name.Length > best.Name.Length))
						best = d;
				}
				return best != null ? best.AvailableFreeSpace : 0;
			}
			catch (Exception e)
			{
				LOG.Error("Could not read the free space of " + path, e);
				return 0;
			}
		}

		/// <summary>
		/// True when the drive of the data path has more than the given bytes free.
		/// </summary>
		public static bool CheckFreeStorageOnMelsatiaDataDrive(ulong bytes, string dataPath)
		{
			return (ulong)GetFreeStorage(dataPath) > bytes;
		}

		public static long GetFileSize(string path)
		{
			try
			{
				return new FileInfo(path).Length;
			}
			catch (Exception)
			{
				return 0;
			}
		}

		/// <summary>
		/// How much smaller content of a type becomes in a compressed package store: text about a
		/// third, images and other binary content not at all.
		/// </summary>
		public static int ReturnDivisor(string contentType, bool compressed)
		{
			if (!compressed || contentType == null)
				return 1;
			string ct = contentType.ToLower();
			if (ct.StartsWith("text/") || ct.IndexOf("xml") >= 0 || ct.IndexOf("javascript") >= 0 || ct.IndexOf("json") >= 0)
				return 3;
			return 1;
		}

		#endregion
	}
}
