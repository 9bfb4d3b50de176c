// Stand-in for OpenNETCF.IO.StorageCard (Smart Device Framework): the storage cards are the subfolders of
// the device's card folder (DeviceRoot.cs); their space is that of the file system holding them.
using System;
using System.IO;

namespace OpenNETCF.IO
{
	public struct DiskFreeSpace
	{
		public long FreeBytesAvailable;
		public long TotalBytes;
		public long TotalFreeBytes;
	}

	public static class StorageCard
	{
		public static DirectoryInfo[] GetStorageCards()
		{
			string root = DeviceRoot.StorageCardRoot;
			if (root == null || !Directory.Exists(root))
				return new DirectoryInfo[0];
			DirectoryInfo[] cards = new DirectoryInfo(root).GetDirectories();
			Array.Sort(cards, delegate(DirectoryInfo a, DirectoryInfo b) { return string.CompareOrdinal(a.Name, b.Name); });
			return cards;
		}

		/// <summary>The space of the mounted drive that holds the folder (the longest mount path above it).</summary>
		public static DiskFreeSpace GetDiskFreeSpace(string directoryName)
		{
			string full = Path.GetFullPath(directoryName);
			DriveInfo best = null;
			foreach (DriveInfo d in DriveInfo.GetDrives())
			{
				string mount = d.RootDirectory.FullName;
				bool under = full.StartsWith(mount, StringComparison.Ordinal)
					&& (full.Length == mount.Length || mount.EndsWith("/") || full[mount.Length] == '/');
				if (under && d.IsReady && (best == null || mount.Length > best.RootDirectory.FullName.Length))
					best = d;
			}
			if (best == null)
				throw new IOException("No drive holds " + directoryName);
			DiskFreeSpace space = new DiskFreeSpace();
			space.FreeBytesAvailable = best.AvailableFreeSpace;
			space.TotalBytes = best.TotalSize;
			space.TotalFreeBytes = best.TotalFreeSpace;
			return space;
		}
	}
}
