/*
 * Represents one removable card mounted as a drive and keeps a store on it: an XML file listing
 * subscriptions and packages, plus page and index folders under a root folder on the card. A sync
 * compares package creation times with the client store, drops card packages the client no longer
 * has, copies new package data folders and one merged index folder, then records them in the XML
 * file, reporting start, progress and end through caller-supplied callbacks. The store methods
 * take lockObject around their XML reads and writes, and most failures are caught and turned into
 * false, null, an empty array or an error status. Nearly every path is built from driveName, which
 * only the MediaArrivalEventArgs constructor sets; that constructor also migrates an old root
 * folder name and reads the store id. The end callback is cleared after each end notification, and
 * Stop reports an interrupted operation before raising the disconnect event.
 */
namespace DeviceManager {
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using Melsatia.MobileStore;
    using System.Text;
    using Melsatia.Store;
    using System.Runtime.InteropServices;
    using Melsatia.Utilities;
    using System.Resources;
    using Melsatia.SystemInfo;
    using Melsatia.Subscriptions;
    using System.IO;
    using Melsatia.MySites;
    using Melsatia.Globalization;
    using Melsatia.LanguageSetting;
    using Melsatia.Subscriptions.ChannelsAndSearch; 
    using Melsatia.Packaging; 
    using Melsatia.Core;
    using log4net; 
    using System.Xml; 

    /// <summary>
    /// Provides a handle to a device. If the device isConnected false, then you should 
    /// delete this instance of the iDevice and literally release all resources. All 
    /// operations on a disconnected device return false.
    /// </summary>
    public class StorageCard : IDevice, IStore {
        /// <summary>
        /// Used when a store file is created, found corrupted while reading the store id, or cannot
        /// be read at all.
        /// </summary>
        private static readonly ILog LOG = LogManager.GetLogger(typeof (StorageCard)); 
        /// <summary>
        /// Backing field for isDevice; the constructors leave it false.
        /// </summary>
        private bool device;
        /// <summary>
        /// Starts true. It is set false by isConnected once the drive folder is gone, or by
        /// CardRemoved, and nothing sets it back, so a disconnected instance stays disconnected.
        /// </summary>
        private bool Connected ;
        /// <summary>
        /// Cached result of the store-file check; isMelsatiaInstalled refreshes it on every read.
        /// </summary>
        private bool MelsatiaInstalled;
        private string name;
        /// <summary>
        /// Sizes in bytes. In the arrival constructor they come from megabyte counts; freeSpace and
        /// usedSpace are not refreshed after construction.
        /// </summary>
        private long freeSpace;
        /// <summary>
        /// Reused as a working budget during a sync: copySubscriptionToCard overwrites it with the
        /// card's free space and removeOldPackages adds the space of the packages it deletes.
        /// </summary>
        private long totalSpace;
        private long librarySize;
        private long usedSpace;
        /// <summary>
        /// Running byte count of files visited by CopyRecursively during one sync, reset at the
        /// start of copySubscriptionToCard and passed to the progress callback.
        /// </summary>
        private long totalCompletedSize;
        /// <summary>
        /// Full path on the card of a file that removeIncompleteDataFile deletes before the first
        /// package copy or delete.
        /// </summary>
        private string incompleteFileName; 
        /// <summary>
        /// String form of the store guid read from the store file; setStoreID sets it to driveName
        /// when reading fails unexpectedly.
        /// </summary>
        private string storeId;
        /// <summary>
        /// Multicast disconnect handlers, filled by both DisconnectedEvent and Subscribe and
        /// invoked with this instance at the end of Stop.
        /// </summary>
        private DisconnectedDelegate g;
        /// <summary>
        /// Drive id followed by a backslash, so Path.Combine treats it as the root of every card
        /// path built in this class.
        /// </summary>
        private string driveName;
        /// <summary>
        /// One-element cache created on first use by getStorageCardsInfo and shared with every
        /// caller that reads it.
        /// </summary>
        private CardInfo[] cardInfos;
        /// <summary>
        /// Marker file name that CopyRecursively writes into each folder it creates; the markers
        /// are deleted only after the copied packages are written to the store file.
        /// </summary>
        private static readonly string KEEP = ".keep";
        /// <summary>
        /// Set by SendSyncStart and cleared by SendSyncDone; Stop uses it, and deleteInProgress, to
        /// choose which end notification to send.
        /// </summary>
        private bool downloadInProgress;
        private bool deleteInProgress;
        /// <summary>
        /// Subscription name remembered by SendSyncStart so Stop can name it if the card goes away
        /// mid-copy.
        /// </summary>
        private string nameOfSubscription = string.Empty;

        public string StoreID {
            get {
                return storeId;
            }
        }

        /// <summary>
        /// Shares the delegate field g with Subscribe, so handlers added either way are raised
        /// together by Stop.
        /// </summary>
        public event DisconnectedDelegate DisconnectedEvent {
            add {
                g += value;
            }
            remove {
                g -= value;
            }
        }

        /// <summary>
        /// Guards the load, change and save cycles on the store file. Monitor locks are re-entrant,
        /// so writeSubscriptionToStore can call getSubscriptions while holding it on the same
        /// thread.
        /// </summary>
        private object lockObject = new object();

        /// <summary>
        /// Id of the subscription being copied: set at the start of copySubscriptionToCard and
        /// cleared at its end. removeAndDeleteSubscription refuses to delete this id, and
        /// createKeepFile writes it into each marker file.
        /// </summary>
        private string syncinSubId = string.Empty;

        /// <summary>
        /// Leaves driveName unset; only the MediaArrivalEventArgs constructor gives the instance a
        /// drive to work on.
        /// </summary>
        public StorageCard() {
            device = false;
            Connected = true;
        }

        /// <summary>
        /// Copies figures from an existing CardInfo; totalSpace takes the free-space figure, and
        /// driveName, the store id and the user id stay unset.
        /// </summary>
        public StorageCard(CardInfo cInfo)
            : this() {
            name = cInfo.cardname;
            freeSpace = cInfo.freeSpace;
            librarySize = cInfo.librarysize;
            totalSpace = cInfo.freeSpace;
        }

        /// <summary>
        /// Builds a handle for a newly arrived card. The order matters: paths need driveName, the
        /// folder migration must run before the store file is checked and sized, and setStoreID
        /// reads the id and user id from whatever store file is then present.
        /// </summary>
        public StorageCard(MediaArrivalEventArgs cInfo)
            : this()
        {
            name = cInfo.DeviceID;
            driveName = cInfo.DriveID + '\\';
            // The megabyte count is cast to long before multiplying so large cards do not overflow
            // int; 512 MB becomes 512 * 1024 * 1024 = 536,870,912 bytes.
            totalSpace = ((long) cInfo.TotalSpace) * 1024 * 1024;
            freeSpace = ((long)cInfo.AvailableSpace) * 1024 * 1024;
            usedSpace = ((long)cInfo.UsedSpace) * 1024 * 1024;
            incompleteFileName = Path.Combine(driveName, Path.Combine(DeviceConstants.MELSATIA_ROOT_FOLDER, DeviceConstants.INCOMPLETE_FILE_NAME));
            createNewMelsatiaFolder();

            //don't know whether the card will be melsatia card or not !!
            if (File.Exists(Path.Combine(driveName, DeviceConstants.MELSATIA_INFO))) {
                MelsatiaInstalled = true;
            }
            // Measured after the migration so a renamed root folder is counted.
            librarySize = this.getLibrarySize();            

            // When no store file exists yet, setStoreID ends in its general catch and the store id
            // becomes driveName.
            setStoreID();
        }

        /// <summary>
        /// Renames an old-named root folder to the current name when only the old one exists, then
        /// renames an intermediate-named info file inside it to the final name when only the
        /// intermediate one exists. Errors are swallowed and the steps are not undone.
        /// createDirIfNotPresent calls this again before every store write, so an interrupted
        /// migration is retried.
        /// </summary>
        private void createNewMelsatiaFolder()
        {
            try
            {
                string oldFolderPath = Path.Combine(driveName, DeviceConstants.MELSATIA_ROOT_FOLDER_OLD);
                string newFolderPath = Path.Combine(driveName, DeviceConstants.MELSATIA_ROOT_FOLDER);
                if (Directory.Exists(oldFolderPath) && !Directory.Exists(newFolderPath))
                {
                    Directory.Move(oldFolderPath, newFolderPath);
                }

                if (!File.Exists(Path.Combine(newFolderPath, DeviceConstants.MELSATIA_INFO_FILE)) && File.Exists(Path.Combine(newFolderPath, DeviceConstants.MELSATIA_INFO_FILE_INTERMEDIATE)))
                {
                    File.Move(Path.Combine(newFolderPath, DeviceConstants.MELSATIA_INFO_FILE_INTERMEDIATE), Path.Combine(newFolderPath, DeviceConstants.MELSATIA_INFO_FILE));
                }

            }
            catch { }
        }

        /// <summary>
        /// Reading this has side effects: while still marked connected it checks that the drive
        /// folder exists, and on the first miss marks the card disconnected and calls Stop, which
        /// sends any pending end notification and raises the disconnect event. Later reads return
        /// false without checking again.
        /// </summary>
        public bool isConnected {
            get {
                if (Connected)
                {
                    if (Directory.Exists(driveName))
                    {
                        Connected = true;
                    }
                    else
                    {
                        Connected = false;
                        this.Stop();
                    }
                }
                return Connected;
            }
        }

        /// <summary>
        /// The drive path with its trailing backslash serves as the identifier; assignments are
        /// ignored.
        /// </summary>
        public string ID {
            get {
                return driveName;
            }
            set {
            }
        }

        public bool isDevice {
            get{return device;}
            set {device = value;}
        }


        /// <summary>
        /// Checks the store file on every read rather than trusting the cached flag; assignments
        /// are ignored.
        /// </summary>
        public bool isMelsatiaInstalled
        {
            get
            {
                if (File.Exists(Path.Combine(driveName, DeviceConstants.MELSATIA_INFO)))
                {
                    MelsatiaInstalled = true;
                }
                else
                {
                    MelsatiaInstalled = false;
                }
                return MelsatiaInstalled;
            }
            set
            { }
        }

        /// <summary>
        /// Adds to the same handler list as DisconnectedEvent; the handler runs when Stop is
        /// called.
        /// </summary>
        public void Subscribe(DisconnectedDelegate callback) {
            g += new DisconnectedDelegate(callback);
        }

        /// <summary>
        /// The card argument is not read. Builds a fresh CardInfo from cached fields, so the sizes
        /// are those held at the time of the call, not re-measured.
        /// </summary>
        public CardInfo GetCardInfo(Melsatia.Store.Cards card) {
                CardInfo info = new CardInfo();
                info.cardname = driveName;
                info.freeSpace = freeSpace;
                info.totalSpace = totalSpace;
                info.librarysize = librarySize;
                info.storeid = storeId;
                info.userid = UserName;
                
            return info;
        }


        /// <summary>
        /// Sends the end notification for whatever is running, then raises the disconnect event.
        /// For a copy it sends the same arguments SendSyncDone would send for a failed copy with
        /// its last flag set; for a delete it sends what notifyDeleteEnded(false) sends; otherwise
        /// an end with empty names. The end callback is then cleared so no second end is sent, and
        /// callback errors are swallowed so the disconnect handlers still run.
        /// </summary>
        public void Stop()
        {
            try
            {
                if (downloadInProgress)
                {
                    if (syncEndCallback != null)
                    {
                        syncEndCallback(true, driveName, nameOfSubscription, false, false, true, CardType.LocalCard);
                    }
                    downloadInProgress = false;
                }
                else if (deleteInProgress)
                {
                    if (syncEndCallback != null)
                    {
                        syncEndCallback(false, driveName, String.Empty, false, false, false, CardType.LocalCard);
                    }
                    deleteInProgress = false;
                }
                else
                {
                    if (syncEndCallback != null)
                    {
                        syncEndCallback(true, String.Empty, String.Empty, false, false, false, CardType.LocalCard);
                    }
                }
                syncEndCallback = null;
            }
            catch { }
            if (g != null) {
                g(this);
            }
        }

        public bool ClearLogs() {
            return false;
        }

        /// <summary>
        /// Does nothing and returns false whatever deleteContent is.
        /// </summary>
        public bool StopMelsatia(bool deleteContent) {
            return false;
        }

        public string getFolderPath(string folderEnum) {
            return null;
        }

        /// <summary>
        /// to get the card info of all storge deice cards connected via rapi
        /// </summary>
        /// <returns></returns>
        public CardInfo[] getCardInfo
        {
            get
            {
                if (cardInfos == null)
                {
                    getStorageCardsInfo();
                }
                return cardInfos;
            }
        }

        /// <summary>
        /// Adds a subscription entry without packages to the card's store file, then registers this
        /// store with StoreManager under Id. When the client holds no packages for the subscription
        /// it queues an automatic update instead of waiting for a sync. Returns false when the
        /// client does not know the subscription or the store write fails.
        /// </summary>
        public bool addSubscriptionToMobileStore(string SubscriptionId, string cardId) {
            Subscription s = StoreManager.Instance.GetSubscription(SubscriptionId);
            Package[] p = StoreManager.Instance.GetPackages(SubscriptionId);
            if (s == null)
            {
                return false;
            }
            bool written = writeSubscriptionToStore(s , null); 
            if (written)
            {
                StoreManager.Instance.SubscribeStore(this.Id, SubscriptionId);
                if (p == null || p.Length == 0)
                {
                    Melsatia.Update.UpdateManager.Instance.AddSubscription(SubscriptionId, Melsatia.Update.UpdateType.Auto);
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Copies one subscription from the client store onto the card and reports the result
        /// through SendSyncDone, which fires even when nothing needed copying. While it runs,
        /// syncinSubId blocks deletion of the same subscription. Packages are matched by Number
        /// only, and the copy is blocking: it waits on the merged index before recording anything.
        /// </summary>
        private bool copySubscriptionToCard(string subscriptionId , string cardId)
        {
            this.syncinSubId = subscriptionId;
            bool ret = true , isBusy = false , outOfSpace = false ;            
            Subscription mySub = StoreManager.Instance.GetSubscription(subscriptionId);
            Package[] myPkgs = StoreManager.Instance.GetPackages(subscriptionId);
            Package[] presentPkg = getPackagesBySubscription(subscriptionId);            
            ArrayList listOfPackages = new ArrayList();
            ArrayList presentPkgList;
            if (presentPkg != null)
            {
                presentPkgList = new ArrayList(presentPkg);
            }
            else
            {
                presentPkgList = new ArrayList(0);
            }
            ArrayList newPkgList = new ArrayList();
            bool needsUpdate = true;
            // amMoreUpdated returns false only when the client's newest package is newer than the
            // card's newest. Card newest 100 and client newest 120 means a copy is needed; if both
            // lists are empty both maxima are 0 and nothing is copied.
            if (amMoreUpdated(presentPkg, myPkgs))
            {
                needsUpdate = false;
            }
            long transferSize = 0, total=0;
                this.totalCompletedSize = 0;
            if (needsUpdate)
            {
                // The free-space figure becomes the budget that the out-of-space check below
                // compares against.
                this.totalSpace = Utils.GetFreeStorage(this.driveName);

                // Deletes card packages the client no longer lists, adds their size back to the
                // budget and removes them from presentPkgList; if it returns false, no copy and no
                // store write happen.
                if (this.removeOldPackages(myPkgs , presentPkgList))
                {
                    presentPkg = presentPkgList.ToArray(typeof(Package)) as Package[];

                    foreach (Package p in myPkgs)
                    {
                        // total covers all client packages, including those already on the card,
                        // and is the figure sent to the start and final progress callbacks;
                        // transferSize below counts only the new ones.
                        total += Utils.GetFolderSize(p.DataPath) + Utils.GetFolderSize(p.IndexPath);
                        // if this package is not present
                        if (!presentIn(p, presentPkg))
                        {
                            newPkgList.Add(p);
                        }
                    }

                    transferSize = getPackageSizeOnClient(newPkgList.ToArray(typeof(Package)) as Package[]);

                    DeviceClientCommunicator.downloadFileError status = DeviceClientCommunicator.downloadFileError.NONE;
                    // Only new packages are weighed: with a 100 MB budget and 150 MB of new data
                    // the status becomes OUTOFSPACE, nothing is copied, no store entry is written,
                    // and the end reports failure with both out-of-space and the last flag set.
                    if (transferSize > this.totalSpace && newPkgList.Count > 0)
                    {
                        status = DeviceClientCommunicator.downloadFileError.OUTOFSPACE;
                    }
                    else
                    {
                        if (newPkgList.Count > 0)
                        {
                            // Marks a copy as running so a Stop during the copy reports it as
                            // failed.
                            this.SendSyncStart(this.driveName, mySub.Name, total);
                            if (this.removeIncompleteDataFile())
                            {
                                // Starts building the merged index for the subscription;
                                // copyIndices later blocks on its mergeDone handle until the merge
                                // reports completion.
                                MergedIndexManager.Instance.startMerge(subscriptionId);

                                for (int pkgCount = 0; pkgCount < newPkgList.Count; pkgCount++)
                                {
                                    Package p = newPkgList[pkgCount] as Package;
							        // copypackage replaces the package's DataPath with its
							        // absolute card path. Package is a reference type (it is used
							        // with as), so the change is seen through newPkgList; the loop
							        // stops at the first failing package.
							        status = copypackage(ref p);							    
							        if (status != DeviceClientCommunicator.downloadFileError.NONE)
                                    {								
								        break;	
							        } 
                                }                                
                            }
                            else
                            {
                                status = DeviceClientCommunicator.downloadFileError.WRITE_ERROR;
                            }
                            if (status == DeviceClientCommunicator.downloadFileError.NONE)
                            {
                                // One merged index serves the whole subscription, so it is copied
                                // once using the first package, and every new package then takes
                                // that index path and the empty dependencies path copyIndices set.
                                Package firstPackage = newPkgList[0] as Package;
                                status = this.copyIndices(ref firstPackage, subscriptionId);
                                if (status == DeviceClientCommunicator.downloadFileError.NONE)
                                {
                                    for (int pkgCount = 0; pkgCount < newPkgList.Count; pkgCount++)
                                    {
                                        Package p = newPkgList[pkgCount] as Package;
                                        p.IndexPath = firstPackage.IndexPath;
                                        p.DependenciesPath = firstPackage.DependenciesPath;
                                        // Only packages whose data and the shared index both
                                        // copied reach listOfPackages, which is what gets written
                                        // to the store file.
                                        listOfPackages.Add(p);
                                    }
                                }
                            }
                        }

                        // Reports the full total as progress even when the copy stopped early.
                        progressBar(total);
                        // Writes package entries for listOfPackages and adds the subscription
                        // entry if it is absent. With an empty list, as after a failed or skipped
                        // copy, it only ensures the subscription entry.
                        ret = ret && this.writeSubscriptionToStore(mySub, listOfPackages.ToArray(typeof(Package)) as Package[]);

                        // New entries start with a LastUpdateTime of 0 ticks, so the first
                        // successful copy always raises it; later copies raise it only when the
                        // client time is newer.
                        if (ret && status == DeviceClientCommunicator.downloadFileError.NONE && newPkgList.Count > 0)
                        { 
                            Subscription oldSub = this.getSubscriptions(mySub.Id);
							if (oldSub != null && oldSub.LastUpdatedTime < mySub.LastUpdatedTime)
							    this.ModifyLastUpdateTimeInSubscription(mySub);
                        }
                    }

                    // Markers are removed only after the packages are recorded. DataPath is
                    // already absolute after copypackage, and Path.Combine returns a rooted second
                    // argument unchanged, so it still points at the card; the shared index
                    // folder's marker is removed once.
                    if (ret == true && listOfPackages != null && listOfPackages.Count > 0)
                    {
                        try
                        {
                            for (int pkgCount = 0; pkgCount < listOfPackages.Count; pkgCount++)
                            {
                                File.Delete(Path.Combine(driveName, (listOfPackages[pkgCount] as Package).DataPath + "\\" + KEEP));
                            }
                            File.Delete(Path.Combine(driveName, (listOfPackages[0] as Package).IndexPath + "\\" + KEEP));
                        }
                        catch { }
                    }

                    // Any error status makes the result false and sets isBusy, which SendSyncDone
                    // passes as its last flag; OUTOFSPACE additionally sets outOfSpace.
                    if (status == DeviceClientCommunicator.downloadFileError.NONE)
                    {
                        ret = true;
                    }
                    else
                    {
                        ret = false;
                        isBusy = true;
                        if (status == DeviceClientCommunicator.downloadFileError.OUTOFSPACE)
                        {
                            outOfSpace = true;
                        }
                    }
                }
            }
            if (mySub != null)
    			this.SendSyncDone(this.driveName, mySub.Name, ret , outOfSpace , isBusy);
            else
    			this.SendSyncDone(this.driveName, String.Empty, ret, outOfSpace, isBusy);
            // Clears the busy marker so removeAndDeleteSubscription can delete this subscription
            // again.
            this.syncinSubId = string.Empty;

            return ret;
        }
        /// <summary>
        /// removes older packages from the store, and deletes their folders
        /// </summary>
        /// <param name="pkg">packages that should remain</param>
        /// <param name="presentPkgList">presently present packages</param>
        /// <returns></returns>
        private bool removeOldPackages(Package[] pkg , ArrayList presentPkgList)
	    {
            XmlDocument xDoc = null;
            bool successfull = true ;

            lock (this.lockObject)
            {

            if (presentPkgList != null && presentPkgList.Count > 0)
		    {
            try
            {
                ArrayList listPackage = new ArrayList();
                 xDoc = new XmlDocument();
                xDoc.XmlResolver = null;
                xDoc.Load(Path.Combine(driveName, DeviceConstants.MELSATIA_INFO));
                bool isStoreXMLUpdated = false;
                // Removals from presentPkgList happen in the later loop over listPackage, because
                // removing from an ArrayList while enumerating it with foreach throws
                // InvalidOperationException.
                foreach( Package p in presentPkgList){
				if( presentIn(p, pkg) == false)
				{
					if( this.removePackageFromStore(p , xDoc) )
					{
						listPackage.Add( p );
						isStoreXMLUpdated = true;
					}
					else
					{
						successfull = false;
						break;
					}
				}
                }
                if (isStoreXMLUpdated)
                    {
                        // After a failed removal nothing is saved, so the file on the card keeps
                        // every entry even though the in-memory document lost some.
                        if (successfull)
                    {
				xDoc.Save(Path.Combine(driveName, DeviceConstants.MELSATIA_INFO));
				totalSpace += this.getPackageSizeOnDevice( listPackage.ToArray( typeof ( Package ) ) as Package[] );
					foreach( Package p in listPackage)
					{
						this.removePackage( p );
						presentPkgList.Remove( p );
					}
                }
            }
            }
            catch { }
            }
            }
            return successfull;
        }

		/// <summary>
		/// removes the subscription as well as deletes its pages
		/// </summary>
		/// <param name="SubscriptionId"></param>
		/// <param name="cardId"></param>
		/// <param name="subscriptionBusy"></param>
        /// <param name="start"></param>
        /// <param name="progress"></param>
        /// <param name="end"></param>
		/// <returns></returns>
		public bool removeAndDeleteSubscription(string SubscriptionId, string cardId, out bool subscriptionBusy, syncStart start, syncProgress progress, syncEnd end ) {
                    syncStartCallback = start;
                    syncEndCallback = end;
			subscriptionBusy = false;
			Subscription mySub = getSubscriptions( SubscriptionId );
            if (mySub == null)
            {
                if (File.Exists(Path.Combine(driveName, DeviceConstants.MELSATIA_INFO))) {
                    // Reports success and drops the client's link between this store and the
                    // subscription, since there is nothing on the card to delete.
                    notifyDeleteEnded(true);
                    StoreManager.Instance.UnsubscribeStore(this.Id, SubscriptionId);
                    return true;
                }
                notifyDeleteEnded(false);
			return false;
			}

			Package[] pkgs = getPackagesBySubscription( SubscriptionId );
			bool ret = false;
			if( syncinSubId == SubscriptionId)
			{
				subscriptionBusy = true;
			}
			else if( pkgs != null)
			{
				notifyDeleteStarted(mySub.Name);
                // removeSubscriptionFromStore also returns true without touching anything when
                // createDirIfNotPresent has just regenerated the store file.
                if (this.removeIncompleteDataFile() && this.removeSubscriptionFromStore(mySub, pkgs))
                {
                    StoreManager.Instance.UnsubscribeStore(this.Id, SubscriptionId);
                    ret = true;
                    foreach (Package p in pkgs)
                    {
                        // Packages sharing a merged index each try to delete it; the first
                        // deletion removes it and the existence checks skip it for the rest.
                        removePackage(p);
                        // just to make sure
                        if (Directory.Exists(Path.Combine(driveName, p.DataPath)) ||
                            Directory.Exists(Path.Combine(driveName, p.IndexPath)))
                        {
                            ret = false;
                        }
                    }
                }
                // Success is reported only while the card is still connected and its store file
                // still exists; otherwise the end notification reports failure even if ret is
                // true.
                if (isConnected && File.Exists(Path.Combine(driveName, DeviceConstants.MELSATIA_INFO)))
                    {
                notifyDeleteEnded(ret);
				}
                else
                    {
                notifyDeleteEnded(false);
					}
            }
            return ret;
            }

		/// <summary>
		/// gets the size info of the storage card
		/// </summary>
		/// <returns></returns>
        public CardInfo[] getStorageCardsInfo()
        {
            if (cardInfos == null)
            {
                cardInfos = new CardInfo[1];
                cardInfos[0] = GetCardInfo(null);
            }
            // Sizes and the store id (the card's path until its first content makes its store) are
            // refreshed on every call; the rest of the cached CardInfo is kept from the first call.
            cardInfos[0].storeid = storeId;
            cardInfos[0].librarysize = Melsatia.Utilities.Utils.GetFolderSize(Path.Combine(driveName, DeviceConstants.MELSATIA_ROOT_FOLDER));
            cardInfos[0].freeSpace = Melsatia.Utilities.Utils.GetFreeStorage(driveName);    
            return cardInfos;
            }

        /// <summary>
        /// Set by SyncSubscription and removeAndDeleteSubscription and read by the notification
        /// helpers and Stop. The end callback is cleared after each end notification so every
        /// operation reports its end once.
        /// </summary>
        private syncStart syncStartCallback;
        private syncEnd syncEndCallback;
        private syncProgress syncProgressCallback;

        /// <summary>
        /// Copies each requested subscription that already has an entry on the card; ids not on the
        /// card are skipped silently. Returns true whenever the card lists at least one
        /// subscription, and false when the id array is null or the card lists none. The storeId
        /// parameter is not read.
        /// </summary>
        public bool SyncSubscription(string[] subscriptionId, string storeId, 
                                     syncStart startCallback,
                                     syncProgress progressCallback,
                                     syncEnd endCallback) {

            syncStartCallback = startCallback;
            syncProgressCallback = progressCallback;
            syncEndCallback = endCallback;
            if (subscriptionId != null)
            {
                Subscription[] sub = getSubscriptions();

                if (sub != null && sub.Length >= 1)
                {
                    Package[] pkg;
                    for (int i = 0; i < subscriptionId.Length; i++)
                    {
                        for (int j = 0; j < sub.Length; j++)
                        {                            
                            if (sub[j].Id == subscriptionId[i])
                            {
                                // With ids ["a", "b"] and only "a" on the card, only "a" is
                                // considered; if the client has no packages for it an automatic
                                // update is queued instead of a copy.
                                pkg = StoreManager.Instance.GetPackages(subscriptionId[i]);
                                if (pkg == null || pkg.Length == 0)
                                {
                                    Melsatia.Update.UpdateManager.Instance.AddSubscription(subscriptionId[i], Melsatia.Update.UpdateType.Auto);
                                }
                                else
                                {
                                    // The return value is ignored; each subscription reports its
                                    // own result through the end callback. SendSyncDone clears
                                    // syncEndCallback, so it is set again before each copy.
                                    syncEndCallback = endCallback;
                                    this.copySubscriptionToCard(subscriptionId[i], null);
                                }
                            }
                        }
                    }
                    return true;
                }
            }
                return false;
            }

            public bool isNewerVersion() {
            return true;
            }

        /// <summary>
        /// Reads up to length bytes of the card's log file starting at byte offset start. The
        /// buffer is always length bytes long, while logs.length holds the count actually read,
        /// which is smaller near the end of the file. logs.start is an offset into the buffer, not
        /// into the file. Any error, such as a missing file, returns null.
        /// </summary>
        public CardLogs getLogFile(long start, int length, CardInfo inf) {
            FileStream fs = null;
            try {
                fs = File.Open(Path.Combine(driveName, DeviceConstants.MELSATIA_LOG_FILE), 
                               FileMode.Open,
                               FileAccess.Read);
                CardLogs logs = new CardLogs();
                logs.buffer = new byte[length];
                logs.start = 0;
                fs.Seek(start, SeekOrigin.Begin);
                logs.length = fs.Read(logs.buffer, 0, length);
                if (inf != null) {
                    logs.id = inf.cardname;
                }
                fs.Close();
                return logs;
            }
            catch {
            }
            if (fs != null) fs.Close();
            return null;
        }

        /// <summary>
        /// The id argument is not read. Returns true when the log file is deleted or is already
        /// absent, and false only when deletion throws.
        /// </summary>
        public bool deleteLogFile(string id) {
            try {
                if (File.Exists(Path.Combine(driveName, DeviceConstants.MELSATIA_LOG_FILE))) {
                    File.Delete(Path.Combine(driveName, DeviceConstants.MELSATIA_LOG_FILE));
                }
                return true;
            }
            catch {
            }
            return false;
        }

        public bool isconnectedByRapi {
            get {
                return false;
            }
        }

        public void killAllMelsatia() {
        }

        /// <summary>
        /// The storeId argument is not read. Re-reads the card's subscriptions and stores them in
        /// the shared cached CardInfo.
        /// </summary>
        public Subscription[] populateSubscriptions(string storeId) {
            Subscription[] s = getSubscriptions();
            if (cardInfos == null) {
                getStorageCardsInfo();
            }
            cardInfos[0].subs = s;
            return s;
        }

        /// <summary>
        /// Returns the on-card size in bytes of the matching subscription's packages, or 0 when it
        /// is not on the card or has no packages. Each call reparses the store file twice, once for
        /// subscriptions and once for packages.
        /// </summary>
        public long getSubscriptionSize(string subId, string storeId) {
            long len = 0;
            Subscription[] s = null;
            if (cardInfos == null) {
                getStorageCardsInfo();
            }
            if (cardInfos == null)
            {
                return 0;
            }
            s = populateSubscriptions(driveName);
            foreach (Subscription ss in s) {
                if (ss.Id == subId) {
                    Package[] pkgs = getPackagesBySubscription(subId);
                    if (pkgs == null) {
                        break;
                    }
                    len = getPackageSizeOnDevice(pkgs);
                    break;
                }
            }
            return len;
        }

        /// <summary>
        /// Sizes a package at its own paths, which before a copy are the client's source folders.
        /// </summary>
        private long getPackageSizeOnClient(Package p)
        {
            return Melsatia.Utilities.Utils.GetFolderSize(p.DataPath) + Melsatia.Utilities.Utils.GetFolderSize(p.IndexPath);
        }

        private long getPackageSizeOnClient(Package[] pArray)
        {
            long sum = 0;
            if (pArray != null && pArray.Length > 0)
            {
                for (int i = 0; i < pArray.Length; i++)
                {
                    sum += getPackageSizeOnClient(pArray[i]);
                }
            }
            return sum;
        }

        private long getFolderSizeOnCard(string path)
        {
            return Melsatia.Utilities.Utils.GetFolderSize(Path.Combine(driveName,path));
        }

        /// <summary>
        /// When the first package uses a merged index, that index folder is counted once plus every
        /// data folder; otherwise every data and index folder is summed. Three packages of 5 MB
        /// data sharing a 10 MB merged index give 10 + 3 * 5 = 25 MB. Only the first package is
        /// tested for a merged index.
        /// </summary>
        private long getPackageSizeOnDevice(Package[] pArray)
        {
            long sum = 0;
            if (pArray != null && pArray.Length > 0)
            {
                bool merged = hasMergedIndex(pArray[0]);
                if (merged)
                {
                    sum += getFolderSizeOnCard(pArray[0].IndexPath);
                }
                for (int i = 0; i < pArray.Length; i++)
                {
                    if (merged)
                    {
                        sum += getFolderSizeOnCard(pArray[i].DataPath);
                    }
                    else
                    {
                        sum += getFolderSizeOnCard(pArray[i].DataPath) + getFolderSizeOnCard(pArray[i].IndexPath);
                    }
                }
            }
            return sum;
        }

        /// <summary>
        /// Mirrors the folder naming in copyIndices: the last segment of IndexPath, with '_' turned
        /// back into ':', must equal the package's subscription id. An IndexPath ending in
        /// "news_local" for subscription "news:local" matches. A path without a backslash past its
        /// first character never matches.
        /// </summary>
        private bool hasMergedIndex(Package p)
        {
            if (p.IndexPath != null && p.IndexPath.Length > 0)
            {
                int i = p.IndexPath.LastIndexOf('\\');
                if (i > 0)
                {
                    string s = p.IndexPath.Substring(i + 1);
                    s = s.Replace('_', ':');
                    if (s == p.PackageSubscription) { return true; }
                }
            }
            return false;
        }

        /// <summary>
        /// Packages are compared by Number only; a null array matches nothing.
        /// </summary>
        private bool presentIn(Package pkg, Package[] pkgArray)
        {
            if (pkgArray == null)
            {
                return false;
            }
            foreach (Package p in pkgArray)
            {
                if (pkg.Number == p.Number)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Handler for card removal; it acts only when the removed drive id equals driveName as
        /// stored.
        /// </summary>
        private void CardRemoved(object objSender, MediaRemovalEventArgs ea) {
            if (ea.DriveID == driveName) {
                Connected = false;
                this.Stop();
            }
        }

        /// <summary>
        /// Measured afresh on every read, unlike the librarySize field fixed at construction.
        /// </summary>
        public long LibrarySize { 
            get{return Melsatia.Utilities.Utils.GetFolderSize(Path.Combine(driveName, DeviceConstants.MELSATIA_ROOT_FOLDER));} 
        }
        public long FreeSpace { 
            get{return Melsatia.Utilities.Utils.GetFreeStorage(driveName);} 
        }

		/// <summary>
		/// Copies a package's data folder to the page folder named by its Number. The assignment
		/// inside the call makes newPath absolute before the copy, and DataPath takes that absolute
		/// path even when the copy fails.
		/// </summary>
		private DeviceClientCommunicator.downloadFileError copypackage( ref Package package )
		{
			string newPath = Path.Combine(DeviceConstants.MELSATIA_PAGE_FOLDER , package.Number);
			DeviceClientCommunicator.downloadFileError ret = CopyRecursively( package.DataPath , newPath = Path.Combine(driveName, newPath) );
			package.DataPath = newPath;
			return ret;
		}

        /// <summary>
        /// Writes the id of the subscription being copied into a marker file in a newly created
        /// folder, once; errors are ignored and the writer is closed either way.
        /// </summary>
        private void createKeepFile( string destPath)
        {
            string keepfilename = destPath + "\\" + KEEP;
            StreamWriter sw = null;
            try
            {
                if (!File.Exists(keepfilename))
                {
                    sw = new StreamWriter(keepfilename);
                    sw.WriteLine(this.syncinSubId);
               }
            }
            catch { }
            if (sw != null)
                sw.Close();
           }
		/// <summary>
		/// Blocks until the subscription's merge signals completion, then copies the merged index
		/// to an index folder named after the subscription id. ':' becomes '_' because colons are
		/// not allowed in Windows file names, so "a:b" gives a folder "a_b". Returns WRITE_ERROR
		/// when no merge exists or it did not succeed.
		/// </summary>
		private DeviceClientCommunicator.downloadFileError copyIndices( ref Package package , string subscriptionId )
		{
			DeviceClientCommunicator.downloadFileError ret = DeviceClientCommunicator.downloadFileError.WRITE_ERROR;
			
			MergeIndexObject mergeIndexObject = MergedIndexManager.Instance.getIndex( subscriptionId );
			if( mergeIndexObject != null )
			{
				mergeIndexObject.mergeDone.WaitOne();
				if( mergeIndexObject.SuccessfullyCompleted )
				{
					string sourceIndexPath = mergeIndexObject.IndexPath;
					package.DependenciesPath = "" ;
					package.IndexPath = Path.Combine( DeviceConstants.MELSATIA_INDEX_FOLDER, subscriptionId.Replace(':', '_') );
                    string destIndexPath = Path.Combine(driveName, package.IndexPath); 
					ret = CopyRecursively( sourceIndexPath, destIndexPath ); 
				}
			}
			return ret;
		}

		/// <summary>
		/// Deletes a package's data and index folders recursively, each only when it exists and
		/// lies strictly inside the card. A rooted DataPath passes through Path.Combine unchanged
		/// and is still checked. An exception on the data folder stops the index folder from being
		/// tried.
		/// </summary>
		private void removePackage( Package p )
		{
                    try
                    {
				if (isInsideCard(Path.Combine(driveName, p.DataPath)) && Directory.Exists(Path.Combine(driveName, p.DataPath)))
                        {
					Directory.Delete(Path.Combine(driveName, p.DataPath), true);
                        }
				if (isInsideCard(Path.Combine(driveName, p.IndexPath)) && Directory.Exists(Path.Combine(driveName, p.IndexPath)))
                        {
					Directory.Delete(Path.Combine(driveName, p.IndexPath), true);
                        }
            }
                    catch( Exception exception )
                    {
				Console.WriteLine(exception.Message);
                    }

        }

        /// <summary>
        /// Both paths are normalised with GetFullPath, which resolves "..". With the card at E:\,
        /// "E:\pages\1" is inside, while "E:\" itself (equal length), "E:\pages\..\.." and any path
        /// on F: are not. The comparison ignores case.
        /// </summary>
        private bool isInsideCard(string path)
        {
            string root = Path.GetFullPath(driveName);
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                root += Path.DirectorySeparatorChar;
            }
            string full = Path.GetFullPath(path);
            return full.Length > root.Length && full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

		/// <summary>
		/// Parses every subscription entry under the store root into Subscription or Site objects,
		/// creating the store file first if it is missing. Old-style ids are upgraded and written
		/// back in one save at the end. Any exception yields an empty array rather than null.
		/// </summary>
		public Subscription[] getSubscriptions()
		{
			lock(lockObject)
			{
			
			try
			{	
				bool storeModified = false;
                XmlDocument xdoc = new XmlDocument();
                xdoc.XmlResolver = null;
                                if (!File.Exists(Path.Combine(driveName, DeviceConstants.MELSATIA_INFO)))
                                {
                                    CreateStoreXml();
                                }
                                xdoc.Load(Path.Combine(driveName, DeviceConstants.MELSATIA_INFO));
				XmlElement root = xdoc.DocumentElement;
				XmlNodeList nl = root.ChildNodes;
				ArrayList list = new ArrayList();
				foreach (XmlElement xe1 in nl) 
				{
					if (xe1.Name.Equals("subscription")) 
					{
						long channelId = 0L;
						string channelName = "";
						Subscription subscription;
						// The second child is the Type element in the order
						// writeSubscriptionToStore writes them; a text of "1" selects a Site.
						if (xe1.ChildNodes.Item(1).InnerText == 1.ToString()) 
						{
							subscription = (Subscription) new Melsatia.MySites.Site();
						} 
						else 
						{
							subscription = new Subscription();
						}
						XmlNodeList nl2 = xe1.ChildNodes;
						// site is null for a plain Subscription, so the site-only elements below
						// are read only for site entries.
						Melsatia.MySites.Site site = subscription as Melsatia.MySites.Site;
						foreach (XmlElement xe2 in nl2) 
						{
							if (xe2.Name.Equals("Name")) 
							{
								subscription.Name = xe2.InnerText;
							} 
							else if (xe2.Name.Equals("ImageCopyOption")) 
							{
								subscription.ImageCopyFlag = Convert.ToBoolean(xe2.InnerText);
							} 
							else if (xe2.Name.Equals("ChannelID")) 
							{
								channelId = long.Parse(xe2.InnerText);
							} 
							else if (xe2.Name.Equals("ChannelName")) 
							{
								channelName = xe2.InnerText;
							} 
							else if (xe2.Name.Equals("id")) 
							{
								string subId = xe2.InnerText;
								bool modified = false;
								// UpgradeSubId sets modified when it changes the id; the element
								// is updated so the later save persists the new form.
								subId = Melsatia.Utilities.Utils.UpgradeSubId( subId, ref modified );
								
								if( modified )
								{
									storeModified = true;
									xe2.InnerText = subId;
								}
								subscription.Id = subId;
							} 
							else if (xe2.Name.Equals("Type")) 
							{
								subscription.Type = (Subscription.SubscriptionType) int.Parse(xe2.InnerText);
							} 
							else if (xe2.Name.Equals("SiteURL")) 
							{
								site.SiteURL = xe2.InnerText;
							} 
							else if (xe2.Name.Equals("LinkLevel")) 
							{
								site.SiteLinkLevel = int.Parse(xe2.InnerText);
							} 
							else if (xe2.Name.Equals("Size")) 
							{
								subscription.Size = long.Parse(xe2.InnerText);
							} 
							else if (xe2.Name.Equals("LastUpdateTime")) 
							{
								subscription.LastUpdatedTime = new DateTime(long.Parse(xe2.InnerText));
							} 
							else if (xe2.Name.Equals("Description")) 
							{
								subscription.Description = xe2.InnerText;
							} 
							else if (xe2.Name.Equals("DomainFilterOption")) 
							{
								if (xe2.InnerText.Equals("0")) 
								{
									site.SiteFilterType = FILTER_TYPE.EXACT_DOMAIN;
								} 
								else 
								{
									site.SiteFilterType = FILTER_TYPE.SUB_DOMAIN;
								}
							} 
							else if (xe2.Name.Equals("PageLimit")) 
							{
								site.SitePageLimit = int.Parse(xe2.InnerText);
							} 
							else if (xe2.Name.Equals("UpdateTime")) 
							{
								subscription.UpdateTime = int.Parse(xe2.InnerText);
							} 
							else if (xe2.Name.Equals("FileTypes")) 
							{	
								site.FileTypes = xe2.InnerText;
							} 
							else if (xe2.Name.Equals("FileSize")) 
							{
								site.FileSize = int.Parse(xe2.InnerText);
							} 
							else if (xe2.Name.Equals("SizeLimit")) 
							{
								site.SiteSizeLimit = long.Parse(xe2.InnerText);
							} 
							else if (xe2.Name.Equals("Tags")) 
							{
								site.Tags = xe2.InnerText;
							} 
							else if (xe2.Name.Equals("Categories")) 
							{
								subscription.Categories = xe2.InnerText;
							} 
							else if (xe2.Name.Equals("UpdateserverUrl")) 
							{
								subscription.UpdateserverUrl = xe2.InnerText;
							} 
							else if (xe2.Name.Equals("RegistryUrl")) 
							{
								subscription.RegistryUrl = xe2.InnerText;
							} 
							else if (xe2.Name.Equals("Imageurl")) 
							{
								subscription.Imageurl = xe2.InnerText;
							} 
							else if (xe2.Name.Equals("Smallimageurl")) 
							{
								subscription.Smallimageurl = xe2.InnerText;
							} 
							else if (xe2.Name.Equals("Homepage")) 
							{
								subscription.Homepage = xe2.InnerText;
							} 
							else if (xe2.Name.Equals("Language")) 
							{
								subscription.Language = xe2.InnerText;
							} 
							else if (xe2.Name.Equals("Maxsize")) 
							{
								subscription.Maxsize = long.Parse(xe2.InnerText);
							} 
							else if (xe2.Name.Equals("Author")) 
							{
								subscription.Author = xe2.InnerText;
							} 
							else if (xe2.Name.Equals("Application")) 
							{
								subscription.Application = xe2.InnerText;
							}
						}
						// Each subscription is tied to this card's store guid. new Guid throws on
						// a store id that is not a guid, such as the driveName fallback, and the
						// catch then returns an empty array.
						Guid storeGuid = new Guid(storeId);
						subscription.SubscribedStore = new Guid[1] {storeGuid};
                         if (subscription is Melsatia.MySites.Site)
                         { 
                             // Site sizes are reported as 0 and empty tags and file types are
                             // given defaults before the object is returned.
                             subscription.Size = 0;
							if (((Melsatia.MySites.Site)subscription).Tags == null) {
								((Melsatia.MySites.Site)subscription).Tags = String.Empty;
							}
							if (((Melsatia.MySites.Site)subscription).FileTypes.Length == 0) {
								((Melsatia.MySites.Site)subscription).FileTypes = "0";
							}
						 } 
						 else 
						 {
                             // Plain subscriptions without an update server take the configured
                             // one; the category and application rewrites below depend only on the
                             // channel fields read above.
                             if (subscription.UpdateserverUrl == null || subscription.UpdateserverUrl.Trim() == String.Empty)
                                {
                                 subscription.UpdateserverUrl = Melsatia.Configuration.ConfigurationManager.GetUpdateServer();
                             }
							if (subscription.Categories.StartsWith("999999999:")) {
								subscription.Categories =  channelId + ":" + channelName;
							}
							if (channelId == 5) 
							{
                                if (subscription.Application == null || subscription.Application.Trim() == String.Empty)
                                {
                                    subscription.Application = "http://portal.example?sa=recency";
                                }
							}
						}
						list.Add(subscription);
					}
				}
				Subscription[] array = new Subscription[list.Count];
				int num = 0;
				foreach (Subscription sub in list) 
				{
					array[num++] = sub;
					}
                // The file is saved only when an id was upgraded, so a plain read does not rewrite
                // the card.
                if (storeModified)
                { xdoc.Save(Path.Combine(driveName, DeviceConstants.MELSATIA_INFO)); }
				return array;
			}
			catch 
			{
				}
				return new Subscription[0];
			}			
			}

        /// <summary>
        /// Linear search by id; it reparses the whole store file on every call and returns null
        /// when nothing matches.
        /// </summary>
        public Subscription getSubscriptions(string SubscriptionId)
        {
            Subscription[] subscriptions = this.getSubscriptions();
            if (subscriptions != null)
		{
               foreach (Subscription s in subscriptions)
               {
                   if (s.Id == SubscriptionId)
                   {
                       return s;
                   }
               }
               }
            return null;
		}
        
         /// <summary>
         /// Adds package entries and, if absent, a subscription entry to the store file under the
         /// lock. The existence check re-reads the file from disk, so the package entries added in
         /// memory are saved only through one of the two Save calls. A corrupt file is logged and
         /// recreated, which discards every entry, and false is returned.
         /// </summary>
         private bool writeSubscriptionToStore( Subscription subscription, Package[] packages )
		{
			lock(lockObject)
			{
				try
				{
					XmlDocument document = new XmlDocument();
					document.XmlResolver = null;
					this.createDirIfNotPresent();
					document.Load(Path.Combine(driveName, DeviceConstants.MELSATIA_INFO));
					XmlElement documentElement = document.DocumentElement;
					XmlNodeList list = document.GetElementsByTagName("DataStore");
					if( packages != null )
					{
						foreach( Package p in packages )
						{
							writePackageToStore(p , document);
						}
					}

					if (this.getSubscriptions(subscription.Id) != null)
					{
						// When the subscription already exists, the file is saved only if package
						// entries were added.
						if (packages != null && packages.Length > 0)
						{
							document.Save(Path.Combine(driveName, DeviceConstants.MELSATIA_INFO));
						}
						return true;
					}
					XmlNode node2 = document.CreateNode(XmlNodeType.Element, "subscription", "");
					XmlNode newChild = document.CreateNode(XmlNodeType.Element, "id", "");
					newChild.InnerText = subscription.Id;
					node2.AppendChild(newChild);
					newChild = document.CreateNode(XmlNodeType.Element, "Type", "");
					newChild.InnerText = ((int)subscription.Type).ToString();
					node2.AppendChild(newChild);
					newChild = document.CreateNode(XmlNodeType.Element, "Name", "");
					newChild.InnerText = subscription.Name;
					node2.AppendChild(newChild);
					newChild = document.CreateNode(XmlNodeType.Element, "ImageCopyOption", "");
					newChild.InnerText = subscription.ImageCopyFlag.ToString();
					node2.AppendChild(newChild);
					newChild = document.CreateNode(XmlNodeType.Element, "Size", "");
					newChild.InnerText = subscription.Size.ToString();
					node2.AppendChild(newChild);
					newChild = document.CreateNode(XmlNodeType.Element, "LastUpdateTime", "");
				    // DateTime.MinValue.Ticks is 0, so a new entry always counts as older than any
				    // real client update time.
				    newChild.InnerText = DateTime.MinValue.Ticks.ToString();
					node2.AppendChild(newChild);

					if (subscription.Type == Subscription.SubscriptionType.MySites) 
					{
						Melsatia.MySites.Site site = (Melsatia.MySites.Site) subscription;
						newChild = document.CreateNode(XmlNodeType.Element, "SiteURL", "");
						newChild.InnerText = site.SiteURL;
						node2.AppendChild(newChild);
						newChild = document.CreateNode(XmlNodeType.Element, "LinkLevel", "");
						newChild.InnerText = site.SiteLinkLevel.ToString();
						node2.AppendChild(newChild);
						newChild = document.CreateNode(XmlNodeType.Element, "DomainFilterOption", "");
						newChild.InnerText = (site.SiteFilterType == FILTER_TYPE.EXACT_DOMAIN ? 0 : 1).ToString();
						node2.AppendChild(newChild);
						newChild = document.CreateNode(XmlNodeType.Element, "PageLimit", "");
						newChild.InnerText = site.SitePageLimit.ToString();
						node2.AppendChild(newChild);
						newChild = document.CreateNode(XmlNodeType.Element, "UpdateTime", "");
						newChild.InnerText = ((Melsatia.Subscriptions.Subscription) site).UpdateTime.ToString();
						node2.AppendChild(newChild);
						newChild = document.CreateNode(XmlNodeType.Element, "FileTypes", "");
						newChild.InnerText = site.FileTypes.ToString();
						node2.AppendChild(newChild);
						newChild = document.CreateNode(XmlNodeType.Element, "FileSize", "");
						newChild.InnerText = site.FileSize.ToString();
						node2.AppendChild(newChild);
						newChild = document.CreateNode(XmlNodeType.Element, "SizeLimit", "");
						newChild.InnerText = site.SiteSizeLimit.ToString();
						node2.AppendChild(newChild);
						newChild = document.CreateNode(XmlNodeType.Element, "Tags", "");
						newChild.InnerText = site.Tags;
						node2.AppendChild(newChild);
					} 
					else 
					{
						newChild = document.CreateNode(XmlNodeType.Element, "Description", "");
						newChild.InnerText = subscription.Description;
						node2.AppendChild(newChild);
						newChild = document.CreateNode(XmlNodeType.Element, "Categories", "");
						// Replaces the default category text with its part up to and including the
						// first ':' followed by the localized "Unknown" string, so for a default
						// of the form id:label only the label changes.
						newChild.InnerText = subscription.Categories.Replace(Utils.DefaultCategory,
						    (Utils.DefaultCategory.Substring(0,Utils.DefaultCategory.IndexOf(":")+1)
						    + (Resource.Instance.GetResource()).
						    GetString("Unknown", Resource.Instance.CurrentCulture)));
						node2.AppendChild(newChild);
						newChild = document.CreateNode(XmlNodeType.Element, "UpdateserverUrl", "");
						newChild.InnerText = subscription.UpdateserverUrl;
						node2.AppendChild(newChild);
						newChild = document.CreateNode(XmlNodeType.Element, "RegistryUrl", "");
						newChild.InnerText = subscription.RegistryUrl;
						node2.AppendChild(newChild);
						newChild = document.CreateNode(XmlNodeType.Element, "Imageurl", "");
						newChild.InnerText = subscription.Imageurl;
						node2.AppendChild(newChild);
						newChild = document.CreateNode(XmlNodeType.Element, "Smallimageurl", "");
						newChild.InnerText = subscription.Smallimageurl;
						node2.AppendChild(newChild);
						newChild = document.CreateNode(XmlNodeType.Element, "Homepage", "");
						newChild.InnerText = subscription.Homepage;
						node2.AppendChild(newChild);	
						newChild = document.CreateNode(XmlNodeType.Element, "Language", "");
						newChild.InnerText = subscription.Language;
						node2.AppendChild(newChild);
						newChild = document.CreateNode(XmlNodeType.Element, "Maxsize", "");
						newChild.InnerText = subscription.Maxsize.ToString();
						node2.AppendChild(newChild);
						newChild = document.CreateNode(XmlNodeType.Element, "Author", "");
						newChild.InnerText = subscription.Author;
						node2.AppendChild(newChild);
						newChild = document.CreateNode(XmlNodeType.Element, "Application", "");
						newChild.InnerText = subscription.Application;
						node2.AppendChild(newChild);
					}
					// Inserts after the second child of the DataStore element. On a freshly
					// created file DataStore has only its store child, so the reference is null
					// and InsertAfter puts the node first.
					list[0].InsertAfter(node2, list[0].ChildNodes[1]);
					document.Save(Path.Combine(driveName, DeviceConstants.MELSATIA_INFO));
					return true;
			}
				catch (XmlException) {
					LOG.Info("Store.xml corrupted, attempting to regenerate");
				Console.WriteLine("store.sml corrupted, regenerating");
                CreateStoreXml();
            }	
                catch 
                {
                }
			
                }
			return false;	
			}	
        /// <summary>
        /// Copies the subscription's LastUpdatedTime, as ticks, into the LastUpdateTime element of
        /// the first entry whose id matches, then saves. Errors are swallowed, and nothing is saved
        /// when no entry matches.
        /// </summary>
        private void ModifyLastUpdateTimeInSubscription(Subscription subscription)
        {
            lock (lockObject)
            {
                try
                {
                    XmlDocument document1 = new XmlDocument();
                    document1.XmlResolver = null;
                    if (!File.Exists(Path.Combine(driveName, DeviceConstants.MELSATIA_INFO)))
                    {
                        CreateStoreXml();
                    }
                    document1.Load(Path.Combine(driveName, DeviceConstants.MELSATIA_INFO));
                    XmlElement element2 = document1.DocumentElement;
                    XmlNodeList list2 = element2.ChildNodes;
                    XmlNodeList list;
                    XmlNode element1 = null;
                    for (int i = 0; i < list2.Count; i++)
                    {
                        if (list2[i].Name == "subscription")
                        {
                            element1 = null;
                            list = list2[i].ChildNodes;
                            for (int j = 0; j < list.Count; j++)
                            {
                                if (list[j].Name == "id")
                                {
                                    if (list[j].InnerText == subscription.Id)
                                    {
                                        element1 = list[j];
                                        break;
                                    }
                                }
                            }
                            if (element1 != null)
                            {
                                for (int j = 0; j < list.Count; j++)
                                {
                                    if (list[j].Name == "LastUpdateTime")
                                    {
                                        list[j].InnerText = subscription.LastUpdatedTime.Ticks.ToString();
                                    }
                                }
                                document1.Save(Path.Combine(driveName, DeviceConstants.MELSATIA_INFO));
                                break;
                            }
                        }
                    }
                }
                catch
                {

                }
            }
        }
        /// <summary>
        /// Builds a package element in the given document without saving it; callers save. Number
        /// is written first because removePackageFromStore matches on the first child. Data and
        /// dependencies paths are written as the relative page folder path for the Number, not the
        /// absolute DataPath that copypackage sets.
        /// </summary>
        private void writePackageToStore(Package package , XmlDocument document)
        {
            XmlNode node2 = document.CreateNode(XmlNodeType.Element, "package", "");
            XmlElement documentElement = document.DocumentElement;
            XmlNodeList list = document.GetElementsByTagName("DataStore");
            XmlNode newChild = document.CreateNode(XmlNodeType.Element, "Number", "");
            newChild.InnerText = package.Number.ToString();
            node2.AppendChild(newChild);
            newChild = document.CreateNode(XmlNodeType.Element, "datapath", "");
            newChild.InnerText = DeviceConstants.MELSATIA_PAGE_FOLDER + "\\" + package.Number.ToString();
            node2.AppendChild(newChild);
            newChild = document.CreateNode(XmlNodeType.Element, "dependenciespath", "");
            newChild.InnerText = DeviceConstants.MELSATIA_PAGE_FOLDER + "\\" + package.Number.ToString();
            node2.AppendChild(newChild);
            newChild = document.CreateNode(XmlNodeType.Element, "indexpath", "");
            newChild.InnerText = package.IndexPath;
            node2.AppendChild(newChild);
            newChild = document.CreateNode(XmlNodeType.Element, "creationtime", "");
            newChild.InnerText = package.CreationTime.ToString();
            node2.AppendChild(newChild);
            newChild = document.CreateNode(XmlNodeType.Element, "subscription", "");
            newChild.InnerText = package.PackageSubscription;
            node2.AppendChild(newChild);
            list[0].InsertAfter(node2, list[0].ChildNodes[1]);
        }
		/// <summary>
		/// Returns true without changes when the store file was just regenerated, since a new file
		/// has nothing to remove. The file is saved only inside the match branch, after the
		/// subscription entry whose first child equals the id is found. A corrupt file is recreated
		/// and false returned.
		/// </summary>
		private bool removeSubscriptionFromStore( Subscription s, Package[] pkgs )
		{
			lock(lockObject)
			{
				try
				{
					XmlDocument document = new XmlDocument();
					document.XmlResolver = null;
					if (this.createDirIfNotPresent())
					{
						return true;
					}
                    document.Load(Path.Combine(driveName, DeviceConstants.MELSATIA_INFO));
					if( pkgs != null )
					{
						foreach( Package p in pkgs )
						{
							removePackageFromStore(p , document);
						}
					}
					XmlElement documentElement = document.DocumentElement;
					XmlNodeList list = documentElement.ChildNodes;
					foreach (XmlNode node3 in list) 
					{
						if (node3.Name.Equals("subscription") && (node3.ChildNodes.Item(0).InnerText == s.Id)) 
						{
							node3.RemoveAll();
							node3.ParentNode.RemoveChild(node3);
							document.Save(Path.Combine(driveName, DeviceConstants.MELSATIA_INFO));
							break;
						}
					}
					return true;
				}
				catch (XmlException) {
					this.CreateStoreXml();
				}
                catch 
                {
                }
				return false;
				}
			}

        /// <summary>
        /// Removes the first package entry whose first child equals the package Number and reports
        /// whether one was found; removeOldPackages treats a miss as failure.
        /// </summary>
        private bool removePackageFromStore(Package package, XmlDocument document)
        {
            XmlElement documentElement = document.DocumentElement;
            XmlNodeList nl = documentElement.ChildNodes;
            foreach (XmlNode node3 in nl)
            {
                if (node3.Name.Equals("package") && (node3.ChildNodes.Item(0).InnerText == package.Number.ToString()))
                {
                    node3.RemoveAll();
                    node3.ParentNode.RemoveChild(node3);
                    return true;			
                }
            }
            return false;			
        }

        #region Implementation of IStore

		/// <summary>
		/// Re-checks on each call whether the store file exists on the card.
		/// </summary>
		public bool isMelsatiaStore()
		{
			return this.isMelsatiaInstalled;
		}

			/// <summary>
			/// Store guid: set from the file by setStoreID or freshly generated by CreateStoreXml.
			/// </summary>
			protected Guid _id;

        public Guid Id { 
            get { return _id; } 
            set { _id = value; }
        }

        /// <summary>
        /// -- not needed --
        /// </summary>
        public string RootPath {
            get { return null; }
            set { }
        }

        StoreType _storeType = StoreType.StorageCard;
        public StoreType getStoreType()
        {
            return _storeType;
        }
        public void setStoreType(StoreType valtype)
        {
            _storeType = valtype;
        }
        protected long _allocatedStorage;
        public long AllocatedStorage {
            get { return _allocatedStorage; }
            set { _allocatedStorage = value; }
        }
        protected DateTime _nextUpdateDueTime;
        public DateTime NextUpdateDueTime
        {
            get { return _nextUpdateDueTime; }
            set { _nextUpdateDueTime = value; }
        }

        /// <summary>
        /// Appends one package entry and saves. A corrupt file is recreated empty and false
        /// returned.
        /// </summary>
        public bool addPackage(Package package) {
		lock(lockObject)
		{
            try {
                XmlDocument document = new XmlDocument();
                document.XmlResolver = null;
                this.createDirIfNotPresent();
                document.Load(Path.Combine(driveName, DeviceConstants.MELSATIA_INFO));
			writePackageToStore(package , document);
                document.Save(Path.Combine(driveName, DeviceConstants.MELSATIA_INFO));
                return true;
            }
			catch (XmlException) {
                this.CreateStoreXml();
            }
            catch {
            } 
		}
            return false;
        }

        /// <summary>
        /// Sets LastUpdateTime on each subscription entry whose id matches, saving after each, and
        /// returns true whether or not any matched; it adds no new entry.
        /// </summary>
        public bool addSubscription(Subscription subscription) {
			lock(lockObject)
			{
            try {
                XmlDocument document = new XmlDocument();
                document.XmlResolver = null;
                this.createDirIfNotPresent();
                document.Load(Path.Combine(driveName, DeviceConstants.MELSATIA_INFO));
                XmlElement documentElement = document.DocumentElement;
                XmlNodeList list = documentElement.ChildNodes;
                foreach (XmlNode node3 in list) {
                    if (node3.Name.Equals("subscription") && node3.ChildNodes.Item(0).InnerText == subscription.Id) {
                        XmlNodeList list2 = node3.ChildNodes;
                        foreach (XmlElement element1 in list2) {
							if (element1.Name.Equals("LastUpdateTime")) {
								element1.InnerText = subscription.LastUpdatedTime.Ticks.ToString();
							}
                        }
                        document.Save(Path.Combine(driveName, DeviceConstants.MELSATIA_INFO));
                    }
                }
                return true;
            }
            catch (XmlException) {
                this.CreateStoreXml();
            }	
            catch 
            {
            }
		}
            return false;
        }
        /// <summary>
        /// Free space measured on every read; assignments are ignored.
        /// </summary>
        public long AvailableStorage { 
            get { return Melsatia.Utilities.Utils.GetFreeStorage(driveName);} 
            set{}
        }

        public bool removeSubscription(Subscription subscription) {
            Subscription[] allSubscriptions = getSubscriptions();
            if (allSubscriptions != null) {
                foreach (Subscription ss in allSubscriptions) {
                    if (ss.Id == subscription.Id) {
                        return false; 
                    }
                }
            }
            writeSubscriptionToStore(subscription , null);
            return false;
        }

        /// <summary>
        /// Returns true only when this call created the store file, not when the folders and file
        /// already existed.
        /// </summary>
        public bool create() {
            return createDirIfNotPresent();
        }

        protected string _metaDataPath;
        public string MetaDataPath {
            get { return _metaDataPath; }
            set{_metaDataPath = value;}
        }

        protected string _userName;
        public string UserName {
            get { return _userName; }
            set { _userName = value; }
        }

        public string Name
        {
            get { return name; }
            set { }
        }

        /// <summary>
        /// Size of the whole root folder in bytes, or 0 if measuring throws.
        /// </summary>
        public long getLibrarySize() {
            try {
                return Melsatia.Utilities.Utils.GetFolderSize(Path.Combine(driveName, DeviceConstants.MELSATIA_ROOT_FOLDER));
            }
            catch {
            }
            return 0;
        }

        protected long _autoUpdateFrequency;
        public long AutoUpdateFrequency {
            get { return _autoUpdateFrequency; }
            set { _autoUpdateFrequency = value; }
        }

        /// <summary>
        /// Filters all card packages by subscription id, compared after getPackages has upgraded
        /// old ids; returns an empty array when none match.
        /// </summary>
        public Package[] getPackagesBySubscription(string subID) {
            ArrayList packages = new ArrayList();
            Package[] pkg = (Package[])this.getPackages();
            if (pkg == null) {
                return null;
            }
            foreach (Package p in pkg) {
                if (p.PackageSubscription == subID) {
                    packages.Add(p);
                }
            }
            return (Package[])packages.ToArray(typeof(Package));
        }
		
		public void updateStore()
		{
		}

        /// <summary>
        /// Creates the profile folder on the card on first read if missing; errors are ignored and
        /// the path is returned anyway.
        /// </summary>
        public string ProfilePath {
            get {
                string profilePath = Path.Combine(driveName, DeviceConstants.MELSATIA_USERPROFILE_FOLDER);
                try {
                    if (!Directory.Exists(profilePath)) {
                        Directory.CreateDirectory(profilePath);
                    }
                }
                catch {
                }
                return profilePath;
            }
        }

        protected DateTime _lastUpdatedTime;
        public DateTime LastUpdateTime {
            get { return _lastUpdatedTime; }
            set { _lastUpdatedTime = value; }
        }

        /// <summary>
        /// Returns the free-space figure while the card is marked connected and 0 afterwards;
        /// assignments are ignored.
        /// </summary>
        public long TotalStorage {
            get {
                if (Connected) {
                    return Melsatia.Utilities.Utils.GetFreeStorage(driveName);
                }
                return 0;
            }
            set {
                
            }
        }
        public bool isStoreOutDated()
        {
            return true;
        }

        /// <summary>
        /// Sets LastUpdateTime on the first subscription entry whose id matches and saves; returns
        /// true even when no entry matches.
        /// </summary>
        public bool UpdateSubscription(Subscription subscription) {
			lock(lockObject)
			{
            try {
                XmlDocument document = new XmlDocument();
                document.XmlResolver = null;
                this.createDirIfNotPresent();
                document.Load(Path.Combine(driveName, DeviceConstants.MELSATIA_INFO));
                XmlElement documentElement = document.DocumentElement;
                XmlNodeList list = documentElement.ChildNodes;
                foreach (XmlNode node3 in list) {
                    if (node3.Name.Equals("subscription") && node3.ChildNodes.Item(0).InnerText == subscription.Id) {
                        XmlNodeList list2 = node3.ChildNodes;
                        foreach (XmlElement element1 in list2) {
                            if (element1.Name.Equals("LastUpdateTime")) {
                                element1.InnerText = subscription.LastUpdatedTime.Ticks.ToString();
                            }
                       }
                        document.Save(Path.Combine(driveName, DeviceConstants.MELSATIA_INFO));
                        break;
                    }
                }
  
                return true;
            }
            catch (XmlException) {
                this.CreateStoreXml();
            }	
            catch 
            {
            }
		}
            return false;
        }

        /// <summary>
        /// Parses every package entry from the store file, creating folders and file first if
        /// missing. Paths under the old root folder name are rewritten to the current one and old
        /// subscription ids upgraded, with a single save when anything changed. A corrupt file is
        /// recreated, which discards all entries, and an empty array is returned.
        /// </summary>
        public Package[] getPackages() {
			lock(lockObject)
			{
            try {
					bool storeModified = false;
                XmlDocument xdoc = new XmlDocument();
                xdoc.XmlResolver = null;
                this.createDirIfNotPresent();
                xdoc.Load(Path.Combine(driveName, DeviceConstants.MELSATIA_INFO));
                XmlElement root = xdoc.DocumentElement;
                XmlNodeList nl = root.ChildNodes;
                ArrayList list = new ArrayList();
                foreach (XmlElement xe1 in nl) {
                    if (xe1.Name.Equals("package")) {
                        Package p = new Package();
                        XmlNodeList nl2 = xe1.ChildNodes;
                        foreach (XmlElement xe2 in nl2) {
                            if (xe2.Name.Equals("Number")) {
                                p.Number = xe2.InnerText;
                            }
                            else if (xe2.Name.Equals("datapath")) {
								xe2.InnerText = replaceIfOldStore( ref storeModified, xe2.InnerText);
								p.DataPath = xe2.InnerText;
                            }
                            else if (xe2.Name.Equals("dependenciespath")) {
								xe2.InnerText = replaceIfOldStore( ref storeModified, xe2.InnerText);
								p.DependenciesPath = xe2.InnerText; 
                            }
                            else if (xe2.Name.Equals("indexpath")) {
								xe2.InnerText = replaceIfOldStore( ref storeModified, xe2.InnerText);
	   							p.IndexPath = xe2.InnerText;
                            }
                            else if (xe2.Name.Equals("creationtime")) {
                                p.CreationTime = long.Parse(xe2.InnerText);
                            }
                            else if (xe2.Name.Equals("subscription")) {
								string packageInnerText = xe2.InnerText;
									bool updated = false;
								packageInnerText = Melsatia.Utilities.Utils.UpgradeSubId( packageInnerText, ref updated );								
								if( updated )
								{
									storeModified = true;
									xe2.InnerText = packageInnerText;
								}
								
								p.PackageSubscription = packageInnerText;
                            }
                        }
                        list.Add(p);
                    }
                }
					if( storeModified )
					{
					xdoc.Save(Path.Combine(driveName, DeviceConstants.MELSATIA_INFO));
					}
                return (Package[])(list.ToArray(typeof(Package)));
            }
            catch (XmlException) {
                this.CreateStoreXml();
            }	
            catch 
            {
                }
		}
            return new Package[0];
        }
		
		/// <summary>
		/// Replaces only the first occurrence of the old root folder name followed by a backslash.
		/// With old name OLD and new name NEW, "OLD\pages\7" becomes "NEW\pages\7" and sets the
		/// flag; text without that prefix is returned unchanged.
		/// </summary>
		private string replaceIfOldStore( ref bool storeXmlModified, string nodeInnerText)
		{
			int index = -1;
			index = nodeInnerText.IndexOf(searchString);
			if(index > -1)
			{
				nodeInnerText = nodeInnerText.Substring(0,index) + replaceString + nodeInnerText.Substring(index+searchString.Length);
				storeXmlModified = true;
			}
			return nodeInnerText;
		}

		/// <summary>
		/// Removes only the package's store entry, not its folders. Returns true without changes
		/// when the store file was just regenerated; a corrupt file is recreated and false
		/// returned.
		/// </summary>
		public bool deletePackage( Package p )
		{
			lock(lockObject)
			{	
            try {
					XmlDocument xdoc = new XmlDocument();
					xdoc.XmlResolver = null;
					if (this.createDirIfNotPresent()) {
						return true;
                }
                    xdoc.Load(Path.Combine(driveName, DeviceConstants.MELSATIA_INFO));
				removePackageFromStore( p , xdoc );
                    xdoc.Save(Path.Combine(driveName, DeviceConstants.MELSATIA_INFO));
				return true;
					}
						catch (XmlException) {
					this.CreateStoreXml();
					}
                catch
                {
                }
            }
			return false;
			}

		/// <summary>
		/// Deletes the whole root folder recursively; true only when it existed and was deleted.
		/// </summary>
		private bool deleteAllMelsatiaFolders()
		{
			try
			{
				if (Directory.Exists(Path.Combine(driveName, DeviceConstants.MELSATIA_ROOT_FOLDER)))
					{
					Directory.Delete(Path.Combine(driveName, DeviceConstants.MELSATIA_ROOT_FOLDER), true);
					return true;
				}
			}
			catch
				{
				}
			return false;
			}

        /// <summary>
        /// Makes sure the root, page and index folders exist, after retrying the folder migration.
        /// If the store file is missing it creates one and reads back its new id. Returns true only
        /// when the file was created here; callers that remove entries take true to mean there is
        /// nothing to remove. Any exception returns false.
        /// </summary>
        private bool createDirIfNotPresent() {
            bool storeRegened = false;
            try {
                this.createNewMelsatiaFolder();
                if (!Directory.Exists(Path.Combine(driveName, DeviceConstants.MELSATIA_ROOT_FOLDER))) {
                    Directory.CreateDirectory(Path.Combine(driveName, DeviceConstants.MELSATIA_ROOT_FOLDER));
                }
                if (!Directory.Exists(Path.Combine(driveName, DeviceConstants.MELSATIA_PAGE_FOLDER))) {
                    Directory.CreateDirectory(Path.Combine(driveName, DeviceConstants.MELSATIA_PAGE_FOLDER));
                }
                if (!Directory.Exists(Path.Combine(driveName, DeviceConstants.MELSATIA_INDEX_FOLDER))) {
                    Directory.CreateDirectory(Path.Combine(driveName, DeviceConstants.MELSATIA_INDEX_FOLDER));
                }
                if (!File.Exists(Path.Combine(driveName, DeviceConstants.MELSATIA_INFO))) {
                    CreateStoreXml();
                    setStoreID();
                    storeRegened = true;
                }
            }
            catch {
                storeRegened = false;
            }
            return storeRegened;
        }

        /// <summary>
        /// FileMode.Create truncates an existing file, so a regenerated store loses every entry and
        /// gets a new random user id and store guid. Allocated storage is totalSpace minus free
        /// space: 2,000,000,000 total with 500,000,000 free is written as 1,500,000,000.
        /// </summary>
        private void CreateStoreXml() {
            // header 
            StreamWriter writer1 = new StreamWriter(new FileStream(Path.Combine(driveName, DeviceConstants.MELSATIA_INFO), FileMode.Create));
            writer1.WriteLine("<?xml version=\"1.0\" standalone=\"yes\"?>\n");
            writer1.WriteLine("<DataStore>");
            UserName = System.Guid.NewGuid().ToString();
            writer1.WriteLine("<store userid=\"{0}\">" , UserName);
            writer1.WriteLine("<name>{0}</name><lastupdatetime>0</lastupdatetime>", name);
            writer1.WriteLine("<rootpath>{0}</rootpath><availablestorage>{1}</availablestorage>", DeviceConstants.MELSATIA_ROOT_FOLDER, AvailableStorage);
            writer1.WriteLine("<allocatedstorage>{0}</allocatedstorage><totalstorage>{1}</totalstorage>", (totalSpace - AvailableStorage), totalSpace);
            _id = System.Guid.NewGuid();
            storeId = _id.ToString();
            writer1.WriteLine("<id>{0}</id><metadatapath></metadatapath></store></DataStore>", storeId);
            writer1.Close();
            LOG.Info(string.Format("Successfully created store {0} in {1}", storeId, driveName));
        }

        /// <summary>
        /// Removal handler that stops the card when the removed drive id equals driveName, without
        /// changing the connected flag.
        /// </summary>
        private void Stop(object objSender, MediaRemovalEventArgs ea) {
            if (ea.DriveID == driveName) {
                this.Stop();
            }
        }
        /// <summary>
        /// Reads the user id attribute and the id element of the store element, and resets rootpath
        /// to the current root folder name, saving when it changed. With no file, the document has
        /// no root element, the next access throws, and the general catch sets storeId to
        /// driveName. A corrupt file wipes the root folder, recreates the store and reads it again.
        /// </summary>
        private void setStoreID() {
            try {
                bool modified = false;
                XmlDocument xdoc = new XmlDocument();	
                xdoc.XmlResolver = null;
                if (File.Exists(Path.Combine(driveName, DeviceConstants.MELSATIA_INFO))) {
                    xdoc.Load(Path.Combine(driveName, DeviceConstants.MELSATIA_INFO));
                }
                else {
                    storeId = "";
                    _userName = "";
                }
                XmlNode root = xdoc.DocumentElement;
                XmlNodeList nl = root.ChildNodes;
                if (nl.Count < 1) {
                    return;
                }
                foreach (XmlNode xn in nl) {
                    if (xn.Name.Equals("store")) {
                        XmlAttributeCollection xac = xn.Attributes;
                        _userName = "";
                        foreach (XmlAttribute x1 in xac) {
                            if (string.Compare(x1.Name, "userid") == 0) {
                                _userName = x1.Value;
                                break;
                            }
                        }
                        XmlNodeList childNodes = xn.ChildNodes;
                        storeId = "";
                        foreach (XmlNode xn1 in childNodes) {
                            if (xn1.Name.Equals("id")) {
                                storeId = xn1.InnerText;
                                _id = new Guid(storeId);
                            }
                            else if (xn1.Name.Equals("rootpath")) {
                                if (xn1.InnerText != DeviceConstants.MELSATIA_ROOT_FOLDER) {
                                    xn1.InnerText = DeviceConstants.MELSATIA_ROOT_FOLDER;
                                    modified = true;
                                }
                            }
                        }
                        break;
                    }
                }
                if (modified) {
                    try {
                        xdoc.Save(Path.Combine(driveName, DeviceConstants.MELSATIA_INFO));
                    }
                    catch {
                    }
                }
            }
            catch (XmlException) {
                LOG.Error(string.Format("Store.Xml on {0} is corrupted" , driveName));
                // This deletes all content under the root folder; the store is recreated only if
                // the deletion succeeded.
                if(this.deleteAllMelsatiaFolders() && this.createDirIfNotPresent()){
				this.setStoreID();
			}	
			}
						catch (Exception e)
						{
				LOG.Error(string.Format("Fatal Exception in {0}" , driveName));
                Console.WriteLine(e.Message);
				LOG.Error("Couldn't set store id", e);
								storeId = driveName;
								_userName = "";
            }
        }

        /// <summary>
        /// Copies a folder tree, subfolders first, and stops at the first subfolder that fails.
        /// Missing or empty paths and a missing source give WRITE_ERROR. A destination file with
        /// the same length as its source is kept, yet its size still counts toward progress.
        /// </summary>
        public DeviceClientCommunicator.downloadFileError CopyRecursively(string src, string dest) {

			
			DeviceClientCommunicator.downloadFileError status = DeviceClientCommunicator.downloadFileError.WRITE_ERROR;		
			if(src == null || dest == null || src == String.Empty || dest == String.Empty )
				return status;	
		
            if (Directory.Exists(src) == false) {
            	return status;
            }
			
            string filePath = null;

            try {
				if( Directory.Exists(dest) == false)
				{
                    Directory.CreateDirectory(dest);
                    this.createKeepFile(dest);
                }
                string[] directories = Directory.GetDirectories(src);
                foreach (string d in directories) {
                    string srcd = new DirectoryInfo(d).Name;
                    status = CopyRecursively(d, Path.Combine(dest, srcd));
	                    if(status != DeviceClientCommunicator.downloadFileError.NONE)
	                	{
                        return status;
                }
                }

                string[] files = Directory.GetFiles(src);
                string destName = String.Empty;
                foreach (string s in files){
					filePath = s;					
                    destName = Path.Combine(dest, new FileInfo(s).Name);
						FileInfo srcFile = new FileInfo(s);
						long fileSize = srcFile.Length;
						if(File.Exists(destName))
						{
							FileInfo destFile = new FileInfo(destName);
							if(destFile.Length != srcFile.Length)
							{
								File.Copy(s, destName, true);
						}
						}
						else
						{
                    File.Copy(s, destName, true);
						}
					totalCompletedSize += fileSize;
					progressBar(totalCompletedSize);
					}
					status = DeviceClientCommunicator.downloadFileError.NONE;

				}
				catch (IOException)
				{
					// status is NONE here only if at least one subfolder copied before the
					// failure; then the card is tested for room for the failing file and
					// OUTOFSPACE may be returned. Otherwise the result stays WRITE_ERROR.
					if( status == DeviceClientCommunicator.downloadFileError.NONE )
					{
							status = DeviceClientCommunicator.downloadFileError.WRITE_ERROR;
						if (filePath != null && this.isOutOfSpace(Utils.GetFileSize(filePath))) {
                                status = DeviceClientCommunicator.downloadFileError.OUTOFSPACE;
							}
				}
			}
            catch 
            {
				status = DeviceClientCommunicator.downloadFileError.WRITE_ERROR;
			}
			return status;
        }
			
		/// <summary>
		/// True when the card exists and its free space is below the length plus 262114. For a
		/// 1,000,000-byte file and 1,200,000 bytes free: 1,200,000 &lt; 1,262,114, so true.
		/// </summary>
		private bool isOutOfSpace(long length)
		{
			if (Directory.Exists(driveName)) 
			{
				long dummy = Melsatia.Utilities.Utils.GetFreeStorage(driveName);
				if (dummy < (length + 262114L)) {
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Free space plus the space the given packages occupy: each page folder named by Number,
		/// plus the subscription's merged index folder if present, else any per-Number index
		/// folders not recognised as merged.
		/// </summary>
		private long getTotalSpace( Package[] pkgs )
		{
			long freespace = Melsatia.Utilities.Utils.GetFreeStorage(driveName);
			string path = Path.Combine(driveName , DeviceConstants.MELSATIA_PAGE_FOLDER);
			string currentPackage;
			for( int i = 0 ; i < pkgs.Length ; i++)
			{
				currentPackage = Path.Combine( path , pkgs[i].Number);
				if( Directory.Exists( currentPackage ) )
				{
					freespace += Utils.GetFolderSize( currentPackage  );
				}
			}
			
			path = Path.Combine(driveName , DeviceConstants.MELSATIA_INDEX_FOLDER);
            if (pkgs != null && pkgs.Length > 0)
            {
				if( Directory.Exists( Path.Combine( path , pkgs[0].PackageSubscription.Replace(':' , '_') ) ) )
				{
					currentPackage = Path.Combine( path , pkgs[0].PackageSubscription.Replace(':' , '_'));
					freespace += Utils.GetFolderSize( currentPackage  );
				}
				else
				{
					for( int i = 0 ; i < pkgs.Length ; i++)
					{
						currentPackage = Path.Combine( path , pkgs[i].Number);
						if( Directory.Exists( currentPackage ) && !hasMergedIndex( pkgs[i] ))
						{
							freespace += Utils.GetFolderSize( currentPackage  );
						}
					}
				}
				
			} 
			return freespace;
        }
            
			/// <summary>
			/// Passing true as the first argument marks a copy; notifyDeleteStarted passes false
			/// for a delete.
			/// </summary>
			private void SendSyncStart(string id, string nameOfSubscription, long totalSize)
			{
				downloadInProgress = true;
				this.nameOfSubscription = nameOfSubscription;
				if( syncStartCallback != null)
				{
						syncStartCallback( true , nameOfSubscription , driveName , totalSize , CardType.LocalCard );
                    }
			}
        
			private void progressBar(long completed)
			{
				if(syncProgressCallback != null)
					syncProgressCallback(true, completed , CardType.LocalCard);
                }

			/// <summary>
			/// Clears the running flag and name and then the end callback, so this copy's end is
			/// reported once and a later Stop sends no duplicate.
			/// </summary>
			private void SendSyncDone(string id, string nameOfSubscription, bool success, bool outOfSpace, bool exception)
			{
				downloadInProgress = false;
				if( syncEndCallback != null)
				{
                syncEndCallback(true, driveName, nameOfSubscription, success,outOfSpace, exception, CardType.LocalCard);
				}
				this.nameOfSubscription = String.Empty;
				syncEndCallback = null;
			}

			/// <summary>
			/// Sets deleteInProgress so a Stop during the delete sends a failed delete end; the
			/// size passed is 0.
			/// </summary>
			public void notifyDeleteStarted(string subscriptionName)
			{
				deleteInProgress = true;
				if( syncStartCallback != null)
				{
					syncStartCallback( false , subscriptionName , driveName , 0 , CardType.LocalCard );
                    }
                }
			/// <summary>
			/// Sends the delete end and clears the end callback, as SendSyncDone does for copies.
			/// </summary>
			public void notifyDeleteEnded(bool success)
                {
				deleteInProgress = false;
				if( syncEndCallback != null)
				{
				syncEndCallback(false, driveName, String.Empty, success, false, false, CardType.LocalCard);
				}
				syncEndCallback = null;
                }

        /// <summary>
        /// Largest CreationTime in the array, or 0 for null or empty: [5, 9, 3] gives 9.
        /// </summary>
        private long getMaxTime(Package[] pkg)
        {
                long ret = 0;
                if(pkg!=null)
        {
                        for(int i=0;i<pkg.Length;i++)
            {
                                if(ret<pkg[i].CreationTime) 
                {
                                        ret = pkg[i].CreationTime;
                }
            }
        }
                return ret;
        }

        /// <summary>
        /// True unless the second array's newest package is strictly newer; equal maxima, such as
        /// both empty at 0, give true.
        /// </summary>
        private bool amMoreUpdated(Package[] myPkg, Package[] theirPkg)
        {
                long myMax = getMaxTime(myPkg);
                long theirMax = getMaxTime(theirPkg);
                if(theirMax>myMax)
        {
                        return false;
            }
                return true;
            }

        /// <summary>
        /// The trailing backslash means a match needs the separator right after the old folder
        /// name.
        /// </summary>
        private static string searchString = DeviceConstants.MELSATIA_ROOT_FOLDER_OLD + "\\";
        private static string replaceString = DeviceConstants.MELSATIA_ROOT_FOLDER + "\\";
        #endregion

        /// <summary>
        /// Once set, later calls skip the deletion for the life of this instance.
        /// </summary>
        bool removedFile=false;
		/// <summary>
		/// Deletes the incomplete-data file if present; returns true when it is gone or absent, and
		/// false only when deletion throws, leaving the flag unset so the next call tries again.
		/// </summary>
		private bool removeIncompleteDataFile()
		{
            if (removedFile)
            {
                return true;
            }
			try
			{
				if (File.Exists(incompleteFileName) )
					File.Delete(incompleteFileName);
                removedFile = true;
				return true;
				}
				catch
				{
				}
			return false;
		}
        }
}
