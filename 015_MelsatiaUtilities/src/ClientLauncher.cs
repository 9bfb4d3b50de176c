using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace Melsatia.Utilities
{
	public class ClientLauncher
	{
		public static void Main(string [] args)
		{
			try
			{
				string cl = string.Empty;
                if (args.Length > 0)
                {
                    foreach (string s in args)
                    {
                        // Each argument is followed by a space, so "a" and "b" become "a b ".
                        // An argument containing spaces is quoted so that it reaches the client
                        // whole.
                        cl += s.IndexOfAny(new char[] { ' ', '\t' }) >= 0
                            ? "\"" + s + new string('\\', s.Length - s.TrimEnd('\\').Length) + "\""
                            : s;
                        cl += " ";
                    }
                }
				{
					string path = Assembly.GetExecutingAssembly().Location;
					// Cuts at the last separator, e.g. C:\App\Launcher.exe gives C:\App.
					path = path.Substring(0, path.LastIndexOf(Path.DirectorySeparatorChar));
					{
						Process p = new Process();
                        p.StartInfo.FileName = Path.Combine(path, "MelsatiaClient.exe");
                        if (args.Length > 0)
                        {
                            p.StartInfo.Arguments = cl;
                        }
                        p.StartInfo.WorkingDirectory = path;
						p.Start();
					}
				}
			}
			catch (Exception)
			{
			}
		}
	}
}
