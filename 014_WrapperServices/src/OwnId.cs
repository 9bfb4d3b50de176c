/*
 * Gives the device a persistent identifier by reading it from ownid.txt under the program files
 * path, and creates and stores a new GUID when that read fails.
 */
using System;
using System.IO;
using Melsatia.Utilities;
using OpenNETCF;

namespace WrapperServices
{
    public class OwnId
    {
        public OwnId()
        {
        }

        /// <summary>
        /// The file is read again on every access. Any failure to find, open or read a non-empty
        /// first line falls into the catch, which creates a new GUID and tries to save it. If
        /// saving also fails, the new id is still returned, so a later read can produce a different
        /// one.
        /// </summary>
        public static string ownId
        {
            get
            {
                string filePath = null;
                try
                {
                    string programFilesPath = Utils.GetProgramFilesPathOnDevice();
                    filePath = Path.Combine(programFilesPath, Path.Combine(
                            DeviceConstants.CALRONIX, "ownid.txt"));
                    StreamReader reader = new StreamReader(filePath);
                    string line = reader.ReadLine();
                    reader.Close();
                    if (line == null || line.Length < 1)
                        throw new Exception();
                    else
                        return line;
                }
                catch
                {
                    string id = null;
                    id = GuidEx.NewGuid().ToString();

                    try
                    {
                        // filePath is still null if the path lookup threw. In that case this
                        // constructor throws, and the empty catch swallows the error.
                        StreamWriter writer = new StreamWriter(filePath);
                        writer.WriteLine(id);
                        writer.Close();
                    }
                    catch
                    {
                    }
                    return id;
                }
            }
        }
    }
}
