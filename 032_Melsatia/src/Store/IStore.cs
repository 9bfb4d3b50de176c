using System;
using Melsatia.Subscriptions;

namespace Melsatia.Store
{
    #region Enums

    /// <summary>
    /// Type of the Store.
    /// </summary>
    public enum StoreType
    {
        /// <summary>
        /// The store's location kind; the value tells where RootPath points.
        /// </summary>
        Local = 0, /* For Pocket PC, it is Appdata; for Desktop, it is MyDocuments */
        StorageCard /* Storage Card*/,
    };
    #endregion

    /// <summary>
    /// The Store Interface for the Melsatia Content Hierarchy.
    /// </summary>
    public interface IStore
    {
        StoreType getStoreType();
        void setStoreType(StoreType valtype);

        #region Properties

        /// <summary>
        /// The unique Id for the store.
        /// </summary>
        Guid Id { get;set;}

        /// <summary>
        /// The name of the store.
        /// </summary>
        string Name{get;set;}

        /// <summary>
        /// The next Auto Update time.
        /// </summary>
        DateTime NextUpdateDueTime{get;set;}

        /// <summary>
        /// The frequency of Auto-update in hours.
        /// </summary>
        long AutoUpdateFrequency{get;set;}

        /// <summary>
        /// The last Update Time.
        /// </summary>
        DateTime LastUpdateTime{get;set;}

        /// <summary>
        /// The Root path of the store, where the store resides.
        /// </summary>
        string RootPath{get;set;}

        /// <summary>
        /// The total size of the storage device on which the store resides.
        /// </summary>
        long TotalStorage{get;set;}

        /// <summary>
        /// The storage space left on the device.
        /// </summary>
        long AvailableStorage{get;set;}

        /// <summary>
        /// The amount of space allocated to the Melsatia Store on the device.
        /// </summary>
        long AllocatedStorage{get;set;}

        /// <summary>
        /// The path where the metadata for all the packages is kept.
        /// </summary>
        string MetaDataPath{get;set;}

        string UserName { get; set; }

        string ProfilePath { get; }
        #endregion

        #region Store Methods

        /// <summary>
        /// Creates a store.
        /// </summary>
        /// <returns></returns>
        bool create();

        /// <summary>
        /// Checks if a store is outdated.
        /// </summary>
        bool isStoreOutDated();

        /// <summary>
        /// Gets all the packages in the store.
        /// </summary>
        /// <returns></returns>
        Package[] getPackages();

        /// <summary>
        /// Gets the packages in the store that are part of a particular subscription.
        /// </summary>
        /// <param name="subID">The Subscription Id.</param>
        /// <returns>Array of packages.</returns>
        Package[] getPackagesBySubscription(string subID);

        /// <summary>
        /// Checks if it is a melsatia store.
        /// </summary>
        /// <returns>bool.</returns>
        bool isMelsatiaStore();

        /// <summary>
        /// Adds a package to the store.
        /// </summary>
        /// <param name="package">The package to be added.</param>
        /// <returns>bool.</returns>
        bool addPackage(Package package);

        /// <summary>
        /// Deletes a package from the store.
        /// </summary>
        /// <param name="package">The package to be deleted.</param>
        /// <returns>bool.</returns>
        bool deletePackage(Package package);

        /// <summary>
        /// Adds a subscription to the store.
        /// </summary>
        /// <param name="subscription">The subscription to be added.</param>
        /// <returns>bool.</returns>
        bool addSubscription(Melsatia.Subscriptions.Subscription subscription);

        /// <summary>
        /// Removes a subscription and its packages from the store.
        /// </summary>
        /// <param name="subscription">The subscription to be removed.</param>
        /// <returns>bool.</returns>
        bool removeSubscription(Melsatia.Subscriptions.Subscription subscription);

        /// <summary>
        /// Gets all the subscriptions in the store.
        /// </summary>
        /// <returns></returns>
        Melsatia.Subscriptions.Subscription[] getSubscriptions();

        /// <summary>
        /// Updates the store.
        /// </summary>
        void updateStore();
        #endregion

        // For the store widget in the desktop AddSubscriptionForm
        long getLibrarySize();

        //Update DB
        bool UpdateSubscription(Melsatia.Subscriptions.Subscription subcription);
    }
}
