/*
 * Declares the contract for a sync manager between local and device stores. It covers starting,
 * cancelling and stopping sync, listing local and device stores, and updating, creating, importing
 * and deleting stores and subscriptions. It also reports the subscription, store, operation and
 * status currently being handled. SyncOperation names the kind of operation in progress.
 */
#region
using System;
using System.Resources;
using System.Collections;
using Melsatia.Store;
using Melsatia.Sync.PocketPC;
using Melsatia.Subscriptions;
using Melsatia.XMLStore;
using Melsatia.Settings;
using WelraRio;
using Melsatia.Utilities;
#endregion
namespace Melsatia.Sync
{
    #region interface ISyncManager
    /// <summary>
    /// Values are explicit, so code that stores or compares them as integers keeps their meaning.
    /// </summary>
    public enum SyncOperation
    {
         Add = 0,
         Delete = 1,
         DeleteSubscription = 2
    };
    

    public interface ISyncManager
    {

        #region public methods
        void DoSync();
        void CancelSync();
        IStore[] checkLocalStores();
        Hashtable checkDeviceStores();
        bool updateStore(IStore srcStore, IStore targetStore, Cards card);
        void deleteAllStores();
        void deleteStore(Cards card, IStore store);
        bool MakeMelsatiaStore(Cards card, IStore store);
        void importStore(IStore store);
        void importSubscription(IStore srcStore, IStore targetStore);
        void SyncSubscription(SyncRequest request);
        void StopSyncManager();
        void GetDeviceLogsOnClient();
        #endregion
        
        #region interface Members

        string CurrentSubscriptionId { get; }
        SyncOperation CurrentOperation { get;}
        Guid CurrentStoreId { get;}
        Utils.UIStatusDetails[] CurrentStatus { get; }
        #endregion

    }
    #endregion
}
