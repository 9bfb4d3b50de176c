// Stand-in for OpenNETCF.Desktop.Communication.RAPI (the ActiveSync remote API of the OpenNETCF
// desktop library). The connected device is a local folder tree: RAPI.DeviceRoot (from the
// OPENNETCF_RAPI_ROOT environment variable) is the device's "\"; a device path "\A\B" is the file
// DeviceRoot/A/B. A top-level folder holding a ".storagecard" file is a storage card (its entry
// carries the storage card attribute, 256). Connect succeeds when the root folder exists.
using System;
using System.Collections;
using System.IO;

namespace OpenNETCF.Desktop.Communication
{
	public partial class RAPI
	{
		public const string StorageCardMarker = ".storagecard";
		private const int FILE_ATTRIBUTE_DIRECTORY = 16;
		private const int FILE_ATTRIBUTE_TEMPORARY = 256;

		private static string deviceRoot = Environment.GetEnvironmentVariable("OPENNETCF_RAPI_ROOT");
		private bool connected;

		public static string DeviceRoot
		{
			get { return deviceRoot; }
		}

		public bool DevicePresent
		{
			get { return deviceRoot != null && Directory.Exists(deviceRoot); }
		}

		public bool Connected
		{
			get { return connected && DevicePresent; }
		}

		public void Connect()
		{
			Connect(true, -1);
		}

		public void Connect(bool waitForInit, int timeoutSeconds)
		{
			connected = DevicePresent;
		}

		public void Disconnect()
		{
			connected = false;
		}

		/// <summary>The local file that stands for a device path.</summary>
		public static string LocalPath(string devicePath)
		{
			string rel = devicePath.Replace('\\', Path.DirectorySeparatorChar).TrimStart(Path.DirectorySeparatorChar);
			return Path.Combine(deviceRoot, rel);
		}

		private void CheckConnection()
		{
			if (!Connected)
				throw new RAPIException("Not connected to a device");
		}

		public bool DeviceFileExists(string remoteFileName)
		{
			CheckConnection();
			string local = LocalPath(remoteFileName);
			return File.Exists(local) || Directory.Exists(local);
		}

		/// <summary>
		/// The entries matching a device path pattern such as "\*.*" or "\Folder\*.txt".
		/// </summary>
		public FileList EnumFiles(string fileName)
		{
			CheckConnection();
			string local = LocalPath(fileName);
			string dir = Path.GetDirectoryName(local);
			string pattern = Path.GetFileName(local);
			FileList list = new FileList();
			if (!Directory.Exists(dir))
				return list;
			foreach (string d in Directory.GetDirectories(dir, pattern))
			{
				int attributes = FILE_ATTRIBUTE_DIRECTORY;
				if (File.Exists(Path.Combine(d, StorageCardMarker)))
					attributes |= FILE_ATTRIBUTE_TEMPORARY;
				list.Add(new FileInformation(Path.GetFileName(d), attributes, 0));
			}
			foreach (string f in Directory.GetFiles(dir, pattern))
			{
				if (Path.GetFileName(f) == StorageCardMarker || Path.GetFileName(f) == CERegistry.RegistryFileName)
					continue;
				list.Add(new FileInformation(Path.GetFileName(f), (int)File.GetAttributes(f) & ~FILE_ATTRIBUTE_DIRECTORY, new FileInfo(f).Length));
			}
			return list;
		}
	}

	public class FileInformation
	{
		private readonly string fileName;
		private readonly int fileAttributes;
		private readonly long fileSize;

		public FileInformation(string fileName, int fileAttributes, long fileSize)
		{
			this.fileName = fileName;
			this.fileAttributes = fileAttributes;
			this.fileSize = fileSize;
		}

		public string FileName
		{
			get { return fileName; }
		}

		public int FileAttributes
		{
			get { return fileAttributes; }
		}

		public long FileSize
		{
			get { return fileSize; }
		}
	}

	public class FileList : CollectionBase
	{
		public void Add(FileInformation fi)
		{
			List.Add(fi);
		}

		public FileInformation this[int index]
		{
			get { return (FileInformation)List[index]; }
		}
	}

	public class RAPIException : Exception
	{
		public RAPIException(string message) : base(message) { }
	}
}
