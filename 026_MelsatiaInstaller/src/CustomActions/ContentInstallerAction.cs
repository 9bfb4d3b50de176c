/*
 * Installs content packs by finding a top-level folder whose name ends in "melsatiapacks" on some
 * logical drive, reading a locale-specific content XML from it, and unpacking each listed pack
 * into a content folder at the root of the System folder's drive. CopyFiles drives the work.
 * GetContentPath walks the drives through SearchDrive, the XML is copied into the emptied target
 * folder, and each /DataStore/package element yields a pack number plus a data archive and a
 * dependencies archive. Each archive is gunzipped to a .tar, checked with HasOnlyEntriesInside,
 * extracted, and the .tar is removed. IsInsideFolder bounds every path built from XML values,
 * failures are logged rather than thrown, and all three action methods return true.
 */
using System;
using System.IO;
using ICSharpCode.SharpZipLib.Tar;
using System.Xml.XPath;
using Microsoft.Win32;

namespace Melsatia.Installer.CustomActions
{
    /// <summary>
    /// Setup action that extracts content packs from a "melsatiapacks" folder into a fixed folder
    /// at the root of the system drive. Install and upgrade both run the same copy, and removal
    /// deletes that folder.
    /// </summary>
    class ContentInstallerAction:IAction
    {
         /// <summary>
         /// Install reports success whatever happened, since CopyFiles catches and logs its own
         /// exceptions.
         /// </summary>
         public bool DoProcessAction()
        {
            CopyFiles();
            return true;
        }
        /// <summary>
        /// Upgrade repeats the full copy. When the content XML is found, CopyFiles deletes and
        /// rebuilds the target folder, so packs from the earlier install are not kept.
        /// </summary>
        public bool UpgradeProcessAction()
        {
            CopyFiles();
            return true;
        
        }
        /// <summary>
        /// Removal deletes the whole content folder recursively. A failure is only logged, and
        /// success is still returned.
        /// </summary>
        public bool UndoProcessAction()
        {
            // The drive root of the System folder, e.g. "C:\Windows\system32" gives "C:\" (Mono has
            // no system directory: Install.exe.config sets the System folder).
            string targetDir = Path.GetPathRoot(SpecialFolderMappings.GetFolderPath(Environment.SpecialFolder.System));
            // This folder name must stay identical to the one built in CopyFiles, or removal would
            // leave the extracted packs behind.
            targetDir = Path.Combine(targetDir, "Melsatia_e29f1fe6_Content");
            try
            {
                if (Directory.Exists(targetDir))
                {
                    Directory.Delete(targetDir, true);                                
                }

            }
            catch (Exception e)
            {
                Status.Instance.Log.ErrorLog("Error deleting " + targetDir + " : " + e.ToString());
            }
           
            return true;
        }
        /// <summary>
        /// Nothing on disk changes unless both the packs folder and the XML for the current OS
        /// language exist. For example, OSLanguage "en-GB" looks for "content-en-GB.xml".
        /// </summary>
        public void CopyFiles()
        {
            try
            {
                
                // Status starts OSLanguage as an empty string, so unless it has been set the file
                // looked for is "content-.xml".
                string locale = Status.Instance.OSLanguage;
                string srcDir = GetContentPath();
                // GetContentPath returns an empty string both when no drive has a matching folder
                // and when the drives cannot be listed.
                if (srcDir == string.Empty)
                {
                    Status.Instance.Log.InfoLog("No directory by Melsatiapacks exists");
                    return;
                
                }
                string contentXMLfile = "content-" + locale + ".xml";
                string xmlsrc = Path.Combine(srcDir, contentXMLfile);
                // Archive names in the XML are resolved relative to this Packs subfolder, and
                // later checks reject any that resolve outside it.
                string packsrc = Path.Combine(srcDir, "Packs");
                if (File.Exists(xmlsrc))
                {
                    // This must match the folder computed in UndoProcessAction.
                    string targetDir = Path.GetPathRoot(SpecialFolderMappings.GetFolderPath(Environment.SpecialFolder.System));
                    targetDir = Path.Combine(targetDir, "Melsatia_e29f1fe6_Content");
                    // Deleting first removes packs that the new XML no longer lists. If the delete
                    // fails it is only logged, and the existing folder is reused with its old
                    // contents still in place.
                    if (Directory.Exists(targetDir))
                    {
                        try
                        {
                            Directory.Delete(targetDir, true);

                        }
                        catch (Exception e)
                        {
                            Status.Instance.Log.ErrorLog("Delete for directory " + targetDir + " failed: " + e.ToString());

                        }
                    }
                    if(!Directory.Exists(targetDir))
                        Directory.CreateDirectory(targetDir);
                    string basecontentxml = Path.Combine(targetDir,contentXMLfile );
                    // The copy overwrites any earlier file and keeps the same locale-specific
                    // name.
                    File.Copy(xmlsrc, basecontentxml, true);
                    Status.Instance.Log.InfoLog(contentXMLfile + " copied successfully");
                    XPathDocument doc=null;
                    XPathNavigator nav;

                    XPathNodeIterator it = null;

                    // The XML is parsed from the source folder, not from the copy just written.
                    doc = new XPathDocument(xmlsrc);
                    nav  = doc.CreateNavigator();
                    
                    // select all package elements
                    XPathExpression expr;
                    
                
                    // Only package elements directly under a DataStore root are read. Any other
                    // layout yields no packs and no error.
                    expr = nav.Compile("/DataStore/package");
                    
                    it = nav.Select(expr);
                    
                    Status.Instance.Log.InfoLog("parsing content xml file..." );
                
                    while(it.MoveNext())
                        {
                        // Cloning gives an independent navigator, so walking the children cannot
                        // disturb the outer iterator's position.
                        XPathNavigator nav2 = it.Current.Clone();
                        // Package elements with no children are skipped without a log entry.
                        if(nav2.HasChildren)
                            {
                               
                                XPathNodeIterator it2 = nav2.SelectChildren(XPathNodeType.Element);
                                // Missing child elements leave these empty. A repeated child
                                // overwrites the earlier value, so the last one wins. Only the two
                                // paths are trimmed; the number is used exactly as read.
                                string packNumber = string.Empty;
                                string datafileName = string.Empty;
                                string depfileName  = string.Empty;
                                while(it2.MoveNext())
                                    {
                                        if (it2.Current.LocalName == "number")
                                            packNumber = it2.Current.Value;
                                        else if(it2.Current.LocalName == "datapath")
                                            datafileName = it2.Current.Value.Trim();
                                        else if(it2.Current.LocalName == "dependenciespath")
                                            depfileName = it2.Current.Value.Trim();
                                    }
                                
                                Status.Instance.Log.InfoLog("Installing Pack Number: " + packNumber);
                                // An empty file name makes this the Packs folder itself, which the
                                // File.Exists test below rejects, so the archive counts as absent.
                                string tarableFileName = Path.Combine(packsrc, datafileName);
                                string tarableFileNameDependency = Path.Combine(packsrc, depfileName);

                                // An empty packNumber resolves to targetDir itself, which the
                                // check below skips.
                                string decompressedpacks = Path.Combine(targetDir, packNumber);
                                // The pack number comes from the XML and is used as a folder name,
                                // so values such as "..\x" that resolve outside the content folder,
                                // or to the content folder itself, are skipped.
                                if (!IsInsideFolder(targetDir, decompressedpacks) || IsInsideFolder(decompressedpacks, targetDir))
                                {
                                    Status.Instance.Log.ErrorLog("Invalid pack number: " + packNumber);
                                    continue;
                                }
                                // Each pack has its own try, so a failure only removes that pack's
                                // folder and the loop continues with the next package.
                                try
                                {
                                    // check if the target directory exist, delete it in case it does
                                    if (Directory.Exists(decompressedpacks))
                                        Directory.Delete(decompressedpacks, true);

                                    // Recreating the folder gives each pack an empty folder, so
                                    // files from an earlier run are not mixed in.
                                    Directory.CreateDirectory(decompressedpacks);

                                    // The archive must resolve inside Packs. A name such as
                                    // "..\other.gz" is handled exactly like a missing file.
                                    if (IsInsideFolder(packsrc, tarableFileName) && File.Exists(tarableFileName))
                                    {
                                    
                                        // The .tar name is the data name cut at its last ".gz",
                                        // e.g. "sub\pack1.tar.gz" gives "pack1.tar". A name
                                        // without ".gz" makes LastIndexOf return -1, Substring
                                        // throws, and the catch below discards this pack.
                                        string tarFileName = Path.GetFileName(datafileName.Substring(0, datafileName.LastIndexOf(".gz")));
                                        string tarrablefile = Path.Combine(decompressedpacks, tarFileName);

                                        // Decompress
                                        // create a read-only file stream
                                        FileStream inFile = new FileStream(tarableFileName, FileMode.Open, FileAccess.Read);

                                        // create a write file stream
                                        FileStream outFile = new FileStream(tarrablefile, FileMode.CreateNew);
                                        // The Decompress result is only logged. A failed gunzip
                                        // still continues to the tar step, whose check or
                                        // extraction then decides the outcome.
                                        bool isUnzipped = Utilities.Utilities.Decompress(inFile, outFile);
                                        inFile.Close();
                                        outFile.Close();
                                        if (isUnzipped)
                                        {
                                            Status.Instance.Log.InfoLog(tarableFileName + " UNGZipped successfully...");
                                        }
                                        else
                                        {
                                            Status.Instance.Log.InfoLog(tarableFileName + " UNGZipped failed...");
                                        }



                                        //Untar
                                        Stream inStream = new FileStream(tarrablefile, FileMode.Open);
                                        // The tar is first scanned for entry paths.
                                        // HasOnlyEntriesInside rewinds the stream on success, so
                                        // extraction reads the archive from its start.
                                        try
                                        {
                                        if (!HasOnlyEntriesInside(inStream, decompressedpacks))
                                        {
                                            inStream.Close();
                                            // The throw reaches the pack's catch, which deletes
                                            // the pack folder together with the .tar inside it.
                                            throw new TarException("Archive entry outside of " + decompressedpacks + ": " + tarrablefile);
                                        }
                                        TarArchive tarArchive = TarArchive.CreateInputTarArchive(inStream);
                                        tarArchive.ExtractContents(decompressedpacks);
                                        tarArchive.CloseArchive();
                                        }
                                        finally
                                        {
                                            inStream.Close();
                                        }
                                        Status.Instance.Log.InfoLog(tarableFileName + " UnTarred successfully...");

                                        // delete the extracted tar file

                                        if (File.Exists(tarrablefile))
                                            File.Delete(tarrablefile);

                                        Status.Instance.Log.InfoLog(tarrablefile + " deleted..." );
                                    
                                    }
                                    else
                                    {
                                        Status.Instance.Log.InfoLog("no data corresponding to  pack number: " + packNumber + " exist");
                                    
                                    }

                                    // repeat this for the dependencies...

                                   
                                    if (IsInsideFolder(packsrc, tarableFileNameDependency) && File.Exists(tarableFileNameDependency))
                                    {
                                        // Naming follows the same ".gz" rule as the data archive,
                                        // and a name without ".gz" throws here in the same way.
                                        string tarFileNameDependency = Path.GetFileName(depfileName.Substring(0, depfileName.LastIndexOf(".gz")));
                                        string tarrablefileDependency = Path.Combine(decompressedpacks, tarFileNameDependency);

                                         // Decompress
                                        // create a read-only file stream
                                        FileStream inFileDep = new FileStream(tarableFileNameDependency, FileMode.Open, FileAccess.Read);
                                        // The output stream starts as null so the finally closes
                                        // it only if it was opened. Unlike the data step it uses
                                        // FileMode.Create, so an existing file of that name is
                                        // overwritten instead of raising an error.
                                        FileStream outFileDep = null;
                                        bool isUnzipped;
                                        try
                                        {
                                            // create a write file stream
                                            outFileDep = new FileStream(tarrablefileDependency, FileMode.Create);
                                            isUnzipped = Utilities.Utilities.Decompress(inFileDep, outFileDep);
                                        }
                                        finally
                                        {
                                            inFileDep.Close();
                                            if (outFileDep != null)
                                                outFileDep.Close();
                                        }
                                        if (isUnzipped)
                                        {
                                            Status.Instance.Log.InfoLog(tarableFileNameDependency + " UNGZipped successfully...");
                                        }
                                        else
                                        {
                                            Status.Instance.Log.InfoLog(tarableFileNameDependency + " UNGZipped failed...");
                                        }

                                        Stream inStream = new FileStream(tarrablefileDependency, FileMode.Open);
                                        try
                                        {
                                        if (!HasOnlyEntriesInside(inStream, decompressedpacks))
                                        {
                                            inStream.Close();
                                            // By this point the data archive has already been
                                            // extracted, so this throw also discards that content
                                            // when the catch removes the pack folder.
                                            throw new TarException("Archive entry outside of " + decompressedpacks + ": " + tarrablefileDependency);
                                        }
                                        TarArchive tarArchive = TarArchive.CreateInputTarArchive(inStream);
                                        tarArchive.ExtractContents(decompressedpacks);
                                        tarArchive.CloseArchive();
                                        }
                                        finally
                                        {
                                            inStream.Close();
                                        }
                                        Status.Instance.Log.InfoLog(tarableFileNameDependency + " UNTarred successfully...");

                                        // delete the extracted tar file

                                        if (File.Exists(tarrablefileDependency))
                                            File.Delete(tarrablefileDependency);

                                        Status.Instance.Log.InfoLog(tarrablefileDependency + " deleted...");

                                    }
                                    else
                                    {
                                        Status.Instance.Log.InfoLog("no dependencies corresponding to  pack number: " + packNumber + " exist");

                                    }


                                }
                                    catch (Exception e)
                                    {
                                        // Any failure for this pack removes its partly filled
                                        // folder. If that delete itself throws, the outer catch
                                        // stops processing of all remaining packs.
                                        Status.Instance.Log.ErrorLog("Error in extracting Pack content for pkg: " + packNumber + " " + e.ToString());
                                        if (Directory.Exists(decompressedpacks))
                                            Directory.Delete(decompressedpacks, true);


                                    }


                           }

                          }

                        



                }
                else
                    Status.Instance.Log.InfoLog(xmlsrc  + " does not exist..."); 
           }
            catch (Exception e)
            {
                // Errors outside a single pack, such as the XML failing to parse or the target
                // folder not being created, end the whole copy here.
                Status.Instance.Log.ErrorLog("Error copying files: " + e.ToString());
            }
            
        }
        
        /// <summary>
        /// Drives are searched in the order GetLogicalDrives returns them, and the first match
        /// wins. A drive whose listing throws is logged and skipped.
        /// </summary>
        public string GetContentPath()
        {
            string contentPath = string.Empty;
            string[] drives;
            try
            {
                drives = Environment.GetLogicalDrives();
                foreach (string driveName in drives)
                {
                    try
                    {
                        contentPath = SearchDrive(driveName);
                        if (contentPath != string.Empty)
                            break;
                    }
                    catch (Exception e)
                    {
                        Status.Instance.Log.ErrorLog("Error getting contentPath: " + e.ToString());
                    }
                }

                return contentPath;



            }
            catch (Exception e)
            {
                Status.Instance.Log.ErrorLog("unable to detect Logical drives on this system: " + e.ToString());
                return string.Empty;
            }
 
        }
        /// <summary>
        /// Both paths are made absolute and given exactly one trailing separator before a
        /// case-insensitive prefix test. So "C:\PacksOld\a" is not inside "C:\Packs", while a
        /// folder counts as inside itself. Relative paths resolve against the current directory.
        /// </summary>
        private static bool IsInsideFolder(string baseDir, string path)
        {
            string root = Path.GetFullPath(baseDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Reads every entry header. Tar names use "/", so they are converted and leading
        /// separators are dropped before joining with destDir: "/a/../../x" becomes "a\..\..\x",
        /// which resolves above destDir and returns false. Rooted names such as "C:\x" are rejected
        /// outright. Only on success is the stream rewound to 0, so the stream must be seekable.
        /// </summary>
        private static bool HasOnlyEntriesInside(Stream inStream, string destDir)
        {
            TarInputStream tarIn = new TarInputStream(inStream);
            TarEntry entry;
            while ((entry = tarIn.GetNextEntry()) != null)
            {
                string name = entry.Name.Replace('/', Path.DirectorySeparatorChar).TrimStart(Path.DirectorySeparatorChar);
                if (Path.IsPathRooted(name) || !IsInsideFolder(destDir, Path.Combine(destDir, name)))
                    return false;
            }
            inStream.Position = 0;
            return true;
        }

        /// <summary>
        /// Returns the full path of the first match in the order GetDirectories lists them, or an
        /// empty string. A drive that cannot be listed throws to GetContentPath.
        /// </summary>
        public string SearchDrive(string driveName)
        {
            string[] directories = Directory.GetDirectories(driveName);
            foreach (string dir in directories)
             {
                // Only top-level folders of the drive root are checked. The match is on the name
                // ending, so a folder like "oldmelsatiapacks" also matches.
                if (dir.ToLower().EndsWith("melsatiapacks"))
                    return dir;

            }
            return string.Empty;
        
        }
    }
}
