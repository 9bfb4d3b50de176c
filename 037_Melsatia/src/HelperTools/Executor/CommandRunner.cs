using System;
using System.Diagnostics;
using System.IO;

namespace Melsatia.HelperTools.Executor
{
	/// <summary>Runs a helper tool's cgi script and returns what it writes to its standard output.</summary>
	public class CommandRunner
	{
		private static CommandRunner _self;
		private static object _syncRoot = new Object();

		public static CommandRunner Instance
		{
			get
			{
				lock (_syncRoot)
				{
					if (_self == null)
						_self = new CommandRunner();
				}
				return _self;
			}
		}

		public string GetOutput(string command, string arguments)
		{
			ProcessStartInfo info = new ProcessStartInfo(command, arguments == null ? string.Empty : arguments);
			info.UseShellExecute = false;
			info.RedirectStandardOutput = true;
			info.CreateNoWindow = true;
			info.WorkingDirectory = Path.GetDirectoryName(Path.GetFullPath(command));
			using (Process process = Process.Start(info))
			{
				string output = process.StandardOutput.ReadToEnd();
				process.WaitForExit();
				return output;
			}
		}
	}
}
