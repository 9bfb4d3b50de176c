// Stands in for the Windows shell behind Shell32.dll's SHGetSpecialFolderPath (see shell32.c): a host
// program registers where the folder of a CSIDL (the Environment.SpecialFolder of the same number) lies.
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Shell32
{
    public static class SpecialFolders
    {
        private delegate int Native(int folder, IntPtr path, int size);

        private static Native current;

        [DllImport("shell32")]
        private static extern void SetSpecialFolderHandler(Native handler);

        // Gives the folder of a CSIDL, or null or empty when there is none.
        public static void SetHandler(Func<int, string> folderPath)
        {
            current = delegate(int folder, IntPtr path, int size)
            {
                string found = folderPath(folder);
                byte[] bytes = Encoding.UTF8.GetBytes((found ?? string.Empty) + "\0");
                if (bytes.Length > size)
                    return 0;
                Marshal.Copy(bytes, 0, path, bytes.Length);
                return found == null ? 0 : 1;
            };
            SetSpecialFolderHandler(current); // kept alive while native code holds it
        }
    }
}
