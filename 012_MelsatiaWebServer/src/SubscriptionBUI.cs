/*
 * Keeps one shared state for browsing and searching subscriptions: a per-id rebuild table that
 * decides when searchers must be recreated, and a category map from channel keys to subscription
 * ids with their display names. CreateSearchers reads the rebuild table, collects the packages of
 * synchronized subscriptions through GetValidInfo and registers them with Searcher, while
 * ClearSearchers and ReloadSearchers mark ids as dirty and drop their searchers. FillCategoryInfo
 * rebuilds the category map only when it is flagged as stale. The GetAll* methods read that map to
 * render paged HTML lists of tags, sites and packs, so FillCategoryInfo must run before them.
 * searcherLock guards the rebuild table and categoryLock guards the map.
 */
using log4net;
using AccessLucene;
using System;
using System.Text;
using System.Xml;
using System.Security.Cryptography;
using System.Collections;
using System.Collections.Specialized;
using Melsatia.Store;
using Melsatia.Utilities;
using Melsatia.Settings;

namespace Melsatia.WebServer
{
    public class SubscriptionBUI
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(SubscriptionBUI));

        string lastUser = string.Empty;
        /// <summary>
        /// _self is created lazily by Instance, and _syncRoot guards that creation.
        /// </summary>
        private static SubscriptionBUI _self = null;
        private static object _syncRoot = new Object();

        /// <summary>
        /// searcherLock guards rebuildInfo and the creation and removal of searchers. categoryLock
        /// guards m_ChannelList, m_ChannelNames and rebuildCategories. Both are Monitor locks, so
        /// the nested re-entry from the same thread that happens throughout this class does not
        /// block.
        /// </summary>
        private object searcherLock = new object();
        private object categoryLock = new object();
        private readonly string MELSATIA_TOKEN = Melsatia.Utilities.Utils.MELSATIA_TOKEN;

        Melsatia.Globalization.Resource rm = Melsatia.Globalization.Resource.Instance.GetResource();

        /// <summary>
        /// rebuildCategories starts true, so the first FillCategoryInfo call builds the map.
        /// rebuildInfo starts empty, so every id counts as dirty until it is built.
        /// </summary>
        protected SubscriptionBUI()
        {
            m_ChannelList = new Hashtable();
            m_ChannelNames = new NameValueCollection();
            rebuildCategories = true;
            rebuildInfo = new Hashtable();
        }

        public static SubscriptionBUI Instance
        {
            get
            {
                // Every read takes _syncRoot, so only one instance is created even when several
                // threads make the first access at the same time.
                lock (_syncRoot)
                {
                    if (_self == null)
                    {
                        _self = new SubscriptionBUI();
                    }
                }
                return _self;
            }
        }

        protected Hashtable ChannelList
        {
            get
            {
                // The live table is returned, not a copy. The lock covers only the read of the
                // reference, so a caller that iterates or changes the table holds categoryLock
                // itself, as the methods below do.
                lock (categoryLock)
                {
                    return m_ChannelList;
                }
            }
        }

        protected NameValueCollection ChannelNames
        {
            get
            {
                lock (categoryLock)
                {
                    return m_ChannelNames;
                }
            }
        }

        /// <summary>
        /// Set whenever the category map is stale. FillCategoryInfo clears it once the map has been
        /// rebuilt.
        /// </summary>
        private bool rebuildCategories;
        /// <summary>
        /// Maps a searcher id to whether its searcher must be rebuilt. A null id is stored under
        /// the empty string, and an id missing from the table counts as needing a rebuild.
        /// </summary>
        private Hashtable rebuildInfo;

        /// <summary>
        /// With rebuild false, only the given id is marked clean. With rebuild true, the
        /// empty-string entry is always marked, and related entries are then marked according to
        /// the id type. AllSites marks "-1" and every stored key that Utils.IsSiteId accepts.
        /// AllPacks marks "0" and every other stored key. Pack marks "0" and the id, and Site marks
        /// "-1" and the id. All and unknown types clear the whole table.
        /// </summary>
        private void SetRebuildSearchers(string id, bool rebuild)
        {
            if (id == null)
            {
                id = string.Empty;
            }

            lock (searcherLock)
            {
                ///if rebuild is true set all the searchers
                if (rebuild)
                {

                    //set all to rebuild
                    rebuildInfo[string.Empty] = true;

                    Utils.SearcherIdType idType = Utils.GetIdType(id);
                    switch (idType)
                    {
                        case Utils.SearcherIdType.AllSites:
                            {
                                //set all ALL and webpacks subscriptions the rebuild 
                                rebuildInfo["-1"] = true;
                                // The keys are gathered first and written in a second loop because
                                // assigning through the indexer while enumerating a Hashtable's
                                // Keys makes the enumerator throw.
                                ArrayList allTempChannelList = new ArrayList();
                                foreach (string key in rebuildInfo.Keys)
                                {
                                    if (key != "0" && key != "-1" && key != string.Empty && Utils.IsSiteId(key))
                                    {
                                        allTempChannelList.Add(key);
                                    }
                                }
                                for (int i = 0; i < allTempChannelList.Count; i++)
                                {
                                    rebuildInfo[(string)allTempChannelList[i]] = true;
                                }
                            }
                            break;
                        case Utils.SearcherIdType.AllPacks:
                            {
                                //set all WEB sites subscriptions the rebuild 
                                rebuildInfo["0"] = true;
                                ArrayList webSiteList = new ArrayList();
                                foreach (string key in rebuildInfo.Keys)
                                {
                                    if (key != "0" && key != "-1" && key != string.Empty && !Utils.IsSiteId(key))
                                    {
                                        webSiteList.Add(key);
                                    }
                                }
                                for (int i = 0; i < webSiteList.Count; i++)
                                {
                                    rebuildInfo[(string)webSiteList[i]] = true;
                                }
                            }
                            break;
                        case Utils.SearcherIdType.All:
                        default:
                            {
                                // Clearing also removes the empty-string mark set above. Every id
                                // then reads as dirty, because GetRebuildSearchers treats missing
                                // entries as true.
                                rebuildInfo.Clear();
                            }
                            break;
                        case Utils.SearcherIdType.Pack:
                            {
                                //only particular subscription is updated              
                                //set whole site
                                rebuildInfo["0"] = true;
                                //set the subscription itself
                                rebuildInfo[id] = true;
                            }
                            break;
                        case Utils.SearcherIdType.Site:
                            {
                                //only particular subscription is updated              
                                //set all whole                
                                rebuildInfo["-1"] = true;
                                //set the subscription itself
                                rebuildInfo[id] = true;
                            }
                            break;
                    }
                }
                else
                {
                    //set the searcher
                    rebuildInfo[id] = false;
                }
            }//lock
        }

        /// <summary>
        /// Returns the stored flag. For an id not seen before it returns true and records that
        /// true, so the first lookup of any id triggers a build.
        /// </summary>
        private bool GetRebuildSearchers(string id)
        {
            if (id == null)
            {
                id = string.Empty;
            }

            lock (searcherLock)
            {
                bool returnValue = true;

                if (rebuildInfo.Contains(id))
                {
                    returnValue = (bool)rebuildInfo[id];
                }
                else
                {
                    rebuildInfo.Add(id, returnValue);
                }
                return returnValue;
            }

        }

        /// <summary>
        /// Packs the id with a null delete list. When async is true the work goes to the thread
        /// pool, so its exceptions, including the out-of-memory rethrow below, do not surface to
        /// this caller.
        /// </summary>
        public void CreateSearchers(string id, bool async)
        {
            object[] arrParams = { id, null };
            if (async)
            {
                System.Threading.ThreadPool.QueueUserWorkItem(new System.Threading.WaitCallback(CreateSearchers), arrParams);
            }
            else
            {
                CreateSearchers(arrParams);
            }
        }

        /// <summary>
        /// Runs entirely under searcherLock. An id that is already clean is skipped. Otherwise it
        /// gathers the packages of synchronized subscriptions for the id, removes any listed for
        /// deletion, registers the rest with Searcher under the id and marks the id clean. If no
        /// packages remain, the id stays dirty and the next call tries again.
        /// </summary>
        private void CreateSearchers(object arrParams)
        {
            object[] arr = (object[])arrParams;
            string id = arr[0] as string;
            if (id == null)
            {
                id = string.Empty;
            }
            // The second slot holds packages to leave out of the new searcher. It is null when the
            // call comes from the public overload.
            Package[] deletePackages = (Package[])arr[1];

            lock (searcherLock)
            {
                bool rebuild = GetRebuildSearchers(id);

                if (!rebuild)
                {
                    return;
                }

                Utils.DevicePlatform curPlatform = Utils.GetPlatformType();
                if (curPlatform == Utils.DevicePlatform.SmartPhone)
                {
                    ///CF device can not have too many IndexSearchers therefore
                    ///need to clean up before creating more
                    ClearSearchers();
                }


                //gets only Valid subscription(The subscription which are synchronized)
                //gets the subscription for single site
                ArrayList arrValidPackages = GetValidInfo(id, true);

                if (deletePackages != null)
                {
                    for (int i = 0; i < deletePackages.Length; i++)
                    {
                        if (deletePackages[i] != null)
                        {
                            // ArrayList.Remove ignores an entry that is not in the list, so a
                            // delete list may name packages that the id does not own.
                            arrValidPackages.Remove(deletePackages[i]);
                        }
                    }
                }

                Package[] validPackages = (Package[])arrValidPackages.ToArray(typeof(Package));
                if (validPackages.Length > 0)
                {
                    string deletedPackages = string.Empty;
                    for (int i = 0; i < validPackages.Length; i++)
                    {
                        if (validPackages[i] != null)
                        {
                            // For package numbers 3 and 7 this gives "3,7,". The string is used
                            // only in the log line.
                            deletedPackages += validPackages[i].Number + ",";
                        }
                    }

                    LOG.Info("Creating multisearcher for: " + id + ". Corresponding package nos: " + deletedPackages);
                    try
                    {
                        //Create Multisearcher with valid package
                        Searcher.Instance.AddToSearcherHash(validPackages, id);
                    }
                    catch (OutOfMemoryException)
                    {
                        // On out-of-memory, the store cache and all searchers are dropped and a
                        // collection is forced to free memory. A plain Exception with a fixed
                        // message is then thrown. SetRebuildSearchers(id, false) is not reached in
                        // this case, so the id stays dirty.
                        DeviceStoreManager.Instance.ClearCache();
                        GC.Collect();
                        ClearSearchers();
                        LOG.Error("OUT OF MEMORY in SubBui: CLEANUP DONE");
                        throw new Exception("MELSATIA_OOM");
                    }

                    SetRebuildSearchers(id, false);
                }
            }
        }

        /// <summary>
        /// Chooses subscriptions by the id type: all MySites, all of the Subscription type, all, or
        /// the single subscription with that id. It keeps only those whose LastUpdatedTime is not
        /// DateTime.MinValue and that own at least one package. When packageInfo is true it returns
        /// their packages flattened into one list; otherwise it returns the Subscription objects.
        /// </summary>
        private ArrayList GetValidInfo(string subId, bool packageInfo)
        {
            //get all the valid packages
            ArrayList arrPackageName = new ArrayList();

            Utils.SearcherIdType idType = Utils.GetIdType(subId);

            Subscription[] arrSub = null;

            switch (idType)
            {
                case Utils.SearcherIdType.AllSites: arrSub = DeviceStoreManager.Instance.GetAllSubscriptions(Subscription.SubscriptionType.MySites); break;
                case Utils.SearcherIdType.AllPacks: arrSub = DeviceStoreManager.Instance.GetAllSubscriptions(Subscription.SubscriptionType.Subscription); break;
                case Utils.SearcherIdType.All: arrSub = DeviceStoreManager.Instance.GetAllSubscriptions(); break;
                default:
                    Subscription sub = DeviceStoreManager.Instance.GetSubscriptionById(subId);
                    // An unknown id gives a one-element array holding whatever GetSubscriptionById
                    // returned. A null entry there is skipped by the loop below.
                    arrSub = new Subscription[1] { sub }; break;
            }


            foreach (Subscription sub in arrSub)
            {
                if (sub != null && sub.LastUpdatedTime != DateTime.MinValue)
                {
                    Package[] arrPT = null;

                    arrPT = DeviceStoreManager.Instance.GetPackagesBySubscription(sub.Id);

                    if (arrPT != null && arrPT.Length >= 1)
                    {
                        if (packageInfo)
                        {
                            ///give the packages
                            arrPackageName.AddRange(arrPT);
                        }
                        else
                        {
                            ///give the subscription
                            arrPackageName.Add(sub);
                        }
                    }
                }
            }
            return arrPackageName;

        }

        public void ClearSearchers()
        {
            // Uses the null id, which becomes the empty id in SetRebuildSearchers, and an empty
            // delete list rather than null.
            ClearSearchers(null, new Package[] { });
        }

        /// <summary>
        /// Marks the id and its related entries dirty. It also flags the category map as stale
        /// unless the id is a site id, empties the search result cache, removes the searchers for
        /// the id minus nothing or the given packages, and asks UIHandlerFactory to drop its
        /// handler for the id.
        /// </summary>
        public void ClearSearchers(string id, Package[] deletePackages)
        {
            lock (searcherLock)
            {
                SetRebuildSearchers(id, true);
                /// clear the categories only when the subscription is non site Specific
                if (!Utils.IsSiteId(id))
                {
                    lock (categoryLock)
                    {
                        rebuildCategories = true;
                    }
                }

                //Cleaning up bui search result cache
                Search.ClearResultCache();

                if (deletePackages != null)
                {
                    Searcher.Instance.DelSearcherHash(deletePackages, id);
                }
                else
                {
                    Searcher.Instance.DelSearcherHash(null, id);
                }

                UIHandlerFactory.Instance.ClearHandler(id);
            }
        }

        public void ReloadSearchers()
        {
            ReloadSearchers(null, new Package[] { });
        }

        public void ReloadSearchers(string id, Package[] deletePackages)
        {
            lock (searcherLock)
            {
                // The keys are copied before ClearSearchers because an All-type or unknown id
                // empties rebuildInfo. The copy lets every searcher known before the clear be
                // recreated, each one built without deletePackages.
                ArrayList searchRebuildInfo = new ArrayList(this.rebuildInfo.Keys);
                ClearSearchers(id, deletePackages);
                for (int i = 0; i < searchRebuildInfo.Count; i++)
                {
                    object[] parameters = { searchRebuildInfo[i], deletePackages };
                    CreateSearchers(parameters);
                }
            }
        }

        /// <summary>
        /// Does nothing unless rebuildCategories is set. Otherwise it empties the map, re-adds
        /// every valid subscription and clears the flag. Holding categoryLock for the whole rebuild
        /// keeps readers from seeing a half-filled map.
        /// </summary>
        public void FillCategoryInfo()
        {
            lock (categoryLock)
            {

                if (!rebuildCategories)
                    return;

                ChannelList.Clear();
                ChannelNames.Clear();

                //Get All the subscription
                ArrayList subLists = GetValidInfo(string.Empty, false);

                foreach (Subscription sub in subLists)
                {
                    FillCategoryInfo(sub);
                }
                rebuildCategories = false;
            }
        }

        /// <summary>
        /// All MySites subscriptions go under the single key "-1" with an empty name. Other
        /// subscriptions go under each of their category ids as strings, named through GetCategory
        /// when the key is first seen. A subscription id is listed once per key. For example,
        /// CategoryIds {4, 9} adds the id to the lists under "4" and "9".
        /// </summary>
        private void FillCategoryInfo(Subscription sub)
        {
            if (sub.Type == Subscription.SubscriptionType.MySites)
            {
                //ideally it should be -1, hardcoded for time being
                string key = "-1";

                if (ChannelList.ContainsKey(key))
                {
                    ArrayList al = ChannelList[key] as ArrayList;
                    if (!al.Contains(sub.Id))
                    {
                        al.Add(sub.Id);
                    }
                }
                else
                {
                    ArrayList al = new ArrayList();
                    al.Add(sub.Id);

                    ChannelList.Add(key, al);
                    ChannelNames.Add(key, string.Empty);
                }
            }
            else
            {
                int[] category = sub.CategoryIds;
                for (int i = 0; i < category.Length; i++)
                {
                    string key = category[i].ToString();
                    if (ChannelList.ContainsKey(key))
                    {
                        ArrayList al = ChannelList[key] as ArrayList;
                        if (!al.Contains(sub.Id))
                        {
                            al.Add(sub.Id);
                        }
                    }
                    else
                    {
                        ArrayList al = new ArrayList();
                        al.Add(sub.Id);

                        ChannelList.Add(key, al);
                        ChannelNames.Add(key, DeviceStoreManager.Instance.GetCategory(category[i]));
                    }
                }
            }
        }

        /// <summary>
        /// Scans the keys in Hashtable order and returns the name of the first list that contains
        /// subId. A subscription in several categories therefore gets the name of any one of them.
        /// It returns empty when no list matches or the map is empty.
        /// </summary>
        public string GetChannelName(string subId)
        {
            lock (categoryLock)
            {
                foreach (string key in ChannelList.Keys)
                {
                    ArrayList al = ChannelList[key] as ArrayList;
                    if (al.Contains(subId))
                    {
                        return ChannelNames[key];
                    }
                }
            }

            return string.Empty;
        }

        private Hashtable m_ChannelList;
        private NameValueCollection m_ChannelNames;

        #region Old Code for Category

        /// <summary>
        /// Builds an &lt;xmldata&gt; element with one &lt;subscription id name/&gt; per key. For
        /// example, the MySites bucket becomes &lt;subscription id="-1" name=""/&gt;. An empty map
        /// gives just the empty root element.
        /// </summary>
        public string GetChannels()
        {
            ///build the xml
            XmlDocument doc = new XmlDocument();
            XmlElement dataChannels = doc.CreateElement("xmldata");

            lock (categoryLock)
            {
                foreach (string id in m_ChannelList.Keys)
                {
                    XmlElement subscript = doc.CreateElement("subscription");
                    subscript.SetAttribute("id", id);
                    string s = m_ChannelNames[id];
                    subscript.SetAttribute("name", s);
                    dataChannels.AppendChild(subscript);
                }
            }

            doc.AppendChild(dataChannels);
            return doc.OuterXml;
        }

        #endregion


        #region Get Tags For BrowseUI
        /// <summary>
        /// GetAllTags
        /// </summary>
        /// <param name="startTagNo"></param>
        /// <param name="noOfTags"></param>
        /// <param name="totalNumTags"></param>
        /// <returns></returns>
        public string GetAllTags(string startTagNo, string noOfTags, ref int totalNumTags)
        {
            // Reads the tags string of each MySites subscription's browse data, splits it on
            // commas and counts how often each trimmed, non-empty tag occurs. It sorts the tags
            // case-insensitively and renders one page of links. Paging treats an extra "All" row
            // as position 0, so tag i sits at position i+1 and totalNumTags is the tag count plus
            // one.
            totalNumTags = 0;
            lock (categoryLock)
            {
                if (ChannelList.Count == 0)
                {
                    return "<p>" + rm.GetString("NoTagsDefined", Melsatia.Globalization.Resource.Instance.CurrentCulture) + "</p>";
                }
            }

            ArrayList allSiteIDList = new ArrayList();

            // The "-1" list is the MySites bucket built by FillCategoryInfo. It is null when the
            // map holds only category keys.
            lock (categoryLock) { allSiteIDList = ChannelList["-1"] as ArrayList; }


            if (allSiteIDList == null || allSiteIDList.Count == 0)
            {
                return "<p>" + rm.GetString("NoTagsDefined", Melsatia.Globalization.Resource.Instance.CurrentCulture) + "</p>";
            }

            StringBuilder returnHTML = new StringBuilder();

            int startIndex = UIHelper.GetStartIndex(startTagNo, 0);

            DeviceBrowseUIData deviceBWData = null;
            ArrayList tagsList = new ArrayList();
            string[] sitesList = (string[])allSiteIDList.ToArray(typeof(string));

            for (int i = 0; i < sitesList.Length; i++)
            {

                deviceBWData = BrowseUICache.Instance.GetBrowseUIData(sitesList[i]);

                if (deviceBWData != null)
                {
                    // Sites without browse data are skipped. The tags string is trimmed, so an
                    // empty value splits into a single empty entry that is dropped below.
                    string tags = (deviceBWData.tags as string).Trim();
                    tagsList.Add(tags);
                }
            }

            //Processing the tags for counting each tag.
            ArrayList tagSiteSummaryList = new ArrayList();
            // One struct value is reused throughout. Because it is a value type, each store into
            // the list saves a copy.
            TagSiteStruct tagSiteStruct = new TagSiteStruct();

            for (int tagContentIndex = 0; tagContentIndex < tagsList.Count; tagContentIndex++)
            {

                string tagContent = (string)tagsList[tagContentIndex];

                string[] tagArray = tagContent.Split(',');
                for (int tagArrayIndex = 0; tagArrayIndex < tagArray.Length; tagArrayIndex++)
                {
                    bool isPresent = false;

                    for (int tagSummaryListIndex = 0; tagSummaryListIndex < tagSiteSummaryList.Count; tagSummaryListIndex++)
                    {

                        // The match is exact after trimming, so "News" and "news" are counted as
                        // two tags even though the later sort ignores case.
                        if (((TagSiteStruct)tagSiteSummaryList[tagSummaryListIndex]).tag == tagArray[tagArrayIndex].Trim())
                        {
                            tagSiteStruct.tag = tagArray[tagArrayIndex].Trim();
                            tagSiteStruct.refCount = ((TagSiteStruct)tagSiteSummaryList[tagSummaryListIndex]).refCount + 1;
                            tagSiteSummaryList[tagSummaryListIndex] = tagSiteStruct;
                            isPresent = true;
                            break;
                        }
                    }

                    if (isPresent == false && tagArray[tagArrayIndex].Trim() != "")
                    {
                        tagSiteStruct.tag = tagArray[tagArrayIndex].Trim();
                        tagSiteStruct.refCount = 1;
                        tagSiteSummaryList.Add(tagSiteStruct);
                    }
                }

            }

            IComparer myComparer = new TagSorter();
            tagSiteSummaryList.Sort(0, tagSiteSummaryList.Count, myComparer);

            // With 3 tags, totalEntries is 4. A startIndex of 0 with number 2 renders the All row
            // and then tag 0, because the loop runs from 0 while below 1. A startIndex of 2 with
            // number 2 renders tags 1 and 2, because the loop runs from 1 while below 3.
            int totalEntries = tagSiteSummaryList.Count + 1;
            int number = UIHelper.GetNumber(noOfTags, totalEntries);

            if ((startIndex + number) > totalEntries)
            {
                number = totalEntries - startIndex;
            }

            if (startIndex == 0)
            {
                returnHTML = returnHTML.Append("<p><a class=\"place_list\" href=\"")
                    .Append("/melsatia/e29f1fe6/allwebsites")
                    .Append("\">")
                    .Append(rm.GetString("AllTag", Melsatia.Globalization.Resource.Instance.CurrentCulture))
                    .Append("</a> (")
                    .Append(allSiteIDList.Count.ToString())
                    .Append(") </p>");
            }

            // Position p maps to list index p-1. Math.Max keeps the first index at 0 when the All
            // row is on the page, and the second bound stops at the end of the list.
            for (int allTagContentCount = Math.Max(startIndex - 1, 0); allTagContentCount < startIndex + number - 1 && allTagContentCount < tagSiteSummaryList.Count; allTagContentCount++)
            {

                returnHTML = returnHTML.Append("<p><a class=\"place_list\" href=\"")
                    .Append("/melsatia/e29f1fe6/allwebsites")
                    .Append("?tagText=")
                    .Append(UrlUtility.DoubleEncode(((TagSiteStruct)tagSiteSummaryList[allTagContentCount]).tag).ToString())
                    .Append("\"")
                    .Append("> ")
                    .Append(((TagSiteStruct)tagSiteSummaryList[allTagContentCount]).tag.ToString())
                    .Append("</a>")
                    .Append(" (")
                    .Append(((TagSiteStruct)tagSiteSummaryList[allTagContentCount]).refCount.ToString())
                    .Append(") </p>");

            }

            totalNumTags = tagSiteSummaryList.Count + 1;  // this extra 1 is added to incorporate the count for allTags 

            return returnHTML.ToString();

        }
        #endregion

        #region Get Web sites for BrowseUI
        /// <summary>
        /// GetAllWebsites
        /// </summary>
        /// <param name="filterByTag"></param>
        /// <param name="startSiteNo"></param>
        /// <param name="noOfSites"></param>
        /// <param name="sortBy"></param>
        /// <param name="totalNumSites"></param>
        /// <returns></returns>
        public string GetAllWebsites(string filterByTag, string startSiteNo, string noOfSites, string sortBy, ref int totalNumSites)
        {
            // Lists MySites subscriptions as links. When filterByTag is given, only sites whose
            // comma-separated tags include it exactly are listed. Paging counts only matching
            // sites: a site is rendered when its match position falls within startIndex up to
            // startIndex+number, and totalNumSites ends as the total number of matches.
            totalNumSites = 0;
            lock (categoryLock)
            {
                if (ChannelList.Count == 0)
                {
                    return "<p>" + rm.GetString("BrowseMySitesNoSites", Melsatia.Globalization.Resource.Instance.CurrentCulture) + "</p>";
                }
            }

            ArrayList allSiteIDList = new ArrayList();

            lock (categoryLock) { allSiteIDList = ChannelList["-1"] as ArrayList; }

            if (allSiteIDList == null || allSiteIDList.Count == 0)
            {
                return "<p>" + rm.GetString("BrowseMySitesNoSites", Melsatia.Globalization.Resource.Instance.CurrentCulture) + "</p>";
            }

            totalNumSites = allSiteIDList.Count;

            StringBuilder returnHTML = new StringBuilder();

            int startIndex = UIHelper.GetStartIndex(startSiteNo, 0);
            // number is bounded by the full site count, not the match count, because matches are
            // only known after the loop.
            int number = UIHelper.GetNumber(noOfSites, allSiteIDList.Count);

            if ((startIndex + number) > allSiteIDList.Count)
            {
                number = allSiteIDList.Count - startIndex;
            }

            DeviceBrowseUIData deviceBWData = null;
            string[] sitesList = (string[])allSiteIDList.ToArray(typeof(string));
            int matchCount = 0;

            for (int i = 0; i < sitesList.Length; i++)
            {
                deviceBWData = BrowseUICache.Instance.GetBrowseUIData(sitesList[i]);

                if (deviceBWData != null)
                {
                    string siteName = deviceBWData.siteName;
                    string tags = (deviceBWData.tags as string).Trim();

                    string siteLink = MELSATIA_TOKEN + "/rewrite?type=site&subid=" + UrlUtility.DoubleEncode((string)sitesList[i]);


                    bool showSite = false;
                    string[] tag = tags.Split(',');

                    ArrayList tagList = new ArrayList();
                    for (int tagCount = 0; tagCount < tag.Length; tagCount++)
                    {
                        string tempTag = (string)tag[tagCount].Trim();
                        if (tempTag != "")
                            tagList.Add(tempTag);
                    }
                    tagList.Sort();

                    for (int tagContentCount = 0; tagContentCount < tagList.Count; tagContentCount++)
                    {

                        // This is an exact, case-sensitive comparison against the trimmed tags.
                        if (filterByTag == (string)tagList[tagContentCount])
                        {
                            showSite = true;
                        }
                    }

                    if (filterByTag == "" || showSite == true)
                    {
                        // For example, startIndex 5 with number 5 renders matches 5 through 9, and
                        // the loop still counts all later matches so the total stays correct.
                        if (matchCount >= startIndex && matchCount < startIndex + number)
                        {
                            returnHTML.Append("<p>");
                            // The trimmed site name is shortened by Utils.TruncateString with a
                            // limit of 47 before it is written into the link.
                            returnHTML.Append("<A class=\"place_list\" href=\"").Append(siteLink).Append("\">").Append(Melsatia.Utilities.Utils.TruncateString(siteName.Trim(), 47)).Append("</A>");
                            returnHTML.Append("</p>");
                        }
                        matchCount++;
                    }
                }
            }
            totalNumSites = matchCount;
            return returnHTML.ToString();
        }
        #endregion

        #region Get Web Packs for BrowseUI

        /// <summary>
        /// GetAllWebpacks
        /// </summary>
        /// <param name="packStartIndex"></param>
        /// <param name="noOfPacksToDisplay"></param>
        /// <param name="filterByChannel"></param>
        /// <param name="sortBy"></param>
        /// <param name="totalNumPacks"></param>
        /// <returns></returns>
        public string GetAllWebpacks(string packStartIndex, string noOfPacksToDisplay, string filterByChannel, string sortBy, ref int totalNumPacks)
        {
            // Renders pack tiles for subscriptions other than MySites. With a channel filter, the
            // tiles come from that one decoded category key. Without one, they come from every key
            // except "-1", with duplicates and blank ids removed and first-seen order kept.
            // totalNumPacks is the full list size.
            totalNumPacks = 0;

            lock (categoryLock)
            {
                /// Check enough number of subscription available
                if (ChannelList.Count == 0 || (ChannelList.Count == 1 && ChannelList.ContainsKey("-1")))
                {
                    return "<p>" + rm.GetString("BrowseContentPacksNotAvailable", Melsatia.Globalization.Resource.Instance.CurrentCulture) + "</p>";
                }
            }

            /// GET requested start index
            int startIndex = UIHelper.GetStartIndex(packStartIndex, 0);

            /// GET category name
            filterByChannel = filterByChannel != null ? UrlUtility.DoubleDecode(filterByChannel) : string.Empty;


            ///Construct subscription list belonging to category
            ArrayList subIdList = new ArrayList();

            lock (categoryLock)
            {
                if (filterByChannel != string.Empty)
                {
                    // An unknown channel key gives null, which is handled by the empty-list check
                    // below.
                    subIdList = ChannelList[filterByChannel] as ArrayList;
                }
                else
                {

                    foreach (string key in ChannelList.Keys)
                    {
                        /// Skipp the site specific subscription
                        if (key != "-1")
                        {
                            ArrayList al = ChannelList[key] as ArrayList;
                            if (al != null && al.Count != 0)
                            {
                                string subId = string.Empty;

                                for (int i = 0; i < al.Count; i++)
                                {
                                    subId = al[i] as string;

                                    if (subId != null && subId.Trim() != string.Empty
                                        && !subIdList.Contains(subId))
                                    {
                                        subIdList.Add(subId);
                                    }
                                }

                            }
                        }
                    }

                }
            }

            /// Return no data if subscriptioList is empty
            if (subIdList == null || subIdList.Count == 0)
            {
                return "<p>" + rm.GetString("BrowseContentPacksNotAvailable", Melsatia.Globalization.Resource.Instance.CurrentCulture) + "</p>";
            }

            /// return total number
            totalNumPacks = subIdList.Count;

            /// Number of subscriptions to view
            int number = UIHelper.GetNumber(noOfPacksToDisplay, subIdList.Count);

            // If startIndex is at or past the end of the list, number becomes zero or negative and
            // the loop renders nothing.
            if ((startIndex + number) > subIdList.Count)
                number = subIdList.Count - startIndex;


            /// Iniaitialize to construct HTML
            StringBuilder returnHTML = new StringBuilder();

            string[] subscriptionIDList = (string[])subIdList.ToArray(typeof(string));

            // Subscriptions are looked up by id in one table fetched once. Ids missing from that
            // table render no tile.
            Hashtable subscriptionTable = DeviceStoreManager.Instance.GetAllSubscriptionsTable();

            for (int i = startIndex; i < startIndex + number; i++)
            {
                /// Get Subscription's name,lastUpdatedTime and its Icon for all subscriptions in a category
                /// GET Subsciprtion object
                Subscription subctiption = null;

                string id = subscriptionIDList[i];

                if (id != null)
                {
                    subctiption = subscriptionTable[id] as Subscription;
                }

                /// GET package name
                if (subctiption != null)
                {
                    /// Generating html content for subscription
                    returnHTML.Append("<div class=\"pack\">\r\n\t\t\t\t\t").
                        Append("<a href=\"#\" onclick=\"document.location.href='")
                        .Append(MELSATIA_TOKEN)
                        .Append("/topics?searcherid=");

                    string subId = UrlUtility.DoubleEncode(subctiption.Id);

                    returnHTML.Append(subId);

                    returnHTML.Append("'\">");

                    ///Append scr path in HTML to give call back when refreshing
                    returnHTML.Append("<img height='75px' width='75px' src='").Append(MELSATIA_TOKEN).Append("/packimg?packid=")
                        .Append(subId)
                        .Append("&updated=")
                        .Append(subctiption.LastUpdatedTime.Ticks.ToString())
                        .Append("' /><br />");

                    returnHTML.Append(Utils.TruncateLine(subctiption.Name, 18, 6));

                    returnHTML.Append("</a></div>");
                }
            }
            return returnHTML.ToString();

        }
        #endregion

        #region Get Pagination text
        /// <summary>
        /// GetPaginationText
        /// </summary>
        /// <param name="packSiteTag"></param>
        /// <param name="filter"></param>
        /// <returns></returns>
        public string GetPaginationText(string packSiteTag, string filter)
        {
            // Picks a localized heading by kind. "site" and "pack" use a text formatted with the
            // filter when one is given, and a plain text otherwise. "tag" has one fixed text. Any
            // other kind returns empty.
            string paginationText = string.Empty;

            if (packSiteTag == "site")
            {
                if (filter == "" || filter == null)
                {
                    paginationText = rm.GetString("ShowAllWebSitesText", Melsatia.Globalization.Resource.Instance.CurrentCulture);
                }
                else
                {
                    paginationText = string.Format(rm.GetString("ShowWebSitesForTag", Melsatia.Globalization.Resource.Instance.CurrentCulture), filter);
                }
            }
            else if (packSiteTag == "pack")
            {
                if (filter == "" || filter == null)
                {
                    paginationText = rm.GetString("ShowAllWebPacksText", Melsatia.Globalization.Resource.Instance.CurrentCulture);
                }
                else
                {
                    paginationText = string.Format(rm.GetString("ShowWebPacksForCat", Melsatia.Globalization.Resource.Instance.CurrentCulture), filter);
                }

            }
            else if (packSiteTag == "tag")
            {
                paginationText = rm.GetString("ShowAllTagsText", Melsatia.Globalization.Resource.Instance.CurrentCulture);
            }


            return paginationText;
        }
        #endregion

        #region Get Search Options for Search Page

        /// <summary>
        /// GetSearchOptions
        /// </summary>
        /// <param name="searcherId"></param>
        /// <param name="multiLineDisplay"></param>
        /// <returns></returns>
        public string searchOptionDisplay(string searcherId, bool multiLineDisplay)
        {
            // On smartphones, renders the quoted subscription name and a hidden field carrying the
            // id. Elsewhere, renders three radio buttons: all (value NULL), the named pack or the
            // generic web pack (value is the id or "0"), and web sites (value -1). An empty id
            // checks All, "-1" checks web sites, and any other id, "0" included, checks the middle
            // option.
            if (searcherId == null)
            {
                searcherId = string.Empty;
            }

            StringBuilder searchOption = new StringBuilder("");
            String searchOptionStringText = "";
            String searcherIdText = "";
            Utils.DevicePlatform platformType = Utils.GetPlatformType();

            if (platformType == Utils.DevicePlatform.SmartPhone)
            {
                searcherIdText = searcherId;

                try
                {
                    // Any failure while resolving the subscription, such as a null result making
                    // .Name throw, shows InvalidSearchRequest instead of the name.
                    Subscription tempSubscription = DeviceStoreManager.Instance.GetSubscriptionById(UrlUtility.DoubleDecode(searcherId));
                    searchOptionStringText = ("\"" + tempSubscription.Name + "\"");
                    searchOption.Append(string.Format(rm.GetString("SearchOptionText", Melsatia.Globalization.Resource.Instance.CurrentCulture), searchOptionStringText));
                }
                catch (Exception)
                {
                    searchOption.Append(rm.GetString("InvalidSearchRequest", Melsatia.Globalization.Resource.Instance.CurrentCulture));
                }

                searchOption.Append("<input type=\"hidden\" name=\"hiddenSearcherID\" value=\"" + HtmlAttributeEncode(searcherIdText) + "\" />");
            }
            else
            {
                try
                {
                    String selected = " checked=\"true\" "; //Keep it simple

                    if (multiLineDisplay)
                    {
                        searchOption.Append("<table><tr><td>");
                    }

                    searchOption.Append("<label for=\"all\" class=\"searchoptionText\">");
                    searchOption.Append("<input type=\"radio\" name=\"searchoption\" value=\"NULL\" id=\"all\" style=\"vertical-align:middle\"");
                    if (searcherId == "")
                        searchOption.Append(selected);
                    searchOption.Append("/>");

                    searchOption.Append(rm.GetString("AllHeader", Melsatia.Globalization.Resource.Instance.CurrentCulture) + "</label>");

                    if (multiLineDisplay)
                    {
                        searchOption.Append("</td></tr><tr><td>");
                    }

                    // The ids "-1" and "0" are not looked up. They fall back to the generic web
                    // pack label with the value "0".
                    if (searcherId != "" && searcherId != "-1" && searcherId != "0")
                    {
                        searchOptionStringText = Melsatia.Store.DeviceStoreManager.Instance.GetSubscriptionById(UrlUtility.DoubleDecode(searcherId)).Name;
                        searcherIdText = searcherId;
                    }
                    else
                    {
                        searchOptionStringText = rm.GetString("WebPack", Melsatia.Globalization.Resource.Instance.CurrentCulture);
                        searcherIdText = "0";
                    }

                    searchOption.Append("<label for=\"optWebPacks\" class=\"searchoptionText\">");
                    searchOption.Append("<input type=\"radio\" name=\"searchoption\" value=\"" + HtmlAttributeEncode(searcherIdText) + "\" id=\"optWebPacks\" style=\"vertical-align:middle\"");
                    if (searcherId != "" && searcherId != "-1")
                        searchOption.Append(selected);
                    searchOption.Append("/>");

                    searchOption.Append(searchOptionStringText + "</label>");

                    if (multiLineDisplay)
                    {
                        searchOption.Append("</td></tr><tr><td>");
                    }

                    searchOptionStringText = rm.GetString("WebSite", Melsatia.Globalization.Resource.Instance.CurrentCulture);

                    searchOption.Append("<tr><td><label for=\"optWebSites\" class=\"searchoptionText\" ");
                    // The web-sites option is hidden when a specific subscription is selected.
                    // Only All and that subscription then stay visible.
                    if (searcherId != "" && searcherId != "0" && searcherId != "-1")
                    {
                        searchOption.Append("style=\"display:none\" ");
                    }
                    searchOption.Append(">");

                    searchOption.Append("<input type=\"radio\" name=\"searchoption\" value=\"-1\" id=\"optWebSites\" style=\"vertical-align:middle\"");
                    if (searcherId == "-1")
                        searchOption.Append(selected);
                    searchOption.Append("/>");

                    searchOption.Append(searchOptionStringText + "</label>");

                    if (multiLineDisplay)
                    {
                        searchOption.Append("</td></tr></table>");
                    }
                }
                catch (Exception)
                {

                    // Partial markup built before the failure is discarded, so the output is only
                    // the error text.
                    searchOption.Remove(0, searchOption.Length);
                    searchOption.Append(rm.GetString("InvalidSearchRequest", Melsatia.Globalization.Resource.Instance.CurrentCulture));
                }
            }

            return searchOption.ToString();
        }

        /// <summary>
        /// Replaces &amp;, &lt;, &gt;, the double quote and the single quote with entities. For
        /// example, a"b becomes a&amp;quot;b. Null gives an empty string.
        /// </summary>
        private static string HtmlAttributeEncode(string value)
        {
            if (value == null)
            {
                return string.Empty;
            }
            StringBuilder sb = new StringBuilder(value.Length);
            foreach (char c in value)
            {
                switch (c)
                {
                    case '&': sb.Append("&amp;"); break;
                    case '<': sb.Append("&lt;"); break;
                    case '>': sb.Append("&gt;"); break;
                    case '"': sb.Append("&quot;"); break;
                    case '\'': sb.Append("&#39;"); break;
                    default: sb.Append(c); break;
                }
            }
            return sb.ToString();
        }
        #endregion

        #region BUI folder location
        public string getBUIDirName()
        {
            string HARDCODED_BUI_DIR = "browseui";
            // No separator is inserted, so the result is WebRoot followed directly by browseui.
            string buFile = MelsatiaSettings.Instance.WebRoot + HARDCODED_BUI_DIR;
            return buFile;
        }

        public string getBUIDirPath()
        {
            string buFile = getBUIDirName() + @"\";

            return buFile;
        }

        /// <summary>
        /// getEPFile returns the path of the editor picks file for a city
        /// </summary>
        /// <param name="cityName"></param>
        /// <returns></returns>
        public string getEPFile(String cityName)
        {
            ///uri does not take ':' in name
            if (cityName != null)
            {
                // For example, "a:b" becomes "a^b".
                cityName = cityName.Replace(":", "^");
            }
            // For example, city "a:b" gives the BUI directory, a backslash, then ####a^b_new. A
            // null city concatenates as empty, giving ####_new.
            string buFile = getBUIDirPath() + MagicTxt.buiToken + cityName + "_new";
            return buFile;
        }


        #endregion

        #region TagSorter Class

        /// <summary>
        /// Orders TagSiteStruct values by tag using CaseInsensitiveComparer. GetAllTags uses it to
        /// sort its summary list.
        /// </summary>
        public class TagSorter : IComparer
        {
            int IComparer.Compare(Object x, Object y)
            {
                return ((new CaseInsensitiveComparer()).Compare(((TagSiteStruct)x).tag, ((TagSiteStruct)y).tag));
            }
        }

        #endregion

        /// <summary>
        /// One distinct tag and the number of MySites subscriptions whose tags listed it, as
        /// counted by GetAllTags.
        /// </summary>
        internal struct TagSiteStruct
        {
            public string tag;
            public int refCount;
        }
    }
}
