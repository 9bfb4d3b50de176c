/*
 * Exports the Favorites folder tree as a bookmark HTML page on standard output. readBookmark
 * writes the page header and an outer list, then readBookmarkFolder walks folders recursively,
 * giving each subfolder a titled nested list and handing each .url file to writeBookmark, which
 * emits one link. All output goes through writeToConsole, which adds no line breaks, so the page
 * comes out as one continuous line.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Security;

namespace IEBookmarkReader
{
    public class IEBookMarkReader
    {
        public IEBookMarkReader()
        { }

        /// <summary>
        /// Encodes as UTF-8, matching the charset declared in the page header, and appends no
        /// newline.
        /// </summary>
        public void writeToConsole(string line)
        {
            byte[] buffer;
            Stream stream;
            buffer = Encoding.UTF8.GetBytes(line);
            stream = Console.OpenStandardOutput();
            stream.Write(buffer, 0, buffer.Length);
        }

        public void readBookmarkFolder(string dirName) {
            string[] directories;
            string[] files;
            string[] dirSplit;
            string currentDir;
            string localDir;
            string[] fileSplit;
            string extension;

            directories = Directory.GetDirectories(dirName);
            files = Directory.GetFiles(dirName);
            dirSplit = dirName.Split(Path.DirectorySeparatorChar);
            currentDir = dirSplit[dirSplit.Length-1];

            // The Favorites root gets no heading or nested list, since readBookmark already wraps
            // it in the outer list; any subfolder with that same name is handled the same way.
            localDir = Path.GetFileName(FavoritesFolder());
            if (currentDir != localDir)
            {
                writeToConsole("<DT></DT><H3>"+SecurityElement.Escape(currentDir)+"</H3>");
                writeToConsole("<DL><p>");
            }

            for (int i = 0; i < directories.Length; i++)
            {
                readBookmarkFolder(directories[i]);
            }

            // Subfolders are emitted before this folder's own links; only files whose text after
            // the last dot is exactly "url", case-sensitive, are exported.
            for (int i = 0; i < files.Length; i++)
            {
                fileSplit = files[i].Split('.');
                extension = fileSplit[fileSplit.Length - 1];
                if (extension == "url")
                {
                    writeBookmark(files[i]);
                }
            }
            // Closes the list opened above under the same condition, keeping the tags balanced.
            if (currentDir != localDir)
            {
                writeToConsole("</DL><p>");
            }

        }

        public void writeBookmark(string filename)
        {
            TextReader reader;
            string content;
            string[] components;
            string url;
            string[] paths;
            string file;
            string bookmarkName;
            int index;

            reader = new StreamReader(filename);
            content = reader.ReadToEnd();

            components = content.Split('\n');
            url = "";
            foreach (string comp in components)
            {
                if (comp.StartsWith("URL"))
                {
                    url = comp.Substring(4);
                    break;
                }
            }

            paths = filename.Split(Path.DirectorySeparatorChar);
            file = paths[paths.Length - 1];
            index = file.LastIndexOf('.');
            // Drops the last four characters, the ".url" extension the caller filtered on, e.g.
            // "News.url" gives "News".
            bookmarkName = file.Remove(file.Length - 4, 4);

            // Targets starting with javascript in any letter case are skipped; name and target are
            // XML-escaped before going into the markup.
            if (!url.ToLower().StartsWith("javascript"))
            {
                writeToConsole("<DT><A HREF=\"" + SecurityElement.Escape(url) + "\">" + SecurityElement.Escape(bookmarkName) + "</A>");
            }
        }

        /// <summary>
        /// The shell's Favorites folder; where the system has none (Mono off Windows), the
        /// Favorites folder in the user's profile, where Windows keeps it by default.
        /// </summary>
        private static string FavoritesFolder()
        {
            string favorites = Environment.GetFolderPath(Environment.SpecialFolder.Favorites);
            if (favorites.Length == 0)
            {
                favorites = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Favorites");
            }
            return favorites;
        }

        public void readBookmark()
        {
            string dirName;

            dirName = FavoritesFolder();

            writeToConsole("<META HTTP-EQUIV=\"Content-Type\" CONTENT=\"text/html; charset=UTF-8\">");
            writeToConsole("<TITLE>Bookmarks</TITLE>");
            writeToConsole("<H1>Bookmarks</H1>");
            writeToConsole("<DL><p>");

            readBookmarkFolder(dirName);

            writeToConsole("</DL><p>");
        }
    }
}
