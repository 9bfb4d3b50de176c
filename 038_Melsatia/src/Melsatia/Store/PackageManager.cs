/*
 * Installs and removes downloaded packages on disk. AddPackage unpacks a package's data archive,
 * and its dependencies archive if one is given, into a folder named root/Packages/<Key.number>.
 * The root is the subscription's DataPath, or AbsDataPath when the subscription is not found. On
 * success it points the Package's paths at the extracted "PackageStore" and "Index" directories.
 * RemovePackage stops seeding and deletes cached archives that start with the MetadataPath set
 * during AddPackage, then deletes the same folder, so it needs the same PackageSubscription and
 * key. PackageFromRemotePackage fills a Package straight from a remote description, before any
 * extraction.
 */
#region
using System;
using System.Reflection;
using System.IO;
using Melsatia.Sql;
using Melsatia.Collections;
using Melsatia.Settings;
using Melsatia.Subscriptions;
using Melsatia.Utilities;
using Melsatia.XMLStore;
using Melsatia.Tokenizer;
using Melsatia.Update;
using SylaRio;

#endregion

namespace Melsatia.Store
{
    #region PackageManager
    public class PackageManager
    {
        private static readonly log4net.ILog LOG =
                                log4net.LogManager.GetLogger(
                                MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Guards lazy creation of the single instance in Instance.
        /// </summary>
        private static object syncRoot = new object();
        /// <summary>
        /// Relative folder name under the root data path; each package gets its own subfolder named
        /// by its key number.
        /// </summary>
        public readonly string PackageRootFolder;

        #region singleton
        private static PackageManager _instance = null;
        public static PackageManager Instance
        {
            get
            {
                // The lock is taken on every access, so concurrent first calls create only one
                // instance.
                lock (syncRoot)
                {
                    if (_instance == null)
                    {
                        _instance = new PackageManager();
                    }
                }
                return _instance;
            }
        }
        #endregion
	
        #region Constructor
        private PackageManager()
        {
            PackageRootFolder = "Packages";
        }
        #endregion Constructor

        #region private methods
        /// <summary>
        /// Chooses the extractor by the lowercased extension: ".tar.gz" calls UnTarGz, ".tar" calls
        /// UnTar, and any other extension returns false without touching the inflator.
        /// </summary>
        private bool UncompressFile(Inflator uncompressor, string filePath, string destFolder)
        {
            bool uncompressed = false;
            string fileName = filePath.ToLower();
            if (fileName.EndsWith(".tar.gz"))
            {
                uncompressed = uncompressor.UnTarGz(
                    filePath, destFolder);
            }
            else if (fileName.EndsWith(".tar"))
            {
                uncompressed = uncompressor.UnTar(
                    filePath, destFolder);
            }
            // On the MELSATIA_PPC_APP and MELSATIA_WINCE locations, an archive that was extracted
            // successfully is then deleted.
            if(MelsatiaLocation.Instance.LocationForMelsatia==Location.MELSATIA_PPC_APP ||
                MelsatiaLocation.Instance.LocationForMelsatia==Location.MELSATIA_WINCE)
            {
                if (System.IO.File.Exists(fileName)){
                    if(uncompressed)
                    {
                        System.IO.File.Delete(fileName);
                    }
                }
            }

            return uncompressed;
        }
        #endregion private methods

        #region interface methods
        /// <summary>
        /// Returns true only when the package's PackageStore and Index directories exist after the
        /// call.
        /// </summary>
        public bool AddPackage(Package package)
        {
            string pkgRootFolder = null;
            Subscription subscriptionInfo = 
                StoreManager.Instance.GetSubscription(
                package.PackageSubscription);
            if (subscriptionInfo == null)
            {
                pkgRootFolder = MelsatiaAppSettings.Instance.AbsDataPath;
            }
            else
            {
                pkgRootFolder = subscriptionInfo.DataPath;
            }
            // A DataPath already ending in "packagestore" (any case) counts as extracted: nothing
            // is unpacked, and the result depends only on both directories existing.
            if (package.DataPath.ToLower().EndsWith("packagestore"))
            {
                if ((Directory.Exists(package.DataPath))
                    && (Directory.Exists(package.IndexPath)))
                {
                    return true;
                }
                return false;
            }
            
            bool extracted = false;
            try
            {
                //indicates if dependencies exist
                bool dependenciesExist = false;
                string pkgNum = package.Key.number;

                Inflator uncompressor = null;
                // For example, root "D:\Data" and key number "42" give "D:\Data\Packages\42".
                string packageStoreFolder = Path.Combine(pkgRootFolder, 
                    Path.Combine(PackageRootFolder,pkgNum));

                // A leftover folder is removed recursively and recreated empty, so files from an
                // earlier extraction cannot mix with the new one.
                if (Directory.Exists(packageStoreFolder))
                {
                    Directory.Delete(packageStoreFolder,true);
                }
                Directory.CreateDirectory(packageStoreFolder);

                //uncompress data zip first
                if((package.DataPath != null)
                    && (package.DataPath.Trim() != string.Empty)
                    && (File.Exists(package.DataPath)))
                {
                    uncompressor = new Inflator();
                    extracted = UncompressFile(uncompressor, package.DataPath, packageStoreFolder);
                    if(!extracted)
                    {
                        LOG.Error("Uncompresss Failed for file: " + package.DataPath 
                            + " does not exists.\nPackage: " + package.ToString());
                        // A data archive that fails to extract is deleted.
                        File.Delete(package.DataPath);
                    }
                    //if dependency zip exists then open data zip
                    else if ((package.DependenciesPath != null) &&
                        (package.DependenciesPath.Trim() != string.Empty))
                    {
                        //if Dependency File exists then Uncompress
                        if (File.Exists(package.DependenciesPath))
                        {
                            // Dependencies are unpacked only after the data archive succeeds. A
                            // dependencies path that names a missing file makes the whole add
                            // fail. A blank path leaves the result true.
                            dependenciesExist = true;
                            extracted = UncompressFile(uncompressor,  
                                package.DependenciesPath, packageStoreFolder);
                            if(!extracted)
                            {
                                LOG.Error("Uncompress Failed for file: " 
                                    + package.DependenciesPath);
                                File.Delete(package.DependenciesPath);
                            }
                        }
                        else
                        {
                            extracted = false;
                        }
                    }
                    if (extracted)
                    {
                        try
                        {
                            // MetadataPath is the archive file name up to its last underscore, so
                            // "pkg42_package.tar.gz" gives "pkg42". A name without an underscore
                            // makes Substring throw and yields an empty string. RemovePackage uses
                            // this prefix to find cached files.
                            string data = (new FileInfo(package.DataPath)).Name;
                            package.MetadataPath = data.Substring(0, 
                                data.LastIndexOf('_'));
                        }
                        catch
                        {
                            package.MetadataPath = string.Empty;
                        }
                        package.DataPath = Path.Combine(packageStoreFolder, "PackageStore");
                        package.IndexPath = Path.Combine(packageStoreFolder, "Index");
                        // With dependencies, DependenciesPath shares the extracted PackageStore
                        // directory.
                        if (dependenciesExist)
                        {
                            package.DependenciesPath = package.DataPath;
                        }
                        // The archives must produce top-level PackageStore and Index directories.
                        // Otherwise the result is false, although the package's paths have already
                        // been repointed.
                        if (!(Directory.Exists(package.DataPath)
                        && Directory.Exists(package.IndexPath)))
                        {
                            LOG.Error("PackageStore or Index is not present");
                            extracted = false;
                        }
                    }
                }
                else 
                {
                    // A blank or missing data archive path is logged and gives false; the freshly
                    // created folder stays in place.
                    LOG.Error("Package is corrupted. Summary does not exist." +
                        "\nPackage: " + package.ToString());
                    extracted = false;
                }
            }
            catch(Exception e)
            {
                // Any exception gives false and may leave a partly filled package folder.
                LOG.Error("In PackageManager.AddPackage", e);
                extracted = false;
            }
            return extracted;
        }

        /// <summary>
        /// Resolves the root folder the same way AddPackage does. Returns false only when deleting
        /// the package folder throws; a folder that is already gone counts as success.
        /// </summary>
        public bool RemovePackage(Package package)
        {
            // The policy for the package's subscription supplies the download cache folder.
            TorrentPolicy policy = new TorrentPolicy(package.PackageSubscription);
            Subscription subscriptionInfo = 
                StoreManager.Instance.GetSubscription(
                package.PackageSubscription);
            string pkgRootFolder;
            if (subscriptionInfo != null)
            {
                pkgRootFolder = subscriptionInfo.DataPath;
            }
            else
            {
                pkgRootFolder = MelsatiaAppSettings.Instance.AbsDataPath;
            }
            string packageStoreFolder = Path.Combine(pkgRootFolder, 
                Path.Combine(PackageRootFolder, package.Key.number));
            // An empty prefix would make the pattern "*" match every cached file, so cache cleanup
            // runs only with a non-empty MetadataPath.
            if (package.MetadataPath != null
                && package.MetadataPath != string.Empty)
            {
                string cachePath = policy.CachePath;
                // The four archive names, for package and images in compressed and plain form,
                // whose seeding is stopped before the cached files are deleted.
                string[] fileNames = new string[]
                    {
                        package.MetadataPath + "_package.tar.gz",
                        package.MetadataPath + "_images.tar.gz",
                        package.MetadataPath + "_package.tar",
                        package.MetadataPath + "_images.tar"
                    };
                try
                {
                    Melsatia.Update.Torrent.TorrentManager.StopSeeding(fileNames);
                    // Each cached file starting with the prefix is deleted. A failure on one file
                    // is logged and the loop goes on. A failure listing the folder skips the
                    // cleanup, but the package folder is still removed.
                    string[] cachedFiles = Directory.GetFiles(
                        cachePath, package.MetadataPath + "*");
                    for (int i = 0; i < cachedFiles.Length; i++)
                    {
                         try
                         {
                            if (File.Exists(cachedFiles[i]))
                                File.Delete(cachedFiles[i]);
                         }
                         catch (Exception ex)
                         {
                            LOG.Error("failed to remove the cached downloaded file: "
                                + cachedFiles[i], ex);
                         }
                    }
                }
                catch (Exception e)
                {
                    LOG.Error("failed to get the cached downloaded files", e);
                }
            }
            try
            {
                if (Directory.Exists(packageStoreFolder))
                {
                    Directory.Delete(packageStoreFolder, true);
                }
            }
            catch
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Copies only the id and the two URLs: DataPath and IndexPath both get packageurl, and
        /// DependenciesPath gets imagesurl, so AddPackage later finds them as archive paths.
        /// </summary>
        public static Package PackageFromRemotePackage(
            WrapperServices.Package remotePackage)
        {
            Package package = new Package();
            package.Number = remotePackage.id;
            package.DataPath = remotePackage.packageurl;
            package.IndexPath = remotePackage.packageurl;
            package.DependenciesPath = remotePackage.imagesurl;
            return package;
        }
        #endregion interface methods
    }
    #endregion PackageManager
}
