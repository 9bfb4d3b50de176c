using System;
using System.Collections;
using System.Reflection;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization.Formatters.Binary;

using log4net;

using Melsatia.Globalization;
using Melsatia.SystemInfo;
using Melsatia.Settings;
using Melsatia.Subscriptions;
using Melsatia.MySites;
using Melsatia.Utilities;
using Melsatia.Users;
using Melsatia.Update;
using Melsatia.XMLStore;
using AccessLucene;

namespace Melsatia.Store
{
    /// <summary>
    /// StoreManager
    /// </summary>

    /** 
	 * @class StoreManager
	 * @brief Provide functionalities to all stores
	 * Pattern Used Singleton
	 */
    public class StoreManager
    {
        // The single instance of the StoreManager class
        protected static StoreManager _self;
        /// <summary>
        /// Each "Unknown" fallback in this class reads from this resource, which is looked up once
        /// when the singleton is built.
        /// </summary>
        private static readonly ILog LOG = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        private static object _syncRoot = new object();
        public delegate void PackageModified(Package package);
        private PackageModified PackageAddHandler;
        private PackageModified PrePackageDeleteHandler;
		
        Resource rm = Resource.Instance.GetResource();


        /// <summary>
        /// Protect from instantiation, use instance instead
        /// </summary>
        protected StoreManager()
        {
        }

        /// <summary>
        /// Add Package event. We use this instead of callback so that
        /// we can add Multicast listeners
        /// </summary>
        public event PackageModified PackageAdd
        {
            // Synchronized on an instance accessor locks this object. The lock (this) blocks below
            // take the same monitor, so subscribing waits while a store or subscription update
            // holds it.
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                this.PackageAddHandler += value;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                this.PackageAddHandler -= value;
            }
        }

        /// <summary>
        /// Prepackage Delete event. We use this instead of callback so that
        /// we can add Multicast listeners
        /// </summary>
        public event PackageModified PrePackageDelete
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                this.PrePackageDeleteHandler += value;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                this.PrePackageDeleteHandler -= value;
            }
        }


        /// <summary>
        /// Returns the instance of this singleton.
        /// </summary>
        public static StoreManager Instance
        {
            get
            {
                // Creation is checked and done under one lock so concurrent first callers get the
                // same instance.
                lock(_syncRoot)
                {
                    if (_self == null)
                    {
                        _self = new StoreManager();
                    }
                }
                return _self;
            }

        }

        #region Category
        /** 
         * @brief Get categories
         * @return Hashtable categories for store
         */

        public Hashtable GetCategories()
        {
            return MetaDataStore.Instance.GetCategories();
        }

        /** 
         * @brief Add categories
         * @return true of false depending on success
         */

        public bool AddCategories(Subscription sub)
        {
            return MetaDataStore.Instance.AddCategories(sub);
        }

        /// <summary>
        /// Retreive Derived Category Name from Category Id.
        /// </summary>
        /// <param name="id">category id</param>
        /// <returns>category string name</returns>
        public string GetCategory(int id)
        {
            // This id maps straight to the localized "Unknown" text without consulting any table.
            if (id == Utils.DefaultCategoryId)
                return rm.GetString("Unknown", Resource.Instance.CurrentCulture);
            string catName = null;

            // Lookup failures are ignored here, and the subscriptions of the local store are tried
            // next.
            try
            {
                Hashtable hash = MetaDataStore.Instance.GetCategories();
                if (hash.Contains(id))
                    catName = (string)hash[id];
            }
            catch { }

            if (catName == null || catName.Trim() == string.Empty)
            {
                try
                {
                    IStore store = GetLocalStore();
                    if (store != null)
                    {
                        // The sign of the id picks where to look: zero or above searches RSS
                        // subscriptions, and below zero searches Site subscriptions.
                        Subscription[] subs = GetSubscriptions(
                                                store.Id,
                                                (id >= 0) ? Subscription.SubscriptionType.Subscription : Subscription.SubscriptionType.MySites
                                               );
                        for (int i = 0; i < subs.Length; ++i)
                        {
                            ArrayList cat_ids = new ArrayList(subs[i].CategoryIds);
                            ArrayList cat_names = new ArrayList(subs[i].CategoryNames);

                            // Ids and names are parallel arrays. A subscription whose lengths
                            // differ is skipped, so an index into one is valid in the other.
                            if (cat_ids.Count > 0 && cat_ids.Count == cat_names.Count)
                            {
                                int index = cat_ids.IndexOf(id);
                                if (index >= 0)
                                {
                                    catName = (string)cat_names[index];
                                    break;
                                }
                            }
                        }
                    }
                }
                catch
                { }
            }

            // Blank or whitespace-only names count as missing too.
            if (catName == null || catName.Trim() == string.Empty)
                catName = rm.GetString("Unknown", Resource.Instance.CurrentCulture);

            return catName;
        }

        #endregion category

        #region lookup
        /// <summary>
        /// A null or empty tag matches every Site subscription of the store. Entries that are not
        /// Site objects are always left out.
        /// </summary>
        public Subscription[] GetSiteSubscriptionByTag(Guid storeID, String tagName)
        {
            ArrayList subscriptionList = new ArrayList();
            Subscription[] subscriptions = GetSubscriptions(storeID, Subscription.SubscriptionType.MySites);

            for (int i = 0; i < subscriptions.Length; ++i)
            {
                Site s = subscriptions[i] as Site;
                if (s != null)
                {
                    string[] tags = s.GetTags();
                    if (tagName == null || tagName == string.Empty || Utils.ContainsElement(tags, tagName))
                        subscriptionList.Add(subscriptions[i]);
                }
            }

            return (Subscription[])subscriptionList.ToArray(typeof(Subscription));
        }

        /// <summary>
        /// Retreive Subscription based on the category id.
        /// </summary>
        /// <param name="category">category ids</param>
        /// <returns>Matching Subscriptions</returns>
        public Subscription[] GetSubscriptionsByCategory(int category)
        {
            // With no local store the result is empty rather than null.
            IStore store = GetLocalStore();
            if (store == null)
                return new Subscription[] { };

            ArrayList subscriptionList = new ArrayList();
            Subscription[] subs = GetSubscriptions(
                                    store.Id,
                                    (category >= 0) ? Subscription.SubscriptionType.Subscription : Subscription.SubscriptionType.MySites
                                );

            // Zero and negative categories mean "all of that type": 0 returns every RSS
            // subscription, and -1 every Site subscription. A positive category such as 7 returns
            // only RSS subscriptions whose CategoryIds contain 7.
            if (category <= 0)
                subscriptionList.AddRange(subs);
            else for (int i = 0; i < subs.Length; ++i)
                {
                    ArrayList cat_ids = new ArrayList(subs[i].CategoryIds);
                    if (cat_ids.Contains(category))
                        subscriptionList.Add(subs[i]);
                }

            return (Subscription[])subscriptionList.ToArray(typeof(Subscription));
        }

        #endregion lookup

        #region GET
        /// <summary>
        /// Retreive all stores
        /// </summary>
        /// <returns>All stores array</returns>
        public IStore[] GetAllStores()
        {
            return MetaDataStore.Instance.GetAllStores();
        }

        /// <summary>
        /// Get Stores able to access Subscription.
        /// </summary>
        /// <param name="subscriptionID"></param>
        /// <returns></returns>
        public IStore[] GetStoresBySubscription(string subscriptionID)
        {
            return MetaDataStore.Instance.GetSubscriptionStores(subscriptionID);
        }

        /// <summary>
        /// Get My Sites.
        /// </summary>
        /// <returns>All my sites</returns>
        public MySites.Site[] GetMySite()
        {
            return MetaDataStore.Instance.GetSubscriptions(Subscription.SubscriptionType.MySites) as Site[];
        }

        /// <summary>
        /// Get MySites by Store attached to them.
        /// </summary>
        /// <param name="storeId"></param>
        /// <returns>Sites containing the store.</returns>
        public Site[] GetMySitesByStore(Guid storeId)
        {
            return MetaDataStore.Instance.GetStoreSubscriptions(storeId, Subscription.SubscriptionType.MySites) as Site[];
        }

        /// <summary>
        /// Retreive Subscription given the subid
        /// </summary>
        /// <param name="subID"></param>
        /// <returns></returns>
        public Subscription GetSubscription(string subID)
        {
            return MetaDataStore.Instance.GetSubscription(subID);
        }

        /// <summary>
        /// Get subscription based on the store.
        /// </summary>
        /// <param name="storeID">Store Id</param>
        /// <returns>Subscriptions attached to the store.</returns>
        public Subscription[] GetSubscriptions(Guid storeID)
        {
            return MetaDataStore.Instance.GetStoreSubscriptions(storeID);
        }

        /// <summary>
        /// Retrieve subscriptions based on the type
        /// </summary>
        /// <param name="storeID"></param>
        /// <param name="subType"></param>
        /// <returns></returns>
        public Subscription[] GetSubscriptions(Guid storeID, Subscription.SubscriptionType subType)
        {
            return MetaDataStore.Instance.GetStoreSubscriptions(storeID, subType);
        }


        /// <summary>
        /// Retreive subscription from the type
        /// </summary>
        /// <param name="subType"></param>
        /// <returns></returns>
        public Subscription[] GetSubscriptions(Subscription.SubscriptionType subType)
        {
            return MetaDataStore.Instance.GetSubscriptions(subType);
        }

        /// <summary>
        /// Retreive store from the store info
        /// </summary>
        /// <param name="storeID"></param>
        /// <returns></returns>
        public IStore GetStore(Guid storeID)
        {
            return MetaDataStore.Instance.GetStore(storeID);
        }

        /// <summary>
        /// Returns the local store, if not there then it creates it and gives some fixed values.
        /// </summary>
        /// <returns></returns>
        public IStore GetLocalStore()
        {
            // Locked so that two first callers cannot both find no local store and each create
            // one.
            lock (this)
            {
                IStore localStore = MetaDataStore.Instance.GetLocalStore();
                if (localStore != null)
                    return localStore;
            	// May return null when the new store could not be saved, so callers check for it.
            	return AddLocalStore();
            }
        }

        /// <summary>
        /// Builds a local store with a fresh id, zero sizes and a one-space name. UpdateLocalStore
        /// then fills in the drive name and sizes before saving it.
        /// </summary>
        private IStore AddLocalStore()
        {
            IStore store = new MelsatiaLocalStore();
            store.setStoreType(StoreType.Local);
            store.Id = Guid.NewGuid();
            store.UserName = UserProfileManager.Instance.ActiveUser.Name;
            store.TotalStorage = 0;
            store.AvailableStorage = 0;
            store.AllocatedStorage = 0;
            store.Name = " ";

            // Passing the new store keeps UpdateLocalStore from calling back into GetLocalStore.
            bool updt = UpdateLocalStore(store);
            if (updt == false)
            {
                LOG.Error("In AddLocalStore: Could not add local store");
                store = null;
            }
            return store;

        }

        /// <summary>
        /// Update the local store.
        /// </summary>
        /// <param name="store">optional, the local store. If it is null then it queries
        /// the metastore first.</param>
        /// <returns>true if successfully updated</returns>
        public bool UpdateLocalStore(IStore store)
        {
            bool storeUpdated = false;
            IStore localStore = null;
            try
            {
                // A null argument resolves through GetLocalStore, which may create and save the
                // store first.
                localStore = (store != null) ? store : GetLocalStore();
            }
            catch (Exception ex)
            {
                LOG.Error("In UpdateLocalStore", ex);
            }
            if (localStore != null)
            {
                try
                {
                    string[] logicalDrives = null;
                    logicalDrives = Directory.GetLogicalDrives();
                    string dataLocation = MelsatiaAppSettings.Instance.AbsDataPath;
                    foreach (string s in logicalDrives)
                    {
                        // The drive whose root prefixes the data path, compared
                        // case-insensitively, names the store. For example, root "C:\" and path
                        // "c:\data\..." give the name "C:" once the trailing separator is dropped.
                        if (dataLocation.ToLower().StartsWith(s.ToLower()))
                        {
                            localStore.Name = s.Remove(s.Length - 1, 1);
                            StorageMediaInfo storageInfo = StorageMediaDetection.Instance.GetLocalMotherStoreInfo(localStore.Name);
                            // Sizes fall back to 0 when the media info is unavailable, and only
                            // the first matching drive is used.
                            localStore.TotalStorage = (storageInfo != null) ? (long)storageInfo.TotalSpace : 0;
                            localStore.AvailableStorage = (storageInfo != null) ? (long)storageInfo.FreeSpace : 0;
                            break;
                        }
                    }
                }
                catch (Exception ex)
                {
                    LOG.Error("Could not get drive info.", ex);
                }
                // The store is saved even if the drive lookup failed, keeping whatever name and
                // sizes it already had.
                try
                {
                    storeUpdated = UpdateStore(localStore);
                }
                catch (Exception ex)
                {
                    LOG.Error("Could not update local store.", ex);
                }
            }
            return storeUpdated;
        }

        #endregion GET

        #region ADD/Update/Subscribe

        /// <summary>
        /// Add a store if it does not already exists
        /// </summary>
        /// <param name="store"></param>
        /// <returns></returns>
        public bool AddStore(IStore store)
        {
            lock (this)
            {
                // An id already registered counts as success and leaves the stored record
                // unchanged. The lock keeps check and add together for callers of this class.
                IStore exists = MetaDataStore.Instance.GetStore(store.Id);

                if (exists != null)
                {
                    return true;
                }
                else
                {
                    return MetaDataStore.Instance.AddStore(store);
                }
            }
        }

        /// <summary>
        /// Add a store if it does not already exists
        /// </summary>
        /// <param name="cInfo"></param>
        /// <returns></returns>
        public bool AddStore(DeviceManager.CardInfo cInfo)
        {
            lock (this)
            {
                // Same rule as above, keyed by the card's storeid.
                IStore exists = MetaDataStore.Instance.GetStore(new Guid(cInfo.storeid));
                if (exists != null)
                {
                    return true;
                }
                else
                {
                    return MetaDataStore.Instance.AddStore(cInfo);
                }
            }

        }

        /// <summary>
        /// Find stores by usrname.
        /// </summary>
        /// <param name="userName"></param>
        /// <returns></returns>
        public IStore[] GetUserStores(string userName)
        {
            return MetaDataStore.Instance.GetUserStores(userName);
        }

        /// <summary>
        ///  Update Store.
        /// </summary>
        /// <param name="cInfo"></param>
        /// <returns></returns>
        public bool UpdateStore(DeviceManager.CardInfo cInfo)
        {
            return MetaDataStore.Instance.UpdateStore(cInfo);
        }

        /// <summary>
        /// Update Store.
        /// </summary>
        /// <param name="store"></param>
        /// <returns></returns>
        public bool UpdateStore(IStore store)
        {
            return MetaDataStore.Instance.UpdateStore(store);
        }

        /// <summary>
        /// Update the mysite properties
        /// </summary>
        /// <param name="sites">the all new modified sites</param>
        /// <returns>true if update was successful</returns>
        public bool UpdateMySite(Site[] sites)
        {
            try
            {
                // Stops at the first failing site. Sites updated before it stay updated, and the
                // result is false.
                for (int i = 0; i < sites.Length; ++i)
                    MetaDataStore.Instance.UpdateSubscription(sites[i]);
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Update subscription
        /// </summary>
        /// <param name="sub"></param>
        /// <returns></returns>
        public bool UpdateSubscription(Subscription sub)
        {
            try
            {
                IStore store = GetLocalStore();
                if (store == null)
                    return false;

                // The local store id is appended only once. This changes the caller's object
                // before it is saved.
                ArrayList subsStores = new ArrayList(sub.SubscribedStore);
                if (!subsStores.Contains(store.Id))
                {
                    subsStores.Add(store.Id);
                    sub.SubscribedStore = (Guid[])subsStores.ToArray(typeof(Guid));
                }

                MetaDataStore.Instance.UpdateSubscription(sub);
            }
            catch (Exception ex)
            {
                LOG.Error("Could not update sub", ex);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Update multiple subscription
        /// </summary>
        /// <param name="subs"></param>
        /// <returns></returns>
        public bool UpdateSubscriptions(Subscription[] subs)
        {
            bool allUpdated = true;
            try
            {
                for (int i = 0; i < subs.Length; ++i)
                {
                    if (!UpdateSubscription(subs[i]))
                        allUpdated = false;
                }
            }
            catch (Exception)
            {
                return false;
            }
            return allUpdated;
        }

        /// <summary>
        /// Add subscription to the storage
        /// </summary>
        /// <param name="subscription"></param>
        /// <returns></returns>
        public bool AddSubscription(Subscription subscription)
        {
            IStore store = GetLocalStore();
            if (store == null)
                return false;

            // SubscribedStore is replaced with just the local store id, even when the subscription
            // turns out to exist already.
            ArrayList subsStores = new ArrayList();
            subsStores.Add(store.Id);
            subscription.SubscribedStore = (Guid[])subsStores.ToArray(typeof(Guid));

            // Check and add run under one lock so two callers cannot add the same id twice.
            lock (this)
            {
                try
                {
                    // Check if the sub already exists, do nothing if existing
                    if (MetaDataStore.Instance.GetSubscription(subscription.Id) != null)
                        return true;
                }
                catch (Exception ex)
                {
                    LOG.Error("Could not get sub Id", ex);
                    return false;
                }
                return MetaDataStore.Instance.AddSubscription(subscription);
            }
        }

        /// <summary>
        /// Subscribe store to a new subscription
        /// </summary>
        /// <param name="storeID"></param>
        /// <param name="subID"></param>
        /// <returns></returns>
        public bool SubscribeStore(Guid storeID, string subID)
        {
            return MetaDataStore.Instance.SubscribeStore(storeID, subID);
        }

        /// <summary>
        /// Unsubscribe stores
        /// </summary>
        /// <param name="storeID"></param>
        /// <param name="subID"></param>
        /// <returns></returns>
        public bool UnsubscribeStore(Guid storeID, string subID)
        {
            return MetaDataStore.Instance.UnsubscribeStore(storeID, subID);
        }

        /// <summary>
        /// Delete a subscription
        /// </summary>
        /// <param name="subscriptionID"></param>
        /// <returns></returns>
        public bool DeleteSubscription(string subscriptionID)
        {
            // Packages go first, each raising PrePackageDelete, so listeners run while the
            // subscription record still exists.
            Package[] pkgs = GetPackages(subscriptionID);
            if (pkgs != null)
            {
                for (int i = 0; i < pkgs.Length; ++i)
                {
                    RemovePackage(pkgs[i]);
                }
            }
            return MetaDataStore.Instance.DeleteSubscription(subscriptionID);
        }

        /// <summary>
        /// Delete store.
        /// </summary>
        /// <param name="store"></param>
        /// <returns></returns>
        public bool DeleteStore(IStore store)
        {
            return MetaDataStore.Instance.DeleteStore(store.Id);
        }

        #endregion
        #region Package
        /// <summary>
        /// Retreive packages based on the filter in the subscription.
        /// </summary>
        /// <param name="subscriptioID"></param>
        /// <returns></returns>
        public Package[] GetPackages(string subscriptioID)
        {
            return MetaDataStore.Instance.GetPackages(subscriptioID);
        }

        /// <summary>
        /// Get a package based on the package number.
        /// </summary>
        /// <param name="packageNumber"></param>
        /// <returns></returns>
        public Package GetPackage(string packageNumber)
        {
            return MetaDataStore.Instance.GetPackage(packageNumber);
        }

        /// <summary>
        /// Add package to the storage.
        /// </summary>
        /// <param name="package"></param>
        /// <returns></returns>
        public bool AddPackage(Package package)
        {
            bool status = false;

            // A package that already exists is not added again.
            Package pkg = MetaDataStore.Instance.GetPackage(package.Number);
            // A duplicate package number returns false, unlike AddStore and AddSubscription, which
            // report an existing id as success.
            if (pkg != null)
            {
                return false;
            }
            // Read before the add so the list holds only the packages already in the subscription
            // and the new one is not compared against itself.
            Package[] pkgs = MetaDataStore.Instance.GetPackages(package.PackageSubscription);

            // The metadata record is written only if PackageManager accepted the package, because
            // && short-circuits.
            status = PackageManager.Instance.AddPackage(package) && MetaDataStore.Instance.AddPackage(package);
            // On failure the else branch undoes the PackageManager side, even when PackageManager
            // itself rejected the package.
            if (status)
            {
                if (pkgs.Length > 0)
                {
                    try
                    {
                        // A failure here is logged and does not undo the add.
                        Searcher.Instance.DeleteDuplicteURL(package, pkgs);
                    }
                    catch (Exception e)
                    {
                        LOG.Error("Error while removing duplicate URLs for package : " + package.Number, e);
                    }
                }
                // Listeners are told only after both stores hold the package and duplicates were
                // handled.
                if (this.PackageAddHandler != null)
                {
                    PackageAddHandler(package);
                }
            }
            else
                PackageManager.Instance.RemovePackage(package);
            return status;
        }

        /// <summary>
        /// Remove the package from the storage
        /// </summary>
        /// <param name="package"></param>
        /// <returns></returns>
        public bool RemovePackage(Package package)
        {
            // Listeners run before anything is removed so they can still read the package's data.
            if (this.PrePackageDeleteHandler != null)
            {
                PrePackageDeleteHandler(package);
            }
            PackageManager.Instance.RemovePackage(package);
            // The result reflects only the metadata deletion.
            return MetaDataStore.Instance.DeletePackage(package.Number);
        }

        #endregion
        #region Update

        /// <summary>
        /// Retrieve all the available updates for a store
        /// </summary>
        /// <param name="storeId"></param>
        /// <returns></returns>
        public string[] GetUpdateAvailableSubscriptions(Guid storeId)
        {
            Subscription[] subs = GetSubscriptions(storeId);
            ArrayList arrayString = new ArrayList();
            // No subscriptions gives null, not an empty array. An empty array means none has an
            // update.
            if (subs == null || subs.Length == 0)
            {
                return null;
            }
            for (int i = 0; i < subs.Length; ++i)
            {
                if (UpdateManager.Instance.CheckForUpdate(subs[i]))
                {
                    arrayString.Add(subs[i].Id);
                }
            }
            return (string[])arrayString.ToArray(typeof(String));
        }

        /// <summary>
        /// Has Packages
        /// </summary>
        /// <param name="subId"></param>
        /// <returns></returns>
        public bool HasPackages(string subId)
        {
            Package[] packages = GetPackages(subId);
            // A null package list counts as no packages.
            if (packages != null && packages.Length > 0)
            {
                return true;
            }
            return false;
        }
        #endregion
    }
}
