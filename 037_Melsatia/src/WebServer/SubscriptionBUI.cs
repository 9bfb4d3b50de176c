/*
 * Keeps the searchers held by AccessLucene.Searcher, and a channel (category) index, in step with
 * the local store's subscriptions and packages, as one shared instance. Store package add and
 * pre-delete events, and bus messages from the pack update and site managers, all end in
 * ReloadSearchers. A table keyed by searcher id (the empty string, "0", "-1", pack or site ids)
 * records whether each searcher must be rebuilt. ClearSearchers marks entries and drops cached
 * searchers; CreateSearchers then rebuilds the marked ones from the store's packages. Category
 * maps are rebuilt lazily by FillCategoryInfo and read back as XML, and when both locks are held
 * searcherLock is taken first.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Threading;
using System.Xml;
using log4net;
using Melsatia.Globalization;
using Melsatia.HelperTools;
using Melsatia.MySites;
using SylaRio;
using Melsatia.Store;
using Melsatia.Subscriptions;
using Melsatia.Update;
using Melsatia.Users;
using Melsatia.Utilities;

namespace Melsatia.WebServer
{
    /// <summary>
    /// Listens to changes in subscriptions and rebuilds the required searchers.
    /// Meant to be called by external entities like SubscriptionManager, etc.
    /// </summary>
    public class SubscriptionBUI : IMessageSubscriber
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(SubscriptionBUI));

        /// <summary>
        /// The singleton instance
        /// </summary>
        private static SubscriptionBUI _self = null;

        /// <summary>
        /// An empty object to lock on - just used as a base object
        /// </summary>
        private static object _syncRoot = new object();

        /// <summary>
        /// The message service
        /// </summary>
        private MessageServiceImpl buiMsgService;

        /// <summary>
        /// Dictionary to hold all channel names
        /// </summary>
        private Hashtable m_ChannelList;

        /// <summary>
        /// Name value collection to hold names mapped to channel numbers
        /// </summary>
        private NameValueCollection m_ChannelNames;

        /// <summary>
        /// Set by ClearSearchers for any non-site id and cleared by FillCategoryInfo after a
        /// refill, so the channel maps are only recomputed after a relevant change; guarded by
        /// categoryLock.
        /// </summary>
        private bool rebuildCategories;

    	/// <summary>
    	/// Maps a searcher id to a bool: true means its searcher must be rebuilt, false means it
    	/// was built. Ids not present count as needing a build, and every id ever asked about stays
    	/// as a key, which is what ReloadSearchers later walks. Guarded by searcherLock.
    	/// </summary>
    	private Hashtable rebuildInfo;
        private readonly string MELSATIA_TOKEN = Utils.MELSATIA_TOKEN;

        private string lastUser = string.Empty;
        /// <summary>
        /// Guards rebuildInfo and searcher creation and removal. C# locks are re-entrant, so the
        /// nested calls that take it again on the same thread do not block.
        /// </summary>
        private object searcherLock = new object();
        /// <summary>
        /// Guards m_ChannelList, m_ChannelNames and rebuildCategories.
        /// </summary>
        private object categoryLock = new object();
        private Resource rm = Resource.Instance.GetResource();
		
        /// <summary>
        /// The actual singleton constructor
        /// </summary>
        protected SubscriptionBUI()
        {
            // The constructor starts with the category flag set, so the first FillCategoryInfo
            // call fills the maps.
            m_ChannelList = new Hashtable();
            m_ChannelNames = new NameValueCollection();
            rebuildCategories = true;
            rebuildInfo = new Hashtable();

            // Create the message service
            buiMsgService = new MessageServiceImpl("Melsatia.SubBui", null, this);

            // Every package add or pending package delete in the store from now on triggers a
            // searcher reload. The handlers stay attached for the life of the process, because the
            // instance is never replaced.
            StoreManager.Instance.PackageAdd += new StoreManager.PackageModified(addCheck);
            StoreManager.Instance.PrePackageDelete += new StoreManager.PackageModified(delCheck);
        }

        /// <summary>
        /// Instance to the singleton SubscriptionBUI object
        /// </summary>
        public static SubscriptionBUI Instance {
            get {
                // Every access takes the lock, not just the first, so two threads can never
                // construct two instances.
                lock(_syncRoot) {
                    if(_self == null) {
                        _self = new SubscriptionBUI();
                    }
                }

                return _self;
            }
        }

        /// <summary>
        /// Hashtable containg a list of subscription ids mapped to the channel (category) id
        /// </summary>
        protected Hashtable ChannelList {
            get {
                // Only the handing out of the reference is locked; callers get the live table, not
                // a copy.
                lock(categoryLock) {
                    return m_ChannelList;
                }
            }
        }

        /// <summary>
        /// List containing subscription ids and names mapped to the channel name
        /// </summary>
        protected NameValueCollection ChannelNames {
            get {
                lock(categoryLock) {
                    return m_ChannelNames;
                }
            }
        }
		
        #region Helper Functions

		/// <summary>
		/// This function is called whenever there is any change that invalidates an existing searchers.
		/// We mark the global BUI searchers, the result caches and the packages caches to be rebuilt.
        /// </summary>
        /// <param name="id"></param>
        /// <param name="rebuild"></param>
        private void SetRebuildSearchers(string id, bool rebuild) {
            // A null id is treated as the empty string, so it can be used as a Hashtable key.
            if(id == null)
                id = string.Empty;

            lock(searcherLock) {
                if(rebuild) {
                    // The empty-id entry is marked first. In the All and default branch the Clear
                    // below removes it again, which also leaves it needing a rebuild, because
                    // missing ids count as true.
                    rebuildInfo[string.Empty] = true;

                    Utils.SearcherIdType type = Utils.GetIdType(id);

                    switch(type) {
                        case Utils.SearcherIdType.All:
                        default:
                            // Clearing the whole table marks every id for rebuild at once, since
                            // GetRebuildSearchers treats unknown ids as true.
                            rebuildInfo.Clear();
                            break;

                        case Utils.SearcherIdType.AllPacks:
                            rebuildInfo["0"] = true;

                            ArrayList sites = new ArrayList();

                            // Keys are collected first and written afterwards, because changing a
                            // Hashtable while enumerating its Keys throws
                            // InvalidOperationException. This branch collects every real id that
                            // is not a site id.
                            foreach(string key in rebuildInfo.Keys)
                                if(key != "0" && key != "-1" && key != string.Empty 
                                    && !Utils.IsSiteId(key))
                                    sites.Add(key);

                            for(int i=0; i<sites.Count; ++i)
                                rebuildInfo[(string)sites[i]] = true;

                            break;

                        case Utils.SearcherIdType.AllSites:
                            rebuildInfo["-1"] = true;

                            ArrayList channels = new ArrayList();

                            // Same two-pass pattern as above, but collecting site ids for the
                            // AllSites aggregate.
                            foreach(string key in rebuildInfo.Keys)
                                if(key != "0" && key != "-1" && key != string.Empty 
                                    && Utils.IsSiteId(key))
                                    channels.Add(key);

                            for(int i=0; i<channels.Count; ++i)
                                rebuildInfo[(string)channels[i]] = true;

                            break;

                        // A single site change invalidates both its own searcher and the "-1"
                        // aggregate that spans sites; the Pack case below does the same with "0".
                        case Utils.SearcherIdType.Site:
                            rebuildInfo["-1"] = true;
                            rebuildInfo[id] = true;
                            break;

                        case Utils.SearcherIdType.Pack:
                            rebuildInfo["0"] = true;
                            rebuildInfo[id] = true;
                            break;
                    }
                }
                else
                    rebuildInfo[id] = false;
            }
        }

        /// <summary>
        /// This function returns true always except when Searchers have been built already.
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
		private bool GetRebuildSearchers(string id)
		{
			if(id == null)
				id = string.Empty;

			lock(searcherLock)
			{
				bool ret = true;

				// A first query for an id registers it as true. This makes it a key that
				// ReloadSearchers will rebuild later.
				if(rebuildInfo.Contains(id))
					ret = (bool)rebuildInfo[id];
				else
					rebuildInfo.Add(id, ret);

				return ret;
			}
		}
		#endregion 

        #region Implementation of IMessageSubscriber

        /// <summary>
        /// Dispatches a received message to the matching handler.
        /// </summary>
        /// <param name="message"></param>
        /// <returns>true, if the message was successfully delivered.</returns>
        public bool Receive(IMessage message)
        {
            // By default, assume that the message transfer was successful
            bool retval = true;

            try
            {
                // Messages from any other originator fall through and still count as delivered.
                switch(message.OriginatorId)
                {
                    // Message received from the PackUpdateManager.
                    case "Melsatia.PackUpdateManager":
                        this.HandlePackStatusMessage(message);
                        break;

                    case "Melsatia.MySiteManager":
                        this.HandleMySiteStatusMessage(message);
                        break;
                }
            }
            catch(Exception e)
            {
                // Handler failures are logged and reported to the message service as a failed
                // delivery instead of propagating.
                retval = false;
                LOG.Error("Could not process received message", e);
            }

            return retval;
        }

        #endregion // Implementation of IMessageSubscriber

        #region Implementation of Message Handling

        private void HandlePackStatusMessage(IMessage message) 
        {
            // A template message with the expected originator and action code is built and
            // compared through MessageImpl.Equals, so only ActionStatus messages go on.
            MessageImpl MyUpdateStatusMessage = new MessageImpl("Melsatia.PackUpdateManager", Convert.ToInt32(PredefinedMessages.ActionStatus));

            // We are interested in the UpdateStatusChanged events only.
            if(MyUpdateStatusMessage.Equals(message))
            {
                UpdateStatusMsgState evnt = message.State as UpdateStatusMsgState;

                // A state of another type makes the cast yield null, and the message is then
                // ignored.
                if(evnt != null)
                    this.Updates_StatusChanged(evnt);
            }
        }

        private void HandleMySiteStatusMessage(IMessage message) 
        {
            // Same template check as above, for site-manager ActionCompleted messages.
            MessageImpl MyUpdateStatusMessage = new MessageImpl("Melsatia.MySiteManager", Convert.ToInt32(PredefinedMessages.ActionCompleted));

            // We are interested in the site update done events only.
            if(MyUpdateStatusMessage.Equals(message))
            {
                MySiteMessageState state = message.State as MySiteMessageState;

                if(state != null)
                    this.MySites_UpdateDone(state.updateDoneMessage, state.site, state.type);
            }
        }

        #endregion	// Implementation of Message Handling

        #region Factory Construction and Registration

        public void RegisterService()
        {
            // The editor-pick cache folder of the data layout (getEPFile writes there).
            System.IO.Directory.CreateDirectory(getBUIDirName());
            // The directory is created before the service registers, so it exists by the time any
            // message can trigger work here.
            this.buiMsgService.RegisterService();
        }

        #endregion	// Factory Construction and Registration

        // Check if any subscriptions need to be rebuilt (called from delegates)
        public void addCheck(Package package) {
            // The store event has no error path back, so a null package is only logged.
            if(package == null) {
                LOG.Error("INVALID package in PackageAdded event");
                return;
            }

            try {
                // No deletion list is passed; the new package is found by GetValidInfo reading the
                // store again.
                ReloadSearchers(package.PackageSubscription, null);
            } catch(Exception e) {
                LOG.Error("Could not add package info to searchers", e);
            }
        }

        public void delCheck(Package package) {
            if(package == null) {
                LOG.Error("INVALID package in PrePackageDelete event");
                return;
            }

            try {
                string sub = package.PackageSubscription;
                // This runs before the delete, so the package is still in the store; passing it
                // here removes it from the rebuilt searcher's package list and from the searcher
                // hash.
                ReloadSearchers(sub, new Package[] { package });
            } catch(Exception e) {
                LOG.Error("Could not delete package info from searchers", e);
            }
        }

        private void Updates_StatusChanged(UpdateStatusMsgState state)
        {
            if(state == null) {
                LOG.Error("INVALID pack in PackUpdateDone event");
                return;
            }

            try {
                // Only updates that finished without an exception and reached COMPLETED cause a
                // reload; other progress states are ignored.
                if(state.Exception == null) {
                    // donwload all or download new packages
                    if(state.State == UpdateStatusMsgState.StateEnum.COMPLETED) {
                        ReloadSearchers(state.SubscriptionID, null);
                    }
                }
            } catch(Exception e) {
                LOG.Error("In SubBUI pack update status", e);
            }
        }

        private void MySites_UpdateDone(string updateDoneMessage, Site site, UpdateType type)
		{
            if(site == null) {
                LOG.Error("INVALID site in SiteUpdateDone event");
                return;
            }

            try {
                // The site id is passed as the searcher id, so SetRebuildSearchers picks its Site
                // branch if Utils classifies it as a site.
                ReloadSearchers(site.Id, null);
            } catch(Exception e) {
                LOG.Error("In SubBUI site update done", e);
            }
		}

		public void CreateSearchers(string id, bool async)
		{
            object args;

            // The private overload takes one object so it fits WaitCallback; slot 0 is the id and
            // slot 1 the packages to leave out, none here.
            object[] arr = new object[] {
			                            	id, null
			                            };

            args = arr;

			if(async)
			{
                // Create a thread that catches exceptions
				SafeThread thread = new SafeThread("CreateSearchersThread", new WaitCallback(this.CreateSearchers));

                // SafeThread.WrapPoolThread runs the callback on a pool thread, and the caller
                // returns without waiting for the build.
                ThreadPool.QueueUserWorkItem(new WaitCallback(thread.WrapPoolThread), args);
            }
			else
				this.CreateSearchers(args);
		}

		private void CreateSearchers(object arrParams) 
		{
			// Expects the two-slot array built by the public overload or by ReloadSearchers; a
			// null id again means the empty string.
			object[] param = (object[])arrParams;

			string id = param[0] as string;

			if(id == null)
				id = string.Empty;

			Package[] deletePackages = (Package[])param[1];

			lock(searcherLock) {
				// Ids already built return at once, so repeated calls for the same id cost only a
				// lookup.
				bool rebuild = this.GetRebuildSearchers(id);

				if(!rebuild)
					return;

				ArrayList subsList = this.GetValidInfo(id, true);

                // ArrayList.Remove removes the first item that Equals each listed package, so
                // packages about to be deleted are left out of the new searcher.
                if(deletePackages != null)
                    for(int i=0; i<deletePackages.Length; ++i)
                        if(deletePackages[i] != null)
                            subsList.Remove(deletePackages[i]);

				Package[] subs = (Package[])subsList.ToArray(typeof(Package));

				// When no packages qualify, nothing is built and the id stays marked. The next
				// call tries again.
				if(subs.Length > 0) {
                    string pks = string.Empty;

                    // The comma-separated list of package numbers is only used in the log line;
                    // null entries are skipped.
                    for(int i=0; i<subs.Length; ++i)
                        if(subs[i] != null)
                            pks += subs[i].Number + ",";

                    LOG.Info("Creating multisearcher for: " + id + ". Corresponding package nos: " + pks);

                    try {
					    AccessLucene.Searcher.Instance.AddToSearcherHash(subs, id);
                    } catch(OutOfMemoryException) {
                        GC.Collect();

                        // After an out-of-memory error every cached searcher is dropped and marked
                        // for rebuild. The fixed "MELSATIA_OOM" message is then thrown to the
                        // caller, and the id stays marked.
                        ClearSearchers();

                        LOG.Error("OUT OF MEMORY in SubBui: CLEANUP DONE");

						throw new Exception("MELSATIA_OOM");
                    }
					
					// Only a successful build clears the mark, so a failed one is retried on the
					// next request.
					SetRebuildSearchers(id, false);
				}
			}
		}

        /// <summary>
        /// Returns the packages (or subscriptions) of the updated subscriptions that match the id.
        /// </summary>
        /// <param name="subId"></param>
        /// <param name="packageInfo"></param>
        /// <returns></returns>
        private ArrayList GetValidInfo(string subId, bool packageInfo)
        {
            ArrayList ret = new ArrayList();

            // The id's kind chooses which subscriptions are read: all normal subscriptions, all
            // MySites subscriptions, everything, or the single subscription with that id.
            Utils.SearcherIdType type = Utils.GetIdType(subId);

            // With no local store the result is an empty list.
            IStore store = StoreManager.Instance.GetLocalStore();

            if(store != null) {
                Subscription[] subs = null;

                switch(type) {
                    case Utils.SearcherIdType.AllPacks:
                        subs = StoreManager.Instance.GetSubscriptions(store.Id, Subscription.SubscriptionType.Subscription);
                        break;

                    case Utils.SearcherIdType.AllSites:
                        subs = StoreManager.Instance.GetSubscriptions(store.Id, Subscription.SubscriptionType.MySites);
                        break;

                    case Utils.SearcherIdType.All:
                        subs = StoreManager.Instance.GetSubscriptions(store.Id);
                        break;

                    default:
                        subs = new Subscription[] { StoreManager.Instance.GetSubscription(subId) };
                        break;
                }

                foreach(Subscription sub in subs) {
                    // The default branch yields null when the id is unknown; such entries are
                    // skipped.
                    if(sub == null)
                        continue;

                    // Subscriptions with a LastUpdatedTime of DateTime.MinValue are skipped, as
                    // are those with no packages below. With packageInfo true the list holds
                    // packages, otherwise subscriptions.
                    if(sub.LastUpdatedTime == DateTime.MinValue)
                        continue;

                    Package[] packs = null;
                    packs = StoreManager.Instance.GetPackages(sub.Id);

                    if(packs != null && packs.Length >= 1) {
                        if(packageInfo)
                            ret.AddRange(packs);
                        else
                            ret.Add(sub);
                    }
                }
            }

            return ret;
        }

        #region Manipulation of Searchers

        /// <summary>
        /// Delete all searchers
        /// </summary>
        public void ClearSearchers()
        {
            // A null id goes through SetRebuildSearchers as the empty string, and its kind then
            // decides which entries are marked.
            this.ClearSearchers(null, new Package[] { });
        }

        /// <param name="id"></param>
        public void ClearSearchers(string id, Package[] deletePackages)
        {
            lock(searcherLock) 
            {
                // Mark the corresponding search objects as needing a rebuild.
                // This will lead to all searchers and their associated result 
                // caches being rebuilt the next time a search is triggered.
                SetRebuildSearchers(id, true);
			
                // Site changes do not touch categories, because FillCategoryInfo files every
                // MySites subscription under the single "-1" channel whatever the site.
                if(!Utils.IsSiteId(id))
                    lock(categoryLock) {
                        rebuildCategories = true;
                    }

				// The result cache, the searcher hash entry and the UI handler for the id are all
				// dropped, so the next search builds from fresh state.
				Search.ClearResultCache();

				AccessLucene.Searcher.Instance.DelSearcherHash((deletePackages != null) ? deletePackages : null, id);

                UIHandlerFactory.Instance.ClearHandler(id);
            }
        }
		
        /// <summary>
        /// Reload all searchers using all packages
        /// </summary>
        public void ReloadSearchers()
        {
            this.ReloadSearchers(null, new Package[] { });
        }

        public void ReloadSearchers(string id, Package[] deletePackages)
        {
            lock(searcherLock) 
            {
                // The keys are copied before ClearSearchers runs, because its All branch empties
                // the table. Each formerly known id is then rebuilt synchronously, and
                // CreateSearchers skips ids whose mark is still false. Example: with keys "", "0",
                // "s1" and "p1", reloading pack "p1" marks "", "0" and "p1" and rebuilds those
                // three, while site "s1" keeps false and is skipped.
                ArrayList StoredRebuildInfo = new ArrayList(rebuildInfo.Keys);
                ClearSearchers(id, deletePackages);

                for (int j=0; j<StoredRebuildInfo.Count;j++)
                    CreateSearchers(new object[]{StoredRebuildInfo[j], deletePackages});
            }
        }

        #endregion // Manipulation of Searchers

        #region Category Manipulation

        /// <summary>
        /// Called by external entities to fill category information
        /// </summary>
        public void FillCategoryInfo() {
            lock(categoryLock) {
                // Returns at once unless ClearSearchers flagged a change since the last fill.
                if(!rebuildCategories)
                    return;

                m_ChannelList.Clear();
                m_ChannelNames.Clear();

                // Subscriptions are read for the empty id, so this follows whichever kind
                // Utils.GetIdType gives the empty string. Only subscriptions that were updated and
                // have packages take part.
                ArrayList ret = this.GetValidInfo(string.Empty, false);

                foreach(Subscription sub in ret)
					this.FillCategoryInfo(sub);

                rebuildCategories = false;
            }
        }

        private void FillCategoryInfo(Subscription sub) {

            // Every MySites subscription goes under the fixed key "-1", whose name is the empty
            // string. Other subscriptions are listed once under each of their category ids, so one
            // subscription can belong to several channels.
            if(sub.Type == Subscription.SubscriptionType.MySites) {
                string key = "-1";

                if(m_ChannelList.ContainsKey(key))	{
                    ArrayList subList = m_ChannelList[key] as ArrayList;

                    if(!subList.Contains(sub.Id)) 
                        subList.Add(sub.Id);
                } else {
                    ArrayList subList = new ArrayList();
                    subList.Add(sub.Id);

                    m_ChannelList.Add(key, subList);
                    // The name is added only when the key is first created, so each channel key
                    // holds exactly one name and NameValueCollection never joins values with
                    // commas.
                    m_ChannelNames.Add(key,string.Empty);
                }
            } else {
                int[] cats = sub.CategoryIds;

                for(int i = 0; i < cats.Length; i++) {
                    string key = cats[i].ToString();

                    if(m_ChannelList.ContainsKey(key)) {
                        ArrayList subList = m_ChannelList[key] as ArrayList;

                        if(!subList.Contains(sub.Id)) 
                            subList.Add(sub.Id);
						
                    } else {
                        ArrayList subList = new ArrayList();
                        subList.Add(sub.Id);

                        m_ChannelList.Add(key, subList);
                        // The display name is taken from the store the first time that category id
                        // is seen.
                        m_ChannelNames.Add(key, StoreManager.Instance.GetCategory(cats[i]));
                    }
                }
            }
        }

        /// <summary>
        /// Returns the category the subscription belongs to
        /// </summary>
        /// <param name="subId"></param>
        /// <returns></returns>
        public string GetChannelName(string subId) {
            lock(categoryLock) {
                // Scans the channels in Hashtable order and returns the name of the first one
                // listing the subscription, so for a subscription in several categories which name
                // is returned is not defined.
                foreach(string subKeys in this.ChannelList.Keys) {
                    ArrayList subs = this.ChannelList[subKeys] as ArrayList;

                    if(subs.Contains(subId))
                        return this.ChannelNames[subKeys];
                }
            }
            // An unknown subscription id gives the empty string.
            return string.Empty;
        }

        /// <summary>
        /// Returns the XML for cahnnels
        /// </summary>
        /// <returns></returns>
        public string GetChannels() {
            XmlDocument doc = new XmlDocument();

            // Each channel becomes a "subscription" element whose id is the channel key and whose
            // name is the stored channel name. The maps are read as they are, without calling
            // FillCategoryInfo first.
            XmlElement root = doc.CreateElement("xmldata");

			lock(categoryLock) {
				foreach(string key in m_ChannelList.Keys) {
					XmlElement sub = doc.CreateElement("subscription");
					sub.SetAttribute("id", key);

					string name = m_ChannelNames[key];
		
					sub.SetAttribute("name", name);

					root.AppendChild(sub);
				}
			}

            doc.AppendChild(root);

            return doc.OuterXml;
        }

        /// <summary>
        /// Returns the XML for the subscriptions of a channel
        /// </summary>
        /// <param name="chanId"></param>
        /// <returns></returns>
		public string GetSubscriptions(string chanId)
		{
            ArrayList subs = null;

			lock(categoryLock)
			{
				// Hashtable.ContainsKey throws on a null key, so chanId must not be null.
				if(!this.ChannelList.ContainsKey(chanId))
				{
					return "<NoSubscription/>";
				}

				// Only the list reference is taken under the lock; it is read after the lock is
				// released.
				subs = this.ChannelList[chanId] as ArrayList;
			}

			XmlDocument doc = new XmlDocument();
			XmlElement root = doc.CreateElement("xmldata");

			foreach(string subId in subs)
			{
				// Subscriptions no longer found in the store are left out of the XML.
				Subscription sub = StoreManager.Instance.GetSubscription(subId);

				if(sub != null)
				{
					XmlElement subNode = doc.CreateElement("subscription");

					// Get the subscription name and number and set it as attributes
					subNode.SetAttribute("id", sub.Id);
					subNode.SetAttribute("name", sub.Name);

					// append it to the Root as a child node
					root.AppendChild(subNode);
				}
			}

			// append to the document.
			doc.AppendChild(root);

			// return the final xml data
			return doc.OuterXml;
		}
        #endregion	// Category Manipulation

        #region Bui vars
        public string getBUIDirName()
        {
            // Built from the data path with Windows backslash separators.
            string path = DataPath.Instance.GetDataPath() + "\\Melsatia\\browseui";
            return path;
        }

        public string getBUIDirPath()
        {
            // Adds a trailing backslash so that file names can be appended directly.
            string path = getBUIDirName() + "\\";
            return path;
        }

        /// <param name="cityName"></param>
        /// <returns></returns>
        public string getEPFile(string cityName)
        {
            // Each colon becomes '^', since a colon is not allowed in a Windows file name. A null
            // city name is kept and concatenates as empty.
            if (cityName != null)
                cityName = cityName.Replace(":", "^");

            string path;

            // The file name depends on the active user, so two users get separate files. This line
            // assumes a user is active.
            User user = UserProfileManager.Instance.ActiveUser;
            // For example, a data path of C:\Data, user "ann" and city "X" gives
            // C:\Data\Melsatia\browseui\ + token + "ann" + token + "X".
            path = getBUIDirPath()
                    + MagicTxt.buiToken
                    + user.Name 
                    + MagicTxt.buiToken
                    + cityName;
            return path;
        }
        #endregion // Bui vars
    }
}
