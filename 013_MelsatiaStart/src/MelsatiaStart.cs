using System.Runtime.InteropServices;
using WinDirectories = OpenNETCF.EnvironmentEx.SpecialFolder;

namespace Melsatia.Start
{
	internal class MelsatiaStart
	{
		/// <summary>
		/// Path segment placed between host:port and "/search" in the browser URL built in Main.
		/// </summary>
		private const string MELSATIA_TOKEN = "/melsatia/e29f1fe6";

		/// <summary>
		/// Creates a shortcuts to the melsatia start application
		/// </summary>
		/// <param name="shortcut">The full path to the shortcut lnk file</param>
		/// <param name="target">The full path to the target </param>
		/// <returns>True on success  or False on fail and the GetLastWin32Error is set to the error</returns>
		[DllImport("coredll.dll")]
		private static extern bool SHCreateShortcut(string shortcut, string target);

		private MelsatiaStart()
		{
		}

		private static void CreateShortcuts()
		{
			string			szShortcut			= string.Empty;
			string			szTarget;
			string			applicationDir;

			//
			// Create the path to exe
			//
			applicationDir = OpenNETCF.EnvironmentEx.GetFolderPath(WinDirectories.ProgramFiles);
			if (applicationDir == null)
				return;
			// Both shortcuts point at this launcher, quoted because the path contains a space.
			szTarget = System.IO.Path.Combine(applicationDir, "CalroNix\\DeviceMelsatiaStart.exe");

			// Any failure here only skips the start-menu shortcut; the Programs shortcut below is
			// still attempted.
			try
			{
				//
				// Create a shortcut in the device start menu folder, as long as it is not already full
				//				
				string startMenu = OpenNETCF.EnvironmentEx.GetFolderPath(WinDirectories.StartMenu);
				if (startMenu != null)
				{
					System.IO.DirectoryInfo startMenuDir = new System.IO.DirectoryInfo(startMenu);
					if (startMenuDir.Exists)
					{
						int fileCount = startMenuDir.GetFiles().Length;
						// The start-menu shortcut is skipped once the folder already holds seven
						// or more files, counting files only, not subfolders.
						if (fileCount < 7)
						{
							szShortcut = System.IO.Path.Combine(startMenu, "Melsatia.lnk");
							// An existing Melsatia.lnk is never overwritten, so repeated launches
							// add no duplicates.
							if (!System.IO.File.Exists(szShortcut))
								SHCreateShortcut(szShortcut, "\"" + szTarget + "\"");
						}
					}
				}
			}
			catch
			{
			}

			//
			// Create a shortcut in the Programs folder
			//
			string szPrograms = OpenNETCF.EnvironmentEx.GetFolderPath(WinDirectories.Programs);
			if (szPrograms == null)
				return;
			szShortcut = System.IO.Path.Combine(szPrograms, "Melsatia.lnk");
			if (!System.IO.File.Exists(szShortcut))
				SHCreateShortcut(szShortcut, "\"" + szTarget + "\"");
		}

		static void Main(string[] args)
		{
			try
			{
				string	szArg	= null;

				// Only the first argument is passed to the server; further ones are ignored.
				if ((args != null) && (args.Length > 0))
					szArg = args[0];

				MelsatiaStart	melsatiaStart = new MelsatiaStart();

				// Either starts the server or opens the search page, never both in one launch.
				if (!Utilities.Utils.CheckIfMelsatiaRunning(false))
				{
					Util.ShellExec shell = new Util.ShellExec();

					//
					// Start Melsatia server either from the distribution folder or the home directory
					//					
					string szHome = null;
					try
					{
						szHome = OpenNETCF.EnvironmentEx.GetFolderPath(WinDirectories.ProgramFiles);
					}
					catch
					{
					}
					// An empty or failed folder lookup falls back to the fixed path under \Program
					// Files.
					if ((szHome != null) && (szHome != string.Empty))
						shell.Open(System.IO.Path.Combine(szHome, "CalroNix\\DeviceCalroNix.exe"), szArg);
					else
						shell.Open("\\Program Files\\CalroNix\\DeviceCalroNix.exe", szArg);
				}
				else
				{
					Util.ShellExec shell = new Util.ShellExec();
					shell.Open("http://" + Utilities.Utils.GetLocalhost() + ":" + Utilities.Utils.GetMelsatiaPort() + MELSATIA_TOKEN + "/search");
				}
			}
			catch
			{
			}

			// Runs after either branch, even when starting the server or browser threw.
			try
			{
				CreateShortcuts();
			}
			catch
			{
			}
		}
	}
}
