using System;
using System.Collections;
using System.IO;

namespace Melsatia.SystemInfo
{
	/// <summary>
	/// Size and name of one mounted drive.
	/// </summary>
	public class StorageMediaInfo
	{
		private string _driveName;
		private long _freeSpace;
		private long _totalSpace;

		public StorageMediaInfo(string driveName, long freeSpace, long totalSpace)
		{
			_driveName = driveName;
			_freeSpace = freeSpace;
			_totalSpace = totalSpace;
		}

		public string DriveName
		{
			get { return _driveName; }
		}

		public long FreeSpace
		{
			get { return _freeSpace; }
			set { _freeSpace = value; }
		}

		public long TotalSpace
		{
			get { return _totalSpace; }
			set { _totalSpace = value; }
		}
	}

	/// <summary>
	/// Finds the machine's drives: the removable ones are memory cards, the fixed ones local
	/// drives.
	/// </summary>
	public partial class StorageMediaDetection
	{
		private static StorageMediaDetection _self = null;
		private static object _syncRoot = new object();

		public static StorageMediaDetection Instance
		{
			get
			{
				lock (_syncRoot)
				{
					if (_self == null)
						_self = new StorageMediaDetection();
					return _self;
				}
			}
		}

		private static StorageMediaInfo ToInfo(DriveInfo d)
		{
			string name = d.Name;
			if (name.Length > 1 && (name.EndsWith("\\") || name.EndsWith("/")))
				name = name.Substring(0, name.Length - 1);
			return new StorageMediaInfo(name, d.AvailableFreeSpace, d.TotalSize);
		}

		/// <summary>
		/// The ready removable drives, as StorageMediaInfo.
		/// </summary>
		public ArrayList ListMemoryCards()
		{
			ArrayList cards = new ArrayList();
			foreach (DriveInfo d in DriveInfo.GetDrives())
			{
				if (d.DriveType == DriveType.Removable && d.IsReady)
					cards.Add(ToInfo(d));
			}
			cards.AddRange(ListCardFolders());
			return cards;
		}

		/// <summary>
		/// The drive that holds the local (mother) store, named as "C:" or a mount point.
		/// </summary>
		public StorageMediaInfo GetLocalMotherStoreInfo(string driveName)
		{
			foreach (DriveInfo d in DriveInfo.GetDrives())
			{
				if (d.IsReady && ToInfo(d).DriveName.Equals(driveName, StringComparison.OrdinalIgnoreCase))
					return ToInfo(d);
			}
			return null;
		}

		public bool IsLocalDrive(string driveName)
		{
			StorageMediaInfo info = GetLocalMotherStoreInfo(driveName);
			if (info == null)
				return false;
			foreach (DriveInfo d in DriveInfo.GetDrives())
			{
				if (ToInfo(d).DriveName.Equals(info.DriveName, StringComparison.OrdinalIgnoreCase))
					return d.DriveType == DriveType.Fixed;
			}
			return false;
		}
	}
}
