/*
 * Reads a whole file into memory and decodes its bytes as UTF-8 text for the template classes.
 */
using System.Text;
using System.IO;

namespace Melsatia.WebServer
{
    public class DeviceUITemplateHelper
    {
        public static string ReadFile(string strPath)
        {
            // Read in the file and return it as string.
            string strFileContents = "";
            // A missing or unopenable file throws here and the exception reaches the caller.
            FileStream fileStream = new FileStream(strPath, FileMode.Open, FileAccess.Read, FileShare.Read);
            BinaryReader fsReader = new BinaryReader(fileStream);

            byte[] buffer = new byte[fileStream.Length];
            buffer = fsReader.ReadBytes((int)fileStream.Length);
            int length = (int)fileStream.Length;

            fileStream.Close();

            strFileContents = Encoding.UTF8.GetString(buffer, 0, length);

            return strFileContents;
        }
    }
}
