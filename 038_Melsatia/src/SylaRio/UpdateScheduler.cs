/*
 * Schedules automatic package updates by handing batches of subscription ids to UpdateManager. Two
 * timers, one for ordinary subscriptions and one for MySites, run Scheduler through a SafeThread
 * wrapper with their subscription type as state. Reset starts or stops these timers from the
 * current settings. A third timer starts when UpdateWhenNetIsBack queues the first id. It retries
 * every two minutes and, once a connection is available, sends the queued ids and stops itself.
 * Every timer is created stopped, so nothing runs until Reset or UpdateWhenNetIsBack is called.
 */
#region
using System;
using System.Collections;
using System.Threading;
using System.Reflection;
using Melsatia.Subscriptions;
using SylaRio;
using Melsatia.Settings;
using Melsatia.XMLStore;
using Melsatia.Collections;
using Melsatia.Store;
using Melsatia.Update;
using Melsatia.Utilities;
using WelraRio;
using Melsatia.SVC;
using Microsoft.Win32;
#endregion

namespace SylaRio
{
    #region UpdateScheduler
    public class UpdateScheduler
    {
        private static readonly log4net.ILog LOG = 
                                log4net.LogManager.GetLogger(
                                MethodBase.GetCurrentMethod().DeclaringType);
        private static object syncRoot = new object();
        /// <summary>
        /// Guards the pending queue, changes to the retry timer, and the m_checkingNet flag.
        /// </summary>
        private object m_subLock = null;
        /// <summary>
        /// Subscription ids waiting for a network connection; UpdateWhenNetIsBack keeps them free
        /// of duplicates.
        /// </summary>
        private System.Collections.Queue m_updateSubs = null;
        private System.Threading.Timer m_noNetTimer = null;
        private bool m_checkingNet = false;

        private System.Threading.Timer m_updatePack = null;
        private System.Threading.Timer m_updateSite = null;

        /// <summary>
        /// Record whether Reset last started each timer, so Reset calls Change only when the on/off
        /// state changes.
        /// </summary>
        private bool m_packTimerOn = false;
        private bool m_siteTimerOn = false;

        /// <summary>
        /// Passed as timer state so that one Scheduler method serves both timers.
        /// </summary>
        private Subscription.SubscriptionType m_packType = 
                                      Subscription.SubscriptionType.Subscription;
        private Subscription.SubscriptionType m_siteType = 
                                      Subscription.SubscriptionType.MySites;

        #region Singleton

        private static UpdateScheduler _instance = null;

        public static UpdateScheduler Instance
        {
            get
            {
                lock (syncRoot)
                {
                    if (_instance == null)
                    {
                        _instance = new UpdateScheduler();
                    }
                }
                return _instance;
            }
        }

        #endregion Singleton

        #region Constructor

        /// <summary>
        /// All three timers start with Infinite due time and period, which leaves them disabled.
        /// </summary>
        private UpdateScheduler()
        {
            m_subLock = new object();
            m_updateSubs = new System.Collections.Queue();
            m_noNetTimer = new System.Threading.Timer(
                                                       new TimerCallback(
                                                       CheckNetConnection),
                                                       null, Timeout.Infinite,
                                                       Timeout.Infinite);
            SafeThread safeThreadWrapper = 
                                        new SafeThread("PackUpdateSchedulerThread",
                                        new TimerCallback(Scheduler));
            m_updatePack = new System.Threading.Timer(
                                        new TimerCallback(safeThreadWrapper.WrapTimerThread),
                                        this.m_packType,
                                        Timeout.Infinite, Timeout.Infinite);
            safeThreadWrapper = new SafeThread("SiteUpdateSchedulerThread",
                                        new TimerCallback(Scheduler));
            m_updateSite = new System.Threading.Timer(
                                        new TimerCallback(safeThreadWrapper.WrapTimerThread),
                                        this.m_siteType,
                                        Timeout.Infinite, Timeout.Infinite);
        }
        #endregion Constructor

        #region Scheduler Thread
        /// <summary>
        /// Turns the timer state back into a subscription type and sends the ids of that type's
        /// auto-update subscriptions as one UPDATE_PACKAGE batch. An empty result sends nothing.
        /// </summary>
        private void Scheduler(object state)
        {
            Subscription.SubscriptionType type = (Subscription.SubscriptionType)state;
           
            Subscription[] removedSubecriptions = 
                MetaDataStore.Instance.GetAutoUpdateSubscriptons(type);
            string[] removedUpdateSubs = new string[removedSubecriptions.Length];

            if (removedSubecriptions.Length > 0)
            {
                for (int i = 0; i < removedSubecriptions.Length; i++)
                {
                    removedUpdateSubs[i] = removedSubecriptions[i].Id;
                }
               UpdateManager.Instance.AddSubscriptions(removedUpdateSubs, UpdateType.UPDATE_PACKAGE);
            }
        }
        #endregion Scheduler Thread

        #region Check Net Connection
        /// <summary>
        /// Both reads and writes go through m_subLock.
        /// </summary>
        private bool CheckingNet
        {
            get
            {
                lock (m_subLock)
                {
                    return m_checkingNet;
                }
            }
            set
            {
                lock (m_subLock)
                {
                    m_checkingNet = value;
                }
            }
        }

        /// <summary>
        /// Returns at once if a previous callback is still marked as running. The flag is cleared
        /// in finally, even after an exception.
        /// </summary>
        private void CheckNetConnection(object state)
        {
            if (CheckingNet)
                return;
            CheckingNet = true;
            try
            {
                // Without a connection the queue and the timer are left as they are, so the check
                // repeats two minutes later.
                if (Utils.NetConnectionAvailable(
                    MelsatiaAppSettings.Instance.Proxy))
                {
                    lock(m_subLock)
                    {
                        if (m_updateSubs.Count > 0)
                        {
                            // Copies the queue in dequeue order into a string array, sends it as
                            // one batch, then clears the queue.
                            ArrayList arrayList = new ArrayList(m_updateSubs);
                            UpdateManager.Instance.AddSubscriptions(
                                (string[])arrayList.ToArray(typeof(string)),
                                UpdateType.UPDATE_PACKAGE);
                            m_updateSubs.Clear();
                        }
                        m_noNetTimer.Change(Timeout.Infinite, Timeout.Infinite);
                    }
                }
            }
            catch(Exception e)
            {
                LOG.Error("Could not check net connection", e);
            }
            finally
            {
                CheckingNet = false;
            }
        }

        /// <summary>
        /// Blank or null ids are ignored. The retry timer starts with a due time and period of 2 *
        /// 60 * 1000 = 120000 ms only when the queue goes from empty to non-empty. An id already
        /// queued is not added again.
        /// </summary>
        public void UpdateWhenNetIsBack(string subId)
        {
            if (subId == null || subId.Trim() == string.Empty)
                return;
            lock(m_subLock)
            {
                if (m_updateSubs.Count == 0)
                {
                    m_noNetTimer.Change(2 * 60 * 1000, 2 * 60 * 1000);
                }
                else if (m_updateSubs.Contains(subId))
                {
                    return;
                }
                m_updateSubs.Enqueue(subId);
            }
        }
        #endregion Check Net Connection

        #region Configure
        /// <summary>
        /// For package updates, when AutoUpdates is on and the timer is off, the first tick comes
        /// after 100 ms and then every UpdateGranularity ms. When AutoUpdates is off and the timer
        /// is on, -1 stops it. In every other case the timer is left alone, so a changed
        /// UpdateGranularity is not applied while the timer already runs.
        /// </summary>
        public void Reset()
        {
            bool resetPack = false;
            long dueTimePack = -1L, periodPack = -1L;
            if (MelsatiaAppSettings.Instance.AutoUpdates)
            {
                if (m_packTimerOn == false)
                {
                    dueTimePack = 100L;
                    periodPack = MelsatiaAppSettings.Instance.UpdateGranularity;
                    resetPack = true;
                }
            }
            else
            {
                if (m_packTimerOn)
                {
                    dueTimePack = -1L;
                    periodPack = -1L;
                    resetPack = true;
                }
            }

            if (resetPack)
            {
                this.m_packTimerOn = MelsatiaAppSettings.Instance.AutoUpdates;
                this.m_updatePack.Change(dueTimePack, (long)periodPack);
            }

            // The site timer is wanted if any MySites subscription of the local store has an
            // UpdateTime other than -1. If the lookup throws, the flag stays false, which stops a
            // running site timer.
            bool siteTimerOn = false;
            resetPack = false;
            try
            {
                IStore localStore = StoreManager.Instance.GetLocalStore();
                Subscription[] subs = 
                    StoreManager.Instance.GetSubscriptions(localStore.Id,m_siteType);
                foreach (Subscription sub in subs)
                {
                    if (sub.UpdateTime != -1)
                    {
                        siteTimerOn = true;
                        break;
                    }
                }
            }
            catch(Exception e)
            {
                LOG.Error("Could not determine auto update status for my sites", e);
            }
            if (siteTimerOn)
            {
                if (m_siteTimerOn == false)
                {
                    // Aligns the first tick to the next full hour. At 10:25:30.500 it gives
                    // 3600000 - 1500000 - 30000 - 500 = 2069500 ms, so the first tick is at
                    // 11:00:00 and the rest come hourly.
                    dueTimePack = 3600000 - (System.DateTime.Now.Minute * 60 * 1000) 
                        - (System.DateTime.Now.Second * 1000)
                        - (System.DateTime.Now.Millisecond);
                    periodPack = 3600000;
                    resetPack = true;
                }
            }
            else
            {
                if (m_siteTimerOn)
                {
                    dueTimePack = -1L;
                    periodPack = -1L;
                    resetPack = true;
                }
            }

            if (resetPack)
            {
                this.m_siteTimerOn = siteTimerOn;
                this.m_updateSite.Change(dueTimePack, (long)periodPack);
            }
        }
        #endregion Configure
    }
    #endregion UpdateScheduler
}
