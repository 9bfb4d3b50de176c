/*
 * Runs a single background worker that takes site IDs from a persistent queue one at a time,
 * downloads and packages each site, and stores the result. StartUpdate puts an ID on the queue and
 * pulses the worker. The worker peeks at the head, runs the update through a fresh MySitesManager,
 * moves the package into the store, raises StartSyncEvent, and only then dequeues the ID.
 * Initialize must run first; every public entry point does nothing or returns empty results until
 * it has. Cancellation runs on pool threads and coordinates with the worker through the SafeStop
 * flag, the saveCancelRequested flag and Thread.Abort with a boolean state.
 */
namespace Melsatia.Update
{
    using System;
    using System.IO;
    using System.Collections;
    using System.Threading;
    using System.Reflection;
    using System.Runtime.CompilerServices;
    using log4net;

    using Melsatia.MySites;
    using Melsatia.Utilities;
    using Melsatia.Settings;
    using SylaRio;
    using Melsatia.Store;
    using Melsatia.Subscriptions;
    using Melsatia.NVContextData;
    using Melsatia.Utilities.Compression;
    using Melsatia.Sync;
    using Melsatia.Utilities.Crypto;

    /// <summary>
    /// Implements <see cref="IService"/> interface.
    /// Manages site subscription and update details.
    /// </summary>
    public class SiteUpdateManager : MessageServiceImpl, IService
    {
        #region Members

        /// <summary>
        /// Logger named after the declaring type, so entries from this class share one category.
        /// </summary>
        private static readonly ILog LOG = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Guards serviceInitialized and updateThread during Initialize, Dispose, the status
        /// getters and the thread abort in CancelAllUpdates.
        /// </summary>
        private object threadLock = new object();
        private Thread updateThread = null;

        /// <summary>
        /// Monitor for siteQueue and updateSites, and the object the worker waits on when the queue
        /// is empty; Initialize creates it and Dispose sets it to null.
        /// </summary>
        private object queueLock = null;
        /// <summary>
        /// Holds the order of pending site IDs and keeps them in a folder, so the queue survives a
        /// restart; the head stays in place until its update finishes.
        /// </summary>
        private PersistentQ siteQueue = null;
        /// <summary>
        /// Maps each queued site ID to its SiteSourcePair and stops the same ID from being queued
        /// twice; its count is taken as the queue length, so it must change together with
        /// siteQueue.
        /// </summary>
        private Hashtable updateSites = null;
        /// <summary>
        /// Shared stop state: StopRequested tells the worker to skip its remaining steps, and
        /// CanStop marks whether an update is in its cancellable window.
        /// </summary>
        private SafeStop safeCancel = null;
        /// <summary>
        /// Set by SaveAndCancelUpdates so that the worker's finally block clears the whole queue
        /// rather than only the per-site state.
        /// </summary>
        private bool saveCancelRequested = false;
        /// <summary>
        /// Manager for the update in progress; it is null between updates and is read or replaced
        /// only under lock(this), because the cancel paths reach it from other threads.
        /// </summary>
        private MySitesManager mySitesManager = null;

        private bool serviceInitialized = false;
        private PackageAvailable startSyncHandler = null;
        /// <summary>
        /// Id, name and UI status of the site at the head of the queue, which GetStatus reports in
        /// place of the generic in-queue status.
        /// </summary>
        private SiteDetails currentSite = null;

        /// <summary>
        /// Builds the update start, done and error messages that are sent through Send.
        /// </summary>
        private SiteUpdateTracker updatetracker = null;

        /// <summary>
        /// Notifies on site update completion.
        /// </summary>
        /// <param name="request">Request for Incremental sync.</param>
        public delegate void PackageAvailable(SyncRequest request);

        /// <summary>
        /// Subscribe to this event to receive notifications.
        /// </summary>
        public event PackageAvailable StartSyncEvent
        {
            // Synchronized makes each accessor hold this instance's monitor, the same one the
            // lock(this) blocks use, so subscribers change one at a time.
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                this.startSyncHandler += value;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                this.startSyncHandler -= value;
            }
        }

        /// <summary>
        /// Initializes message(s) supported by <see cref="SiteUpdateManager"/>. 
        /// </summary>
        private void InitializeMessages()
        {
            // ActionCompleted goes to the Synchronization category, ActionStatus to Status, and
            // Common gets both.
            ArrayList syncMessages = new ArrayList();
            syncMessages.Add(Convert.ToInt32(PredefinedMessages.ActionCompleted));

            ArrayList statusMessages = new ArrayList();
            statusMessages.Add(Convert.ToInt32(PredefinedMessages.ActionStatus));

            ArrayList commonMessages = new ArrayList();
            commonMessages.AddRange(syncMessages);
            commonMessages.AddRange(statusMessages);

            base.AddMessageMapping(MessageCategory.Common, (int[]) commonMessages.ToArray(typeof(int)));
            base.AddMessageMapping(MessageCategory.Synchronization, (int[]) syncMessages.ToArray(typeof(int)));
            base.AddMessageMapping(MessageCategory.Status, (int[]) statusMessages.ToArray(typeof(int)));
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SiteUpdateManager"/> class.
        /// </summary>
        public SiteUpdateManager()
            : base("Melsatia.SiteUpdateManager", MessageServiceType.Both)
        {
            // The name passed to the base matches Id and the source name of every status message
            // this class sends.
            this.InitializeMessages();
        }

        /// <summary>
        /// Adds a site to update queue of subscriptions. 
        /// </summary>
        /// <param name="siteId">The site ID.</param>
        /// <param name="type">Type of the update type.</param>
        private void Enqueue(string siteId, UpdateType type)
        {
            // queueLock and updateSites do not exist before Initialize, so this check must come
            // before the lock; a request made while uninitialized is dropped without any notice.
            if (!this.serviceInitialized)
            {
                return;
            }

            lock (queueLock)
            {
                try
                {
                    // Null or empty IDs are ignored. So are IDs whose subscription is not a Site
                    // and IDs already queued, so queuing a site twice gives one update with the
                    // first request's type.
                    if (siteId == null || siteId == string.Empty)
                    {
                        return;
                    }

                    Site site = StoreManager.Instance.GetSubscription(siteId) as Site;
                    if (site != null && !updateSites.Contains(siteId))
                    {
                        SiteSourcePair sitePair = new SiteSourcePair(site, type);
                        // The ID goes into both structures within the same lock, which keeps the
                        // persistent order and the lookup map the same length.
                        this.siteQueue.Enqueue(siteId);
                        this.updateSites.Add(siteId, sitePair);
                        try
                        {
                            if (this.mySitesManager != null)
                            {
                                // The queue count shown by the running manager is best effort; a
                                // failure here must not undo the enqueue, so it is swallowed.
                                this.mySitesManager.SitesInQueue = this.updateSites.Count;
                            }
                        }
                        catch
                        {
                        }

                        // Wakes the worker if it is blocked in Peek's Monitor.Wait; without this
                        // it would sleep until the next pulse.
                        Monitor.Pulse(queueLock);
                    }
                }
                catch (Exception e)
                {
                    // Store or queue failures are logged and not rethrown, so callers of
                    // StartUpdate never see them.
                    LOG.Error(e);
                }
            }
        }

        /// <summary>
        /// Gets a site entry from the queue without removing it.
        /// </summary>
        /// <returns>A site ID.</returns>
        private string Peek()
        {
            // Returns null only when uninitialized; otherwise it blocks until an entry is
            // available.
            if (!this.serviceInitialized)
            {
                return null;
            }

            lock (queueLock)
            {
                string retVal = null;
                // Clears the current site so that, while the worker waits, GetStatus reports no
                // site as active.
                currentSite.id = string.Empty;
                currentSite.name = string.Empty;
                // Each time the queue is found empty a DONE status is sent, then Monitor.Wait
                // releases queueLock until Enqueue pulses; the loop checks the count again after
                // each wake-up.
                while (this.updateSites.Count < 1)
                {
                    SiteStatusMsgState msgState1 = new SiteStatusMsgState(SiteStatusMsgState.SiteStateEnum.DONE);
                    SendStatusMessage(msgState1, Convert.ToInt32(PredefinedMessages.ActionStatus), "Site update status message");
                    Monitor.Wait(queueLock);
                }

                // The head is read but not removed, so the site keeps being listed by GetStatus
                // while it is updated; Dequeue removes it once the work is over.
                retVal = this.siteQueue.Peek() as string;
                currentSite.id = retVal;
                return retVal;
            }
        }
        /// <summary>
        /// Removes a site entry from the queue.
        /// </summary>
        /// <returns>A site ID.</returns>
        private string Dequeue()
        {
            if (!this.serviceInitialized)
            {
                return null;
            }

            lock (queueLock)
            {
                string retVal = null;
                // With an empty map nothing is removed and null is returned, so an extra Dequeue
                // call on an empty queue is harmless.
                if (this.updateSites.Count > 0)
                {
                    retVal = this.siteQueue.Dequeue() as string;
                    // Removing the same ID from the map keeps the duplicate check in Enqueue in
                    // step with the queue.
                    this.updateSites.Remove(retVal);
                }
                try
                {
                    if (this.mySitesManager != null)
                    {
                        this.mySitesManager.SitesInQueue = this.updateSites.Count;
                    }
                }
                catch
                {
                }

                return retVal;
            }
        }

        /// <summary>
        /// The thread worker for processing update requests.
        /// </summary>
        private void SiteUpdateThread()
        {
            // Runs until a ThreadAbortException whose state is false; every other path goes round
            // again, and the finally block resets per-site state after each pass.
            while (true)
            {
                SiteSourcePair ss = null;
                try
                {
                    string siteID = this.Peek();
                    // While a stop is pending the head is left untouched and the loop polls every
                    // 500 ms until the cancel path clears StopRequested.
                    if (siteID == null || this.safeCancel.StopRequested)
                    {
                        Thread.Sleep(500);
                        continue;
                    }

                    // The subscription may have been deleted after it was queued; such an entry is
                    // dropped without sending any status.
                    Subscription subscription = StoreManager.Instance.GetSubscription(siteID);
                    if (subscription == null)
                    {
                        LOG.Info("Site with id: " + siteID + " not present");
                        this.Dequeue();
                        continue;
                    }

                    lock (queueLock)
                    {
                        // Entries restored by Initialize can carry a null site when their
                        // subscription was not a Site, and this branch drops those too.
                        ss = this.updateSites[siteID] as SiteSourcePair;    
                    }
                    
                    if (ss == null || ss.site == null)
                    {
                        LOG.Error("Site with id: " + siteID + " not present in db");
                        this.Dequeue();
                        SiteStatusMsgState msgState = new SiteStatusMsgState(SiteStatusMsgState.SiteStateEnum.DONE);
                        SendStatusMessage(msgState, Convert.ToInt32(PredefinedMessages.ActionStatus), "Site update status message");
                        continue;
                    }

                    currentSite.name = ss.site.Name;

                    // An update starts only when at least 50 MB is free on the data drive;
                    // otherwise the site is reported as low on storage and dequeued.
                    if (Utils.CheckFreeStorageOnMelsatiaDataDrive(50 * Utils.MB, MelsatiaAppSettings.Instance.AbsDataPath))
                    {
                        // Marks the update window as not safely cancellable; it is set back to
                        // true at the end of this branch and in the finally block.
                        this.CanCancel = false;
                        lock (this)
                        {
                            // A new manager per site with that site's update type, created under
                            // lock(this) so that CancelAllUpdates and SaveAndCancelUpdates see
                            // either null or a complete instance.
                            mySitesManager = new MySitesManager(ss.type);
                        }

                        currentSite.status = Utils.UIStatus.AVAILABLE;
                        mySitesManager.OnSiteUpdateStarted(ss.site.Name);
                        LOG.Info("Starting update for: " + ss.site.Name + ", UpdType: " + ss.type);

                        int noOfPages = 0;
                        long noOfBytes = 0;
                        string chunkId = string.Empty;
                        UpdateStatusDetails updateStatus = new UpdateStatusDetails(UpdateStatus.UNINITIALIZED, UpdateErrorType.NONE);

                        // StopRequested is checked again before each stage, so a cancel that
                        // arrives between stages skips the remaining work and the success
                        // handling.
                        if (!this.safeCancel.StopRequested)
                        {
                            // Initialize frontier with seed urls set for the site
                            SiteUpdateStarted(ss.site);

                            this.currentSite.status = Utils.UIStatus.INPROGRESS;
                            this.mySitesManager.SitesInQueue = this.TotalSites;
                            // Runs the crawl for this one site and returns its status together
                            // with the chunk ID, page count and byte count used below.
                            updateStatus = this.mySitesManager.InitFrontierAndStartUpdate(new Site[] {ss.site}, 4000, out chunkId, out noOfPages, out noOfBytes);
                        }

                        if (!this.safeCancel.StopRequested)
                        {
                            // DONE and MOSTLYDONE are both stored as a new package; they differ
                            // only in the text passed to the manager and the server.
                            if (updateStatus.status == UpdateStatus.DONE || updateStatus.status == UpdateStatus.MOSTLYDONE)
                            {
                                // This must come before CloseSiteManager, because StoreSiteInfo
                                // builds the browse UI and reads the package path through
                                // mySitesManager.
                                this.StoreSiteInfo(ss.site.Id, chunkId);
                                currentSite.status = Utils.UIStatus.INPROGRESS;

                                if (updateStatus.status == UpdateStatus.DONE)
                                {
                                    mySitesManager.OnSiteUpdateDone(ss.site, "UpdateDone");
                                }
                                else if (updateStatus.status == UpdateStatus.MOSTLYDONE)
                                {
                                    mySitesManager.OnSiteUpdateDone(ss.site, "UpdateMostlyDone");
                                }

                                CloseSiteManager();

                                // Sync subscribers are told only after the package is in the
                                // store; each gets an Add request for this site.
                                if(this.startSyncHandler != null)
                                {
                                    SyncRequest request = new SyncRequest(ss.site.Id, ss.site.Name, null, SyncOperation.Add);
                                    this.startSyncHandler(request);
                                }

                                SiteUpdateDone(ss.site,
                                    ((updateStatus.status == UpdateStatus.DONE) ? "Site update done" : "Site update mostly done"),
                                    noOfPages,
                                    noOfBytes);
                            }
                            else
                            {
                                currentSite.status = Utils.UIStatus.ERROR;
                                CloseSiteManager();
                                SiteUpdateError(ss.site, "Site update didn't complete");

                                // try again later if network is off
                                if (updateStatus.status == UpdateStatus.EXCEPTION && updateStatus.error == UpdateErrorType.NONET)
                                {
                                    SylaRio.UpdateScheduler.Instance.UpdateWhenNetIsBack(siteID);
                                }
                            }
                        }

                        this.CanCancel = true;
                    }
                    else
                    {
                        if (!this.safeCancel.StopRequested)
                        {
                            SiteStatusMsgState lowStorageMsg = new SiteStatusMsgState(SiteStatusMsgState.SiteStateEnum.LOWSTORAGE, currentSite.name, ss.type);
                            SendStatusMessage(lowStorageMsg, Convert.ToInt32(PredefinedMessages.ActionStatus), "Site update status message");
                        }

                        if (!this.safeCancel.StopRequested)
                        {
                            currentSite.status = Utils.UIStatus.ERROR;
                            SiteUpdateError(ss.site, "Not enough space to update site");
                        }
                    }

                    // Waits for the cancelling side to finish before removing the head, so a
                    // cancel in progress does not race with the dequeue.
                    if (safeCancel.StopRequested)
                    {
                        this.safeCancel.WaitTillStopDone();
                    }

                    this.Dequeue();
                }
                catch (ThreadAbortException te)
                {
                    CloseSiteManager();

                    // The abort state is the bool given to Thread.Abort: true from a user cancel
                    // in CancelAllUpdates, false from Dispose.
                    bool reset = (bool)te.ExceptionState;
                    if (ss != null && ss.site != null)
                    {
                        SiteUpdateError(ss.site, reset ? "Site update cancelled" : "Melsatia exiting. Site update didn't complete");
                    }

                    // On a user cancel the whole queue is emptied and the abort is reset, so the
                    // thread lives on and waits for new requests.
                    if (reset)
                    {
                        this.ClearSiteUpdateState();

                        Thread.ResetAbort();
                        LOG.Info("Cancelled Site update.");
                    }
                    else
                    {
                        LOG.Info("Site update thread aborted.");
                        // On shutdown the abort is not reset and the loop exits, ending the
                        // thread.
                        break; //exit thread.
                    }
                }
                catch (Exception e)
                {
                    currentSite.status = Utils.UIStatus.ERROR;
                    CloseSiteManager();
                    LOG.Error(e);

                    // A threshold of 0 only reports whether the drive lacks any free space, which
                    // decides between a low-storage and an error status; before the site is known,
                    // the app data path is checked.
                    bool lowStorage;
                    if(ss != null && ss.site != null)
                    {
                        lowStorage = !Utils.CheckFreeStorageOnMelsatiaDataDrive(0, ss.site.DataPath);
                    }
                    else
                    {
                        lowStorage = !Utils.CheckFreeStorageOnMelsatiaDataDrive(0, MelsatiaAppSettings.Instance.AbsDataPath);                    
                    }

                    if (ss != null && ss.site != null && !this.safeCancel.StopRequested)
                    {
                        SiteUpdateError(ss.site, "Exception in updating site: " + e.Message + (lowStorage ? " : Not enough space" : string.Empty));
                    }

                    // low disk space
                    if (lowStorage)
                    {
                        if (!this.safeCancel.StopRequested)
                        {
                            // When no site was resolved the status message falls back to the INDEX
                            // update type.
                            SiteStatusMsgState lowStorageMsg = new SiteStatusMsgState(SiteStatusMsgState.SiteStateEnum.LOWSTORAGE, currentSite.name, (ss != null ? ss.type : UpdateType.INDEX));
                            SendStatusMessage(lowStorageMsg, Convert.ToInt32(PredefinedMessages.ActionStatus), "Site update status message");
                        }
                    }
                    // Got an unknown exception.
                    else if (!this.safeCancel.StopRequested)
                    {
                        SiteStatusMsgState errMsg = new SiteStatusMsgState(SiteStatusMsgState.SiteStateEnum.ERROR, currentSite.name, (ss != null ? ss.type : UpdateType.INDEX));
                        SendStatusMessage(errMsg, Convert.ToInt32(PredefinedMessages.ActionStatus), "Site update status message");
                    }

                    // A failed site is removed so the worker does not retry it forever; the next
                    // request must queue it again.
                    this.Dequeue();
                }
                finally
                {
                    // Skipped while a stop is pending, so the cancel path owns the reset. After a
                    // save-and-cancel the whole queue is cleared; otherwise only the manager,
                    // current site and SafeStop state are reset.
                    if (!this.safeCancel.StopRequested)
                    {
                        if (this.saveCancelRequested)
                        {
                            this.ClearSiteUpdateState();
                        }
                        else
                        {
                            this.ClearInternalState();
                        }

                        this.CanCancel = true;
                    }
                }
            }
        }

        /// <summary>
        /// Sends site update start info to server
        /// </summary>
        /// <param name="mySite">The site</param>
        private void SiteUpdateStarted(Site mySite)
        {
            try
            {
                // The tracker is reset first so that counts from the previous site do not leak
                // into this one; failures are only logged, so reporting never stops an update.
                updatetracker.Reset();
                updatetracker.SiteUpdateStarted(mySite);
            }
            catch(Exception e)
            {
                LOG.Error("Could not send site update start info to server", e);
            }
        }

        /// <summary>
        /// Sends site update done info to server
        /// </summary>
        /// <param name="mySite">The site</param>
        private void SiteUpdateDone(Site mySite, string message, int pagesDone, long bytesDone)
        {
            try
            {
                // Records a successful outcome with the page and byte totals, then sends the
                // message the tracker builds.
                updatetracker.SiteUpdateDone(mySite, true, message, pagesDone, bytesDone);
                MessageImpl Msg = updatetracker.GetSiteUpdateMsg();
                Send(Msg);
            }
            catch(Exception e)
            {
                LOG.Error("Could not send site update done info to server", e);
            }
        }

        /// <summary>
        /// Sends site update error to server.
        /// </summary>
        /// <param name="mySite">The site</param>
        /// <param name="errorMessage">Error description</param>
        private void SiteUpdateError(Site mySite, string errorMessage)
        {
            try
            {
                // Error reports reuse the done path with a false success flag and zero counts.
                updatetracker.SiteUpdateDone(mySite, false, errorMessage, 0, 0);
                MessageImpl Msg = updatetracker.GetSiteUpdateMsg();
                Send(Msg);
            }
            catch(Exception e)
            {
                LOG.Error("Could not send site update error info to server", e);
            }
        }

        /// <summary>
        /// Gets the current site Id.
        /// </summary>
        public string CurrentSubscriptionId
        {
            get
            {
                // No site is being updated between updates (the field is cleared then).
                return this.currentSite == null ? string.Empty : this.currentSite.id;
            }
        }

        /// <summary>
        /// Gets the sites being updated and their status details.
        /// </summary>
        /// <param name="startSiteNo">Starting site index.</param>
        /// <param name="noOfSites">Number of sites.</param>
        /// <param name="filterSite">Site filtereing string.</param>
        /// <returns>Status of all sites.</returns>
        public NVWebsite[] NVGetStatus(int startSiteNo, int noOfSites, string filterSite)
        {
            // Only the initialized check is made under threadLock; the store queries in
            // GetWebSiteStatus run without it.
            lock (threadLock)
            {
                if (!this.serviceInitialized)
                {
                    return new NVWebsite[0];
                }
            }

            return GetWebSiteStatus(startSiteNo, noOfSites, filterSite);
        }

        /// <summary>
        /// Gets tags for a site.
        /// </summary>
        /// <param name="currSiteTags">Site tags.</param>
        /// <returns>Sorted tags.</returns>
        private ArrayList GetTagsForSite(string[] currSiteTags)
        {
            ArrayList localTagList = new ArrayList(); //local tag list.

            // Each tag becomes a link to the all-websites page filtered by the URL-encoded tag,
            // with a count of 1; the list is then sorted with the NVTag default ordering.
            for (int i = 0; i < currSiteTags.Length; i++)
            {
                localTagList.Add(new NVTag(currSiteTags[i], Utils.MELSATIA_TOKEN + "/allwebsites?tag=" + UrlUtility.Encode(currSiteTags[i]), 1));
            }

            localTagList.Sort();
            return localTagList;
        }

        /// <summary>
        /// Gets the sites and their status details.
        /// </summary>
        /// <param name="startSiteNo">Starting site index.</param>
        /// <param name="noOfSites">Number of sites.</param>
        /// <param name="filterSite">Site filtereing string.</param>
        /// <returns>Status of all sites.</returns>
        public NVWebsite[] GetWebSiteStatus(int startSiteNo, int noOfSites, string filterSite)
        {
            IStore myStore = StoreManager.Instance.GetLocalStore();
            // Takes the local store's site subscriptions that match filterSite as a tag, then
            // keeps one page of them, newest first by creation time.
            ArrayList mySubsList = new ArrayList(StoreManager.Instance.GetSiteSubscriptionByTag(myStore.Id, filterSite));
            Subscription[] mySubs = this.GetSortedSuscriptions(mySubsList, SubscriptionCompareField.CreatedOn, startSiteNo, noOfSites);
            ArrayList retVal = new ArrayList();
            for (int i = 0; i < mySubs.Length; i++)
            {
                Site site = mySubs[i] as Site;

                // GetStatus is called once per field here; each call returns one entry for a known
                // ID, either its queue status or a NORMAL local status.
                int status = this.GetStatus(mySubs[i].Id)[0].Status;
                string msg = this.GetStatus(mySubs[i].Id)[0].Message;
                string lastUpTime = this.GetStatus(mySubs[i].Id)[0].LastUpdatedTime;
                string []currSiteTags=site.GetTags();
                ArrayList currSiteTagList = GetTagsForSite(currSiteTags);
                                
                // A shortcut is offered only for a site that has been updated at least once and
                // has packages in the store.
                bool canCreateShortcut = (site.LastUpdatedTime != DateTime.MinValue) && StoreManager.Instance.HasPackages(site.Id);
                string urlToCreateShortcut = string.Empty;

                urlToCreateShortcut = "/melsatia/e29f1fe6/rewrite?type=site&subid=" + site.Id;
                NVWebsite website = new NVWebsite(site.Id, site.Name, urlToCreateShortcut, site.LastUpdatedTime,currSiteTagList,canCreateShortcut, status, msg, lastUpTime);
                retVal.Add(website);
            }

            return (NVWebsite[]) retVal.ToArray(typeof(NVWebsite));
        }

        /// <summary>
        /// Return the sorted subscription from an array list of subscriptions
        /// </summary>
        /// <param name="subsList">the arraylist of subscriptions</param>
        /// <param name="sortBy">sorting parameter</param>
        /// <param name="startIndex">the starting index</param>
        /// <param name="numOfSubs">no of subscriptions to return</param>
        /// <returns>sorted subscription array</returns>
        internal Subscription[] GetSortedSuscriptions(ArrayList subsList, SubscriptionCompareField sortBy, int startIndex, int numOfSubs)
        {
            // An invalid page request yields an empty array rather than an exception: a negative
            // start, a count below 1, a null list or a start past the end.
            if (startIndex < 0 || numOfSubs < 1 || subsList == null || subsList.Count <= startIndex)
            {
                return new Subscription[0];
            }

            ArrayList retVal = new ArrayList();
            try
            {
                Subscription[] retSubs = (Subscription[]) subsList.ToArray(typeof(Subscription));
                SubscriptionCompareClass subsCompare = new SubscriptionCompareClass(sortBy, SubscriptionCompareOrder.Descending);
                // Descending order on the chosen field, so with CreatedOn the newest subscriptions
                // come first.
                Array.Sort(retSubs, subsCompare);

                // The page is clipped to the end of the array: with 10 items, start 8 and count 5,
                // the count becomes 2 and indices 8 and 9 are returned.
                if (startIndex + numOfSubs > retSubs.Length)
                {
                    numOfSubs = retSubs.Length - startIndex;
                }

                for (int i = startIndex; i < (startIndex + numOfSubs); i++)
                {
                    // Null entries inside the page are skipped, so the result can be shorter than
                    // the requested count.
                    if (retSubs[i] != null)
                    {
                        retVal.Add(retSubs[i]);
                    }
                }
            }
            catch (Exception e)
            {
                // Any sort or cast failure returns an empty page instead of a partial one.
                LOG.Error("Error sorting subscriptions : ", e);
                retVal.Clear();
            }

            return (Subscription[]) retVal.ToArray(typeof(Subscription));
        }
        
        /// <summary>
        /// Gets status of the site update.
        /// </summary>
        /// <param name="siteId">The site ID or null for all sites.</param>
        /// <returns>Update status array</returns>
        public Utils.UIStatusDetails[] GetStatus(string siteId)
        {
            lock (threadLock)
            {
                if (!this.serviceInitialized)
                {
                    return new Utils.UIStatusDetails[0];
                }
            }

            ArrayList retVal = new ArrayList();
            try
            {
                int uiStatusInt = Convert.ToInt32(Utils.UIStatus.NORMAL);
                ArrayList siteIdList = new ArrayList();
                lock (queueLock)
                {
                    // A null or blank ID asks for every queued site; a queued ID gives just that
                    // site; any other ID is reported as NORMAL with the time it was last updated.
                    if (siteId == null || siteId.Trim() == string.Empty)
                    {
                        siteIdList.AddRange(this.updateSites.Keys);
                    }
                    else if (this.updateSites.Contains(siteId))
                    {
                        siteIdList.Add(siteId);
                    }
                    else
                    {
                        Subscription mySubscription = StoreManager.Instance.GetSubscription(siteId);
                        // Last updated time is sent as DateTime ticks in text, or "0" when the
                        // subscription does not exist.
                        string lastUpdatedTime = (mySubscription == null) ? "0" : mySubscription.LastUpdatedTime.Ticks.ToString();
                        retVal.Add(new Utils.UIStatusDetails(siteId, "local", uiStatusInt, string.Empty, lastUpdatedTime));
                    }

                    for (int i = 0; i < siteIdList.Count; i++)
                    {
                        Subscription mySubscription = StoreManager.Instance.GetSubscription((string) siteIdList[i]);
                        string lastUpdatedTime = (mySubscription == null) ? "0" : mySubscription.LastUpdatedTime.Ticks.ToString();

                        string msg;
                        // Only the site at the head of the queue, which the worker set in Peek,
                        // gets its live status; every other queued site is shown as INQUEUE.
                        if (currentSite.id == (string) siteIdList[i])
                        {
                            // uiStatusInt is passed by reference, so the number stored in the
                            // entry is whatever the status call leaves in it.
                            msg = this.currentSite.GetUIStatus(ref uiStatusInt);
                        }
                        else
                        {
                            msg = SiteDetails.GetUIStatus(Utils.UIStatus.INQUEUE, ref uiStatusInt);
                        }

                        retVal.Add(new Utils.UIStatusDetails((string) siteIdList[i], "local", uiStatusInt, msg, lastUpdatedTime));
                    }
                }
            }
            catch (Exception e)
            {
                // Errors are logged and whatever entries were collected up to that point are
                // returned.
                LOG.Error("In GetStatus", e);
            }

            return (Utils.UIStatusDetails[]) retVal.ToArray(typeof(Utils.UIStatusDetails));
        }

        /// <summary>
        /// Frees up sitemanager object.
        /// </summary>
        private void CloseSiteManager()
        {
            // Uses the same lock(this) as the code that creates and cancels the manager, so Close
            // never runs on a manager that another thread is about to cancel.
            lock (this)
            {
                if (mySitesManager != null)
                {
                    try
                    {
                        // A failing Close is ignored so that the field is always set to null and
                        // the next site gets a fresh manager.
                        this.mySitesManager.Close();
                    }
                    catch
                    {
                    }
                    this.mySitesManager = null;
                }
            }
        }

        /// <summary>
        /// Empties both queue structures, so pending sites are dropped and the persistent queue no
        /// longer holds them, then clears StopRequested so the worker can go on.
        /// </summary>
        private void ClearSiteUpdateState()
        {
            lock (queueLock)
            {
                this.siteQueue.Clear();
                this.updateSites.Clear();
            }

            this.safeCancel.StopRequested = false;
            ClearInternalState();
        }

        /// <summary>
        /// Sets the current site to empty site and safe cancel state.
        /// </summary>
        private void ClearInternalState()
        {
            lock (this)
            {
                // Drops the manager reference without calling Close; the worker's success and
                // error paths call CloseSiteManager before this runs.
                this.mySitesManager = null;
            }

            // Resets the shown site, the SafeStop state and the save-and-cancel flag, ready for
            // the next queue entry.
            this.currentSite.Reset();
            this.safeCancel.ResetState();
            this.saveCancelRequested = false;
        }

        /// <summary>
        /// Updates siteinfo in store. Moves packages to the Packages folder under the data path.
        /// </summary>
        /// <param name="siteId">The site ID</param>
        /// <param name="chunkId">The package chunk ID</param>
        private void StoreSiteInfo(string siteId, string chunkId)
        {
            // Reads the subscription again from the store so that the changes below are written
            // over its current record.
            Site subscription = StoreManager.Instance.GetSubscription(siteId) as Site;
            Package package = new Package();

            //storing package details.
            package.PackageSubscription = subscription.Id;
            package.Number = Guid.NewGuid().ToString();
            // The site data now lives under the app data path, which is also where the Packages
            // folder below is created.
            subscription.DataPath = MelsatiaAppSettings.Instance.AbsDataPath;
            // A captured page that had been updated before is given the USER source from its
            // second successful update on.
            if ((subscription.Source.ToLower() == "capturedpage") && subscription.LastUpdatedTime != DateTime.MinValue)
            {
                subscription.Source = "USER";
            }
                
            subscription.LastUpdatedTime = System.DateTime.Now;
            //Calculating the next update time
            if (subscription.UpdateTime == -1) //no update
            {
                // An UpdateTime of -1 means no scheduled update, so the next due time is set to
                // DateTime.MaxValue; any other value must be an hour from 0 to 23, or the DateTime
                // constructor throws.
                subscription.NextUpdateDueTime = DateTime.MaxValue;
            }
            else
            {
                subscription.NextUpdateDueTime = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, subscription.UpdateTime, 0, 0);
                DateTime curTime = DateTime.Now;

                //Update time passed, so next update time will be at the same time next day
                if (curTime.Hour >= subscription.UpdateTime)
                {
                    subscription.NextUpdateDueTime = subscription.NextUpdateDueTime.AddDays(1);
                }
            }

            // The manager builds the browse UI into its package folder, stamped with the update
            // date in MM/dd/yyyy form.
            this.mySitesManager.CreateBrowseUI(package.Number, subscription.LastUpdatedTime.ToString("MM/dd/yyyy"), chunkId);
            string updateFolder = this.mySitesManager.PackagePath;

            DirectoryInfo di = new DirectoryInfo(updateFolder);
            string packagesFolder = Path.Combine(subscription.DataPath, "Packages");

            if (!Directory.Exists(packagesFolder))
            {
                Directory.CreateDirectory(packagesFolder);
            }

            // A missing package folder is only logged; the copy that follows decides whether the
            // update fails.
            if (!Directory.Exists(updateFolder))
            {
                LOG.Error(updateFolder + " does NOT exist.");
            }

            // The chunk folder is copied to Packages under the new package number and deleted only
            // when the copy succeeds; otherwise the exception sends the worker down its error
            // path.
            if (Utils.CopyRecursively(updateFolder, Path.Combine(packagesFolder, package.Number)))
            {
                //if recorded objects move was success, delete the chunk folder
                Directory.Delete(updateFolder, true);
            }
            else
            {
                throw new Exception("could not copy");
            }

            package.IndexPath = Path.Combine(Path.Combine(packagesFolder, package.Number), "Index");
            package.DataPath = Path.Combine(Path.Combine(packagesFolder, package.Number), "PackageStore");
            package.DependenciesPath = package.DataPath;
            package.CreationTime = System.DateTime.Now.Ticks;
            // The site size is the total size of the Index and PackageStore folders of the new
            // package.
            subscription.Size = Utils.GetFolderSize(package.IndexPath) + Utils.GetFolderSize(package.DataPath);

            if (Utils.IsFileUrl(subscription.SiteURL))
            {
                subscription.SiteURL = subscription.DisplayUrl;
            }

            Package[] oldPackages = StoreManager.Instance.GetPackages(package.PackageSubscription);
            // remove the old package 
            if (oldPackages.Length == 1)
            {
                StoreManager.Instance.RemovePackage(oldPackages[0]);
            }

            StoreManager.Instance.AddPackage(package);

            subscription.CachedUrl = MySiteCachedUrlExtractor.GetCachedUrl(subscription.Id);

            try
            {
                // For sites with no file size limit and a file type setting other than "0", a
                // limit is set from the site size: 3,000,000 bytes plus 5,000 is about 2.87 MB,
                // rounded up to 3, giving 3,145,728.
                if (subscription.FileSize == (int) MySiteFileSizeDefinition.Unlimited && subscription.FileTypes != "0" && subscription.Size > 0)
                {
                    double baseSize = (subscription.Size + 5000.0) / 1048576.0;
                    subscription.FileSize = (int) Math.Ceiling(baseSize) * 1024 * 1024;
                }
            }
            catch (Exception)
            {
            }

            // The site size limit is raised to at least the file size so the two stay consistent.
            if (subscription.FileSize > subscription.SiteSizeLimit)
            {
                subscription.SiteSizeLimit = subscription.FileSize;
            }

            StoreManager.Instance.UpdateSubscription(subscription);
        }

        /// <summary>
        /// Cancels all site update(s) and Saves download data.
        /// </summary>
        /// <param name="state">Timer object.</param>
        private void SaveAndCancelUpdates(object state)
        {
            // The flag is set, only while a site is being updated, before the manager is told, so
            // the finally block clears the whole queue when the worker finishes this site.
            lock (this)
            {
                // Does nothing when no update is running, so a save-and-cancel request between
                // sites is lost; the state argument is not used.
                if (this.mySitesManager != null)
                {
                    this.saveCancelRequested = true;
                    this.mySitesManager.CancelUpdateAndSave();
                }
            }
        }

        /// <summary>
        /// Cancels all site update(s).
        /// </summary>
        /// <param name="objIsCancel">Object that is that is used to determine if it is cancel call or Melsatia is exiting.</param>
        private void CancelAllUpdates(object objIsCancel)
        {
            // true means a user cancel, which sends the CANCELLING and CANCELLED statuses and
            // aborts the worker; false is the shutdown path from Dispose, which does neither.
            bool isCancel = (bool) objIsCancel;
            if (isCancel)
            {
                SiteStatusMsgState msgState = new SiteStatusMsgState(SiteStatusMsgState.SiteStateEnum.CANCELLING, currentSite.name, UpdateType.INDEX);
                SendStatusMessage(msgState, Convert.ToInt32(PredefinedMessages.ActionStatus), "Site update status message");
            }

            // StopRequested is set before the manager is told, so the worker skips its remaining
            // stages whichever step it is on.
            this.safeCancel.StopRequested = true;
            lock (this)
            {
                if (this.mySitesManager != null)
                {
                    this.mySitesManager.CancelUpdates();
                }
            }

            // CanCancel is only logged here; the abort below happens whatever its value.
            if (this.CanCancel)
            {
                LOG.Info("Site update can be cancelled");
            }

            if (isCancel)
            {
                lock (threadLock)
                {
                    try
                    {
                        if (this.updateThread != null)
                        {
                            // The worker reads true as a user cancel: it clears the queue, resets
                            // the abort and keeps running.
                            this.updateThread.Abort(true);
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            if (isCancel)
            {
                SiteStatusMsgState msgState = new SiteStatusMsgState(SiteStatusMsgState.SiteStateEnum.CANCELLED, currentSite.name, UpdateType.INDEX);
                SendStatusMessage(msgState, Convert.ToInt32(PredefinedMessages.ActionStatus), "Site update status message");
            }
        }

        /// <summary>
        /// Sends messages to status window.
        /// </summary>
        /// <param name="msgState">Message</param>
        /// <param name="msgType">Message Type</param>
        /// <param name="description">Message description</param>
        private void SendStatusMessage(IMessageState msgState, int msgType, string description)
        {
            try
            {
                // Every status message carries this service's name as its source; a send failure
                // is logged and not rethrown.
                MessageImpl siteStatusMessage = new MessageImpl("Melsatia.SiteUpdateManager", msgType);
                siteStatusMessage.Description = description;
                siteStatusMessage.State = msgState;
                Send(siteStatusMessage);
            }
            catch (Exception e)
            {
                LOG.Error("Could not send " + description, e);
            }
        }

        /// <summary>
        /// Gets total number of sites to be updated.
        /// </summary>
        private int TotalSites
        {
            get
            {
                // The map count is the queue length and is read under queueLock like every other
                // access to it.
                lock (queueLock)
                {
                    return updateSites.Count;
                }
            }
        }

        #endregion


        #region Interface methods

        /// <summary>
        /// Initializes the IService interface. Note: If it is un-initialized then nothing should happen on any interface function.
        /// </summary>
        public void Initialize()
        {
            lock (threadLock)
            {
                // A second call is ignored, so Start can be called more than once without starting
                // a second worker.
                if (serviceInitialized)
                {
                    return;
                }

                this.queueLock = new object();
                lock (queueLock)
                {
                    this.siteQueue = new PersistentQ(Path.Combine(MelsatiaSettings.Instance.MelsatiaFolder, "Sites_Updates"));
                    this.updateSites = new Hashtable();

                    UpdateType type = UpdateType.INDEX_LINKS_IMAGES_STYLE;
                    IEnumerator en = null;
                    // Rebuilds the lookup map from the persisted IDs. The update type is not
                    // restored, so each restored entry gets INDEX_LINKS_IMAGES_STYLE.
                    en = this.siteQueue.GetEnumerator();
                    while (en.MoveNext())
                    {
                        string siteId = en.Current as string;
                        Site site = null;
                        try
                        {
                            // A store failure leaves the site null; the entry is still added and
                            // the worker drops it when it reaches the head.
                            site = StoreManager.Instance.GetSubscription(siteId) as Site;
                        }
                        catch (Exception)
                        {
                        }

                        SiteSourcePair ss = new SiteSourcePair(site, type);
                        this.updateSites.Add(siteId, ss);
                        if (site == null)
                        {
                            LOG.Error("Site entry not found for ID: " + siteId);
                        }
                    }
                }

                this.currentSite = new SiteDetails();
                this.safeCancel = new SafeStop();
                this.saveCancelRequested = false;
                this.updatetracker = new SiteUpdateTracker();
                // Set before the thread starts, because the worker's Peek returns null until this
                // flag is true.
                this.serviceInitialized = true;
                // Registered so the status window and the usage monitor can find and subscribe to it.
                this.RegisterService();

                // The worker runs inside a SafeThread wrapper rather than being started directly.
                SafeThread safeUpdateThread = new SafeThread("SiteUpdateThread", SiteUpdateThread);
                this.updateThread = new Thread(safeUpdateThread.WrapThread);
                this.updateThread.Name = "SiteUpdateThread";
                this.updateThread.Start();
            }
        }

        /// <summary>
        /// Cleanup routine for the IService interface.
        /// </summary>
        public void Dispose()
        {
            // Returns at once if the service was never initialized or was already disposed.
            if (!serviceInitialized)
            {
                return;
            }

            // Stops the current update without user messages, then aborts with false so that the
            // worker leaves its loop.
            CancelAllUpdates(false);
            lock (threadLock)
            {
                try
                {
                    try
                    {
                        this.updateThread.Abort(false);
                        // Waits at most 5 seconds for the worker to end; after that, shutdown goes
                        // on whether it has stopped or not.
                        this.updateThread.Join(5000);
                    }
                    catch (Exception)
                    {
                    }
                }
                finally
                {
                    lock (queueLock)
                    {
                        if (this.siteQueue != null)
                        {
                            // Closing the persistent queue keeps its contents on disk, so pending
                            // sites are reloaded by the next Initialize.
                            this.siteQueue.Close();
                            this.siteQueue = null;

                            this.updateSites.Clear();
                            this.updateSites = null;
                        }
                    }

                    this.currentSite = null;
                    this.safeCancel = null;
                    this.updatetracker = null;
                    this.queueLock = null;
                    this.updateThread = null;
                }

                // After this point every public call acts as it does before Initialize.
                this.serviceInitialized = false;
            }
        }

        /// <summary>
        /// Adds a site for update.
        /// </summary>
        /// <param name="siteID">The site ID</param>
        /// <param name="type">Type of the update</param>
        public void StartUpdate(string siteID, UpdateType type)
        {
            // Requests made before Initialize or after Dispose are dropped without notice, as are
            // duplicates of a queued site.
            this.Enqueue(siteID, type);
        }

        /// <summary>
        /// Cancels all site updates.
        /// </summary>
        /// <param name="saveData">Whether to save download data.</param>
        public void CancelUpdates(bool saveData)
        {
            if (!serviceInitialized)
            {
                return;
            }

            //Using thread so that Cancel() returns immediately.
            if (saveData)
            {
                // Both paths get true as their state; for CancelAllUpdates that marks a user
                // cancel, which aborts the worker and clears the queue.
                SafeThread safeCancelThread = new SafeThread("SaveCancelSiteUpdatesThread", new WaitCallback(this.SaveAndCancelUpdates));
                ThreadPool.QueueUserWorkItem(safeCancelThread.WrapPoolThread, true);
            }
            else
            {
                SafeThread safeCancelThread = new SafeThread("CancelSiteUpdatesThread", new WaitCallback(this.CancelAllUpdates));
                ThreadPool.QueueUserWorkItem(safeCancelThread.WrapPoolThread, true);
            }
        }

        /// <summary>
        /// Gets or sets whether cancel can be done safely.
        /// </summary>
        public bool CanCancel
        {
            get
            {
                // Forwards to the shared SafeStop, so it is only usable between Initialize and
                // Dispose.
                return this.safeCancel.CanStop;
            }
            set
            {
                this.safeCancel.CanStop = value;
            }
        }
        #endregion

        #region IMessageService Members

        /// <summary>
        /// Receives messages from status window.
        /// </summary>
        /// <param name="message">The message</param>
        /// <returns>true if successfully processed</returns>
        public override bool Receive(IMessage message)
        {
            // An incoming message is handled only if it equals this StatusWindow
            // CancelMySiteUpdate template and carries a CancelUpdateMessageState.
            MessageImpl CancelUpdateMsg = new MessageImpl("Melsatia.StatusWindow", Convert.ToInt32(UIActionMessageType.CancelMySiteUpdate));
            if (CancelUpdateMsg.Equals(message))
            {
                CancelUpdateMessageState cancelState = message.State as CancelUpdateMessageState;
                if (cancelState != null)
                {
                    this.CancelUpdates(cancelState.saveData);
                    return true;
                }
            }

            // Any other message, or a cancel message without the expected state, is logged and
            // reported as not processed.
            LOG.Error("Invalid message received by SiteUpdateMgr. MsgKey: " + (message != null ? message.Key : string.Empty));
            return false;
        }
        #endregion

        #region IService Members

        public bool Start()
        {
            // Start and Stop map the service lifecycle onto Initialize and Dispose, and always
            // return true.
            this.Initialize();
            return true;
        }

        public bool Stop()
        {
            this.Dispose();
            return true;
        }

        /// <summary>
        /// Gets the service id.
        /// </summary>
        public string Id
        {
            get
            {
                // The same name the constructor gives the base and that status messages use as
                // their source.
                return "Melsatia.SiteUpdateManager";
            }
        }

        #endregion
    }
}
