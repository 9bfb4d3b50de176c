/*
 * Checks and installs a language's resource files as listed in a ListOfFiles.xml manifest stored
 * inside the resources folder. VerifyListOfFiles confirms that the name given in each file element
 * exists beside the manifest, as a folder when the dir attribute is true. The one-argument
 * isLanguageResourcesAvailable tries the user data folder before the folder of the executing
 * assembly. CopyResources reads the same manifest and, for entries typed CLIENT, copies each
 * source to its destination after placeholder substitution, optionally under a new name. Every
 * copy goes through CombineWithinFolder, which refuses names that resolve outside their folder.
 */
using System;
using System.Xml;
using System.IO;
using System.Reflection;
using log4net;

namespace Melsatia.Utilities
{
    public class LanguageInformation
    {
        private static readonly ILog LOG = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        // The ListOfFiles.xml file is the one which tells about the resources of a language.
        public const string LANUGUAGE_RESOURCES = "LanguageResources";
        /// <summary>
        /// The manifest name, looked up directly inside a language's resources folder.
        /// </summary>
        public const string LIST_OF_FILE_XML = "ListOfFiles.xml";
        /// <summary>
        /// Any % still left in a destination after %appdata% and %cultureinfo% are replaced sends
        /// that destination to the %all% handling.
        /// </summary>
        public const string SPECIAL_CHAR = "%";
        public const string APPDATA = "%appdata%";
        public const string CULTURE_INFO = "%cultureinfo%";
        /// <summary>
        /// Stands for every subfolder of the path that comes before it, so the destination is
        /// expanded once for each subfolder.
        /// </summary>
        public const string ALL_FOLDER = "%all%";
        /// <summary>
        /// Only file elements whose type attribute equals this value exactly, case included, are
        /// copied.
        /// </summary>
        public const string CLIENT = "CLIENT";

        /// <summary>
        /// Returns false when the folder is missing; otherwise it returns the result of
        /// VerifyListOfFiles on the manifest inside that folder.
        /// </summary>
        public static bool isLanguageResourcesAvailable(string LanguageCultureInfo, string ResourcesDirectory)
        {
            // The above function checks the language resource folder is complete or not, like availbility of all the resources specified in the xml
            // file ListOfFiles.xml.
            if (System.IO.Directory.Exists(ResourcesDirectory))
            {
                string ResourceFile = Path.Combine(ResourcesDirectory, LIST_OF_FILE_XML);
                // checks the language resouce folder has a file named ListOfFiles.xml
                return VerifyListOfFiles(ResourceFile);
            }
            else
            {
                return false;
            }
        }


        /*
         * This function checks the availability of resource file in appdata folder. If the language resource files are not found in Appdata folder then 
         * it will check under Bin folder. 
         */
        public static bool isLanguageResourcesAvailable(string LanguageCultureInfo)
        {
            // The first place tried is Melsatia\LanguageResources followed by the culture name,
            // under the path from DataPath; the copy next to the executing assembly is checked
            // only when this one is missing or incomplete.
            string existingLangResFolder = Path.Combine(Path.Combine(Path.Combine(DataPath.Instance.GetDataPath(), "Melsatia"), LANUGUAGE_RESOURCES), LanguageCultureInfo);
            bool isLanguageResAvailable = isLanguageResourcesAvailable(LanguageCultureInfo, existingLangResFolder);
            if (!isLanguageResAvailable)
            {
                string predefinedLangResFolder = Path.Combine(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), LANUGUAGE_RESOURCES), LanguageCultureInfo);
                isLanguageResAvailable = isLanguageResourcesAvailable(LanguageCultureInfo, predefinedLangResFolder);
            }

            return isLanguageResAvailable;

        }

        // This function verifies all the file /folder specified in the list of file is available in the location where the xml file is present. So,
        // using the result of this function we can say that language resource directory is complete or incomplete.

        public static bool VerifyListOfFiles(string ListFile)
        {
            try
            {
                XmlDocument xmldoc = new XmlDocument();
                // A missing manifest means the resources are incomplete, not that an error
                // occurred.
                if (!File.Exists(ListFile))
                {
                    return false;
                }
                xmldoc.Load(ListFile);
                XmlElement xmlroot = xmldoc.DocumentElement;

                // Only direct children of the root named file, in any case, are examined, so a
                // manifest with none of them verifies as complete.
                foreach (XmlNode xmlNode in xmlroot.ChildNodes)
                {
                    if (xmlNode is XmlElement)
                    {
                        XmlElement xmlelement = (XmlElement)xmlNode;
                        if (xmlelement.Name.ToLower().Equals("file"))
                        {
                            foreach (XmlNode childNode in xmlelement.ChildNodes)
                            {
                                if (childNode is XmlElement)
                                {
                                    XmlElement childElement = (XmlElement)childNode;
                                    // The dir attribute belongs to the file element; GetAttribute
                                    // returns an empty string when it is absent, and the entry is
                                    // then checked as a file.
                                    string directoryFlag = xmlelement.GetAttribute("dir");

                                    if (childElement.Name.ToLower().Equals("name"))
                                    {
                                        // Names are resolved relative to the folder that holds the
                                        // manifest.
                                        FileInfo ListFileInfo = new FileInfo(ListFile);

                                        if (directoryFlag != null && directoryFlag.ToLower().Equals("true"))
                                        {
                                            if (Directory.Exists(Path.Combine(ListFileInfo.DirectoryName, childElement.InnerText.Trim())))
                                            {
                                                // continue only moves on to the next child element,
                                                // while a single missing entry ends the whole check
                                                // with false.
                                                continue;
                                            }
                                            else
                                            {
                                                return false;
                                            }
                                        }
                                        else
                                        {
                                            if (!File.Exists(Path.Combine(ListFileInfo.DirectoryName, childElement.InnerText.Trim())))
                                            {
                                                return false;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                // A manifest that cannot be parsed counts as incomplete, just like a missing file.
                LOG.Info("Error while checking the availablility of language resource from " + ListFile + ";",ex);
                LOG.Info("The Language resorces will be redownloaded");
		return false;
            }
        }

        /// <summary>
        /// Returns true only when the manifest exists and no step failed; a failure on one entry is
        /// logged, and the remaining entries are still copied.
        /// </summary>
        public static Boolean CopyResources(string LanguageCultureInfo, string ResourcesDirectory)
        {
            string ResourceFile = Path.Combine(ResourcesDirectory, LIST_OF_FILE_XML);
            bool copyStatus = true;

            try
            {
                XmlDocument xmldoc = new XmlDocument();
                if (!File.Exists(ResourceFile))
                {
                    return false;
                }
                xmldoc.Load(ResourceFile);
                XmlElement xmlroot = xmldoc.DocumentElement;

                foreach (XmlNode xmlNode in xmlroot.ChildNodes)
                {
                    if (xmlNode is XmlElement)
                    {
                        XmlElement xmlelement = (XmlElement)xmlNode;
                        if (xmlelement.Name.ToLower().Equals("file"))
                        {
                            // GetAttribute returns an empty string when type is absent, so untyped
                            // entries are skipped as well.
                            if (!xmlelement.GetAttribute("type").Equals(CLIENT))
                            {
                                continue;
                            }
                            string directoryFlag = xmlelement.GetAttribute("dir");
                            string name = string.Empty;
                            string rename = string.Empty;
                            string destination = string.Empty;

                            // If a child element appears more than once, the last one wins; child
                            // elements with other names are ignored.
                            foreach (XmlNode childNode in xmlelement.ChildNodes)
                            {
                                if (childNode is XmlElement)
                                {
                                    XmlElement childElement = (XmlElement)childNode;
                                    if (childElement.Name.ToLower().Equals("name"))
                                    {
                                        name = childElement.InnerText.Trim();
                                    }
                                    else if (childElement.Name.ToLower().Equals("rename"))
                                    {
                                        rename = childElement.InnerText.Trim();
                                    }
                                    else if (childElement.Name.ToLower().Equals("destination"))
                                    {
                                        destination = childElement.InnerText.Trim();
                                    }
                                }
                            }
                            // Entries that lack a name or a destination are skipped without
                            // affecting the result.
                            if (!name.Equals(string.Empty) && !destination.Equals(string.Empty))
                            {
                                try
                                {
                                    // String.Replace is case-sensitive, so only the exact
                                    // lower-case placeholders are substituted.
                                    destination = destination.Replace(APPDATA, DataPath.Instance.GetDataPath());
                                    destination = destination.Replace(CULTURE_INFO, LanguageCultureInfo);
                                    int pos = 0;
                                    // With no placeholder left, the destination is a plain folder
                                    // that is created if absent, and the copy goes straight into
                                    // it.
                                    if (destination.Contains(SPECIAL_CHAR) == false)
                                    {
                                        if (!Directory.Exists(destination))
                                        {
                                            Directory.CreateDirectory(destination);
                                        }
                                        // The target file or folder is named after <rename> when
                                        // it is given. The source keeps its <name>.
                                        CopyFiles(ResourcesDirectory, destination, name, rename.Equals(string.Empty) ? name : rename, directoryFlag);
                                    }
                                    else if ((pos = destination.IndexOf(ALL_FOLDER, pos)) != -1)
                                    {
                                        string prefixString = destination.Substring(0, pos);
                                        // For example, C:\res\%all%\lang splits into the prefix
                                        // C:\res\ and the postfix \lang, so a subfolder C:\res\a
                                        // gives the target C:\res\a\lang.
                                        string postfixString = destination.Substring(pos + (ALL_FOLDER.Length), destination.Length - (pos + ALL_FOLDER.Length));
                                        if (Directory.Exists(prefixString))
                                        {
                                            foreach (string s in Directory.GetDirectories(prefixString))
                                            {
                                                string finalString = s + postfixString;
                                                // Folder entries are copied into every subfolder,
                                                // and file entries only where the expanded target
                                                // folder already exists.
                                                if ((directoryFlag != null && directoryFlag.ToLower().Equals("true")) || Directory.Exists(finalString))
                                                {
                                                    CopyFiles(ResourcesDirectory, finalString, name, rename.Equals(string.Empty) ? name : rename, directoryFlag);
                                                }
                                            }
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // A failed entry, including a name rejected by
                                    // CombineWithinFolder, marks the whole copy as failed but does
                                    // not stop the loop.
                                    copyStatus = false;
                                    LOG.Error("Copy of Language Resource file Failed; Language: " + LanguageCultureInfo + "Filename: " + name + " Destination: " + destination, ex);
                                    continue;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                LOG.Error("Error while copying the language resource for " + LanguageCultureInfo,e);
                copyStatus = false;
            }
            return copyStatus;
        }

        /// <summary>
        /// Copies the resource under the same name it has in the resources folder.
        /// </summary>
        public static void CopyFiles(string ResourcesDirectory, string Destination, string Name, string directoryFlag)
        {
            CopyFiles(ResourcesDirectory, Destination, Name, Name, directoryFlag);
        }

        private static void CopyFiles(string ResourcesDirectory, string Destination, string Name, string TargetName, string directoryFlag)
        {
            string sourcePath = CombineWithinFolder(ResourcesDirectory, Name);
            string targetPath = CombineWithinFolder(Destination, TargetName);
            // A folder target is deleted first so that the copy replaces it rather than merging
            // with old contents; a file target is simply overwritten.
            if (directoryFlag != null && directoryFlag.ToLower().Equals("true"))
            {
                if (Directory.Exists(targetPath))
                {
                    Directory.Delete(targetPath, true);
                }
                Utils.CopyRecursively(sourcePath, targetPath);
                return;
            }
            File.Copy(sourcePath, targetPath, true);
        }

        private static string CombineWithinFolder(string folder, string name)
        {
            // GetFullPath resolves .. segments, so the check below sees where the name really
            // points.
            string fullPath = Path.GetFullPath(Path.Combine(folder, name));
            // Ending root with one separator stops a sibling folder such as C:\resX from matching
            // C:\res, and the comparison ignores case. For example, folder C:\res with name
            // ..\x.txt resolves to C:\x.txt, fails the test and throws. A name that resolves to
            // the folder itself also fails, because it lacks the trailing separator.
            string root = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (!fullPath.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            {
                throw new IOException("Resource name " + name + " lies outside of folder " + folder);
            }
            return fullPath;
        }
    }
}
