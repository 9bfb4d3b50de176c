/*
 * Creates Windows Shell shortcuts for a client program installed in the current working directory,
 * using the WSH COM shortcut object. Main runs one fixed sequence: a Start Menu folder with a
 * launch shortcut, an uninstall shortcut that runs msiexec with the product code read from
 * productcode.txt, two launch shortcuts inside the install folder, and optionally a desktop copy.
 * Every file path is built from the current directory, so the process must be started with the
 * install folder as its working directory. Any exception ends the sequence, and shortcuts already
 * saved stay in place.
 */
using System;
using IWshRuntimeLibrary;
using File=System.IO.File;
using Path=System.IO.Path;
using Environment=System.Environment;
using StreamReader = System.IO.StreamReader;

namespace Uninstaller {
    public class Uninstall {

          /// <summary>
          /// The desktop copy happens only when a[0] is exactly "Desktop", compared
          /// case-sensitively; any other value skips just that step.
          /// </summary>
          public static void Main(String[] a) {
            try {
                    IWshRuntimeLibrary.WshShellClass shell;

                    string sourcepath = String.Empty;

                    shell = new IWshRuntimeLibrary.WshShellClass();

                    sourcepath = Environment.GetFolderPath(Environment.SpecialFolder.StartMenu);
                    sourcepath = Path.Combine(sourcepath, "Melsatia");
                    // Ensures the Start Menu subfolder exists before the first shortcut is saved
                    // into it.
                    if (!System.IO.Directory.Exists(sourcepath))
                    {
                        System.IO.Directory.CreateDirectory(sourcepath);
                    }
                    sourcepath = Path.Combine(sourcepath, "Melsatia.lnk");

                    // CreateShortcut builds an object for the given path, and nothing is written
                    // to disk until Save is called.
                    IWshRuntimeLibrary.IWshShortcut shortcut = (IWshRuntimeLibrary.IWshShortcut) shell.CreateShortcut(sourcepath);

                    shortcut.TargetPath = Path.Combine(System.IO.Directory.GetCurrentDirectory(), "MelsatiaClient.exe");
                    shortcut.IconLocation = Path.Combine(System.IO.Directory.GetCurrentDirectory(), "melsatia.ico");
                    shortcut.WorkingDirectory = System.IO.Directory.GetCurrentDirectory();
                    shortcut.Save();


                    // The subfolder is not checked again here, since the block above already
                    // created it if it was missing.
                    sourcepath = Environment.GetFolderPath(Environment.SpecialFolder.StartMenu);
                    sourcepath = Path.Combine(sourcepath, "Melsatia");
                    sourcepath = Path.Combine(sourcepath, "Uninstall Melsatia.lnk");

                    IWshRuntimeLibrary.IWshShortcut shortcut2 = (IWshRuntimeLibrary.IWshShortcut) shell.CreateShortcut(sourcepath);
                    shortcut2.TargetPath = Path.Combine(Environment.SystemDirectory, "msiexec.exe");
                    StreamReader sr =
                        new StreamReader(Path.Combine(System.IO.Directory.GetCurrentDirectory(), "productcode.txt"));
                    // Only the first line of the file is used. If the file is empty, ReadLine
                    // returns null and Trim throws, so the run stops after the first Start Menu
                    // shortcut.
                    String productCode = sr.ReadLine().Trim();
                    sr.Close();

                    // Any quotes are removed from the code before it is wrapped in one pair of
                    // quotes. For example, a line {ABC} gives the arguments /x "{ABC}".
                    shortcut2.Arguments = "/x \"" + productCode.Replace("\"", "") + "\"";
                    shortcut2.IconLocation = Path.Combine(System.IO.Directory.GetCurrentDirectory(), "msiexec.ico");
                    shortcut2.Save();


                    // Create first-run shortcut in the install folder
                    sourcepath = System.IO.Directory.GetCurrentDirectory();
                    sourcepath = Path.Combine(sourcepath, "Melsatia_Startup.lnk");
                    IWshRuntimeLibrary.IWshShortcut shortcut3 = (IWshRuntimeLibrary.IWshShortcut) shell.CreateShortcut(sourcepath);
                    shortcut3.TargetPath = Path.Combine(System.IO.Directory.GetCurrentDirectory(), "MelsatiaClient.exe");
                    shortcut3.IconLocation = Path.Combine(System.IO.Directory.GetCurrentDirectory(), "melsatia.ico");
                    shortcut3.WorkingDirectory = System.IO.Directory.GetCurrentDirectory();
                    // This argument is passed to the client when it is launched; apart from it,
                    // this shortcut is built the same way as the one saved next.
                    shortcut3.Arguments = "DONT_OPEN_HOME_PAGE";
                    shortcut3.Save();


                    // Create shortcut in the install folder
                    sourcepath = System.IO.Directory.GetCurrentDirectory();
                    sourcepath = Path.Combine(sourcepath, "Melsatia.lnk");
                    IWshRuntimeLibrary.IWshShortcut shortcut4 = (IWshRuntimeLibrary.IWshShortcut) shell.CreateShortcut(sourcepath);
                    shortcut4.TargetPath = Path.Combine(System.IO.Directory.GetCurrentDirectory(), "MelsatiaClient.exe");
                    shortcut4.IconLocation = Path.Combine(System.IO.Directory.GetCurrentDirectory(), "melsatia.ico");
                    shortcut4.WorkingDirectory = System.IO.Directory.GetCurrentDirectory();
                    shortcut4.Save();


                    // Create desktop icon if desired
                    if (a[0] == "Desktop")
                    {
                        // Copies the install-folder shortcut built just above, so this depends on
                        // sourcepath still naming that file. File.Copy throws if a desktop
                        // Melsatia.lnk already exists, and a missing argument makes a[0] throw;
                        // either way the catch swallows it silently.
                        File.Copy(sourcepath, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "Melsatia.lnk"));
                    }
                }
                catch (Exception)
                {
                }
        }

        /// <summary>
        /// Returns the first line of productcode.txt with no trimming and any quotes kept, or null
        /// if the file is empty. Main reads the same file itself and trims the line.
        /// </summary>
        private static String getCode()
        {
            StreamReader sr = new StreamReader(Path.Combine(System.IO.Directory.GetCurrentDirectory(), "productcode.txt"));
            String code = sr.ReadLine();
            sr.Close();
            return code;
        }
    }
}
