/*
 * Runs the Favorites export and, if any exception escapes it, writes "ERR: " and the exception
 * text to standard output as UTF-8 instead of letting the process fail with it.
 */
using System;
using System.Text;
using System.IO;

namespace IEBookmarkReader
{
    public class BookmarkReader
    {
        public static void Main()
        {
            IEBookMarkReader reader;
            reader = new IEBookMarkReader();
            string line;
            byte[] buffer;
            Stream stream;
            try
            {
                reader.readBookmark();
            }
            catch (Exception e)
            {
                line = "ERR: "+e.ToString();
                buffer = Encoding.UTF8.GetBytes(line);
                stream = Console.OpenStandardOutput();
                stream.Write(buffer, 0, buffer.Length);
            }
        }

    }
}
