// Stand-in for the Windows Script Host shell object (IWshRuntimeLibrary: WshShell and IWshShortcut),
// which does not exist off Windows. A shortcut is saved as a small text file at its own path that
// records its target, arguments, working folder and icon, one "Name=value" line each.
using System.IO;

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

        public void Save()
        {
            File.WriteAllLines(path, new[] {
                "TargetPath=" + TargetPath, "Arguments=" + Arguments,
                "WorkingDirectory=" + WorkingDirectory, "IconLocation=" + IconLocation });
        }
    }
}
