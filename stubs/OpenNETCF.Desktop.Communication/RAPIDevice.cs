// Stand-in for the device file, folder, shortcut and process calls of OpenNETCF.Desktop.Communication.RAPI.
// They act on the local folder tree that stands for the device (RAPI.DeviceRoot, see RAPI.cs); the
// system folders are the usual Windows CE paths inside that tree. CreateProcess starts the program the
// device path names (a .NET program runs under Mono when the stand-in runs there); as Windows CE,
// DeleteDeviceFile refuses to delete the file of a program started so while it still runs.
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;

namespace OpenNETCF.Desktop.Communication
{
	public delegate void RAPIConnectedHandler();

	public enum SystemFolders
	{
		Programs = 0x02,
		Personal = 0x05,
		Startup = 0x07,
		Recent = 0x08,
		StartMenu = 0x0B,
		Desktop = 0x10,
		Fonts = 0x14,
		Favorites = 0x16,
		ProgramFiles = 0x26
	}

	public enum ProcessorType
	{
		Intel_386 = 386,
		Intel_486 = 486,
		Intel_Pentium = 586,
		Intel_PentiumII = 686,
		Intel_IA64 = 2200,
		MIPS_R4000 = 4000,
		Hitachi_SH3 = 10003,
		Hitachi_SH3E = 10004,
		Hitachi_SH4 = 10005,
		Motorola_821 = 821,
		SHx_SH3 = 103,
		SHx_SH4 = 104,
		StrongARM = 2577,
		ARM720 = 1824,
		ARM820 = 2080,
		ARM920 = 2336,
		ARM_7TDMI = 70001,
		PPC_403 = 403,
		PPC_601 = 601,
		PPC_603 = 603,
		PPC_604 = 604,
		PPC_620 = 620,
		Alpha_21064 = 21064
	}

	public partial class RAPI
	{
		public enum RAPIFileAttributes
		{
			ReadOnly = 0x01,
			Hidden = 0x02,
			System = 0x04,
			Directory = 0x10,
			Archive = 0x20,
			Normal = 0x80,
			Temporary = 0x100
		}

		public event RAPIConnectedHandler RAPIDisconnected;

		private ActiveSync activeSync;
		// the programs CreateProcess started, which run on past this RAPI object as on a device
		private static ArrayList started = new ArrayList();

		public ActiveSync ActiveSync
		{
			get
			{
				lock (this)
				{
					if (activeSync == null)
						activeSync = new ActiveSync(this);
					return activeSync;
				}
			}
		}

		/// <summary>
		/// The device left the cradle while connected: the link is gone and RAPIDisconnected is
		/// raised (a Disconnect asked for by the desktop raises nothing).
		/// </summary>
		internal void LinkLost()
		{
			if (!connected)
				return;
			connected = false;
			if (RAPIDisconnected != null)
				RAPIDisconnected();
		}

		public string GetDeviceSystemFolderPath(SystemFolders folder)
		{
			CheckConnection();
			switch (folder)
			{
				case SystemFolders.Programs: return @"\Windows\Start Menu\Programs";
				case SystemFolders.StartMenu: return @"\Windows\Start Menu";
				case SystemFolders.Startup: return @"\Windows\StartUp";
				case SystemFolders.Desktop: return @"\Windows\Desktop";
				case SystemFolders.Favorites: return @"\Windows\Favorites";
				case SystemFolders.Fonts: return @"\Windows\Fonts";
				case SystemFolders.Recent: return @"\Windows\Recent";
				case SystemFolders.Personal: return @"\My Documents";
				case SystemFolders.ProgramFiles: return @"\Program Files";
			}
			return string.Empty;
		}

		public void CreateDeviceDirectory(string path)
		{
			CheckConnection();
			Directory.CreateDirectory(LocalPath(path));
		}

		public void RemoveDeviceDirectory(string path, bool recurse, bool throwException)
		{
			CheckConnection();
			try
			{
				Directory.Delete(LocalPath(path), recurse);
			}
			catch (Exception e)
			{
				if (throwException)
					throw new RAPIException("Could not remove " + path + ": " + e.Message);
			}
		}

		public void DeleteDeviceFile(string fileName, bool throwException)
		{
			CheckConnection();
			try
			{
				lock (started)
					foreach (Process program in started)
						if (!program.HasExited && string.Compare(Path.GetFullPath(program.StartInfo.FileName), Path.GetFullPath(LocalPath(fileName)), true) == 0)
							throw new IOException("The file is in use by a running program");
				File.Delete(LocalPath(fileName));
			}
			catch (Exception e)
			{
				if (throwException)
					throw new RAPIException("Could not delete " + fileName + ": " + e.Message);
			}
		}

		public void CopyFileToDevice(string localFileName, string remoteFileName, bool overwrite)
		{
			CheckConnection();
			File.Copy(localFileName, LocalPath(remoteFileName), overwrite);
		}

		public void SetDeviceFileAttributes(string fileName, RAPIFileAttributes attributes)
		{
			CheckConnection();
			string local = LocalPath(fileName);
			if (!Directory.Exists(local))
				File.SetAttributes(local, (FileAttributes)(int)attributes);
		}

		/// <summary>
		/// A Windows CE shortcut is a small text file: the target's length, '#', the target.
		/// </summary>
		public void CreateDeviceShortcut(string shortcutName, string target)
		{
			CheckConnection();
			string local = LocalPath(shortcutName);
			Directory.CreateDirectory(Path.GetDirectoryName(local));
			File.WriteAllText(local, target.Length + "#" + target);
		}

		public void CreateProcess(string applicationName, string commandLine)
		{
			CheckConnection();
			ProcessStartInfo info = new ProcessStartInfo(LocalPath(applicationName.Trim('"')), commandLine);
			info.UseShellExecute = false;
			info.WorkingDirectory = Path.GetDirectoryName(info.FileName);
			lock (started)
				started.Add(Process.Start(info));
		}
	}
}
