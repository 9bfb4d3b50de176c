// Stand-in helper for the device's file system (Smart Device Framework): on this machine the device is a
// folder. Its root is the folder OPENNETCF_DEVICE_ROOT names, else the folder that holds the
// "Program Files" folder above the running program (the device program sits in
// <root>/Program Files/CalroNix, as on the device). Storage cards are the subfolders of
// <root>/Storage Cards, or of the folder OPENNETCF_STORAGE_CARDS names.
using System;
using System.IO;

namespace OpenNETCF
{
	internal static class DeviceRoot
	{
		internal const string PROGRAM_FILES = "Program Files";

		/// <summary>The device's root folder, or null when the program does not run on a device folder.</summary>
		internal static string Path
		{
			get
			{
				string root = Environment.GetEnvironmentVariable("OPENNETCF_DEVICE_ROOT");
				if (root != null && root.Trim().Length > 0)
					return System.IO.Path.GetFullPath(root.Trim());
				DirectoryInfo dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
				for (; dir != null; dir = dir.Parent)
				{
					if (dir.Name == PROGRAM_FILES && dir.Parent != null)
						return dir.Parent.FullName;
				}
				return null;
			}
		}

		/// <summary>The folder whose subfolders are the storage cards, or null.</summary>
		internal static string StorageCardRoot
		{
			get
			{
				string cards = Environment.GetEnvironmentVariable("OPENNETCF_STORAGE_CARDS");
				if (cards != null && cards.Trim().Length > 0)
					return System.IO.Path.GetFullPath(cards.Trim());
				string root = Path;
				return root == null ? null : System.IO.Path.Combine(root, "Storage Cards");
			}
		}

		/// <summary>A special folder in the device's layout (\Program Files, \Windows\Start Menu, ...), or null.</summary>
		internal static string FolderPath(EnvironmentEx.SpecialFolder folder)
		{
			string root = Path;
			if (root == null)
				return null;
			switch (folder)
			{
				case EnvironmentEx.SpecialFolder.ProgramFiles:
					return System.IO.Path.Combine(root, PROGRAM_FILES);
				case EnvironmentEx.SpecialFolder.StartMenu:
					return System.IO.Path.Combine(root, "Windows/Start Menu");
				case EnvironmentEx.SpecialFolder.Programs:
					return System.IO.Path.Combine(root, "Windows/Start Menu/Programs");
			}
			return null;
		}
	}
}
