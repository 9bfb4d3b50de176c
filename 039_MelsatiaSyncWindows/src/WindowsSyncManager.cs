/*
 * Synchronises the stores kept on the client with the stores found on a device's storage cards.
 * Requests can be queued by SyncSubscription, by updateStore during a full Sync, or by the update
 * managers' StartSyncEvent. One background thread, started in the constructor, takes them one at a
 * time and routes each to an add, delete or unsubscribe handler for every card involved. For an
 * add, checkCondition compares client and card packages and fills the shared add, remove and
 * repair tables. Those tables then drive the space check, the deletions and the copying. Copy
 * progress is appended to a per-subscription log on the card, and checkLog reads that log back on
 * the next run so a half-copied package is resumed rather than copied again.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Reflection;
using System.Collections;
using System.Xml.Serialization;

using Melsatia.Store;
using WelraRio;
using Melsatia.Subscriptions;
using System.Collections.Specialized;
using SylaRio;
using log4net;
using Melsatia.Utilities;

namespace Melsatia.Sync.Windows
{
	/// <summary>
	/// Single instance reached through Instance. The protected constructor starts the worker
	/// thread, so creating the manager also starts sync processing.
	/// </summary>
	public class WindowsSyncManager : ISyncManager, IService, IMessageService
    {
        
        #region Declarations for variable and files        
        //Melsatia fileFolder properties and file
        private static readonly string MELSATIA_ROOT_FOLDER = "Melsatia";
        /// <summary>
        /// Folder constants under MELSATIA_ROOT_FOLDER are relative paths. Every use joins them to
        /// a card's cardName, so one set of constants serves each storage card.
        /// </summary>
        private static readonly string MELSATIA_INDEX_FOLDER = Path.Combine(MELSATIA_ROOT_FOLDER, "Index");
        private static readonly string MELSATIA_PAGE_FOLDER = Path.Combine(MELSATIA_ROOT_FOLDER, "Root");
        private static readonly string PROGRAM_FILES =  WelraRio.Instance.getDeviceProgramFilesFolderPath();
        private static readonly string MELSATIA_FOLDER = Path.Combine(PROGRAM_FILES, WelraRio.WELRARIO_DIR);
        private static readonly string MELSATIA_USERPROFILE_FOLDER = Path.Combine(MELSATIA_ROOT_FOLDER, "DeviceProfile");
        private static readonly string MELSATIA_HOME_FOLDER = Path.Combine(MELSATIA_ROOT_FOLDER, "Home");
        private static readonly string MELSATIA_LOG_FOLDER = Path.Combine(MELSATIA_ROOT_FOLDER, "Log");
        private static readonly string MELSATIA_INFO = Path.Combine(MELSATIA_ROOT_FOLDER, "Store.xml");
        /// <summary>
        /// Local working folder under the user's application data, created by the constructor. It
        /// holds the sync log copied back from a card, the space log that CheckSpace appends to,
        /// the store.xml written before it is pushed to a card, and the deletion marker file.
        /// </summary>
        private static readonly string LOCAL_MELSATIA_SYNC_FOLDER = Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Melsatia"), "Sync");
        private static readonly string LOCAL_MELSATIA_SYNC_LOG = Path.Combine(LOCAL_MELSATIA_SYNC_FOLDER, "Sync.log");
        private static readonly string LOCAL_MELSATIA_SYNC_LOGFILE = Path.Combine(LOCAL_MELSATIA_SYNC_FOLDER, "Log.txt");
        private static readonly string LOCAL_MELSATIA_SYNC_STORE = Path.Combine(LOCAL_MELSATIA_SYNC_FOLDER, "store.xml");
       
        /// <summary>
        /// Name of the marker file that DeletePackagesFromDevice drops into a package's index and
        /// data folders before those folders are deleted.
        /// </summary>
        private static readonly string DELETEME = "folder.rem";
        private static readonly string LOCAL_MELSATIA_SYNC_DELETEME =  Path.Combine(LOCAL_MELSATIA_SYNC_FOLDER, DELETEME);

        //Constants used by Lucene
        private static readonly string LUCENE_MELSATIA_INDEX_DEL_EXT = "*.del";

        /// <summary>
        /// Static stop flag. The worker loop reads it, and so does every copy routine before each
        /// file or chunk. StopSyncManager sets it to true, and nothing in this class sets it back
        /// to false.
        /// </summary>
        private static bool ExitProcess = false;
        //Writes status and ListFiles
        private const string DELIMINITER = "=";
        /// <summary>
        /// This value is both the size below which a file is copied in one call and the chunk size
        /// for piecewise copies. A file of exactly 65536 bytes is not below it, so it goes
        /// piecewise.
        /// </summary>
        private const long constFileSize = 65536;
        private static readonly ILog log = LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);

        #region Singleton support
        /// <summary>
        /// Volatile singleton reference. Instance takes syncRoot on every read, so only one
        /// manager, and therefore one worker thread, is created.
        /// </summary>
        protected static volatile ISyncManager windowsService = null;
        private static object syncRoot = new Object();
        #endregion
        
        //Defining sync events
       
        //SyncStarted event
        public event StoreSyncStartedEvent storeSyncStartedEvent;
        //sync done event
        public event StoreSyncDoneEvent storeSyncDoneEvent;
        //sync exception event
        public event StoreSyncExceptionEvent storeSyncExceptionEvent;
        //sync Size event
        public event StoreSyncSizeEvent storeSyncSizeEvent;
        //sync Incremental event
        public event StoreSyncIncrEvent storeSyncIncrEvent;
        //sync Copying event
        public event StoreSyncCopyEvent storeSyncCopyEvent;
        //sync subscription event
        public event StoreSyncSubscriptionEvent storeSyncSubscriptionEvent;
        //sync deleting package event
        public event StoreSyncDeleteStartedEvent storeSyncDeleteStartedEvent;
        //sync delete package complete event
        public event StoreSyncDeleteCompletedEvent storeSyncDeleteCompletedEvent;
        //sync empty space event
        public event StoreSyncOutOfSpaceEvent storeSyncOutOfSpaceEvent;
        //sync disappear event
        public event StoreSyncDisappearEvent storeSyncDisappearEvent;
        
        // Actual log tables
        Hashtable fLogTable = null;
        /// <summary>
        /// Filled by checkLog from the card's log. pLogTable maps each Package=tag line to the last
        /// status written for it. fLogTable maps file names to the last offset or Completed
        /// recorded after the final Package line. Both are null when no log was read.
        /// </summary>
        Hashtable pLogTable = null;

        /// <summary>
        /// Keyed by package tag (contentType=summaryType=subscription=number). checkCondition
        /// rebuilds all three tables on every add request, and HandleDeleteRequest rebuilds
        /// removePackages, so they only ever describe the request being handled.
        /// </summary>
        Hashtable addPackages = null;

        Hashtable removePackages = null;
        /// <summary>
        /// Packages whose last logged status is Started and which are still wanted. They are
        /// resumed from the logged file offsets instead of being copied from scratch.
        /// </summary>
        Hashtable repairPackages = null;

        /// <summary>
        /// Serialises DoSync callers. The worker thread never takes this lock.
        /// </summary>
        private object _lock;
        private Mutex syncMutex = new Mutex();
        /// <summary>
        /// Pending requests consumed by the worker. subscriptionList mirrors the queue for
        /// duplicate checks and status reporting. Both are changed only while holding a lock on
        /// syncSub.
        /// </summary>
        private Queue syncSub = new Queue();
        private ArrayList subscriptionList = new ArrayList(10);
        /// <summary>
        /// syncSignal wakes an idle worker when a request is queued or a stop is requested.
        /// ExitSignal is set by the worker once its loop ends, so StopSyncManager can wait for it.
        /// </summary>
        private AutoResetEvent syncSignal = new AutoResetEvent(false);
        private AutoResetEvent ExitSignal = new AutoResetEvent(false);
        /// <summary>
        /// Progress of the request being processed. It is reset at the top of every loop pass and
        /// read by the Current* properties and by the status message.
        /// </summary>
        private SyncDetails currentSync;
        private ArrayList exportedMessages;
        
        delegate void SyncStoreDelegate();

        private enum Mode
        {
            repair = 0,
            add = 1
        }
        
        #endregion
        
        #region Constructor & Destructor
        /// <summary>
        /// Runs once, through Instance. The local folder must exist before the first log copy or
        /// store.xml write. Hooking both update managers' StartSyncEvent to SyncSubscription lets
        /// update downloads queue requests. The worker thread is started last, after currentSync
        /// and the message list are ready.
        /// </summary>
        protected WindowsSyncManager()
		{       
            if (!Directory.Exists(LOCAL_MELSATIA_SYNC_FOLDER)) 
            {   
                Directory.CreateDirectory(LOCAL_MELSATIA_SYNC_FOLDER);
            }
            _lock = new Object();
            ServiceManager.Updates.PackManager.StartSyncEvent += new Melsatia.Update.PackUpdateManager.PackageAvailable(this.SyncSubscription);
            ServiceManager.Updates.SiteManager.StartSyncEvent += new Melsatia.Update.SiteUpdateManager.PackageAvailable(this.SyncSubscription);
            currentSync = new SyncDetails();
            InitializeLogMessages();
            Thread t = new Thread(new ThreadStart(SyncThread));
            t.Name = "SyncThread";
            t.Start();
		}

        public static ISyncManager Instance
        {
            get {
                // The lock is taken on every read, not only the first. This costs a lock per
                // access but keeps creation to a single instance.
                lock(syncRoot) {
                    if (windowsService == null) {
                        windowsService = new WindowsSyncManager();
                    }
                }

                return windowsService;
            }
        }

        /// <summary>
        /// Exposes one SyncMsg through ExportedMessages and registers this manager with the
        /// ServiceController under the name SyncManager.
        /// </summary>
        private void InitializeLogMessages()
        {
            exportedMessages = new ArrayList();
            SyncMsg logMessage = new SyncMsg("SyncManager");
            exportedMessages.Add(logMessage);
            ServiceController.Instance.Register(this, "SyncManager");
        }

        #endregion

        /// <summary>
        /// Runs a full pass on the caller's thread, with _lock keeping two callers from scanning at
        /// once. The actual copying happens later, on the worker thread, through the requests that
        /// Sync queues.
        /// </summary>
        public override void DoSync()
        {
            lock(_lock) 
            {
                Sync();
            }        
        }

        public override void CancelSync()
        {
      
        }
        
        #region SyncFuntions
        
        //Main function that will call all private functions to perform the sync
        private void Sync()
        {
            
            //This is defined here to log an event when Exception occurs
            Cards card = null;
            // For each card that carries a store, a store the client knows by the same Id is
            // updated, which queues its subscriptions for the worker. A store the client does not
            // know is imported into the client. The card variable is declared outside the try so
            // the catch can report which card type failed and close that card's open sync and log
            // files.
            try
            {
                //Get all the stores from the device
                Hashtable devicestores = checkDeviceStores();
               
                    //Enumerate all the stores
                    IDictionaryEnumerator enumerator = devicestores.GetEnumerator();
                    while (enumerator.MoveNext())
                    {
                        //Get the Store
                        card = enumerator.Key as Cards;
                        IStore targetStore = devicestores[card] as IStore;
                        
                        //Get the device Store with matching ID on the machine
                        IStore deviceStore = StoreManager.Instance.GetStore(targetStore.Id);
                        
                        if (deviceStore != null)
                        {
                            //If a matching store is found, update the store.
                            updateStore(deviceStore, targetStore, card);
                        }
                        else
                        {                     
                            //If the store is not found, import it
                            importStore(targetStore);
                        }
                    }
                    
            }
            catch (Exception e)
            {
                log.Error(e);
                if (storeSyncExceptionEvent != null && card != null)
                {
                    storeSyncExceptionEvent(card.cardType);
                }
                //Closing the sync file and log file
                if (card != null)
                {
                    IWelraRio.Instance(card.cardType).CloseFile();
                    IWelraRio.Instance(card.cardType).CloseLogFile();
                } 

            }
            
        }

        /// <summary>
        /// import the store into the client.
        /// </summary>
        /// <param name="store">Store to be imported</param>
        public override void importStore(IStore store)
        {
            // Adds the card's store and each of its subscriptions to the client, then subscribes
            // the store to them. LastUpdatedTime is set to DateTime.MinValue, CreatedOn is set to
            // the current time, and AriaBrainer subscriptions get size zero.
            log.Info("Started copying the subcription from the store" + store.Id);
            StoreManager.Instance.AddStore(store);
            Subscription[] subscriptions = store.getSubscriptions();
            foreach (Subscription subscription in subscriptions)
            {
                subscription.LastUpdatedTime = DateTime.MinValue;
                subscription.CreatedOn = DateTime.Now;
                
                if (subscription.Type == Subscription.SubscriptionType.AriaBrainer)
                {
                    subscription.Size = 0;
                }
                StoreManager.Instance.AddSubscription(subscription);
                StoreManager.Instance.SubscribeStore(store.Id, subscription.Id);
                
            }
            log.Info("Finished coping the subcription from the store" + store.Id);
        }
        
        /// <summary>
        /// Check the stores in the client
        /// </summary>
        /// <returns>List of Stores in the client</returns>
        public override Store.IStore[] checkLocalStores()
        {
            //Check the stores in the client
            return StoreManager.Instance.GetAllStores();
        }

        /// <summary>
        /// gets all the stores in the device
        /// </summary>
        /// <returns></returns>
        public override System.Collections.Hashtable checkDeviceStores()
        {
            // Returns a table keyed by Cards, with the IStore read from each card as the value.
            // Cards for which WelraRioStore yields null are left out, and an empty card list gives
            // an empty table.
            ArrayList  deviceCards = WelraRio.Instance.getStorageCards().getMelsatiaStorageCards();
            Hashtable deviceStore = new Hashtable(deviceCards.Count);
            
            //if there are no cards return an empty table
            if ((deviceCards.Count == 0) )
            {
                return deviceStore;
            }

            //Get all the stores that are there in the device
            foreach (Cards card in deviceCards)
            {
                    Store.IStore store = WelraRioStore.Instance(card);
                    if (store != null)
                    {                 
                        deviceStore.Add(card, store);
                    }
            }
            return deviceStore;
        }

        /// <summary>
        /// A null card means every card; otherwise only the given card is read. Any exception is
        /// swallowed, so callers get an empty or partly filled table and must cope with a missing
        /// key.
        /// </summary>
        private Hashtable GetDeviceStores(Cards card)
        {
            Hashtable stores = new Hashtable();
            try
            {
                if (card == null)
                {
                    stores = checkDeviceStores();
                }
                else
                {
                    Store.IStore store = WelraRioStore.Instance(card);
                    if (store != null)
                    {
                        stores.Add(card, store);
                    }
                }
            }
            catch { }
            return stores;
        }

        /// <summary>
        /// Reads one subscription's card log into pLogTable and fLogTable and returns the log's
        /// byte length, which the worker passes to OpenLogFile. It returns zero when there is no
        /// log. It also returns zero when reading fails, and in that case LogError first clears the
        /// card's logs and any package folders the store does not list.
        /// </summary>
        private long checkLog(String logFilePath, Cards card, Store.IStore deviceStore)
        {
            try
            {
                log.Info("Started checking for the log available at.." + logFilePath);
                if (IWelraRio.Instance(card.cardType).fileExists(logFilePath))
                {
                    //copy the sync file to a temp folder for reading
                    fLogTable = null;
                    pLogTable = null;
                    pLogTable = new Hashtable(100);
                    fLogTable = new Hashtable(100);

                    // The log is copied to a local file and read there with ordinary .NET streams,
                    // overwriting the previous local copy.
                    IWelraRio.Instance(card.cardType).copyFileFrom(LOCAL_MELSATIA_SYNC_LOGFILE, logFilePath, true);
                   
                    FileStream fs = new FileStream(LOCAL_MELSATIA_SYNC_LOGFILE, FileMode.Open, FileAccess.Read);
                    long fileSize = fs.Length;

                    StreamReader reader = new StreamReader(fs);
                    String[] status = new String[2];
                    char[] seperator =  ":".ToCharArray(0,1);
                    String line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        // Each line is split at its first colon only, so a value that itself
                        // contains colons stays whole. A line like Package=A=B=sub=77:Started goes
                        // to pLogTable under Package=A=B=sub=77. A line like page.dat:131072 goes
                        // to fLogTable. A line with no colon yields one element, so status[1]
                        // throws and the catch path runs.
                        status = line.Split(seperator, 2);
                        if (status[0].StartsWith("Package"))
                        {
                            //replace if present or add
                            String[] packageTags = status[0].Split(DELIMINITER.ToCharArray(0, 1));
                            // Remove followed by Add keeps only the latest status for a tag, so a
                            // Completed written after a Started wins. Clearing fLogTable here
                            // means the file offsets always refer to the package named by the last
                            // Package line.
                            pLogTable.Remove(status[0]);
                            pLogTable.Add(status[0], status[1]);
                            fLogTable.Clear();
                        }
                        else
                        {
                            //replace if present or add
                            fLogTable.Remove(status[0]);
                            // CreationTime lines written by HandleAddRequest also end up here,
                            // under the key CreationTime.
                            fLogTable.Add(status[0], status[1]);
                        }

                    }

                    fs.Close();
                    log.Info("Completed checking for the log available at.." + logFilePath + ". The sie of the returned was..." + fileSize);
                    return fileSize;
                }
                // When there is no log, both tables become null, and the repair step of
                // checkCondition then finds nothing to repair.
                fLogTable = null;
                pLogTable = null;
                log.Info("Completed checking for the log available at.." + logFilePath + ". The sie of the returned was zero");
                return 0;
            }
            catch 
            {
                log.Info("Exception while checking for the log available at.." + logFilePath);
                LogError(logFilePath, card, deviceStore);
                fLogTable = null;
                pLogTable = null;
                return 0;
            }
        }

        /// <summary>
        /// Recovery for an unreadable log. It deletes that log and every file in the card's Log
        /// folder. Then, under Index and Root, it removes each entry whose name is not the Number
        /// of a package listed in the card store, so only folders the store knows about remain.
        /// </summary>
        private void LogError(String logFilePath, Cards card, Store.IStore deviceStore)
        {
            IWelraRio.Instance(card.cardType).deleteFile(logFilePath);
            ArrayList files = IWelraRio.Instance(card.cardType).getFiles(Path.Combine(card.cardName, MELSATIA_LOG_FOLDER));
            if (files.Count > 0)
            {
                foreach (string file in files)
                {
                    IWelraRio.Instance(card.cardType).deleteFile(Path.Combine(Path.Combine(card.cardName, MELSATIA_LOG_FOLDER), file));
                }
            }
            Hashtable packages = new Hashtable(100);
            Package[] deviceData = deviceStore.getPackages();
            foreach (Package package in deviceData)
            {
                packages.Add(package.Number, null);
            }
            files = IWelraRio.Instance(card.cardType).getFiles(Path.Combine(card.cardName, MELSATIA_INDEX_FOLDER));
            if (files.Count > 0)
            {
                foreach (string file in files)
                {
                    if(!packages.Contains(file))
                    {
                        IWelraRio.Instance(card.cardType).removeDirectory(Path.Combine(Path.Combine(card.cardName, MELSATIA_INDEX_FOLDER), file));
                    }
                }
            }
            files = IWelraRio.Instance(card.cardType).getFiles(Path.Combine(card.cardName, MELSATIA_PAGE_FOLDER));
            if (files.Count > 0)
            {
                foreach (string file in files)
                {
                    if (!packages.Contains(file))
                    {
                        IWelraRio.Instance(card.cardType).removeDirectory(Path.Combine(Path.Combine(card.cardName, MELSATIA_PAGE_FOLDER), file));
                    }
                }
            }
        }
        
        //Method to get sorted top n elements
        private ArrayList topN(String numbers, ref int duplicateNumber)
        {
            // numbers is the comma-joined value that NameValueCollection.Get returns, with each
            // item in the form time=number. The part before the separator must parse as a long, or
            // long.Parse throws.
            String[] store = numbers.Split(",".ToCharArray(0, 1));
            ArrayList val = new ArrayList();
            String[] allPackNumber;
            foreach (String i in store)
            {
                allPackNumber = i.Split( DELIMINITER.ToCharArray(0,1));
                val.Add(long.Parse(allPackNumber[0]));
            }
            // Sorted in descending order, so the largest time, the newest package, comes first.
            val.Sort();
            val.Reverse();

            //Remove duplicate number
            int index = 0;
            // Adjacent equal times are dropped as a pair and counted. Example: times 30,20,20,10
            // are sorted to 30,20,20,10. At index 1 the two 20s are removed, leaving 30,10 with
            // duplicateNumber equal to 1. Three equal times lose two and keep one. The index does
            // not advance after a removal, so the next pair is compared in place.
            while (index < (val.Count) - 1)
            {
                //if first two files are duplicated (temprary installed), then need to remove both.
                if (((long)val[index]).Equals((long)val[index + 1]))
                {
                    val.RemoveAt(index);
                    val.RemoveAt(index);
                    duplicateNumber += 1;
                }
                else
                {
                    index++;
                }
            }

            // Maps each surviving time back to the package number of the first item with that
            // time. The result is therefore a list of package numbers, newest first.
            ArrayList copy = new ArrayList();
            for(int item=0; item<val.Count; item++)
            {
                foreach (String i in store)
                {
                    allPackNumber = i.Split(DELIMINITER.ToCharArray(0,1));
                    if (long.Parse(allPackNumber[0]).Equals((long)val[item]))
                    {
                        copy.Add(allPackNumber[1]);
                        break;
                    }
                }
            }
            return copy;
        }

        /// <summary>
        /// Removes every removePackages entry whose tag starts with SumCon. The keys are copied
        /// into an array first because a Hashtable cannot be changed while its key collection is
        /// being enumerated.
        /// </summary>
        private void UpdateRemovePackages(String SumCon)
        {
            String[] keyCopy = new String[removePackages.Count];

            removePackages.Keys.CopyTo(keyCopy, 0);
            foreach (String key in keyCopy)
            {
                if ((key!= null) && (key.StartsWith(SumCon)))
                {
                    removePackages.Remove(key);
                }
            }
        }

        //Checking the condition for store in client and card
        private bool checkCondition(Store.Package[] srcp, Store.Package[] targetp, Cards card, String subscriptionId)
        {
            // Fills addPackages, removePackages and repairPackages for one subscription on one
            // card; srcp are the client packages and targetp the card's. Packages are grouped by
            // contentType=summaryType=subscription. In each group the newest packages on either
            // side are kept or added, while older card packages stay in removePackages. The method
            // always returns true.
            NameValueCollection storeView = new NameValueCollection();
            addPackages = new Hashtable(100);

            removePackages = new Hashtable(100);
            repairPackages = new Hashtable(2);
            
            // srcStore and targetStore count packages per group on the client and on the card.
            // srcSpoofStore maps each full client tag to its Package. storeView gathers
            // time=number values from both sides under the group key.
            Hashtable srcStore = new Hashtable(100);
            Hashtable targetStore = new Hashtable(100);

            Hashtable srcSpoofStore = new Hashtable(100);

            //looks through all site store packages 
            foreach (Store.Package pack in srcp)
            {
                //build a concatenation of package contentType, summaryType, subscriptionId, and package number
                String concatPack = pack.ContentType.ToString() + DELIMINITER + pack.SummaryType.ToString() + DELIMINITER + pack.PackageSubscription + DELIMINITER + pack.Number;

                //build a concatenation of package contentType, summaryType and subscriptionId
                String concatSrc = pack.ContentType.ToString() + DELIMINITER + pack.SummaryType.ToString() + DELIMINITER + pack.PackageSubscription;
                
                //store each site package by its full tag
                srcSpoofStore.Add(concatPack, pack);
                
                //if current available master package is present in the above list 
                //increase the value/counter of available packages of SummaryType on site
                if (srcStore.Contains(concatSrc))
                    srcStore[concatSrc] = (int)srcStore[concatSrc] + 1;
                else
                    srcStore.Add(concatSrc, 1);
                
                // Client and card entries share one storeView key. A package held on both sides
                // with the same CreationTime therefore contributes that time twice, which topN
                // treats as a duplicate pair.
                storeView.Add(concatSrc, pack.CreationTime.ToString() + DELIMINITER + pack.Number);
            }
            
            // Card packages in a group the client lacks are skipped here, so this step never marks
            // them. Every other card package starts out in removePackages and is taken off only if
            // it is to be kept.
            if (targetp != null)
            {
                //looks through all device store packages 
                foreach (Store.Package pack in targetp)
                {
                    //build a concatenation of package type, subscriptionId, and package number
                    String concatTarpack = pack.ContentType.ToString() + DELIMINITER + pack.SummaryType.ToString() + DELIMINITER + pack.PackageSubscription + DELIMINITER + pack.Number;
                    //build a concatenation of package type, subscriptionId
                    String concatTargetStore = pack.ContentType.ToString() + DELIMINITER + pack.SummaryType.ToString() + DELIMINITER + pack.PackageSubscription;
                   
                    // if device package type found at site 
                    //if package type is not available on site dont need them on device
                    if (srcStore.Contains(concatTargetStore))
                    {
                        if (targetStore.Contains(concatTargetStore))
                        {
                            targetStore[concatTargetStore] = (int)targetStore[concatTargetStore] + 1;
                        }
                        else
                        {
                            targetStore.Add(concatTargetStore, 1);
                        }
                        storeView.Add(concatTargetStore, pack.CreationTime.ToString() + DELIMINITER + pack.Number);
                        removePackages.Add(concatTarpack, pack);

                    }
                }
            }
            
            //enumerate through types of package encountered at client
            IEnumerator keys = storeView.GetEnumerator();

            ArrayList allPackages = new ArrayList();
            // Example for group K: the client has A at time 3 and B at time 2, and the card has B
            // at 2 and C at 1. storeView[K] becomes 3=A,2=B,2=B,1=C, and topN returns A,C with one
            // duplicate. B is set aside and both counts fall from 2 to 1. A is not on the card, so
            // i is the client count 1, A is added, and C remains to be removed.
            while (keys.MoveNext())
            {
                // get package number at client for one type
                String keyZero = storeView.Get((string)keys.Current);
                
                //hold on package numbers at devices "of same type" in array "val"
                int duplicateNumber = 0;
                allPackages = topN(keyZero, ref duplicateNumber);
                
                // Packages found on both sides are set aside. Their tags leave srcSpoofStore and
                // removePackages, so they are neither copied nor deleted, and each group count
                // drops by one per tag. Tags are matched to the group with StartsWith on the group
                // key.
                if (duplicateNumber > 0)
                {
                    String[] keyOne = new String[srcSpoofStore.Count];
                    srcSpoofStore.Keys.CopyTo(keyOne, 0);

                    foreach (String one in keyOne)
                    {
                        if (removePackages.Contains(one) && (one.StartsWith((string)keys.Current)))
                        {
                            srcSpoofStore.Remove(one);
                            removePackages.Remove(one);
                            targetStore[(string)keys.Current] = (int)targetStore[(string)keys.Current] - 1;
                            srcStore[(string)keys.Current] = (int)srcStore[(string)keys.Current] - 1;
                        }
                    }
                }

               //determine amount of packages (i) that are at site

                int i;

                // If the newest remaining number belongs to a card package, the group keeps as
                // many packages as the card holds; otherwise it keeps as many as the client holds.
                // Either count already excludes the pairs set aside above.
                if ((allPackages != null) && (allPackages.Count > 0)
                    && (removePackages.Contains((string)keys.Current + DELIMINITER + allPackages[0].ToString())))
                {
                    // i equals number of device packages of same Type+subname
                    i = (int)targetStore[(String)keys.Current];
                }
                else
                {
                    //summary package type found at site but not at client

                    //if no package of same summary Type found at Device
                    //assigning i = no. of package at site of summaryType
                    i = (int)srcStore[(string)keys.Current];
                }

                // Walks the i newest remaining numbers. A client package already on the card is
                // kept by removing it from removePackages. A client package not on the card goes
                // into addPackages. A number the client lacks is a card package, and it is kept.
                // Anything older than the first i stays in removePackages.
                for (int index = 0; index < i; index++)
                {

                    String packNumber = (string)keys.Current + DELIMINITER + allPackages[index].ToString();

                    if (srcSpoofStore.Contains(packNumber))
                    {
                        //if  device package is not already in remove package list

                        if (removePackages.Contains(packNumber))
                        {
                            removePackages.Remove(packNumber);
                        }
                        else if (!addPackages.Contains(packNumber))
                        {
                            addPackages.Add(packNumber, srcSpoofStore[packNumber]);
                        }
                    }
                    else
                    {
                        // if package is not there in client then check if package is in removePackages (failed/removed package case)
                        // else ignore the device package
                        removePackages.Remove(packNumber);
                    }

                }
            } // while

            //packages left in started state are repaired or removed
            if (pLogTable != null)
            {
                // This handles packages an earlier run left half copied, meaning packages whose
                // last logged status is still Started.
                IDictionaryEnumerator enumerator = pLogTable.GetEnumerator();
                while (enumerator.MoveNext())
                {
                    String key = enumerator.Key as string;
                    String value = enumerator.Value as string;
                    // Substring(8) strips the eight-character Package= prefix, leaving a tag in
                    // the same form as the addPackages keys. If that package is about to be added,
                    // it moves to repairPackages. Otherwise, when it belongs to this subscription,
                    // a stub Package pointing at the card's Index and Root folders is queued for
                    // removal.
                    if (value.Equals("Started"))
                    {
                        //check if current package is already there in the add list or package was started

                        String numOnly = key.Substring(8);


                        if (addPackages.Contains(numOnly))
                        {
                            repairPackages.Add(numOnly, addPackages[numOnly]);
                            addPackages.Remove(numOnly);
                        }
                        else
                        {
                            String[] containt = new String[5];
                            // Splitting into at most five parts gives Package, contentType,
                            // summaryType, subscription and number, so index 3 is the subscription
                            // and index 4 is the package number.
                            containt = key.Split(DELIMINITER.ToCharArray(0, 1), 5);
                            if (containt[3] == subscriptionId)
                            {
                                Package st = new Package();
                                st.Number = containt[4];
                                st.IndexPath = Path.Combine(Path.Combine(card.cardName, MELSATIA_INDEX_FOLDER), containt[4]);
                                st.DataPath = Path.Combine(Path.Combine(card.cardName, MELSATIA_PAGE_FOLDER), containt[4]);
                                if (!removePackages.Contains(numOnly))
                                    removePackages.Add(numOnly, st);
                            }

                        }

                    }
                }
            }

            return true;
        }

        //Method to repair the partial installed package
        private bool repairPackage(Package srcp, Store.IStore targetStore, Cards card)
        {
            // Resumes a client package the log marks as Started. Pass 1 handles the index folder
            // and pass 2 the data folder, creating each card folder if it is missing. For each
            // file, fLogTable decides: no entry means a fresh copy, Completed means skip, and a
            // number is the byte offset from which piecefileCopy continues.
            int mode = 1;

            log.Info("Started to repair package...." + srcp.Number + "...on " + card.cardName);
            while (mode < 3)
            {
                DirectoryInfo srcPath;
                String tarPath;


                if (mode == 1)
                {
                    srcPath = new DirectoryInfo(srcp.IndexPath);

                    tarPath = Path.Combine(Path.Combine(card.cardName, MELSATIA_INDEX_FOLDER), srcp.Number);
                    if (!IWelraRio.Instance(card.cardType).fileExists(tarPath))
                    {
                        IWelraRio.Instance(card.cardType).mkDir(tarPath);
                    }
                } 
                else
                {
                    srcPath = new DirectoryInfo(srcp.DataPath);
                    tarPath = Path.Combine(Path.Combine(card.cardName, MELSATIA_PAGE_FOLDER), srcp.Number);
                    if (!IWelraRio.Instance(card.cardType).fileExists(tarPath))
                    {
                        IWelraRio.Instance(card.cardType).mkDir(tarPath);
                    }
                }

                FileInfo[] datafiles = srcPath.GetFiles();
                foreach (FileInfo datafile in datafiles)
                {
                    String logValue = (String)fLogTable[datafile.Name];
                    String targetPath = Path.Combine(tarPath, datafile.Name);
                    if (logValue == null)
                    {
                        log.Info("Started copying the file...." + datafile.FullName);
                        //full copy
                        if (datafile.Length < constFileSize)
                        {
                            fullfileCopy(datafile, targetPath, card);
                            storeSyncIncrEvent(datafile.Length);
                        }
                        else
                            piecefileCopy(datafile, targetPath, 0, card);
                        log.Info("Finished copying the file...." + datafile.FullName);
                    } 
                    else if (logValue.Equals("Completed"))
                    {
                        //no copy
                        log.Info("Didn't copy file....." + datafile.FullName);
                    }
                    else
                    {
                        //piece wise copy
                        log.Info("Started repairing file...." + datafile.FullName);
                        // The offset is the cumulative byte count that piecefileCopy logged after
                        // its last written chunk, for example 131072 after two full chunks.
                        piecefileCopy(datafile, targetPath, (int.Parse(logValue)), card);
                        log.Info("Finished repairing file...." + datafile.FullName);
                    }                  
                }

                ++mode;
            }

            ASCIIEncoding encode1 = new ASCIIEncoding();
            // This writes the same Package=...:Completed line that HandleAddRequest writes, so a
            // later checkLog sees this package as finished before it is added to the card store.
            byte[] data1 = encode1.GetBytes("Package=" + srcp.ContentType + DELIMINITER + srcp.SummaryType + DELIMINITER + srcp.PackageSubscription + DELIMINITER + srcp.Number + ":Completed" + "\r\n");
            IWelraRio.Instance(card.cardType).copyLog(data1, data1.Length);
            targetStore.addPackage(srcp);
            log.Info("Finished to repair package...." + srcp.Number + "...on " + card.cardName);
            return true;
        }

        //for copying the deviceStore
        private long repairgetsize(Store.Package srcp)
        {
            // Estimates the bytes of a partly copied package already on the card, judged only from
            // fLogTable. A Completed file counts in full, a numeric entry counts as that offset,
            // and a file with no entry counts as zero. Example: a 100000-byte file logged at 65536
            // plus a 2000-byte file logged Completed gives 67536. The keys are bare file names, so
            // a name that appears in both folders is looked up under one entry.
            long tsize=0;
            FileInfo[] datafiles;
            DirectoryInfo srcPath = new DirectoryInfo(srcp.DataPath);
            datafiles = srcPath.GetFiles();

            foreach (FileInfo datafile in datafiles)
            {
                String logValue = (String)fLogTable[datafile.Name];
                if (logValue != null)
                {
                    if (logValue.Equals("Completed"))
                    {
                        //no copy
                        tsize += datafile.Length;
                    }
                    else
                    {
                        tsize += long.Parse(logValue);
                    }
                }
            }
            srcPath = new DirectoryInfo(srcp.IndexPath);
            datafiles = srcPath.GetFiles();
            foreach (FileInfo datafile in datafiles)
            {
                String logValue = (String)fLogTable[datafile.Name];
                if (logValue != null)
                {
                    if (logValue.Equals("Completed"))
                    {
                        //no copy
                        tsize += datafile.Length;
                    } 
                    else
                    {
                        tsize += long.Parse(logValue);
                    }
                }
            }
            return tsize;
        }
        
        //size of a package on the client
        private long getPackagesize(Store.Package pac)
        {
            // The client-side size of a package is the size of its data folder plus the size of
            // its index folder.
            return Utils.GetFolderSize(pac.DataPath) + Utils.GetFolderSize(pac.IndexPath);
        }

        private long getdevicePackagesize(Store.Package[] pacs, Cards card)
        {
            // The card-side size comes from QuaraNix in a single call for the whole array.
            return QuaraNix.Instance().getPackageSize(pacs, card);
        }
        
        private void setsize(Package[] srcPackages)
        {
            // Raises storeSyncSizeEvent with the total client size of the subscription, and that
            // total minus what is still to be written. Example: 10 MB of client packages, 4 MB to
            // add and a 3 MB repair with 1 MB already on the card give 10 MB and 10 - 4 - 2 = 4
            // MB.
            long totalsize = 0;
            long deviceneedsize = 0;
            foreach (Store.Package package in srcPackages)
            {
                //Getting the recusive size
                long packsize = 0;
                packsize = getPackagesize(package);
                totalsize += packsize;
            }
            deviceneedsize = totalsize;
            //removing the ones that are less than level of sites
            IDictionaryEnumerator messages = addPackages.GetEnumerator();
            while (messages.MoveNext())
            {
                deviceneedsize -= getPackagesize((Package)messages.Value);
            }
            messages = repairPackages.GetEnumerator();
            while (messages.MoveNext())
            {
                Package package = (Package)messages.Value;
                deviceneedsize -= getPackagesize(package) - repairgetsize(package);
            }

            //Calling the event handler once the size is calculated
            storeSyncSizeEvent(totalsize, deviceneedsize);
        }
        
        private void addPackagestoDel(Store.IStore store)
        {
            // Adds to removePackages every card package whose subscription is no longer among the
            // card store's subscriptions, whichever subscription is being synced. Tags already
            // present are not added twice.
            log.Info("Creating a list of packages to delete for " + store.Id);
            Subscription[] subscriptions = store.getSubscriptions();
            Hashtable subs = new Hashtable(subscriptions.Length);
            Package[] alldevicePackages = store.getPackages();
            foreach (Subscription subscription in subscriptions)
            {
                subs.Add(subscription.Id, subscription);
            }
            foreach (Package package in alldevicePackages)
            {
                if (!subs.Contains(package.PackageSubscription))
                {
                    String Tag = package.ContentType + DELIMINITER + package.SummaryType + DELIMINITER + package.PackageSubscription + DELIMINITER + package.Number;
                    if (!removePackages.Contains(Tag))
                    {
                        removePackages.Add(Tag, package);
                    }
                    
                }
            }
            log.Info("Finished the list of packages to delete " + store.Id);
        }

        //Checking for the space of the library
        private bool CheckSpace(Cards card, Subscription subscriptions)
        {

            // for logging operations
            int num = 0;
            // Returns true when the card lacks room, which tells the caller to stop. Each call
            // appends one line to the local Sync.log, which is opened for append with shared read
            // and write access.
            FileStream LogFileSpace = new FileStream(LOCAL_MELSATIA_SYNC_LOG, FileMode.OpenOrCreate, FileAccess.Write, FileShare.ReadWrite);
            LogFileSpace.Seek(0, SeekOrigin.End);

            //Getting the total size needed to install
            long sizeNeeded = 0;
            long cardSize = 0;
            // Needed bytes are what repairs still lack, plus the full size of additions, minus the
            // card size of packages to be removed, plus a 1 MB reserve and 1 KB per repaired or
            // added package. Example: one 3 MB add, one repair with 2 MB left and 1 MB to remove
            // give 4 MB plus 1 MB plus 2 KB.
            IDictionaryEnumerator repairMessages = repairPackages.GetEnumerator();
            while (repairMessages.MoveNext())
            {
                // for logging operations later
                num++;

                Package pack = (Package)repairMessages.Value;
                sizeNeeded += getPackagesize(pack) - repairgetsize(pack);
            }
            IDictionaryEnumerator messages = addPackages.GetEnumerator();
            while (messages.MoveNext())
            {

                // for logging operations later
                num++;

                sizeNeeded += getPackagesize((Package)messages.Value);
            }

            Package[] tremove = new Package[removePackages.Count];
            int i = 0;

            IDictionaryEnumerator removemessage = removePackages.GetEnumerator();
            while (removemessage.MoveNext())
            {
                tremove[i] = (Package)removemessage.Value;
                i++;
            }
            if (tremove.Length != 0)
                //Subtracting the one that is about to be removed
                sizeNeeded -= getdevicePackagesize(tremove, card);

            if (num == 0)
                sizeNeeded += 1024 * 1024;
            else
                sizeNeeded += (1024 * 1024) + (num * 1024);   // else, for logging, we add 1Kb for each package
            
            
            //Getting the free available size
            CardInfo cardInfo = QuaraNix.Instance().GetCardInfo(card);
            cardSize = cardInfo.getFreeSpaceOnStorageInBytes();

            //Print to the Log file
            ASCIIEncoding encoding = new ASCIIEncoding();
            // A card reporting zero free and zero total space cannot be measured. In that case the
            // method logs a Started line and returns false, so the sync goes ahead.
            if ((cardSize == 0) && (cardInfo.getTotalSpaceOnStorageInBytes() == 0))
            {
                byte[] data = encoding.GetBytes("Started to Sync the Subscription " + subscriptions + " on card " + card.cardName + "\r\n");
                LogFileSpace.Write(data, 0, data.Length);
                LogFileSpace.Close();
                return false;
            } 
            else
            {
                

                if (sizeNeeded > cardSize)
                {
                    byte[] data = encoding.GetBytes("Unable to Sync the Subscription " + subscriptions + " on card " + card.cardName + "\r\n");
                    LogFileSpace.Write(data, 0, data.Length);

                } 
                else
                {
                    byte[] data = encoding.GetBytes("Started to Sync the Subscription " + subscriptions +
                     " on card " + card.cardName + "\r\n");   
                    LogFileSpace.Write(data, 0, data.Length);
                }
            }
            LogFileSpace.Close();
            // Before returning, the method has written a Started or Unable line that matches this
            // result.
            return (sizeNeeded > cardSize);
        }

        /// <summary>
        /// Method for repairing the common files between two install operation.
        /// </summary>
        /// <param name="SrcPackages">List of Packages in Source</param>
        /// <param name="TarPackages">List of Packages in Target</param>
        private void CopyIndexDeletionInfo(Package[] srcPackages, Package[] tarPackages, Cards card)
        {
            // For each package with the same Number on the client and the card, every client index
            // file matching *.del is deleted on the card and copied again into the card package's
            // index folder. This runs before the space check, so it happens even when the sync
            // then stops for lack of space. A null card list means there is nothing to do.
            log.Info("Started deleting the extra index file on" + card.cardName);
            if (tarPackages == null)
                return;
            foreach (Package src in srcPackages)
            {
                foreach (Package tar in tarPackages)
                {
                    if (src.Number == tar.Number)
                    {
                        DirectoryInfo srcPath = new DirectoryInfo(src.IndexPath);
                        FileInfo[] allFiles = srcPath.GetFiles(LUCENE_MELSATIA_INDEX_DEL_EXT);
                        foreach (FileInfo file in allFiles)
                        {
                            //deleting the index file 
                            IWelraRio.Instance(card.cardType).deleteFile(Path.Combine(tar.IndexPath, file.Name));
                            //copy to the device
                            IWelraRio.Instance(card.cardType).copyFile(file.FullName, Path.Combine(tar.IndexPath, file.Name));
                        }
                    }
                } 
            }
            log.Info("Finished deleting the extra index file on" + card.cardName);
        }
        
        //Perform necessary actions for an install request
        private bool HandleAddRequest(Store.IStore srcStore, Store.IStore targetStore, Store.Cards card, String subId, String subName)
        {
            // Handles one add request for one card. Each early exit raises storeSyncDisappearEvent
            // when the queue is empty and returns false. The exits are: a removable card when
            // isWelraRio is false, an unknown subscription, a subscription not tied to srcStore,
            // no client packages, or nothing to add, repair or remove.
            log.Info("Received.... add request for the card " + card.cardName + " for the subscription ID..." + subId);
            if (card.cardType == CardType.RemovableCard && !WelraRio.Instance.isWelraRio())
            {
                if (syncSub.Count == 0 && storeSyncDisappearEvent != null)
                {
                    //Raise the disappear event after the last install is 
                    storeSyncDisappearEvent();
                }
                log.Info("The device is not a melsatia device. Hence returning.");
                return false;
            }
            
            Subscription subscription = StoreManager.Instance.GetSubscription(subId);
            if (subscription == null)
            {
                if (syncSub.Count == 0 && storeSyncDisappearEvent != null)
                {
                    //Raise the disappear event after the last install is 
                    storeSyncDisappearEvent();
                }
                log.Info("Unable to get the subscription object. Hence returning.");
                return false;
            }
            bool test = false;
            Store.IStore[] stores = StoreManager.Instance.GetStoresBySubscription(subscription.Id);
            foreach (Store.IStore store in stores)
            {
                if (store.Id == srcStore.Id)
                {
                    test = true;
                    break;
                }
            }

            if (!test)
            {                
                if (syncSub.Count == 0 && storeSyncDisappearEvent != null)
                {
                    //Raise the disappear event after the last install is 
                    storeSyncDisappearEvent();
                }
                log.Info("Unable to associate a store " + srcStore.Id + ". Hence returning.");
                return false;
            }

            //Get the packages corresponding to the subscription
            
            Package[] srcPackages = StoreManager.Instance.GetPackages(subscription.Id);
            Package[] tarPackages = targetStore.getPackagesBySubscription(subscription.Id);
            
            if ((srcPackages == null) || (srcPackages.Length == 0))
            {
                if (syncSub.Count == 0 && storeSyncDisappearEvent != null)
                {
                    //Raise the disappear event after the last install is 
                    storeSyncDisappearEvent();
                }
                log.Info("The src packages are not available for the subscription " + subscription.Id + ". Hence returning.");
                return false;
            }
            
            // The order matters. checkCondition rebuilds the three tables, then addPackagestoDel
            // adds orphaned card packages to removePackages. Only after that can the emptiness
            // test and the space check see the full work list.
            checkCondition(srcPackages, tarPackages, card, subscription.Id);
            addPackagestoDel(targetStore);
            CopyIndexDeletionInfo(srcPackages, tarPackages, card);
            //Check if the lists are empty, if so return false;
            if (addPackages.Count == 0 && repairPackages.Count == 0 && removePackages.Count == 0)
            {
                if (syncSub.Count == 0 && storeSyncDisappearEvent != null)
                {
                    //Raise the disappear event after the last install is 
                    storeSyncDisappearEvent();
                }
                log.Info("No packages for modification for card " + card.cardName + " and subscription " + subscription.Id);
                return false;
            }
            else
            {
                //Call the function to check the space
                if (CheckSpace(card, subscription))
                {
                    if (storeSyncOutOfSpaceEvent != null)
                    {
                        storeSyncOutOfSpaceEvent(subscription.Name);
                    }
                    log.Info("Not enough space on card " + card.cardName + " and subscription " + subscription.Id);
                    // Running out of space drops every queued request, not only this one, so
                    // nothing further runs until new requests are queued.
                    lock (syncSub)
                    {
                        syncSub.Clear();
                        subscriptionList.Clear();
                    }
                    return false;
                }
                else
                {
                    
                    // Listeners hear that the sync started only after the space check has passed,
                    // and setsize reports the sizes right after.
                    if (storeSyncStartedEvent != null)
                    {
                        storeSyncStartedEvent(card);
                        log.Info("Started syncing on the card " + card.cardName + " for the subscription.." + subscription.Name);
                    }
                    setsize(srcPackages);
                    // LastUpdatedTime is reset and saved to the card store before any deletion.
                    // The client's copy of the subscription is written to the card again only
                    // after every add has finished, so a run that stops in between leaves the card
                    // with the reset value.
                    subscription.LastUpdatedTime = DateTime.MinValue;
                    targetStore.UpdateSubscription(subscription);
                    log.Info("Started deleting on the card " + card.cardName + " for the subscription.." + subscription.Name);
                    // Deletion runs before repair and add. A failed deletion throws, and the
                    // worker catches that as a sync error.
                    if (!DeletePackagesFromDevice(targetStore, card, subscription.Name))
                    {
                        throw new Exception("Sync Deletion failed");
                    }
                    log.Info("Completed deleting on the card " + card.cardName + " for the subscription.." + subscription.Name);
               
                    //Enumerate the repair, add and remove to install
                    IDictionaryEnumerator enumerator;
                    
                    enumerator = repairPackages.GetEnumerator();
                    while (enumerator.MoveNext())
                    {
                        log.Info("Repairing package: " + enumerator.Key.ToString() + " on card: " + card.cardName);
                        repairPackage((Package)enumerator.Value, targetStore, card);
                    }
                    log.Info("Completed repairing on the card " + card.cardName + " for the subscription.." + subscription.Name);

                    enumerator = addPackages.GetEnumerator();
                    // This loop also ends at the first entry whose value is null.
                    while (enumerator.MoveNext() && enumerator.Value != null)
                    {
                        log.Info("Adding package: " + enumerator.Key.ToString() + " on card: " + card.cardName);

                        Package package = (Package)enumerator.Value;
                        
                        ASCIIEncoding encode = new ASCIIEncoding();
                        // A Started line and the creation time are logged before any file is
                        // copied. If the run breaks off before the Completed line, the next
                        // checkLog finds Started as the last status, and checkCondition turns the
                        // package into a repair.
                        byte[] data = encode.GetBytes("Package=" + package.ContentType + DELIMINITER + package.SummaryType + DELIMINITER + package.PackageSubscription + DELIMINITER + package.Number + ":Started" + "\r\n");
                        IWelraRio.Instance(card.cardType).copyLog(data, data.Length); 
                        data = encode.GetBytes("CreationTime:" + package.CreationTime + "\r\n");
                        IWelraRio.Instance(card.cardType).copyLog(data, data.Length);
                        
                        log.Info("Started copying index on the " + card.cardName + " for the package " + package.Number);
                        // A stop request ends the request with false before the package is added
                        // to the card store or marked Completed.
                        if (!copyIndex(package, card) || ExitProcess)
                            return false;
                        log.Info("Completed copying index on the " + card.cardName + " for the package " + package.Number);
                        
                        log.Info("Started copying data on the " + card.cardName + " for the package " + package.Number);
                        if (!copyData(package, card) || ExitProcess)
                            return false;
                        log.Info("Completed copying data on the " + card.cardName + " for the package " + package.Number);

                        targetStore.addPackage(package);
                        data = encode.GetBytes("Package=" + package.ContentType + DELIMINITER + package.SummaryType + DELIMINITER + package.PackageSubscription + DELIMINITER + package.Number + ":Completed" + "\r\n");
                        IWelraRio.Instance(card.cardType).copyLog(data, data.Length);
                    }

                    log.Info("Completed adding on the card " + card.cardName + " for the subscription.." + subscription.Name);
                    targetStore.UpdateSubscription(Store.StoreManager.Instance.GetSubscription(subscription.Id));
                    
                    // Asks QuaraNix to reload packages, but the result is only logged.
                    // storeSyncDoneEvent receives the number of requests still queued.
                    bool done = QuaraNix.Instance().reloadPackages();
                    log.Info("Reload request: " + (done ? "PASS" : "FAIL"));
                    if(storeSyncDoneEvent != null)
                    {
                        storeSyncDoneEvent(syncSub.Count);
                    }
                    return true;
                }
            }
        }

        /// <summary>
        /// Perform necessary actions for an uninstall request
        /// </summary>
        private bool HandleDeleteRequest(Store.IStore targetStore, Store.Cards card, String subId, string subName)
        {
            //packages of the subscription on the card
            Package[] packages = targetStore.getPackagesBySubscription(subId);

            // Having no packages of the subscription on the card counts as success.
            if (packages == null || packages.Length < 1)
            {
                if (syncSub.Count == 0 && storeSyncDisappearEvent != null)
                {
                    //Raise the disappear event after the last install is 
                    storeSyncDisappearEvent();
                }
                return true;
            }

            // Replaces removePackages with exactly this subscription's card packages, keyed by the
            // usual tag.
            removePackages = new Hashtable(packages.Length);
            for (int i = 0; i < packages.Length; i++)
            {
                String tag = packages[i].ContentType + DELIMINITER + packages[i].SummaryType + DELIMINITER + packages[i].PackageSubscription + DELIMINITER + packages[i].Number;
                removePackages.Add(tag, packages[i]);
            }

            //Call the init event for deletion
            if (storeSyncDeleteStartedEvent != null)
            {
                storeSyncDeleteStartedEvent(subName, card);
            }

            bool done = DeletePackagesFromDevice(targetStore, card, subName);
            
            if (storeSyncDeleteCompletedEvent != null)
            {
                // The result is checked against card presence only when a delete-completed handler
                // is registered. A card that has vanished turns success into failure. A failure
                // drops every queued request before the handler receives the result and the
                // remaining queue length.
                if (done && (!WelraRio.Instance.getStorageCards().IsMelsatiaCardPresent(card)))
                {
                    done = false;
                }
                if (!done)
                {
                    lock (syncSub)
                    {
                        subscriptionList.Clear();
                        //if its delete only, then clear the queu else raise the event
                        syncSub.Clear();
                    }
                }
                storeSyncDeleteCompletedEvent(done, syncSub.Count, card);
            }

            return done;
        }
         
        //Function that deletes all the packages that need to be removed from the device
        private bool DeletePackagesFromDevice(Store.IStore targetStore, Store.Cards card, String subName)
        {
            // Deletes in two passes over removePackages. The first pass removes each package from
            // the card store and copies the empty marker file into its index and data folders. The
            // second pass deletes the folders through QuaraNix on a removable card when isWelraRio
            // is true, and with removeDirectory otherwise or when QuaraNix reports failure. Any
            // exception gives false; an empty table gives true.
            if (removePackages.Count > 0)
            {
                try
                {
                    // The local marker file is created once as an empty file, and any failure to
                    // create it is ignored.
                    if (!File.Exists(LOCAL_MELSATIA_SYNC_DELETEME))
                    {
                        FileStream fs = null;
                        try
                        {
                            fs = File.Create(LOCAL_MELSATIA_SYNC_DELETEME);
                            fs.Close();
                        }
                        catch { }
                    }
                    IDictionaryEnumerator enumerator = removePackages.GetEnumerator();
                   
                    while (enumerator.MoveNext() && enumerator.Value != null)
                    {
                        log.Info("Deleting package entry from store.xml: " + enumerator.Key.ToString() + " on card: " + card.cardName);
                        
                        Package packi = (Package)enumerator.Value;
                        targetStore.deletePackage(packi);
                        IWelraRio.Instance(card.cardType).copyFile(LOCAL_MELSATIA_SYNC_DELETEME, Path.Combine(packi.IndexPath, DELETEME));
                        IWelraRio.Instance(card.cardType).copyFile(LOCAL_MELSATIA_SYNC_DELETEME, Path.Combine(packi.DataPath, DELETEME));
                    }

                    // The reload runs between the two passes: after the store entries are gone and
                    // before the folders are removed.
                    if (card.cardType == CardType.RemovableCard && WelraRio.Instance.isWelraRio())
                    {
                        log.Info("Reloading packages on device");
                        bool done = QuaraNix.Instance().reloadPackages();
                        log.Info("Reload request: " + (done ? "PASS" : "FAIL"));
                    }

                    enumerator = removePackages.GetEnumerator();
                    while (enumerator.MoveNext() && enumerator.Value != null)
                    {
                        log.Info("Actually deleting package: " + enumerator.Key.ToString() + " on card: " + card.cardName);
                        bool deleted = false;

                        if (card.cardType == CardType.RemovableCard && WelraRio.Instance.isWelraRio())
                        {
                            deleted = QuaraNix.Instance().deletePackages((Package)enumerator.Value);
                            log.Info("Delete request: " + (deleted ? "PASS" : "FAIL"));
                        }

                        if (!deleted)
                        {
                            //Delete the folders of the respective packages
                            deletePackage((Package)enumerator.Value, card);
                        }
                    }
                }
                catch (System.Exception e)
                {
                    log.Error("Error occured deleting package: ", e);
                    return false;
                }
                return true;
            }
            return true;
        }
        
        //Check the mode of sync for sending mode
        private bool SyncStore(Store.IStore srcStore, Store.IStore targetStore, Store.Cards card, SyncRequest request)
        {
            // Dispatches on request.mode. For Unsubscribe, the subscription is fetched before the
            // delete and then removed from the card store. The client-side DeleteSubscription
            // happens later, in the worker's finally block. An unknown mode is logged and gives
            // false.
            bool status = false;
            if (request.mode == SyncOperation.Add)
            {
                status = HandleAddRequest(srcStore, targetStore, card, request.subscriptionId, request.subscriptionName);
            }
            else if (request.mode == SyncOperation.Delete)
            {
                status = HandleDeleteRequest(targetStore, card, request.subscriptionId, request.subscriptionName);
            }
            else if (request.mode == SyncOperation.Unsubscribe)
            {
                Melsatia.Subscriptions.Subscription subscription = StoreManager.Instance.GetSubscription(request.subscriptionId);
                status = HandleDeleteRequest(targetStore, card, request.subscriptionId, request.subscriptionName);
                targetStore.removeSubscription(subscription);
            }
            else
            {
                log.Error("Invalid sync request mode");
            }

            return status;
        }
            
        //This function performs allthe sync in the device
        void SyncThread()
        {
            // Worker loop that takes one request at a time. For each card the request names, or
            // every card when request.card is null, it reads the log, runs SyncStore and deletes
            // the log. Any exception ends the request with Error status, drops the whole queue and
            // raises storeSyncExceptionEvent. The finally block closes the card files, finishes an
            // unsubscribe on the client and sends a status message.
            while (!ExitProcess)
            {
                Cards card = null;
                SyncRequest request = null;
                try
                {
                    currentSync.Reset();
                    lock (syncSub)
                    {
                        if (syncSub.Count != 0)
                        {
                            request = syncSub.Dequeue() as SyncRequest;
                        }
                    }
                    
                    // When nothing is queued, the loop raises the disappear event and sleeps until
                    // SyncSubscription or StopSyncManager sets syncSignal. The continue still runs
                    // the finally block.
                    if (request == null)
                    {
                        try
                        {
                            if (storeSyncDisappearEvent !=  null)
                            {
                                storeSyncDisappearEvent();
                            }
                        }
                        catch {}
                        syncSignal.WaitOne();
                        continue;
                    }

                    // A request leaves subscriptionList only once it has been dequeued, so an
                    // equal request can be queued again while this one runs.
                    lock (syncSub)
                    {
                        subscriptionList.Remove(request);
                    }

                    // Requests without a subscription id are logged and skipped.
                    if (request.subscriptionId == null)
                    {
                        log.Error("Null subscription id in SYNC request is not supported");
                        continue;
                    }

                    currentSync.subscriptionId = request.subscriptionId;
                    currentSync.operation = request.mode;
                    currentSync.card = request.card;

                    //We are trying to sync
                    currentSync.status = Utils.UIStatus.Active;
                    log.Info("Started synchronization. Current request = SubId: " + request.subscriptionId + " Card: " + ((request.card != null )? request.card.cardName: "All") + " Operation: " + (request.mode == SyncOperation.Add? "Add": "Delete"));
                    Hashtable deviceStores = GetDeviceStores(request.card);
                    IDictionaryEnumerator enumerator = deviceStores.GetEnumerator();
                    while (enumerator.MoveNext())
                    {
                        //Get the Store
                        card = enumerator.Key as Cards;
                        Store.IStore deviceStore = deviceStores[card] as Store.IStore;
                        // The variable names run opposite to SyncStore's parameters. The client
                        // store, called targetStore here, is passed as srcStore, and the card
                        // store is passed as targetStore.
                        Store.IStore targetStore = StoreManager.Instance.GetStore(deviceStore.Id);

                        currentSync.card = card;
                        currentSync.storeId = deviceStore.Id;
                        currentSync.status = Utils.UIStatus.Processing;
                        currentSync.SyncStarted(DateTime.UtcNow.Ticks, request.subscriptionName);
                        
                        // Cards whose store Id the client does not know are passed over. checkLog
                        // runs while OpenLogFile's arguments are being evaluated, so the previous
                        // log is read into the tables before the same file is opened for writing.
                        // getLogFile also creates the Log folder if it is missing.
                        if (targetStore != null)
                        {
                            //Write the log file
                            IWelraRio.Instance(card.cardType).OpenLogFile(Path.Combine(card.cardName, getLogFile(request.subscriptionId, card)), checkLog(Path.Combine(card.cardName, getLogFile(request.subscriptionId, card)), card, deviceStore));
                            if (storeSyncSubscriptionEvent != null)
                            {
                                storeSyncSubscriptionEvent(request.subscriptionName, card.cardName);
                            }

                            bool done = SyncStore(targetStore, deviceStore, card, request);
                            currentSync.SyncDone(DateTime.UtcNow.Ticks, done);
                            //Close the log files
                            IWelraRio.Instance(card.cardType).CloseLogFile();
                            // The log is deleted only after SyncStore returns. An exception skips
                            // this line, leaving the log on the card for the next run's checkLog.
                            IWelraRio.Instance(card.cardType).deleteFile(Path.Combine(card.cardName, getLogFile(request.subscriptionId, card)));
                        }
                        currentSync.status = Utils.UIStatus.Done;
                    }
                }
                catch (Exception e)
                {
                    currentSync.status = Utils.UIStatus.Error;
                    currentSync.SyncDone(DateTime.UtcNow.Ticks, false);
                    // An error drops all pending requests, not only the failing one.
                    lock (syncSub)
                    {
                        subscriptionList.Clear();
                        syncSub.Clear();
                    }
                    try
                    {
                        if (storeSyncExceptionEvent != null && card != null)
                        {
                            storeSyncExceptionEvent(card.cardType);
                        }
                    }
                    catch {}
                    try
                    {
                        log.Error("Error happened while synchronization", e);
                    }
                    catch {}
                }
                finally
                {
                    try
                    {
                        //Closing the sync file and log file
                        if (card != null)
                        {
                            IWelraRio.Instance(card.cardType).CloseFile();
                            IWelraRio.Instance(card.cardType).CloseLogFile();
                        }
                    }
                    catch {}

                    try
                    {
                        // For Unsubscribe, the client's subscription is deleted even when the
                        // request failed, because this code sits in the finally block.
                        if (request != null && (request.mode== SyncOperation.Unsubscribe))
                        {
                            StoreManager.Instance.DeleteSubscription(request.subscriptionId);
                        }
                    }
                    catch {}
                    try
                    {
                        // This runs on every pass, idle ones included, so listeners get a status
                        // message each time the worker wakes.
                        SyncMsg syncMsg = currentSync.GetSyncMessage();
                        Send(syncMsg);
                    }
                    catch {}
                    try
                    {
                        if (request != null)
                        {
                            log.Info("Finished synchronization for " + request.subscriptionId);
                        }
                    }catch{}
                }
            }

            if (ExitProcess)
            {
                // Reached only once ExitProcess is set. Setting ExitSignal releases the wait in
                // StopSyncManager.
                ExitSignal.Set();
            }
        }

        //Called for Automatic sync
        public override void SyncSubscription(SyncRequest request)
        {
            // Queues the request unless subscriptionList already contains it, as judged by
            // Contains, and then wakes the worker. Requests arrive here from the update managers'
            // events, from updateStore and from outside callers.
            lock (syncSub)
            {
                log.Info("Received request to synchronize " + request.subscriptionId);
                if (!subscriptionList.Contains(request))
                {
                    log.Info(String.Format("This {0} id is not in queue.", request.subscriptionId));
                    subscriptionList.Add(request);
                    syncSub.Enqueue(request);
                    syncSignal.Set();
                }
                else
                {
                    log.Info("Already in sync queue. Ignoring.");
                }
            }
        }

       	//function which import the subscriptions into the client
        public override void importSubscription(Store.IStore srcStore , Store.IStore targetStore)
        {
            // Makes the client store's subscription list match the card's. Card subscriptions are
            // added to srcStore with LastUpdatedTime reset, client subscriptions the card lacks
            // are removed, and a null card list removes all of them.
            Subscription[] srcSubscript = srcStore.getSubscriptions();
            Subscription[] tarSubscript = targetStore.getSubscriptions();
            if (tarSubscript == null)
            {
                if (srcSubscript != null)
                    foreach (Subscription subscription in srcSubscript)
                    {
                        srcStore.removeSubscription(subscription);
                    }
                return;
            }
            
            
            foreach (Subscription subscription in tarSubscript)
            {
                subscription.LastUpdatedTime = DateTime.MinValue;
                subscription.CreatedOn = DateTime.Now;
                if (subscription.Type == Subscription.SubscriptionType.AriaBrainer)
                {
                    subscription.Size = 0;
                }
                srcStore.addSubscription(subscription);
                              
            }
            //delete the subscription in the source store which are not there in the target store.
            bool dNeeded = false;
            if (srcSubscript != null)
            {
                foreach (Subscription srcSub in srcSubscript)
                {
                    dNeeded = true;
                    foreach (Subscription tarSub in tarSubscript)
                    {
                        if (tarSub.Id == srcSub.Id)
                        {
                            dNeeded = false;
                            break;
                        }
                    }
                    if (dNeeded)
                    {
                        srcStore.removeSubscription(srcSub);
                    }
                }
            }
            
        }

        //Function that updates the store and queues its subscriptions for sync
        protected override bool updateStore(Store.IStore srcStore, Store.IStore targetStore, Store.Cards card)
        {
            //Copy the device profile
            copyDeviceProfile(targetStore.Id, card);
            
            // The profile copy above looks the store up by the card store's Id, which Sync only
            // passes for stores the client holds under that Id. After the subscriptions are
            // aligned, every client subscription of the store gets an Add request for this card.
            // The copying itself happens later, on the worker thread.
            importSubscription(srcStore, targetStore);
            Subscription[] subscriptions= StoreManager.Instance.GetSubscriptions(srcStore.Id);
            foreach( Subscription subscription in subscriptions)
            {
                //Convert and Store the Subscription Object in the Queue
                SyncRequest request = new SyncRequest(subscription.Id, subscription.Name, card, SyncOperation.Add);
                SyncSubscription(request);
            }
            
            return true;
        }
        
        //Function that deletes the packages
        private void deletePackage(Store.Package package, Store.Cards card)
        {
            // Removes the package's index and data folders. If the device behind a removable card
            // is no longer connected afterwards, it throws, and DeletePackagesFromDevice turns
            // that into false.
            IWelraRio.Instance(card.cardType).removeDirectory(package.IndexPath);
            IWelraRio.Instance(card.cardType).removeDirectory(package.DataPath);
            if (card.cardType == CardType.RemovableCard && (!WelraRio.Instance.isDeviceConnected()))
            {
                throw new Exception("Unable to delete package");
            }
        }

        //Delete all the stores in the device
        public override void deleteAllStores()
        {
            // Calls deleteStore for each card. An error on one card is ignored so the others are
            // still tried, and an error while listing cards is ignored too.
            try
            {
                Hashtable StoreTable = checkDeviceStores();
                IDictionaryEnumerator enumerator = StoreTable.GetEnumerator();
                while (enumerator.MoveNext() )
                {
                    Cards card = enumerator.Key as Cards;
                    Store.IStore deviceStore = StoreTable[card] as Store.IStore;
                    try
                    {
                        deleteStore(card, deviceStore);
                    } 
                    catch (Exception)
                    { 
                    }
                }  
            }
            catch (Exception)
            {
              
            }
        }
        
        //Delete a particular store in the device
        public override void deleteStore(Cards card, Store.IStore targetStore)
        {

            // Deleting store.xml comes first and must succeed; otherwise an exception is thrown
            // and nothing else is touched. After that, the reload and the removal of the whole
            // Melsatia folder run with errors ignored.
            if (card.cardType == CardType.RemovableCard && (!WelraRio.Instance.isDeviceConnected()))
            {
                throw new System.Exception("No connected device.");
            }
            if (
                !IWelraRio.Instance(
                    card.cardType).deleteFile(Path.Combine(Path.Combine(card.cardName, MELSATIA_ROOT_FOLDER), "store.xml")))
            {
                throw new System.Exception("No connected device, or Card is write Protected.");
            }

            try
            {
                if (card.cardType == CardType.RemovableCard && WelraRio.Instance.isWelraRio())
                {
                    bool done = QuaraNix.Instance().reloadPackages();
                    log.Info("Reload request: " + (done ? "PASS" : "FAIL"));
                }
                IWelraRio.Instance(card.cardType).removeDirectory(Path.Combine(card.cardName, MELSATIA_ROOT_FOLDER));
            }
            catch (Exception)
            { 
            }
        }

        //copying the device profile
        private bool copyDeviceProfile(Guid ID, Cards card)
        {
            // Copies the client store's profile folder, created empty if it is missing,
            // recursively into DeviceProfile on the card. GetStore must find ID, or reading
            // ProfilePath throws a NullReferenceException.
            String targetDeviceProfilePath = StoreManager.Instance.GetStore(ID).ProfilePath;
            
            
            DirectoryInfo dir;
            dir = new DirectoryInfo(targetDeviceProfilePath);
            if (!dir.Exists)
            {
                Directory.CreateDirectory(targetDeviceProfilePath);
            }
            String tarPath = Path.Combine(card.cardName, MELSATIA_USERPROFILE_FOLDER);
            //This will copy all the contents recursivley in the folder
            IWelraRio.Instance(card.cardType).copyFileRecursivelyFrom(targetDeviceProfilePath, tarPath);
            return true;
        }
               
        //Copying the data between the deviceStore and the library
        private bool copyData(Store.Package srcpackage, Store.Cards card)
        {

            // Rebuilds the card's Root folder for the package from scratch, then copies each
            // client data file: files under 65536 bytes in one call, larger ones in chunks. A stop
            // request returns false before the next file, and a write failure throws from the copy
            // helpers.
            String tarpath = Path.Combine(Path.Combine(card.cardName, MELSATIA_PAGE_FOLDER), srcpackage.Number.ToString());

            IWelraRio.Instance(card.cardType).removeDirectory(tarpath);
            IWelraRio.Instance(card.cardType).mkDir(tarpath);
            DirectoryInfo srcfile = new DirectoryInfo(srcpackage.DataPath);
            FileInfo[] datafiles = srcfile.GetFiles();

            foreach (FileInfo datafile in datafiles)
            {
                log.Info("Started copying the file " + datafile.FullName + " and value of ExitProcess is " + ExitProcess);
                if (ExitProcess)
                    return false;
                if (datafile.Length < constFileSize)
                {
                    fullfileCopy(datafile, Path.Combine(tarpath, datafile.Name), card);
                    storeSyncIncrEvent(datafile.Length);
                }
                else
                    piecefileCopy(datafile, Path.Combine(tarpath, datafile.Name), 0,card);
            }
            return true;
        }

        //Copying piecewise  
        private bool piecefileCopy(FileInfo f, String path,long pos,Cards card)
        {
            // Copies a file in 65536-byte chunks starting at pos, logging the cumulative offset
            // after every chunk so an interrupted copy can resume. Example: a 150000-byte file
            // copied from 0 writes chunks of 65536, 65536 and 18928 bytes, logs 65536, 131072 and
            // 150000, then logs Completed. A pos of 0 deletes the card file first; a nonzero pos
            // keeps it and opens it at pos.
            if (pos == 0)
                IWelraRio.Instance(card.cardType).deleteFile(path);
  
            FileStream file = new FileStream(f.FullName, FileMode.Open, FileAccess.Read);
            ASCIIEncoding enc = new ASCIIEncoding();
            int end = (int)pos;
            byte[] data;
            byte[] point = new byte[constFileSize];
            IWelraRio.Instance(card.cardType).OpenFile(path, pos);
            file.Seek(pos, SeekOrigin.Begin);
            int cnt = file.Read(point, 0, point.Length);
            while (cnt > 0)
            {
                if (ExitProcess)
                    return false;
                end = end + cnt;
                if (!IWelraRio.Instance(card.cardType).copyBytes(point, cnt))
                    throw new System.Exception("Unable to write the file");
                data = enc.GetBytes(f.Name + ":" + end + "\r\n");
                IWelraRio.Instance(card.cardType).copyLog(data, data.Length);
                cnt = file.Read(point, 0, point.Length);
                // storeSyncIncrEvent receives the size of the chunk just read, which is written on
                // the next pass of the loop.
                storeSyncIncrEvent(cnt);
            }
            file.Close();
            data = enc.GetBytes(f.Name + ":Completed\r\n");
            IWelraRio.Instance(card.cardType).copyLog(data, data.Length);
            IWelraRio.Instance(card.cardType).CloseFile();

            return true;

        }
        
        //Copying data directly 
        private bool fullfileCopy(FileInfo f, String path, Cards card)
        {
            // Replaces the card file in one copyFile call and logs Completed. A failed copy throws
            // rather than returning false.
            if (ExitProcess)
                return false;
            IWelraRio.Instance(card.cardType).deleteFile(path);
            if (!IWelraRio.Instance(card.cardType).copyFile(f.FullName, path))
                throw new System.Exception("Error Writing the file");
            ASCIIEncoding enc = new ASCIIEncoding();
            byte[] data = enc.GetBytes(f.Name + ":Completed\r\n");
            IWelraRio.Instance(card.cardType).copyLog(data, data.Length);
            return true;
        }
        
        //Copying the index files
        private bool copyIndex(Store.Package srcpackage, Store.Cards card)
        {

            // Works the same way as copyData, but on the package's Index folder and the client
            // IndexPath.
            String tarpath = Path.Combine(Path.Combine(card.cardName, MELSATIA_INDEX_FOLDER), srcpackage.Number.ToString());

            IWelraRio.Instance(card.cardType).removeDirectory(tarpath);
            IWelraRio.Instance(card.cardType).mkDir(tarpath);
            DirectoryInfo srcfile = new DirectoryInfo(srcpackage.IndexPath);
            FileInfo[] datafiles = srcfile.GetFiles();


            foreach (FileInfo datafile in datafiles)
            {
                log.Info("Started copying the file " + datafile.FullName + " and value of ExitProcess is " + ExitProcess);
                if (ExitProcess)
                    return false;
                if (datafile.Length < constFileSize)
                {
                    fullfileCopy(datafile, Path.Combine(tarpath, datafile.Name), card);
                    storeSyncIncrEvent(datafile.Length);
                }
                else
                    piecefileCopy(datafile, Path.Combine(tarpath, datafile.Name), 0, card);
            }
            return true;
        }

        //Create a log file if there is a missing one
        private String getLogFile(String subscriptionId, Cards card)
        {
            // Makes sure the card's Log folder exists and returns the log path relative to the
            // card: the Log folder joined with the subscription id, giving one log per
            // subscription.
            String logFilePath = Path.Combine(card.cardName, MELSATIA_LOG_FOLDER);
            if (!IWelraRio.Instance(card.cardType).fileExists(logFilePath))
            {
                IWelraRio.Instance(card.cardType).mkDir(Path.Combine(card.cardName, MELSATIA_LOG_FOLDER));
            }
            return Path.Combine(MELSATIA_LOG_FOLDER, subscriptionId);
        }

        /// <summary>
        /// Creates a Melsatia store in a WindowsMobile device.
        /// </summary>
        /// <param name="card">StorageCard of the StorageCard on the device.</param>
        /// <param name="store">Store from the client machine.</param>
        /// <returns>True if successfully creates Melsatia directory structure and writes Store information 
        ///     to store.xml.  Otherwise returns False.
        /// </returns>
        public override bool MakeMelsatiaStore(Cards card, Store.IStore store)
        {
            // Rebuilds the card's store. deleteStore wipes any old one, the five folders are
            // created, and store.xml is written locally and then copied to the card. Any
            // exception, including one thrown by deleteStore, gives false.
            try
            {
                deleteStore(card, store);
                IWelraRio.Instance(card.cardType).mkDir(Path.Combine(card.cardName, MELSATIA_ROOT_FOLDER));
                IWelraRio.Instance(card.cardType).mkDir(Path.Combine(card.cardName, MELSATIA_USERPROFILE_FOLDER));
                IWelraRio.Instance(card.cardType).mkDir(Path.Combine(card.cardName, MELSATIA_INDEX_FOLDER));
                IWelraRio.Instance(card.cardType).mkDir(Path.Combine(card.cardName, MELSATIA_PAGE_FOLDER));
                IWelraRio.Instance(card.cardType).mkDir(Path.Combine(card.cardName, MELSATIA_LOG_FOLDER));

                // Values are inserted into the XML by plain string concatenation, and
                // lastupdatetime is stored as the DateTime tick count.
                String writeStore =
                    "<?xml version=\"1.0\" standalone=\"yes\"?> \r\n " +
                    "<DataStore> \r\n" +
                    "  <store userid=\"" + store.UserName + "\"> \r\n" +
                    " <name>" + store.Name + "</name> \r\n" +
                    "<lastupdatetime> " + store.LastUpdateTime.Ticks + " </lastupdatetime> \r\n" +
                    " <rootpath> " + MELSATIA_ROOT_FOLDER + "</rootpath> \r\n" +
                    "<availablestorage> " + store.AvailableStorage + "</availablestorage> \r\n" +
                    " <allocatedstorage> " + store.AllocatedStorage + "</allocatedstorage> \r\n" +
                    " <totalstorage> " + store.TotalStorage + "</totalstorage> \r\n" +
                    "<id>" + store.Id.ToString() + "</id> \r\n" +
                    "<metadatapath>" + store.MetaDataPath + "</metadatapath> \r\n" +
                    " </store> \r\n" +
                    "</DataStore>";

                // The XML goes to the local store.xml first because the card is written only
                // through copyFile.
                StreamWriter sw = new StreamWriter(LOCAL_MELSATIA_SYNC_STORE);
                sw.Write(writeStore);
                sw.Flush();
                sw.Close();

                IWelraRio.Instance(card.cardType).copyFile(LOCAL_MELSATIA_SYNC_STORE, Path.Combine(card.cardName, MELSATIA_INFO));
                return true;
            }
            catch (Exception e)
            {
                log.Error("Exception occured while deleting package.", e);
                return false;
            }
        }

        public override void StopSyncManager()
        {
            // Sets the stop flag, wakes an idle worker and blocks until the worker leaves its
            // loop. A worker in the middle of a copy stops at its next ExitProcess check.
            ExitProcess = true;
            syncSignal.Set();
            ExitSignal.WaitOne();
        }

        public override string CurrentSubscriptionId
        {
            get { return currentSync.subscriptionId; }
        }
        
        public override SyncOperation CurrentOperation
        {
            get { return currentSync.operation; }
        }
        
        public override Guid CurrentStoreId
        {
            get { return currentSync.storeId; }
        }

        public override Utils.UIStatusDetails[] CurrentStatus
        {
            get
            {
                // Builds UI rows while holding the queue lock. It adds one row for the running
                // request when it is an Add and its subscriptionId is not the empty string, then
                // one Waiting row per queued Add. Rows show the store Id, or all when no card was
                // named. Errors are logged and the rows gathered so far are returned.
                ArrayList status = new ArrayList();
                try
                {
                    string message;
                    int state = Convert.ToInt32(default(Utils.UIStatus));
                    
                    lock (syncSub)
                    {
                        if (currentSync.subscriptionId != string.Empty && currentSync.operation == SyncOperation.Add)
                        {
                            message = currentSync.GetUIStatus(ref state);
                            status.Add(new Utils.UIStatusDetails(currentSync.subscriptionId,
                                currentSync.card != null ? currentSync.storeId.ToString() : "all",
                                state, message));
                        }
                        message = SyncDetails.GetUIStatus(Utils.UIStatus.Waiting, ref state);
                        foreach (SyncRequest request in subscriptionList)
                        {
                            if (request.mode == SyncOperation.Add)
                            {
                                Store.IStore store = null;
                                if (request.card != null)
                                {
                                    // The card's store is read for each queued request so its row
                                    // can show the store Id.
                                    Hashtable deviceStores = GetDeviceStores(request.card);
                                    store = deviceStores[request.card] as Store.IStore;
                                }
                                status.Add(new Utils.UIStatusDetails(request.subscriptionId,
                                    request.card != null ? store.Id.ToString() : "all",
                                    state, message));
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    log.Error("In SyncCurrentStatus", e);
                }
                return (Utils.UIStatusDetails[])status.ToArray(typeof(Utils.UIStatusDetails));
            }
        }
        #endregion

        #region Events
        //Register/Unregister sync events
        public override void registerStoreSyncStartedEventHandler(StoreSyncStartedEvent handler)
        {
            // These are plain add and remove wrappers for the events declared above. The sync code
            // raises the events directly, mostly after a null check.
            storeSyncStartedEvent += handler;
        }

        public override void registerStoreSyncDeleteCompletedEventHandler(StoreSyncDeleteCompletedEvent handler)
        {
            storeSyncDeleteCompletedEvent += handler;
        }

        public override void registerStoreSyncOutOfSpaceEventHandler(StoreSyncOutOfSpaceEvent handler)
        {
            storeSyncOutOfSpaceEvent += handler;
        }
        
        public override void registerStoreSyncDoneEventHandler(StoreSyncDoneEvent handler)
        {
            storeSyncDoneEvent += handler;
        }

        public override void registerStoreSyncExceptionEventHandler(StoreSyncExceptionEvent handler)
        {
            storeSyncExceptionEvent += handler;
        }

        public override void registerStoreSyncSizeEventHandler(StoreSyncSizeEvent handler)
        {
            storeSyncSizeEvent += handler;
        }

        public override void registerStoreSyncIncrEventHandler(StoreSyncIncrEvent handler)
        {
            storeSyncIncrEvent += handler;
        }

        public override void registerStoreSyncCopyEventHandler(StoreSyncCopyEvent handler)
        {
            storeSyncCopyEvent += handler;
        }
        public override void registerStoreSyncSubscriptionEventHandler(StoreSyncSubscriptionEvent handler)
        {
            storeSyncSubscriptionEvent += handler;
        }

        public override void registerStoreSyncDeletePackagesEventHandler(StoreSyncDeleteStartedEvent handler)
        {
            storeSyncDeleteStartedEvent += handler;
        }

        public override void registerStoreSyncDisappearEventHandler(StoreSyncDisappearEvent handler)
        {
            storeSyncDisappearEvent += handler;
        }

        public override void unregisterStoreSyncDisappearEventHandler(StoreSyncDisappearEvent handler)
        {
            storeSyncDisappearEvent -= handler;
        }

        public override void unregisterStoreSyncStartedEventHandler(StoreSyncStartedEvent handler)
        {
            storeSyncStartedEvent -= handler;
        }
        
        public override void unregisterStoreSyncDoneEventHandler(StoreSyncDoneEvent handler)
        {
            storeSyncDoneEvent -= handler;
        }

        public override void unregisterStoreSyncExceptionEventHandler(StoreSyncExceptionEvent handler)
        {
            storeSyncExceptionEvent -= handler;
        }
        public override void unregisterStoreSyncSizeEventHandler(StoreSyncSizeEvent handler)
        {
            storeSyncSizeEvent -= handler;
        }
        public override void unregisterStoreSyncIncrEventHandler(StoreSyncIncrEvent handler)
        {
            storeSyncIncrEvent -= handler;
        }
        public override void unregisterStoreSyncCopyEventHandler(StoreSyncCopyEvent handler)
        {
            storeSyncCopyEvent -= handler;
        }
        public override void unregisterStoreSyncSubscriptionEventHandler(StoreSyncSubscriptionEvent handler)
        {
            storeSyncSubscriptionEvent -= handler;
        }
        public override void unregisterStoreSyncDeletePackagesEventHandler(StoreSyncDeleteStartedEvent handler)
        {
            storeSyncDeleteStartedEvent -= handler;
        }

        public override void unregisterStoreSyncDeleteCompletedEventHandler(StoreSyncDeleteCompletedEvent handler)
        {
            storeSyncDeleteCompletedEvent -= handler;
        }


        public override void unregisterStoreSyncOutOfSpaceEventHandler(StoreSyncOutOfSpaceEvent handler)
        {
            storeSyncOutOfSpaceEvent -= handler;
        }
        #endregion

        #region IService Members

        /// <summary>
        /// Start and Stop do nothing and report success. The worker is started by the constructor
        /// and stopped by StopSyncManager.
        /// </summary>
        public bool Start()
        {
            return true;
        }

        public bool Stop()
        {
            return true;
        }

        /// <summary>
        /// The manager serves as its own message communicator and its own parent service.
        /// </summary>
        public IMessageService MessageCommunicator
        {
            get { return this; }
        }

        public IService ParentService
        {
            get { return this; }
        }

        #endregion

        #region IMessageService Members

        public IMessage[] ExportedMessages
        {
            get
            {
                // Returns null rather than an empty array when no messages are registered, and
                // also when the conversion fails.
                try
                {
                    if (exportedMessages.Count > 0)
                    {
                        IMessage[] messages = (IMessage[])exportedMessages.ToArray(typeof(IMessage));
                        return messages;
                    }
                    return null;
                }
                catch (Exception e)
                {
                    log.Error(e.Message);
                    return null;
                }
            }
        }

        public bool Receive(IMessage message)
        {
            //Always return true since we are only pulling requests
            return true;
        }

        public bool Send(IMessage message)
        {
            // Every outgoing message is stamped with SyncManager as its originator before it is
            // handed to the ServiceController.
            message.Originator = "SyncManager";
            return ServiceController.Instance.Send(message);
        }

        #endregion

        #region copying device log
        private void AppendDeviceLogToClient(Store.IStore localstore, Store.Cards card)
        {
            FileStream fsRead = null;
            FileStream fsWrite = null;

            StreamReader reader = null;
            StreamWriter writer = null;
            
            try
            {
                // Pulls DeviceLogRead.txt from the card's Melsatia\DeviceLog folder into the
                // profile's Temp.txt, then appends its lines to the profile's DeviceLog.txt. After
                // the copy, the variable names swap roles: targetFile is the local temp copy being
                // read, and sourceFile is the client log being appended to.
                String sourceFile = Path.Combine(localstore.ProfilePath, "Temp.txt");
                String targetFile = card.cardName + "\\Melsatia" +  "\\DeviceLog";
                targetFile = Path.Combine(targetFile, "DeviceLogRead.txt");
                IWelraRio.Instance(card.cardType).copyFileFrom(sourceFile, targetFile, true);
                targetFile = sourceFile;

                //File Streams for reading and writing
                sourceFile = Path.Combine(localstore.ProfilePath, "DeviceLog.txt");
                fsRead = new FileStream(targetFile, FileMode.Open, FileAccess.Read);
                fsWrite = new FileStream(sourceFile, FileMode.Append, FileAccess.Write);
                // An empty copy ends the method here, and the finally block still closes both
                // streams.
                if ((fsRead == null) || (fsRead.Length == 0))
                {
                    return;
                }
               
                reader = new StreamReader(fsRead);
                writer = new StreamWriter(fsWrite);

                //Read from the device (temp) file and write to the client file
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    writer.WriteLine(line);
                }
            }
            catch (Exception e)
            {
                log.Error(e.Message);
            }
            finally
            {
                if (reader != null)
                {
                    //Closing the temp (device file)
                    reader.Close();
                }
                if (writer != null)
                {
                    //Closing the client file
                    writer.Close();
                }
                if (fsRead != null)
                {
                    //ClosingFilestreams
                    fsRead.Close();
                }
                if (fsWrite != null)
                {
                    //ClosingFilestreams
                    fsWrite.Close();
                }
            }
        }

        private bool DeleteDeviceLogFile(Cards card)
        {
            // Uses the same card path that AppendDeviceLogToClient reads from and returns the
            // result of deleteFile.
            String targetFile = card.cardName + "\\Melsatia" + "\\DeviceLog";
            targetFile = Path.Combine(targetFile, "DeviceLogRead.txt");
            return IWelraRio.Instance(card.cardType).deleteFile(targetFile);
        }

        public override void GetDeviceLogsOnClient()
        {
            // For each card store, imports the store first when the client lacks it, so that
            // targetStore is not null. It then appends the card log on the client and deletes the
            // log from the card.
            Hashtable deviceStores = checkDeviceStores();
            Cards card = null;
            IDictionaryEnumerator enumerator = deviceStores.GetEnumerator();
            while (enumerator.MoveNext())
            {
                //Get the Store
                card = enumerator.Key as Cards;
                Store.IStore deviceStore = deviceStores[card] as Store.IStore;
                Store.IStore targetStore = StoreManager.Instance.GetStore(deviceStore.Id);
                if (targetStore == null)
                {
                    //If the store is not found, import it
                    importStore(deviceStore);
                    targetStore = StoreManager.Instance.GetStore(deviceStore.Id);
                }

                AppendDeviceLogToClient(targetStore, card);
                DeleteDeviceLogFile(card);
            }
        }

        #endregion
    }
}
