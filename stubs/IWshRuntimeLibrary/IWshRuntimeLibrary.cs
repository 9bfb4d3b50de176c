// Stand-in for the Windows Script Host shell object (IWshRuntimeLibrary: WshShell and IWshShortcut),
// which does not exist off Windows. A shortcut is saved at its own path as an executable shell script
// that starts its target as the Windows shell starts a shortcut's: from its working folder, with its
// arguments, a .exe under Mono. Its target, arguments, working folder and icon stand in it as comments,
// one "# Name=value" line each.
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace IWshRuntimeLibrary
{
    public interface IWshShortcut
    {
        string TargetPath { get; set; }
        string Arguments { get; set; }
        string WorkingDirectory { get; set; }
        string IconLocation { get; set; }
        void Save();
    }

    public class WshShellClass
    {
        public object CreateShortcut(string pathLink)
        {
            return new WshShortcut(pathLink);
        }
    }

    class WshShortcut : IWshShortcut
    {
        private readonly string path;

        public WshShortcut(string pathLink)
        {
            path = pathLink;
        }

        public string TargetPath { get; set; }
        public string Arguments { get; set; }
        public string WorkingDirectory { get; set; }
        public string IconLocation { get; set; }

        [DllImport("libc", SetLastError = true)]
        private static extern int chmod(string path, int mode);

        public void Save()
        {
            File.WriteAllLines(path, new[] { "#!/bin/sh",
                "# TargetPath=" + TargetPath, "# Arguments=" + Arguments,
                "# WorkingDirectory=" + WorkingDirectory, "# IconLocation=" + IconLocation,
                (string.IsNullOrEmpty(WorkingDirectory) ? "" : "cd " + Quoted(WorkingDirectory) + " && ") + "exec "
                    + (TargetPath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? "mono " : "") + Quoted(TargetPath) + " " + Arguments });
            if (chmod(path, Convert.ToInt32("755", 8)) != 0)
                throw new IOException("The shortcut " + path + " cannot be made executable (error " + Marshal.GetLastWin32Error() + ")");
        }

        private static string Quoted(string text)
        {
            return "'" + text.Replace("'", "'\\''") + "'";
        }
    }
}
