/*
 * Keeps read-only package stores open for each package in the local store, keyed by package
 * number, with optional companion image and text stores under the same number plus "_image" and
 * "_text". The singleton's constructor attaches handlers to the store's add and pre-delete events,
 * then loads every package the local store reports. Later adds reload that package, and deletes
 * close its stores unless LockPackage has marked it in use. Readers fetch content by key through
 * GetFileData, which locks the individual store while reading. Refresh and Clean close every
 * store, and Clean also drops the singleton so the next Instance access constructs a new manager.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Melsatia.Utilities;
using log4net;
using Melsatia.Instrumentation;
using Melsatia.Security;
using Melsatia.WebServer.Setting;
using Melsatia.WebCore;
using Melsatia.GraphicalElements;
using Melsatia.Settings;
using Melsatia.Library;
using Melsatia.Globalization;
using Melsatia.Store;
using Melsatia.WebServer.StreamingProcess;
using Melsatia.XMLStore;
using Melsatia.Instrumentation.DC.Trace;
using System.Windows.Forms;
using Melsatia.PackageStore;

namespace Melsatia.WebServer
{
    public class PackageStoreManager
    {

        #region Variables
        /// <summary>
        /// Created lazily by Instance under _syncRoot.
        /// </summary>
        private static PackageStoreManager _self;
        /// <summary>
        /// Maps a key (number, number_image or number_text) to an open PackageStore. It is static
        /// and stays null until the first construction. Locking this table object guards adds and
        /// removes in Load, CloseAll, LockPackage, UnlockPackage and PrePackageDelete.
        /// </summary>
        private static Hashtable _packages = null;
        private static readonly ILog LOG = LogManager.GetLogger(typeof(PackageStoreManager));
        /// <summary>
        /// Guards only the bulk population done by the constructor and Refresh.
        /// </summary>
        private static object _mutexPackages = new object();
        private static object _syncRoot = new object();
        /// <summary>
        /// Maps a package number to a deletable flag, where false means locked against deletion.
        /// Only the plain number key gets an entry, never the _image or _text keys.
        /// </summary>
        private Hashtable _deletable = new Hashtable();

        #endregion

        #region Properties
        /// <summary>
        /// Return a unique instance for PackageManager.
        /// </summary>
        /// <returns></returns>
        public static PackageStoreManager Instance
        {
            get
            {
                // The lock lets concurrent first callers share one instance instead of each
                // building one.
                lock (_syncRoot)
                {
                    if (_self == null)
                    {
                        _self = new PackageStoreManager();
                    }
                    return _self;
                }
            }
        }
        #endregion

        #region Constructor
        /// <summary>
        /// PackageManager constructor.
        /// </summary>
        private PackageStoreManager()
        {
            // These handlers are attached every time an instance is constructed.
            StoreManager.Instance.PackageAdd += new StoreManager.PackageModified(PackageAdded);
            StoreManager.Instance.PrePackageDelete += new StoreManager.PackageModified(PrePackageDelete);

            lock (_mutexPackages)
            {
                // Because _packages is static, only the construction that finds it null populates
                // it.
                if (_packages == null)
                {
                    _packages = new Hashtable();
                    _deletable = new Hashtable();
                    IStore ls = StoreManager.Instance.GetLocalStore();
                    if (ls == null)
                    {
                        // Without a local store the table stays empty.
                        return;
                    }
                    Package[] packages = ls.getPackages();

                    if (packages != null && packages.Length > 0)
                    {
                        foreach (Package p in packages)
                        {
                            Load(p);
                        }
                    }
                }
            }
        }


		/// <summary>
		/// Closes every open store and rebuilds the table from the local store. CloseAll clears
		/// _deletable, and each Load sets its flag to true, so any earlier LockPackage marks are
		/// lost.
		/// </summary>
		public void Refresh()
        {
            CloseAll();
            lock (_mutexPackages)
            {    
                _packages = new Hashtable();
                IStore ls = StoreManager.Instance.GetLocalStore();
                if (ls == null)
                {
                    return;
                }
                Package[] packages = ls.getPackages();

                if (packages != null && packages.Length > 0)
                {
                    foreach (Package p in packages)
                    {
                        Load(p);
                    }
                }
            }
        }
		
        #endregion

        #region Methods

        /// <summary>
        /// Initializes the PackageStore.
        /// </summary>
        /// <returns></returns>
        public bool Init()
        {
            // Does nothing and always reports success.
            return true;
        }


        public void Clean()
        {
            CloseAll();
            _self = null;
        }


        /// <summary>
        /// Locking the store object serializes reads on the same store. For an unknown key the
        /// indexer yields null and lock(null) throws ArgumentNullException, which is logged here
        /// and turned into a null result.
        /// </summary>
        public PackageStoreContent GetFileData(string packageName, string chunkid)
        {
            try
            {
                lock (_packages[packageName])
                {
                    return ((Melsatia.PackageStore.PackageStore)_packages[packageName]).getContent(chunkid);
                }
            }
            catch (Exception e)
            {
                LOG.Error("Error retriving data from PackageStore ", e);
                return null;
            }
        }

        /// <summary>
        /// Same lookup for a byte range. Any failure, including an unknown key, returns null
        /// without logging.
        /// </summary>
        public PackageStoreContent GetFileData(string packageName, string chunkid, long offset, long length)
        {
            try
            {
                lock (_packages[packageName])
                {
                    return ((Melsatia.PackageStore.PackageStore)_packages[packageName]).getContent(chunkid, offset, length);
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Marks a loaded package as in use so PrePackageDelete rejects its removal. For example,
        /// after LockPackage("123"), deleting package 123 throws "Package 123 in use". Names that
        /// are not loaded are ignored.
        /// </summary>
        public void LockPackage(string packageName)
        {
            lock (_packages)
            {
                if (!_packages.Contains(packageName))
                {
                    return;
                }
                _deletable[packageName] = false;
            }
        }

        /// <summary>
        /// Restores deletability for a loaded package. Unknown names are ignored.
        /// </summary>
        public void UnlockPackage(string packageName)
        {
            lock (_packages)
            {
                if (!_packages.Contains(packageName))
                {
                    return;
                }
                _deletable[packageName] = true;
            }
        }

        /// <summary>
        /// close a package store.
        /// NOTE: is private, can only be called when adding or removing package.
        /// </summary>
        /// <param name="p">Package store.</param>
        /// <returns></returns>            
        private bool Close(Package p)
        {
            // Closes and removes the main, image and text stores for p.Number, skipping keys that
            // are absent. A failure closing the text store is logged and still returns true. A
            // failure on the main or image store returns false and leaves the later stores open.
            try
            {
                string package_name = string.Empty;

                package_name = p.Number;
                if (_packages.Contains(package_name))
                {
                    lock (_packages[package_name])
                    {
                        ((Melsatia.PackageStore.PackageStore)_packages[package_name]).close();
                        _packages.Remove(package_name);
                        _deletable.Remove(package_name);
                    }
                }

                if (_packages.Contains(package_name + "_image"))
                {
                    lock (_packages[package_name + "_image"])
                    {
                        ((Melsatia.PackageStore.PackageStore)_packages[package_name + "_image"]).close();
                        _packages.Remove(package_name + "_image");
                    }

                }

                try
                {
                    if (_packages.Contains(package_name + "_text"))
                    {
                        lock (_packages[package_name + "_text"])
                        {
                            ((Melsatia.PackageStore.PackageStore)_packages[package_name + "_text"]).close();
                            _packages.Remove(package_name + "_text");
                        }

                    }

                }
                catch (Exception ee)
                {
                    LOG.Error("Error closing PackageStore ", ee);
                }
                return true;
            }
            catch (Exception e)
            {
                LOG.Error("Closing PackageStore ", e);
                return false;
            }
        }

        /// <summary>
        /// Closes every entry, including the suffixed ones, then empties both tables. A close that
        /// throws propagates out before the tables are cleared.
        /// </summary>
        private bool CloseAll()
        {
            lock (_packages)
            {
                IDictionaryEnumerator enumerator = _packages.GetEnumerator();

                while (enumerator.MoveNext())
                {
                    ((Melsatia.PackageStore.PackageStore)enumerator.Value).close();

                }

                _packages.Clear();
                _deletable.Clear();
            }

            return true;
        }

        /// <summary>
        /// Opens the HTML store for a package, replacing any already loaded under the same number,
        /// then tries to open the image and text stores. Only a failure on the HTML store makes it
        /// return false. Image or text failures are logged and the result is still true.
        /// </summary>
        protected bool Load(Package p)
        {

            string package_name = string.Empty;

            package_name = p.Number;

            // A DataPath not under the application data root is passed through
            // MetaDataStore.AppendPathToPackage, and the stores are opened on the returned
            // package's DataPath.
            if (!p.DataPath.StartsWith(Melsatia.Utilities.DataPath.Instance.GetDataPath()))
            {
                p = MetaDataStore.AppendPathToPackage(p);
            }

            try
            {
                lock (_packages)
                {
                    if (_packages.ContainsKey(package_name))
                    {
                        // Removes the old keys first, because Hashtable.Add below throws on a
                        // duplicate key.
                        Close(p);
                    }
                    Melsatia.PackageStore.PackageStore pk = Melsatia.PackageStore.PackageStore.CreatePackageStore(p.DataPath, Melsatia.PackageStore.PackageStore.TYPE.HTML, Melsatia.PackageStore.PackageStore.ACCESS.READ);
                    _packages.Add(package_name, pk);
                    // A new or reloaded package always starts deletable, which clears any earlier
                    // lock.
                    _deletable[package_name] = true;

                    try
                    {
                        Melsatia.PackageStore.PackageStore image_pk = Melsatia.PackageStore.PackageStore.CreatePackageStore(p.DataPath, Melsatia.PackageStore.PackageStore.TYPE.IMAGES, Melsatia.PackageStore.PackageStore.ACCESS.READ);
                        _packages.Add(package_name + "_image", image_pk);
                    }
                    catch (Exception ei)
                    {
                        LOG.Error("Error Adding packagestore_image ", ei);
                    }
                    try
                    {
                        Melsatia.PackageStore.PackageStore text_pk = Melsatia.PackageStore.PackageStore.CreatePackageStore(p.DataPath, Melsatia.PackageStore.PackageStore.TYPE.TEXT, Melsatia.PackageStore.PackageStore.ACCESS.READ);
                        _packages.Add(package_name + "_text", text_pk);
                    }
                    catch (Exception et)
                    {
                        LOG.Error("Error adding packagestore_text ", et);
                    }
                    return true;
                } 
            }
            catch (Exception e)
            {
                LOG.Error("Error Loading packages ", e);
                return false;
            }
        }

        /// <summary>
        /// Runs when the store reports an added package and loads or reloads it.
        /// </summary>
        private void PackageAdded(Package package)
        {
            LOG.Info("++ [LOADING Package] Number: " + package.Number);
            Load(package);
        }

        /// <summary>
        /// Vetoes a deletion by throwing while the package is marked locked. Numbers with no flag,
        /// or with the flag true, are closed.
        /// </summary>
        private void PrePackageDelete(Package package)
        {
            lock (_packages)
            {
                if (_deletable.Contains(package.Number) && !(bool)_deletable[package.Number])
                {
                    LOG.Error(package.Number + " package is LOCKED. Can't remove it.");
                    throw (new Exception("Package " + package.Number + " in use"));
                }
            }

            LOG.Info("-- [UNLOADING Package] Number: " + package.Number);

            // Runs after the lock on _packages is released; Close then takes per-store locks.
            Close(package);

        }
        #endregion
    }
}
