/*
 * Keeps one MergeIndexObject per subscription id in a hashtable guarded by lockObject and starts
 * background merges into a merged-index folder under each subscription's DataPath. startMerge
 * reuses an up-to-date merged index by reading its success file, and otherwise starts a thread
 * that runs mergedIndexes. getIndex hands the tracked object to callers, updateIndex drops and
 * aborts it so the next startMerge checks again, and deleteIndex also removes the folder. The
 * constructor deletes merged-index folders whose subscription no longer exists.
 */
using System;
using System.Threading;
using System.Collections;

using Melsatia.Store;
using Melsatia.Subscriptions;
using Melsatia.XMLStore;
using Melsatia.Utilities;

namespace DeviceManager
{
    public class MergedIndexManager
    {
        private Object lockObject;
        private static MergedIndexManager _self;
        public static MergedIndexManager Instance
        {
            get
            {
                if (_self == null)
                {
                    _self = new MergedIndexManager();
                }
                return _self;
            }
        }

        public readonly String MERGEDINDEXPATH = DeviceConstants.MERGED_INDEX;

        /// <summary>
        /// Maps subscription id to its MergeIndexObject; accessed inside lock (lockObject)
        /// everywhere except the finalizer.
        /// </summary>
        private Hashtable mergedIndices;

        private MergedIndexManager()
        {            
            mergedIndices = new Hashtable();
            lockObject = new Object();
            // Cleanup errors are ignored so the singleton is still created.
            try
            {
                Cleanup();
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Folder names are subscription ids with ':' replaced by '_', so folder "a_1" is looked up
        /// as id "a:1"; folders with no matching subscription are deleted, and delete errors are
        /// skipped.
        /// </summary>
        private void Cleanup()
        {
            String[] param_path = MetaDataStore.Instance.GetAllLocations();
            for (int i = 0; i < param_path.Length; i++)
            {
                param_path[i] = System.IO.Path.Combine(param_path[i], MERGEDINDEXPATH+"\\");
                if (System.IO.Directory.Exists(param_path[i]))
                {
                    String[] dirs = System.IO.Directory.GetDirectories(param_path[i]);
                    for (int j = 0; j < dirs.Length; j++)
                    {
                        if (null == Melsatia.Store.StoreManager.Instance.GetSubscription((new System.IO.DirectoryInfo(dirs[j])).Name.Replace('_', ':')))
                        {
                            try
                            {
                                System.IO.Directory.Delete(dirs[j], true);
                            }
                            catch { }
                        }
                    }
                }
            }
        }

        public bool startMerge(String subscriptionId)
        {
            // Any exception, such as a null subscription making DataPath throw, ends in a false
            // return.
            try
            {
                lock (this.lockObject)
                {
                    Subscription subs = StoreManager.Instance.GetSubscription(subscriptionId);
                    String indexPath = subs.DataPath;
                    indexPath = System.IO.Path.Combine(indexPath, System.IO.Path.Combine(MERGEDINDEXPATH, subscriptionId.Replace(':', '_')));
                    // An id already tracked, whether running or finished, returns true at once
                    // without starting a new merge.
                    if (this.mergedIndices.Contains(subscriptionId))
                        return true;
                    Thread mergeIndexThread = null;
                    // This first object carries a null thread and is used only to read the success
                    // file in the target folder.
                    MergeIndexObject index = new MergeIndexObject(subscriptionId, indexPath, mergeIndexThread);
                    Package[] pkgs = StoreManager.Instance.GetPackages(subscriptionId);
                    // Not older means the stored time is at least the newest package CreationTime,
                    // so the existing folder is registered as completed without running a thread.
                    if (!index.isOlderMergedIndex(MergedIndexManager.mostUpdatedPackageTime(pkgs)))
                    {
                        if (this.mergedIndices[subscriptionId] == null)
                        {
                            index.SuccessfullyCompleted = true;
                            this.mergedIndices[subscriptionId] = index;
                        }
                    }
                    else
                    {
                        // The anonymous delegate captures the local variable index, not its
                        // current value, so the thread runs mergedIndexes on the object assigned
                        // below, which also holds this thread for aborting.
                        SafeThread ST = new SafeThread("MergeIndexThread", new ThreadStart(delegate() { index.mergedIndexes(); }));
                        mergeIndexThread = new Thread(new ThreadStart(ST.WrapThread));
                        mergeIndexThread.Name = "MergeIndexThread";
                        // Background, so the merge thread does not keep the process alive.
                        mergeIndexThread.IsBackground = true;
                        index = new MergeIndexObject(subscriptionId, indexPath, mergeIndexThread);
                        this.mergedIndices[subscriptionId] = index;
                        // Cleared before the thread runs, so a waiter that comes before the merge
                        // has reset it itself does not pass with no result.
                        index.mergeDone.Reset();
                        mergeIndexThread.Start();
                    }
                }
                return true;
            }
            catch { }
            return false;
        }

        public MergeIndexObject getIndex(String subscriptionID)
        {
            MergeIndexObject mergedIndex = null;
            lock (this.lockObject)
            {
                mergedIndex = (mergedIndices[subscriptionID] as MergeIndexObject);
            }            
            return mergedIndex;
        }

        /// <summary>
        /// A tracked id has its entry removed, its thread aborted and its folder cleared, returning
        /// false when clearMergedIndices refuses, e.g. while the thread still reports alive; an
        /// untracked id has its folder deleted directly and always yields true.
        /// </summary>
        public bool deleteIndex(String subscriptionID)
        {
            lock (this.lockObject)
            {
                MergeIndexObject obj = (mergedIndices[subscriptionID] as MergeIndexObject);
                if (obj != null)
                {
                    mergedIndices.Remove(subscriptionID);
                    obj.AbortMergingOperation();
                    return obj.clearMergedIndices();
                }
                else
                {
                    Subscription subs = StoreManager.Instance.GetSubscription(subscriptionID);
                    if (subs != null)
                    {
                        String indexPath = subs.DataPath;
                        indexPath = System.IO.Path.Combine(indexPath, MERGEDINDEXPATH+"\\" + subscriptionID.Replace(':', '_'));
                        try
                        {
                            if (System.IO.Directory.Exists(indexPath))
                            {
                                System.IO.Directory.Delete(indexPath, true);
                            }
                        }
                        catch { }
                    }
                    return true;
                }
            }
        }

        /// <summary>
        /// Only forgets the entry and aborts any running merge; the folder stays, and the next
        /// startMerge decides from its success file whether to rebuild.
        /// </summary>
        public void updateIndex(String subscriptionID)
        {
            lock (this.lockObject)
            {
                MergeIndexObject obj = (mergedIndices[subscriptionID] as MergeIndexObject);
                if (obj != null)
                {
                    mergedIndices.Remove(subscriptionID);
                    obj.AbortMergingOperation();
                }
            }
        }

        /// <summary>
        /// Runs at garbage collection; folders are cleared only for objects whose merge thread was
        /// alive and got aborted.
        /// </summary>
        ~MergedIndexManager()
        {
            foreach (Object value in mergedIndices.Values)
            {
                MergeIndexObject obj = value as MergeIndexObject;
                if (obj != null && obj.AbortMergingOperation())
                    obj.clearMergedIndices();
            }
        }

        /// <summary>
        /// Returns the largest CreationTime, or 0 for a null or empty array; e.g. times 100, 250
        /// and 180 give 250.
        /// </summary>
        public static long mostUpdatedPackageTime(Package[] pkg)
        {
            long largest = 0;
            if (pkg != null)
            {
                for (int i = 0; i < pkg.Length; i++)
                {
                    if (largest < pkg[i].CreationTime)
                        largest = pkg[i].CreationTime;
                }
            }
            return largest;
        }
    }
}
