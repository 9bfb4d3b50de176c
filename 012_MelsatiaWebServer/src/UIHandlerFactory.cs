/*
 * Keeps one shared cache of UIHandler objects keyed by subscription id. A content pack handler is
 * built the first time an id is asked for and reused until it is cleared. Every access to the
 * table happens inside one lock, so building, lookup and clearing never overlap.
 */
using System;
using System.Collections;
using Melsatia.Store;

namespace Melsatia.WebServer
{
    /// <summary>
    /// Singleton Class to handle the UIHandler creation
    /// </summary>
    public class UIHandlerFactory
    {
        /// <summary>
        /// Maps subscription id to its UIHandler. Entries stay until ClearHandler or
        /// ClearAllHandler removes them.
        /// </summary>
        private Hashtable m_HandlerTab;
        private object tabLock;

        protected UIHandlerFactory()
        {
            m_HandlerTab = new Hashtable();
            tabLock = new object();
        }

        private static UIHandlerFactory _self = null;
        private static object _syncRoot = new object();
        public static UIHandlerFactory Instance
        {
            get
            {
                // The instance check runs under a lock on every access, so only one factory is
                // ever created.
                lock (_syncRoot)
                {
                    if (_self == null)
                    {
                        _self = new UIHandlerFactory();
                    }
                }
                return _self;
            }
        }

        public void ClearHandler(string id)
        {
            lock (tabLock)
            {
                // A null or blank id empties the whole cache. An unknown id leaves the cache
                // unchanged.
                if (id == null || id.Trim() == string.Empty)
                    m_HandlerTab.Clear();
                else if (m_HandlerTab.Contains(id))
                    m_HandlerTab.Remove(id);
            }
        }

        public void ClearAllHandler()
        {
            lock (tabLock)
            {
                m_HandlerTab.Clear();
            }
        }

        /// <summary>
        /// Find the UIHandler based on the subscription id
        /// </summary>
		/// <param name="subsId">
		/// the id of the subscription.
		/// </param>
        /// <returns>
        /// the handler for the subscription
        /// null if the subscription has no handler
        /// </returns>
        public UIHandler GetUIHandler(string subsId)
        {
            UIHandler result = null;
            lock (tabLock)
            {
                // The lock is held while a new handler is built and its browseUI.xml parsed.
                // Callers asking for other ids wait meanwhile, and two callers never build the
                // same entry twice.
                if (m_HandlerTab.ContainsKey(subsId))
                {
                    result = m_HandlerTab[subsId] as UIHandler;
                }
                else
                {
                    Subscription subs = DeviceStoreManager.Instance.GetSubscriptionById(subsId);
                    Subscription.SubscriptionType type = subs.Type;
                    Package[] pkgs = DeviceStoreManager.Instance.GetPackagesBySubscription(subsId);

                    switch (type)
                    {
                        // MySites subscriptions get null, and nothing is cached for them, so each
                        // call looks the subscription up again.
                        case Subscription.SubscriptionType.MySites:
                            break;

                        default:
                            // Every other type gets a content pack handler built from all of the
                            // subscription's packages and cached under its id.
                            result = new RooPackUIHandler(pkgs, subsId);
                            m_HandlerTab.Add(subsId, result);
                            break;
                    }
                }
            }
            return result;
        }
    }
}
