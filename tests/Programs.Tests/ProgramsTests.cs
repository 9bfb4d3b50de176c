/*
 * Runs three of the program's executables under mono as separate processes and checks what they
 * leave behind: the arguments the launcher passes, the shortcut files Uninstall writes, and the
 * bookmark HTML IEBookmarkReader prints. Each test works in a fresh temp folder and can set HOME
 * to it, so the programs read and write there instead of the user's real profile.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Programs.Tests
{
    public class ProgramsTests
    {
        static readonly string Bin = Path.GetDirectoryName(typeof(ProgramsTests).Assembly.Location);

        static string TempDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "prog-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        // Runs a program with mono, as the README starts it, and returns what it printed.
        static string Run(string exe, string args, string workDir, string home)
        {
            // The exe path is quoted so that folders with spaces still work; args is passed on as
            // it is.
            var info = new ProcessStartInfo("mono", "\"" + exe + "\" " + args)
            {
                UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = workDir
            };
            if (home != null) info.EnvironmentVariables["HOME"] = home;
            using (var p = Process.Start(info))
            {
                // Reads all output before waiting, so the child cannot block on a full pipe; it
                // then waits at most 30 seconds for the process to exit.
                string output = p.StandardOutput.ReadToEnd();
                Assert.True(p.WaitForExit(30000));
                return output;
            }
        }

        // ClientLauncher starts the MelsatiaClient.exe beside it, in its folder, with its arguments.
        [Fact]
        public void LauncherStartsClientWithArguments()
        {
            string dir = TempDir();
            File.Copy(Path.Combine(Bin, "ClientLauncher.exe"), Path.Combine(dir, "ClientLauncher.exe"));
            string client = Path.Combine(dir, "MelsatiaClient.exe");
            // The client here is a shell script that writes its working directory and arguments,
            // then renames the temp file, so args.txt appears only once it is complete.
            File.WriteAllText(client, "#!/bin/sh\necho \"$PWD|$*\" > \"$PWD/args.tmp\"; mv \"$PWD/args.tmp\" \"$PWD/args.txt\"\n");
            Process.Start("chmod", "+x \"" + client + "\"").WaitForExit();

            // The launcher runs from the temp path, not its own folder, so seeing dir as the
            // client's working directory shows the launcher changed it.
            Run(Path.Combine(dir, "ClientLauncher.exe"), "en-US DONT_OPEN_HOME_PAGE", Path.GetTempPath(), null);
            string args = Path.Combine(dir, "args.txt");
            // Polls for up to ten seconds, because the launcher can exit before the client has
            // written its file.
            for (int i = 0; i < 100 && !File.Exists(args); i++) System.Threading.Thread.Sleep(100);
            Assert.Equal(dir + "|en-US DONT_OPEN_HOME_PAGE", File.ReadAllText(args).Trim());
            Directory.Delete(dir, true);
        }

        // Run in the install folder, Uninstall makes the Start menu (under Mono: a Melsatia folder
        // beside it), startup, install-folder and desktop shortcuts.
        [Fact]
        public void UninstallMakesShortcuts()
        {
            string dir = TempDir(), install = Path.Combine(dir, "install"), desktop = Path.Combine(dir, "Desktop");
            Directory.CreateDirectory(install);
            Directory.CreateDirectory(desktop);
            // The product code, in quotes, must come back as the /x argument of the uninstall
            // shortcut.
            File.WriteAllText(Path.Combine(install, "productcode.txt"), "\"{1234-ABCD}\"\n");

            // HOME is set to dir, so the Desktop folder made above is where the desktop shortcut
            // has to appear.
            Run(Path.Combine(Bin, "Uninstall.exe"), "Desktop", install, dir);

            string client = "TargetPath=" + Path.Combine(install, "MelsatiaClient.exe");
            Assert.Contains(client, File.ReadAllText(Path.Combine(install, "Melsatia", "Melsatia.lnk")));
            Assert.Contains("Arguments=/x \"{1234-ABCD}\"", File.ReadAllText(Path.Combine(install, "Melsatia", "Uninstall Melsatia.lnk")));
            Assert.Contains("Arguments=DONT_OPEN_HOME_PAGE", File.ReadAllText(Path.Combine(install, "Melsatia_Startup.lnk")));
            Assert.Contains(client, File.ReadAllText(Path.Combine(install, "Melsatia.lnk")));
            Assert.Contains(client, File.ReadAllText(Path.Combine(desktop, "Melsatia.lnk")));
            Directory.Delete(dir, true);
        }

        // The Favorites tree (in the profile under HOME) comes out as bookmark HTML: subfolders as
        // headed lists, .url files as links, other files and javascript: links left out.
        [Fact]
        public void BookmarkReaderPrintsFavorites()
        {
            string home = TempDir(), favorites = Path.Combine(home, "Favorites");
            Directory.CreateDirectory(Path.Combine(favorites, "Links"));
            File.WriteAllText(Path.Combine(favorites, "News.url"), "[InternetShortcut]\nURL=http://news.example/\n");
            File.WriteAllText(Path.Combine(favorites, "Links", "Docs.url"), "[InternetShortcut]\nURL=http://docs.example/\n");
            File.WriteAllText(Path.Combine(favorites, "Links", "Bm.url"), "[InternetShortcut]\nURL=javascript:void(0)\n");
            File.WriteAllText(Path.Combine(favorites, "notes.txt"), "URL=http://no.example/\n");

            string html = Run(Path.Combine(Bin, "IEBookmarkReader.exe"), "", home, home);
            // All output is on one line. The Links folder comes before News.url; inside it
            // Docs.url stays and Bm.url is dropped, and notes.txt never appears.
            Assert.Equal("<META HTTP-EQUIV=\"Content-Type\" CONTENT=\"text/html; charset=UTF-8\"><TITLE>Bookmarks</TITLE><H1>Bookmarks</H1><DL><p>"
                + "<DT></DT><H3>Links</H3><DL><p><DT><A HREF=\"http://docs.example/\">Docs</A></DL><p>"
                + "<DT><A HREF=\"http://news.example/\">News</A></DL><p>", html);
            Directory.Delete(home, true);
        }
    }
}
