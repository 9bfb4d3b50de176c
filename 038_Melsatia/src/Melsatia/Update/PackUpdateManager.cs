namespace Melsatia.Update
{
    using System;
    using System.IO;
    using System.Collections;
    using System.Net;
    using System.Threading;
    using System.Reflection;
    using log4net;

    using Melsatia.Exceptions;
    using Melsatia.NVContextData;
    using Melsatia.Store;
    using Melsatia.Subscriptions;
    using Melsatia.Update.Http;
    using Melsatia.Utilities;
    using SylaRio;

    /// <summary>
    /// The pack update queue: for each queued pack subscription it asks the update server which
    /// packages are new, downloads them (HttpPolicy's cache folder), has PackageManager unpack them
    /// and adds them to the store. Progress and outcome go out as messages of
    /// "Melsatia.PackUpdateManager": ActionStatus (UpdateStatusMsgState), ActionProgress
    /// (UpdateProgressState), UpdateList (queue length), ActionCompleted (the end of one pack) and
    /// LogAction (the usage log record).
    /// </summary>
    public class PackUpdateManager : MessageServiceImpl, IService, IUpdateService
    {
        private static readonly ILog LOG = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Downloads of packs have a manager of their own, so cancelling them leaves the site
        /// crawler's downloads alone.
        /// </summary>
        private class PackFetchType : HttpChunkedFetchType
        {
            public override string Name
            {
                get { return "PACK_HTTP"; }
            }
        }

        private object threadLock = new object();
        private Thread updateThread = null;
        private object queueLock = null;
        private Queue packQueue = null;
        private Hashtable updatePacks = null;
        private bool serviceInitialized = false;
        private PackDetails currentPack = null;
        private PackUpdateTracker updatetracker = null;
        private volatile bool cancelRequested = false;
        private readonly IFetchType fetchType = new PackFetchType();

        public PackUpdateManager()
            : base("Melsatia.PackUpdateManager", MessageServiceType.Both)
        {
            int[] status = new int[] {
                Convert.ToInt32(PredefinedMessages.ActionStatus),
                Convert.ToInt32(PredefinedMessages.ActionProgress),
                Convert.ToInt32(PredefinedMessages.UpdateList),
                Convert.ToInt32(PredefinedMessages.ActionCompleted) };
            int[] tracking = new int[] { Convert.ToInt32(PredefinedMessages.LogAction) };
            ArrayList common = new ArrayList(status);
            common.AddRange(tracking);
            base.AddMessageMapping(MessageCategory.Status, status);
            base.AddMessageMapping(MessageCategory.Tracking, tracking);
            base.AddMessageMapping(MessageCategory.Common, (int[])common.ToArray(typeof(int)));
        }

        #region Queue

        /// <summary>
        /// Queues a pack subscription for update; one already queued is not queued twice.
        /// </summary>
        public void StartUpdate(string subId, UpdateType type)
        {
            this.Enqueue(subId, type);
        }

        private void Enqueue(string subId, UpdateType type)
        {
            if (!this.serviceInitialized || subId == null || subId == string.Empty)
            {
                return;
            }

            int count;
            lock (queueLock)
            {
                Subscription sub = StoreManager.Instance.GetSubscription(subId);
                if (sub == null || updatePacks.Contains(subId))
                {
                    return;
                }
                packQueue.Enqueue(subId);
                updatePacks.Add(subId, new PackSourcePair(sub, type));
                count = updatePacks.Count;
                Monitor.Pulse(queueLock);
            }
            SendStatus(PredefinedMessages.UpdateList, UpdateStatusMsgState.StateEnum.INQUEUE, null, count, null, type);
        }

        /// <summary>
        /// Waits for a queued pack; the entry stays queued (and reported) until Dequeue.
        /// </summary>
        private PackSourcePair Peek()
        {
            lock (queueLock)
            {
                currentPack.Reset();
                while (packQueue.Count < 1)
                {
                    Monitor.Wait(queueLock);
                }
                PackSourcePair pair = (PackSourcePair)updatePacks[packQueue.Peek()];
                currentPack.id = pair.sub.Id;
                currentPack.name = pair.sub.Name;
                currentPack.updateType = pair.type;
                return pair;
            }
        }

        private void Dequeue()
        {
            lock (queueLock)
            {
                if (packQueue.Count > 0)
                {
                    updatePacks.Remove(packQueue.Dequeue());
                }
            }
        }

        private int TotalPacks
        {
            get
            {
                lock (queueLock)
                {
                    return updatePacks.Count;
                }
            }
        }

        #endregion

        #region Update

        private void PackUpdateThread()
        {
            while (true)
            {
                PackSourcePair pair = this.Peek();
                try
                {
                    this.UpdatePack(pair);
                }
                catch (ThreadAbortException)
                {
                    LOG.Info("Pack update thread stopped.");
                    break;
                }
                catch (Exception e)
                {
                    LOG.Error("Pack update of " + pair.sub.Id + " failed", e);
                    this.Finish(pair, UpdateStatusMsgState.StateEnum.ERRORCOMPLETED, e);
                }

                if (this.cancelRequested)
                {
                    lock (queueLock)
                    {
                        packQueue.Clear();
                        updatePacks.Clear();
                    }
                    this.cancelRequested = false;
                    SendStatus(PredefinedMessages.ActionStatus, UpdateStatusMsgState.StateEnum.CANCELLED, null, 0, pair.sub, pair.type);
                }
                else
                {
                    this.Dequeue();
                }
            }
        }

        private void UpdatePack(PackSourcePair pair)
        {
            Subscription sub = StoreManager.Instance.GetSubscription(pair.sub.Id);
            if (sub == null)
            {
                return;
            }

            updatetracker.Reset();
            updatetracker.PackAdded = false;
            updatetracker.PackUpdateStarted(DateTime.UtcNow.Ticks, sub.Id);
            currentPack.status = UpdateStatusMsgState.StateEnum.AVAILABLE;
            SendStatus(PredefinedMessages.ActionStatus, UpdateStatusMsgState.StateEnum.STARTED, null, TotalPacks, sub, pair.type);

            if (!Utils.CheckFreeStorageOnMelsatiaDataDrive(50 * Utils.MB, sub.DataPath))
            {
                this.Finish(pair, UpdateStatusMsgState.StateEnum.LOWSTORAGEERROR, null);
                return;
            }

            // Ask the server which packages it has, and keep those the store does not hold.
            PackageSet newPacks;
            try
            {
                Hashtable replies = ServiceManager.W2G.GetPackUpdateInfo(ServiceManager.Session.Cookie, new Subscription[] { sub });
                WrapperServices.UpdateInfo info = sub.GetPackageInfo(replies);
                newPacks = NewPackages(sub, info);
            }
            catch (ProxyException pe)
            {
                this.Finish(pair, UpdateStatusMsgState.StateEnum.PROXYSERVERERROR, pe);
                return;
            }
            catch (WebException we)
            {
                LOG.Error("Update server not reachable for " + sub.Id, we);
                this.Finish(pair, UpdateStatusMsgState.StateEnum.NOUPDATESERVER, we);
                return;
            }
            StoreManager.Instance.UpdateSubscription(sub);

            if (newPacks.Count == 0)
            {
                this.Finish(pair, UpdateStatusMsgState.StateEnum.NOUPDATESAVAILABLE, null);
                return;
            }

            long totalSize = 0;
            foreach (RemotePackage p in newPacks.Values)
            {
                totalSize += p.packagesize + p.imagessize;
            }

            HttpPolicy policy = new HttpPolicy(sub.Id);
            long doneSize = 0;
            currentPack.status = UpdateStatusMsgState.StateEnum.DOWNLOADING;
            currentPack.totalPackBytes = totalSize;
            SendStatus(PredefinedMessages.ActionStatus, UpdateStatusMsgState.StateEnum.DOWNLOADING, null, TotalPacks, sub, pair.type);
            foreach (RemotePackage remote in newPacks.Values)
            {
                string summary = Download(remote, remote.packageUrls, PackageSubPart.SUMMARY, policy, sub.Id);
                string images = null;
                if (summary != null && remote.imageUrls.Count > 0)
                {
                    currentPack.bytesAdjusted += remote.packagesize;
                    images = Download(remote, remote.imageUrls, PackageSubPart.DEPENDENCIES, policy, sub.Id);
                }
                if (this.cancelRequested)
                {
                    this.Finish(pair, UpdateStatusMsgState.StateEnum.CANCELLED, null);
                    return;
                }
                if (summary == null || (remote.imageUrls.Count > 0 && images == null))
                {
                    this.Finish(pair, UpdateStatusMsgState.StateEnum.ERRORCOMPLETED, null);
                    return;
                }

                doneSize += remote.packagesize + remote.imagessize;
                currentPack.bytesAdjusted = doneSize;
                SendProgress(doneSize, totalSize, sub.Name);

                currentPack.status = UpdateStatusMsgState.StateEnum.EXTRACTING;
                SendStatus(PredefinedMessages.ActionStatus, UpdateStatusMsgState.StateEnum.EXTRACTING, null, TotalPacks, sub, pair.type);
                Melsatia.Store.Package package = remote.ToClientPackage();
                package.DataPath = summary;
                package.DependenciesPath = images;
                if (!PackageManager.Instance.AddPackage(package) || !StoreManager.Instance.AddPackage(package))
                {
                    this.Finish(pair, UpdateStatusMsgState.StateEnum.ERRORCOMPLETED, null);
                    return;
                }
                updatetracker.PackAdded = true;
                currentPack.status = UpdateStatusMsgState.StateEnum.EXTRACTED;
                SendStatus(PredefinedMessages.ActionStatus, UpdateStatusMsgState.StateEnum.EXTRACTED, null, TotalPacks, sub, pair.type);
            }

            sub = StoreManager.Instance.GetSubscription(sub.Id);
            sub.LastUpdatedTime = DateTime.Now;
            StoreManager.Instance.UpdateSubscription(sub);
            this.Finish(pair, UpdateStatusMsgState.StateEnum.COMPLETED, null);
        }

        /// <summary>
        /// The packages the server lists for the subscription less those the store holds.
        /// </summary>
        private static PackageSet NewPackages(Subscription sub, WrapperServices.UpdateInfo info)
        {
            PackageSet available = new PackageSet();
            if (info != null && info.packages != null)
            {
                foreach (WrapperServices.Package p in info.packages)
                {
                    RemotePackage remote = new RemotePackage(p);
                    if (!available.ContainsKey(remote.Key))
                    {
                        remote.PackageSubscription = sub.Id;
                        available.Add(remote.Key, remote);
                    }
                }
            }

            PackageSet local = new PackageSet();
            Melsatia.Store.Package[] held = StoreManager.Instance.GetPackages(sub.Id);
            if (held != null)
            {
                foreach (Melsatia.Store.Package p in held)
                {
                    if (!local.ContainsKey(p.Key))
                    {
                        local.Add(p.Key, p);
                    }
                }
            }
            return available - (available & local);
        }

        /// <summary>
        /// Downloads one part of a package from the first of its addresses that answers and moves
        /// it into the policy's cache folder under its own file name; null if none answered or the
        /// update was cancelled.
        /// </summary>
        private string Download(RemotePackage remote, Queue urls, PackageSubPart part, HttpPolicy policy, string subId)
        {
            while (urls.Count > 0 && !this.cancelRequested)
            {
                string url = (string)urls.Dequeue();
                PackFetchInfo fetch = new PackFetchInfo();
                fetch.Url = new Uri(url);
                fetch.UpdateService = this;
                fetch.FetchData = new PackFetchObject(remote.Key, part);
                fetch.FetchType = fetchType;
                fetch.SubscriptionId = subId;
                if (part == PackageSubPart.SUMMARY)
                {
                    remote.packageFetchState = fetch;
                }
                else
                {
                    remote.dependenciesFetchState = fetch;
                }

                long start = DateTime.UtcNow.Ticks;
                updatetracker.PackageUpdateStarted(new PackageUpdateDetails(start, remote.id, url));
                lock (fetch)
                {
                    DownloadManagerFactory.Instance.GetDownloadService(fetchType).AddToFetchQueue(fetch);
                    while (!finished.Contains(fetch))
                    {
                        Monitor.Wait(fetch);
                    }
                }
                lock (finished)
                {
                    finished.Remove(fetch);
                }

                IDownloadInfo result = fetch.FetchData.DownloadInfo;
                bool ok = result != null && result.Error == null && result.Destination != null;
                long bytes = ok ? new FileInfo(result.Destination).Length : 0;
                updatetracker.PackageUpdateDone(new PackageUpdateDetails(DateTime.UtcNow.Ticks, remote.id, url, ok,
                    ok ? string.Empty : (result == null || result.Error == null ? "Download cancelled" : result.Error.Message), "HTTP", bytes));
                if (!ok)
                {
                    LOG.Error("Could not download " + url + (result != null && result.Error != null ? ": " + result.Error.Message : string.Empty));
                    continue;
                }

                string cached = Path.Combine(policy.CachePath, Path.GetFileName(fetch.Url.LocalPath));
                if (File.Exists(cached))
                {
                    File.Delete(cached);
                }
                File.Move(result.Destination, cached);
                return cached;
            }
            return null;
        }

        private Hashtable finished = new Hashtable();

        private void Finished(IFetchInfo fetchInfo)
        {
            lock (fetchInfo)
            {
                lock (finished)
                {
                    finished[fetchInfo] = true;
                }
                Monitor.PulseAll(fetchInfo);
            }
        }

        /// <summary>
        /// Ends the update of one pack: status, the usage log record and the done message.
        /// </summary>
        private void Finish(PackSourcePair pair, UpdateStatusMsgState.StateEnum state, Exception e)
        {
            currentPack.status = state;
            bool success = (state == UpdateStatusMsgState.StateEnum.COMPLETED || state == UpdateStatusMsgState.StateEnum.NOUPDATESAVAILABLE);
            updatetracker.PackUpdateDone(DateTime.UtcNow.Ticks, success, currentPack.bytesAdjusted, (e == null) ? state.ToString() : e.Message);
            try
            {
                Send(updatetracker.GetPackUpdateMsg());
            }
            catch (Exception ex)
            {
                LOG.Error("Could not send the pack update record", ex);
            }
            SendStatus(PredefinedMessages.ActionStatus, state, e, TotalPacks, pair.sub, pair.type);
            SendStatus(PredefinedMessages.ActionCompleted, state, e, TotalPacks, pair.sub, pair.type);
        }

        private void SendStatus(PredefinedMessages id, UpdateStatusMsgState.StateEnum state, Exception e, int total, Subscription sub, UpdateType type)
        {
            string channel = string.Empty;
            if (sub != null && sub.CategoryIds != null && sub.CategoryIds.Length > 0)
            {
                channel = sub.CategoryIds[0].ToString();
            }
            UpdateStatusMsgState msgState = new UpdateStatusMsgState(state, e, total,
                (sub == null) ? null : sub.Name, (sub == null) ? null : sub.Id, channel, type);
            SendMessage(id, msgState, "Pack update status message");
        }

        private void SendProgress(long done, long total, string name)
        {
            SendMessage(PredefinedMessages.ActionProgress, new UpdateProgressState(done, total, TotalPacks, name), "Pack update progress message");
        }

        private void SendMessage(PredefinedMessages id, IMessageState state, string description)
        {
            try
            {
                MessageImpl msg = new MessageImpl("Melsatia.PackUpdateManager", Convert.ToInt32(id));
                msg.Description = description;
                msg.State = state;
                Send(msg);
            }
            catch (Exception e)
            {
                LOG.Error("Could not send " + description, e);
            }
        }

        #endregion

        #region Status

        /// <summary>
        /// The pack being updated now, empty when none is.
        /// </summary>
        public string CurrentSubscriptionId
        {
            get
            {
                lock (threadLock)
                {
                    return serviceInitialized ? currentPack.id : string.Empty;
                }
            }
        }

        /// <summary>
        /// The update status of one pack, or of every queued pack for a null or blank id.
        /// </summary>
        public Utils.UIStatusDetails[] GetStatus(string subId)
        {
            lock (threadLock)
            {
                if (!this.serviceInitialized)
                {
                    return new Utils.UIStatusDetails[0];
                }
            }

            ArrayList retVal = new ArrayList();
            lock (queueLock)
            {
                ArrayList ids = new ArrayList();
                if (subId == null || subId.Trim() == string.Empty)
                {
                    ids.AddRange(packQueue);
                }
                else
                {
                    ids.Add(subId);
                }

                foreach (string id in ids)
                {
                    Subscription sub = StoreManager.Instance.GetSubscription(id);
                    string lastUpdatedTime = (sub == null) ? "0" : sub.LastUpdatedTime.Ticks.ToString();
                    int uiState = Convert.ToInt32(Utils.UIStatus.NORMAL);
                    string msg = string.Empty;
                    if (id == currentPack.id)
                    {
                        msg = currentPack.GetUIStatus(ref uiState);
                    }
                    else if (updatePacks.Contains(id))
                    {
                        msg = PackDetails.GetUIStatus(UpdateStatusMsgState.StateEnum.INQUEUE, ref uiState);
                    }
                    retVal.Add(new Utils.UIStatusDetails(id, "local", uiState, msg, lastUpdatedTime));
                }
            }
            return (Utils.UIStatusDetails[])retVal.ToArray(typeof(Utils.UIStatusDetails));
        }

        /// <summary>
        /// The packs of a category, newest first, a page at a time, with their update status.
        /// </summary>
        public NVWebpack[] NVGetStatus(int startPackNo, int noOfPacks, int category)
        {
            lock (threadLock)
            {
                if (!this.serviceInitialized)
                {
                    return new NVWebpack[0];
                }
            }

            ArrayList packs = new ArrayList(StoreManager.Instance.GetSubscriptionsByCategory(category));
            Subscription[] page = UpdateManager.Instance.SiteManager.GetSortedSuscriptions(packs, SubscriptionCompareField.CreatedOn, startPackNo, noOfPacks);
            ArrayList retVal = new ArrayList();
            foreach (Subscription sub in page)
            {
                Utils.UIStatusDetails status = this.GetStatus(sub.Id)[0];
                string browseUrl = Utils.MELSATIA_TOKEN + "/search#" + Utils.MELSATIA_TOKEN + "/topics?searcherid=" +
                    UrlUtility.DoubleEncode(sub.Id) + "&channelid=" + sub.CategoryIds[0].ToString();
                bool isOffline = (sub.LastUpdatedTime != DateTime.MinValue) && StoreManager.Instance.HasPackages(sub.Id);
                retVal.Add(new NVWebpack(sub.Id, Utils.MELSATIA_TOKEN + "/packimg?packid=" + UrlUtility.DoubleEncode(sub.Id) +
                    "&updated=" + status.LastUpdatedTime, sub.Name, browseUrl, isOffline, status.Status, status.Message, status.LastUpdatedTime));
            }
            return (NVWebpack[])retVal.ToArray(typeof(NVWebpack));
        }

        #endregion

        #region Cancel

        /// <summary>
        /// Cancels the running pack update and empties the queue; returns at once.
        /// </summary>
        public void CancelUpdates()
        {
            if (!serviceInitialized)
            {
                return;
            }
            SendStatus(PredefinedMessages.ActionStatus, UpdateStatusMsgState.StateEnum.CANCELLING, null, TotalPacks, null, currentPack.updateType);
            lock (queueLock)
            {
                // With nothing running there is nothing to stop but the queue.
                if (currentPack.id == string.Empty)
                {
                    packQueue.Clear();
                    updatePacks.Clear();
                    return;
                }
                this.cancelRequested = true;
            }
            DownloadManagerFactory.Instance.GetDownloadService(fetchType).CancelDownloads();
        }

        /// <summary>
        /// Takes the status window's cancel message.
        /// </summary>
        public override bool Receive(IMessage message)
        {
            MessageImpl cancelUpdateMsg = new MessageImpl("Melsatia.StatusWindow", Convert.ToInt32(UIActionMessageType.CancelUpdate));
            if (cancelUpdateMsg.Equals(message))
            {
                this.CancelUpdates();
                return true;
            }

            LOG.Error("Invalid message received by PackUpdateMgr. MsgKey: " + (message != null ? message.Key : string.Empty));
            return false;
        }

        #endregion

        #region IUpdateService Members

        public void DownloadStarted(IFetchInfo fetchInfo)
        {
        }

        /// <summary>
        /// The bytes of the running download so far, after those of the packages already fetched,
        /// go to the status window.
        /// </summary>
        public void DownloadProgress(IFetchInfo fetchInfo)
        {
            Melsatia.Update.Http.HttpDownloadInfo received = fetchInfo.FetchData.DownloadInfo as Melsatia.Update.Http.HttpDownloadInfo;
            if (received != null)
            {
                SendProgress(currentPack.bytesAdjusted + received.Received, currentPack.totalPackBytes, currentPack.name);
            }
        }

        public void DownloadCompleted(IFetchInfo fetchInfo)
        {
            Finished(fetchInfo);
        }

        public void DownloadInterrupted(IFetchInfo fetchInfo)
        {
            Finished(fetchInfo);
        }

        /// <summary>
        /// A download may not be larger than its subscription's largest size, when it has one.
        /// </summary>
        public bool DownloadSizeInLimits(long expectedSize, object fetchData)
        {
            Subscription sub = StoreManager.Instance.GetSubscription(currentPack.id);
            return sub == null || sub.Maxsize <= 0 || expectedSize <= sub.Maxsize;
        }

        #endregion

        #region IService Members

        public bool Start()
        {
            lock (threadLock)
            {
                if (serviceInitialized)
                {
                    return true;
                }
                this.queueLock = new object();
                this.packQueue = new Queue();
                this.updatePacks = new Hashtable();
                this.currentPack = new PackDetails();
                this.updatetracker = new PackUpdateTracker();
                this.updatetracker.Reset();
                this.cancelRequested = false;
                this.serviceInitialized = true;
                this.RegisterService();

                SafeThread safeUpdateThread = new SafeThread("PackUpdateThread", PackUpdateThread);
                this.updateThread = new Thread(safeUpdateThread.WrapThread);
                this.updateThread.Name = "PackUpdateThread";
                this.updateThread.IsBackground = true;
                this.updateThread.Start();
            }
            return true;
        }

        public bool Stop()
        {
            lock (threadLock)
            {
                if (!serviceInitialized)
                {
                    return true;
                }
                this.cancelRequested = true;
                DownloadManagerFactory.Instance.GetDownloadService(fetchType).CancelDownloads();
                try
                {
                    this.updateThread.Abort();
                    this.updateThread.Join(5000);
                }
                catch (Exception)
                {
                }
                this.UnregisterService();
                this.serviceInitialized = false;
                this.updateThread = null;
            }
            return true;
        }

        public string Id
        {
            get { return "Melsatia.PackUpdateManager"; }
        }

        #endregion
    }
}
