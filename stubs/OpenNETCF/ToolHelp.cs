// Stand-in for OpenNETCF.ToolHelp.ProcessEntry (Smart Device Framework), mapped onto
// System.Diagnostics.Process. ToString gives the executable file name, as ToolHelp's szExeFile.
using System;
using System.Diagnostics;
using System.IO;

namespace OpenNETCF.ToolHelp
{
	public class ProcessEntry
	{
		private readonly int processId;
		private readonly string exeFile;

		private ProcessEntry(int processId, string exeFile)
		{
			this.processId = processId;
			this.exeFile = exeFile;
		}

		public int ProcessID
		{
			get { return processId; }
		}

		public static ProcessEntry[] GetProcesses()
		{
			Process[] processes = Process.GetProcesses();
			System.Collections.Generic.List<ProcessEntry> entries = new System.Collections.Generic.List<ProcessEntry>();
			for (int i = 0; i < processes.Length; i++)
			{
				// a process that ends while the list is read is left out, as a snapshot would not hold it
				try
				{
					entries.Add(new ProcessEntry(processes[i].Id, ExeName(processes[i])));
				}
				catch (InvalidOperationException) { }
			}
			return entries.ToArray();
		}

		// A managed program run by mono shows as "mono": its .exe is the first such argument of its
		// command line.
		private static string ExeName(Process p)
		{
			string name = p.ProcessName;
			try
			{
				string cmdline = "/proc/" + p.Id + "/cmdline";
				if (name.StartsWith("mono") && File.Exists(cmdline))
				{
					foreach (string arg in File.ReadAllText(cmdline).Split('\0'))
					{
						if (arg.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
							return Path.GetFileName(arg);
					}
				}
			}
			catch (Exception) { }
			return name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? name : name + ".exe";
		}

		public override string ToString()
		{
			return exeFile;
		}
	}
}
