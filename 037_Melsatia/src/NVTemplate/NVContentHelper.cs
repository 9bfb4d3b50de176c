using System;
using System.Collections;
using System.Globalization;
using Melsatia.Utilities;
using Melsatia.Subscriptions;
using Melsatia.Store;
using Melsatia.NVContextData;
using Melsatia.WebServer ;
using Melsatia.CalroNix;
using Melsatia.Globalization;
using System.Runtime.InteropServices;
using Melsatia.Core;
using Melsatia.MySites;
using Melsatia.Update;
using log4net;
namespace Melsatia.NVTemplate
{
	/// <summary>
	/// Retrieves and manages content required for the NV user interface.
	/// </summary>
	internal class NVContentHelper
	{
		/// <summary>
		/// Represents the resource object.
		/// </summary>
		private Resource rm = Resource.Instance.GetResource();

		/// <summary>
		/// Constructor
		/// </summary>
		internal NVContentHelper()
		{
			
		}

		/// <summary>
		/// Determines the number of Subscriptions based on the type of Subscripiton.
		/// </summary>
		/// <param name="type">Type of the Subscriptions</param>
		/// <returns>The number of subscriptions</returns>
		internal int GetTotalSubs(Subscription.SubscriptionType type)
		{
			// Stays 0 when there is no local store or the store returns no array for this type.
			int totalSubscriptions =0;

			IStore localStore = StoreManager.Instance.GetLocalStore ();
			if(localStore !=null)
			{
				Subscription[] subscriptions = 
					StoreManager.Instance.GetSubscriptions(localStore.Id,type);
			
				if(subscriptions!=null)
				{
					totalSubscriptions = subscriptions.Length;
				}
			}
			
			return totalSubscriptions;
		}

        /// <summary>
        /// Gets ArrayList containing NVWebpack objects from available packs
        /// </summary>
        /// <param name="channelId">Channel ID or Catgory ID</param>
        /// <param name="sortBy">Subscription Comparison Filter</param>
        /// <param name="startIndex">Search Result Starting Index</param>
        /// <param name="numOfSubs">Number of Subscriptions to display/fetch on the current page</param>
        /// <returns>ArrayList containing NVWebpack objects</returns>
		internal ArrayList GetWebpackCollection(int channelId,
			SubscriptionCompareField sortBy, int startIndex, int numOfSubs)
		{			
            ArrayList nvWebpackCollection = new ArrayList ();					 
            try
            {
                NVWebpack nvWebpack = null;

                // Category lookup is by channel id alone; unlike the site listing, no local store
                // id is passed.
                ArrayList packSubscriptions =
                    new ArrayList(StoreManager.Instance.GetSubscriptionsByCategory(channelId));

                // Sorting and paging happen before the per-pack status lookup, so status is only
                // fetched for the rows shown on this page.
                Subscription[] sortedSubscriptions = GetSortedSuscriptions(packSubscriptions, sortBy, startIndex, numOfSubs);

                // Status for all packs is fetched once and scanned per row; a pack with no entry
                // keeps status 0 and an empty message.
                ArrayList downloadStatusList = new ArrayList(UpdateManager.Instance.PackManager.GetStatus(null));
                for (int i = 0; i < sortedSubscriptions.Length; i++)
                {
                    // Only the first category id goes into the link, so a pack in several channels
                    // always links to its first one.
                    string urlPartString = Utils.MELSATIA_TOKEN + "/search#" + WebServer.WebServer.MELSATIA_TOKEN + "/topics?searcherid=" +
                                UrlUtility.DoubleEncode(sortedSubscriptions[i].Id) +
                                "&channelid=" + sortedSubscriptions[i].CategoryIds[0].ToString();
                    // A pack counts as offline only if it has been updated at least once and the
                    // store holds packages for it.
                    bool isOffline = (sortedSubscriptions[i].LastUpdatedTime != DateTime.MinValue) &&
                        (StoreManager.Instance.HasPackages(sortedSubscriptions[i].Id));
                    Subscription subscription = (Subscription)StoreManager.Instance.GetSubscription(sortedSubscriptions[i].Id);
                    // Ticks go into the image URL as "updated", so the URL changes after each
                    // update; "0" is used when the store no longer has the subscription.
                    string lastUpdatedTime = ((subscription != null) ? subscription.LastUpdatedTime.Ticks.ToString() : "0");
                    int downloadStatus = 0;
                    string message = "";
                    // Get the download status info from the download manager                
                    for (int j = 0; j < downloadStatusList.Count; j++)
                    {
                        Utils.UIStatusDetails uiStatusDetails = (Utils.UIStatusDetails)downloadStatusList[j];
                        // subscription comes from a second store lookup and can be null here; any
                        // exception empties the whole list in the catch below.
                        if (subscription.Id == uiStatusDetails.SubId)
                        {
                            downloadStatus = uiStatusDetails.Status;
                            message = uiStatusDetails.Message;
                            break;
                        }
                    }

                    nvWebpack = new NVWebpack(sortedSubscriptions[i].Id, WebServer.WebServer.MELSATIA_TOKEN + "/packimg?packid=" +
                        UrlUtility.DoubleEncode(sortedSubscriptions[i].Id) + "&updated=" + lastUpdatedTime, sortedSubscriptions[i].Name,
                        urlPartString, isOffline, downloadStatus, message, lastUpdatedTime);
                    nvWebpackCollection.Add(nvWebpack);
                }
            }
            catch(Exception e)
            {
                LOG.Error("Error getting webpack collection : ", e);
                // On any failure the page gets an empty list rather than a partial one.
                nvWebpackCollection.Clear();
            }
			return nvWebpackCollection;
		}

		/// <summary>
		/// Builds one tag link per site tag, each with count 1, sorted by tagSorterClass.
		/// </summary>
		internal ArrayList GetTagsForSite(string[] currSiteTags)
		{
			ArrayList tagColl = new ArrayList();
			for(int i=0;i < currSiteTags.Length; i++)
			{
				tagColl.Add(new NVTag(currSiteTags[i],Utils.MELSATIA_TOKEN + "/allwebsites?tag=" + UrlUtility.Encode(currSiteTags[i]),1));
			}
			
			IComparer objIComparer = new tagSorterClass();
			tagColl.Sort(objIComparer);

			return tagColl;

		}

		/// <summary>
		/// Gets ArrayList containing NVWebsites objects from available webpacks
		/// </summary>
		/// <param name="tagName">Tag to filter the sites by</param>
		/// <param name="sortBy">Subscription Comparison Filter</param>
		/// <param name="startIndex">Search Result Starting Index</param>
		/// <param name="numOfSubs">Number of Subscriptions to display/fetch on the current page</param>
		/// <returns>ArrayList containing NVWebsite objects</returns>
        internal ArrayList GetWebsiteCollection(string tagName,
            SubscriptionCompareField sortBy, int startIndex, int numOfSubs)
        {
            ArrayList nvWebsiteCollection = new ArrayList();
            try
            {
                NVWebsite nvWebsite = null;

                IStore deviceInfo = StoreManager.Instance.GetLocalStore();

                ArrayList packSubscriptions;
                // deviceInfo is not null-checked; with no local store the exception is caught and
                // an empty list is returned.
                packSubscriptions = new ArrayList(StoreManager.Instance.GetSiteSubscriptionByTag(deviceInfo.Id, tagName));

                Subscription[] sortedSubscriptions =
                    GetSortedSuscriptions(packSubscriptions, sortBy, startIndex, numOfSubs);

                ArrayList downloadStatusList = new ArrayList(UpdateManager.Instance.SiteManager.GetStatus(null)); 
                for (int i = 0; i < sortedSubscriptions.Length; i++)
                {
                    Site site = sortedSubscriptions[i] as Site;
                    if (site != null)
                    {
                        string nvWebsiteTags = (site.Tags != null) ? site.Tags : string.Empty;
                        // Tags is a plain string, so Contains is a substring test; the
                        // exact-element test below rejects partial matches such as "art" inside
                        // "party".
                        if (tagName == null || tagName.Trim() == string.Empty || nvWebsiteTags.Contains(tagName))
                        {
                            bool isOffline = (sortedSubscriptions[i].LastUpdatedTime != DateTime.MinValue) &&
                                (StoreManager.Instance.HasPackages(sortedSubscriptions[i].Id));
                            string[] packTags = site.GetTags();
                            // A null or blank tagName passes here as it does in the test above,
                            // so null and blank are handled the same.
                            if (tagName == null || tagName.Trim() == string.Empty || Utils.ContainsElement(packTags, tagName))
                            {
                                ArrayList tagListForSite = GetTagsForSite(packTags);
                                string partTagUrl = string.Empty;
                                
                                // Site links go through the rewrite handler by subscription id,
                                // not through search as packs do.
                                partTagUrl = "/melsatia/e29f1fe6/rewrite?type=site&subid=" + ((Subscription)site).Id;

                                Subscription subscription = (Subscription)StoreManager.Instance.GetSubscription(((Subscription)site).Id);
                                string lastUpdatedTime = ((subscription != null) ? subscription.LastUpdatedTime.Ticks.ToString() : "0");

                                int downloadStatus = 0;
                                string message = "";
                                // Get the download status info from the download manager                
                                for (int j = 0; j < downloadStatusList.Count; j++)
                                {
                                    if (((Utils.UIStatusDetails)downloadStatusList[j]).SubId == ((Subscription)site).Id)
                                    {
                                        downloadStatus = ((Utils.UIStatusDetails)downloadStatusList[j]).Status;
                                        message = ((Utils.UIStatusDetails)downloadStatusList[j]).Message;
                                        break;
                                    }
                                }

                                nvWebsite = new NVWebsite(((Subscription)site).Id, ((Subscription)site).Name,
                                    partTagUrl, ((Subscription)site).LastUpdatedTime, tagListForSite, isOffline, downloadStatus, message, lastUpdatedTime);
                                nvWebsiteCollection.Add(nvWebsite);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                LOG.Error("Error getting website collection : ", e);
                nvWebsiteCollection.Clear();
            }
            return nvWebsiteCollection;
        }

		/// <summary>
		/// Sorts the subscriptions based on the comparison parameter and gives only a subset of subscriptions
		/// </summary>
		/// <param name="subsList">The subscription list to be sorted</param>
		/// <param name="sortBy">The parameter to be compared</param>
		/// <param name="startIndex">Starting Index of the Subscription</param>
		/// <param name="numOfSubs">Number of Subscriptions</param>
		/// <returns>An array of Subscription Objects.</returns>
		internal Subscription[] GetSortedSuscriptions(ArrayList subsList, SubscriptionCompareField sortBy, int startIndex, int numOfSubs)
		{
			// Out-of-range or empty input returns an empty array so callers never index past the
			// end.
			if(startIndex < 0 || numOfSubs < 1 || subsList == null || subsList.Count <= startIndex)
			{
				return new Subscription[0];
			}

			ArrayList subsToDisplay = new ArrayList();

            try
            {
                Subscription[] subscriptions;

                // Convert the ArrayList to an array of subscription objects
                subscriptions =
                    (Subscription[])subsList.ToArray(typeof(Subscription));

                // Get an object for comparisons on subscriptions based on the 
                // comparison parameters
                SubscriptionCompareClass subsComparer =
                    new SubscriptionCompareClass(sortBy, SubscriptionCompareOrder.Ascending);

                // Sort the Subscriptions array
                Array.Sort(subscriptions, subsComparer);

                //Determine the subset of subscription objects to display. 

                if (startIndex + numOfSubs > subscriptions.Length)
                {
                    // Clamps the last page to the items that remain instead of throwing.
                    numOfSubs = subscriptions.Length - startIndex;
                }

                for (int i = startIndex; i < startIndex + numOfSubs; i++)
                {
                    // Null entries are dropped, so a page can hold fewer than numOfSubs items.
                    if (subscriptions[i] != null)
                    {
                        subsToDisplay.Add(subscriptions[i]);
                    }
                }
            }
            catch (Exception e)
            {
                LOG.Error("Error sorting subscriptions : ", e);
                subsToDisplay.Clear();
            }
            return (Subscription[])subsToDisplay.ToArray(typeof(Subscription));
		}

		/// <summary>
		/// Retrieves the collection of available tags for the intended categories
		/// The requirement for this function is to retreive all the tags available 
		/// to a user based on all the sites that he has in his device irrespective of categories
		/// We wont be getting categories for the sites in this case. Thus we are overriding this method
		/// and providing the desired behaviour.
		/// </summary>
		/// <returns>ArrayList containing the list of tags</returns>
        internal ArrayList GetAllSiteTags(string currentTag,out int currentTagRefCount)
        {
            ArrayList tagColl = new ArrayList();
            // Reset first so callers see 0 if an exception is thrown.
            currentTagRefCount = 0;
            try
            {
                IStore deviceInfo = StoreManager.Instance.GetLocalStore();

                // Maps tag text to the number of sites carrying it; a tag repeated in one site's
                // list is counted twice.
                Hashtable tags = new Hashtable();
                int tagCount = 0;
                Subscription[] subscriptions = StoreManager.Instance.GetSubscriptions(deviceInfo.Id,
                    Subscription.SubscriptionType.MySites);
                for (int i = 0; i < subscriptions.Length; i++)
                {
                    Site site = subscriptions[i] as Site;
                    if (site != null)
                    {
                        string[] stSiteTags = site.GetTags();
                        for (int j = 0; j < stSiteTags.Length; j++)
                        {
                            if (tags.Contains(stSiteTags[j]))
                            {
                                // tag already given
                                // add and increment the count
                                tagCount = (int)tags[stSiteTags[j]];
                                tags[stSiteTags[j]] = ++tagCount;
                            }
                            else
                            {
                                tags.Add(stSiteTags[j], 1);
                            }
                        }
                    }
                }

                if (currentTag == null || currentTag.Trim() == string.Empty)
                {
                    // A blank current tag means "all", so its count is the number of site
                    // subscriptions.
                    currentTagRefCount = subscriptions.Length;
                }

                foreach (string key in tags.Keys)
                {
                    tagColl.Add(new NVTag(key, Utils.MELSATIA_TOKEN + "/allwebsites?tag=" + UrlUtility.Encode(key), (int)tags[key]));
                    // Equal tag text is compared with case, so the count is only found on an exact
                    // match.
                    if (key == currentTag)
                    {
                        currentTagRefCount = (int)tags[key];
                    }
                }

            }
            catch (Exception e)
            {
                LOG.Error("Error getting all site tags: ", e);
                tagColl.Clear();
                // In case of failure just add the default
                tagColl.Add(new NVTag(rm.GetString("AllTag", Resource.Instance.CurrentCulture),
                    Utils.MELSATIA_TOKEN + "/allwebsites", 0));
                currentTagRefCount = 0;
            }

            // Sort the tags
            IComparer objIComparer = new tagSorterClass();
            tagColl.Sort(objIComparer);

            return tagColl;
        }

        /// <summary>
        /// Returns the "All" channel first, then every channel in use sorted by ChannelSorterClass,
        /// each with its subscription count; currentChannelSubs gets the count for currentChannel.
        /// </summary>
        internal ArrayList GetAllPackChannels(int currentChannel, ref int currentChannelSubs)
        {
            ArrayList channelColl = new ArrayList();
            ArrayList allButFirstChColl = new ArrayList();
            string strAll = rm.GetString("AllChannel", Resource.Instance.CurrentCulture);
            currentChannelSubs = 0;
            try
            {
                Hashtable channels = new Hashtable();
                int channelCount = 0;
                // Category 0 is used as "all categories"; its length is also the count shown on
                // the "All" entry.
                Subscription[] subscriptions = StoreManager.Instance.GetSubscriptionsByCategory(0);
                for (int i = 0; i < subscriptions.Length; i++)
                {
                    if (subscriptions[i] != null)
                    {
                        int[] cIds = subscriptions[i].CategoryIds;
                        for (int j = 0; j < cIds.Length; j++)
                        {
                            if (channels.Contains(cIds[j]))
                            {
                                // channel already given
                                // add and increment the count
                                channelCount = (int)channels[cIds[j]];
                                channels[cIds[j]] = ++channelCount;
                            }
                            else
                            {
                                // A subscription in several categories adds to each of them, so
                                // channel counts can sum to more than the "All" count.
                                channels.Add(cIds[j], 1);
                            }
                        }
                    }
                }

                // always add All channel and save its subscription count. 
                if (currentChannel == 0)
                {
                    currentChannelSubs = subscriptions.Length;
                }
                // "All" is added before sorting and kept out of the sorted list so it always stays
                // first.
                channelColl.Add(new NVChannel(0, strAll, Utils.MELSATIA_TOKEN + "/allwebpacks", subscriptions.Length));

                foreach (int key in channels.Keys)
                {
                    int channelsubs = (int)channels[key];
                    if (channelsubs >= 1)
                    {
                        string strChName = StoreManager.Instance.GetCategory(key);
                        allButFirstChColl.Add(new NVChannel(key, strChName.Trim(), Utils.MELSATIA_TOKEN
                            + "/allwebpacks?cat=" + key, channelsubs));
                        // Save the current ChannelName and Subscriptions count
                        if (key == currentChannel)
                        {
                            currentChannelSubs = channelsubs;
                        }
                    }
                }

                if (allButFirstChColl != null && allButFirstChColl.Count > 0)
                {
                    IComparer objIComparer = new ChannelSorterClass();
                    allButFirstChColl.Sort(objIComparer);
                    channelColl.AddRange(allButFirstChColl);
                }
            }
            catch (Exception e)
            {
                LOG.Error("Error getting all pack channels: ", e);
                channelColl.Clear();
                // In case of failure just add the default
                channelColl.Add(new NVChannel(0, strAll, Utils.MELSATIA_TOKEN + "/allwebpacks", 0));
                currentChannelSubs = 0;
            }

            return channelColl;
        }

        /// <summary>
        /// Retrieves an ArrayList containing NVPage objects for page navigation functionality
        /// </summary>
        /// <param name="subStartIndex">Starting Subscription Index of this Page</param>
        /// <param name="noOfSubscriptionsToDisplay">Number of Subcriptions that are being displayed on a page</param>
        /// <param name="subscriptionCount">Total Number of Subscriptions in the result</param>
        /// <param name="pagesToDisplay">Total Number of Pages to display links for in the collection</param>
        /// <param name="partialUrl">Partial URL to insert subscription starting index for a specific page navigation</param>
        /// <param name="currentPage">Stores the current page</param>
        /// <returns></returns>
        internal ArrayList GetPageCollection(int subStartIndex, int noOfSubscriptionsToDisplay,
					int subscriptionCount, int pagesToDisplay,
				    string partialUrl, ref int currentPage)
        {
            ArrayList nvPageCollection = new ArrayList();

            // Resource strings
            string url = string.Empty;
            string strFirst = rm.GetString("NVFirst_Link", Resource.Instance.CurrentCulture);
            string strPrev = rm.GetString("Prev_Link", Resource.Instance.CurrentCulture);
            string strNext = rm.GetString("Next_Link", Resource.Instance.CurrentCulture);
            string strLast = rm.GetString("NVLast_Link", Resource.Instance.CurrentCulture);

            currentPage = 0;
            try
            {
                // For example, 45 items at 10 per page gives 5 pages, and start index 20 gives
                // current page 2 (zero-based).
                int tatalPages = (int)Math.Ceiling((double)((double)subscriptionCount / (double)noOfSubscriptionsToDisplay));
                currentPage = (int)Math.Floor((double)((double)subStartIndex / (double)noOfSubscriptionsToDisplay));
                // For an even window the extra link falls after the current page, e.g. 5 pages
                // shown gives 2 before and 2 after, 4 gives 2 before and 1 after.
                int prePages = (int)Math.Floor((double)(pagesToDisplay / 2d));
                int postPages = (pagesToDisplay - 1) - prePages;
                int startPage = currentPage; // Initialise to avoid crash
                int endPage = currentPage; // Initialise to avoid crash

                bool currentIsEdge = false;
                // Set initial pages
                if (currentPage - prePages >= 0)
                {
                    startPage = currentPage - prePages;
                }
                else
                {
                    startPage = 0;
                    // Near the start the window is pinned to page 0 and filled to pagesToDisplay
                    // or to the page count if that is smaller.
                    endPage = (pagesToDisplay <= tatalPages) ? (pagesToDisplay - 1) : (tatalPages - 1);
                    currentIsEdge = true;
                }

                if (!currentIsEdge)
                {
                    // Set final pages
                    if (currentPage + postPages < tatalPages)
                    {
                        endPage = currentPage + postPages;
                    }
                    else
                    {
                        endPage = tatalPages - 1;
                        // Near the end the window is shifted back so it still shows pagesToDisplay
                        // pages when enough exist.
                        startPage = (pagesToDisplay <= tatalPages) ? (tatalPages - pagesToDisplay) : 0;
                    }
                }

                NVPage nvPage = null;

                // frist
                url = string.Format(partialUrl, 1);
                // First and Prev share this flag; both are disabled on page 0.
                bool isFirstHrefExists = (currentPage > 0);
                nvPage = new NVPage(strFirst, rm.GetString("FirstPageTitle", Resource.Instance.CurrentCulture),
                    url, isFirstHrefExists, false);
                nvPageCollection.Add(nvPage);

                // prev
                url = string.Format(partialUrl, (currentPage > 0) ? (((currentPage - 1) * noOfSubscriptionsToDisplay) + 1) : 1);
                nvPage = new NVPage(strPrev, rm.GetString("PrevPageTitle", Resource.Instance.CurrentCulture),
                    url, isFirstHrefExists, false);
                nvPageCollection.Add(nvPage);

                // x_
                for (int n = startPage; n <= endPage; n++)
                {
                    url = string.Format(partialUrl, (n * noOfSubscriptionsToDisplay) + 1);
                    nvPage = new NVPage(((n + 1)).ToString(), string.Empty, url,
                        true, (n == currentPage));
                    nvPageCollection.Add(nvPage);
                }

                // next
                url = string.Format(partialUrl, (((currentPage + 1) < tatalPages) ?
                    ((currentPage + 1) * noOfSubscriptionsToDisplay) + 1 : ((tatalPages - 1) * noOfSubscriptionsToDisplay) + 1));
                bool isNextHrefExists = ((currentPage + 1) < tatalPages);
                nvPage = new NVPage(strNext, rm.GetString("NextPageTitle", Resource.Instance.CurrentCulture), url,
                    isNextHrefExists, false);
                nvPageCollection.Add(nvPage);

                // last
                url = string.Format(partialUrl, ((tatalPages - 1) * noOfSubscriptionsToDisplay) + 1);
                nvPage = new NVPage(strLast, rm.GetString("LastPageTitle", Resource.Instance.CurrentCulture), url,
                    isNextHrefExists, false);
                nvPageCollection.Add(nvPage);


            }
            catch (Exception e)
            {
                LOG.Error("Error getting page collection for: " + partialUrl, e);
                nvPageCollection.Clear();
                currentPage = 0;

                url = string.Format(partialUrl, 1);
                nvPageCollection.Add(new NVPage(strFirst, rm.GetString("FirstPageTitle", Resource.Instance.CurrentCulture),
                    url, false, false));
                nvPageCollection.Add(new NVPage(strPrev, rm.GetString("PrevPageTitle", Resource.Instance.CurrentCulture),
                    url, false, false));
                nvPageCollection.Add(new NVPage("1", string.Empty, url, true, true));
                nvPageCollection.Add(new NVPage(strNext, rm.GetString("NextPageTitle", Resource.Instance.CurrentCulture),
                    url, false, false));
                nvPageCollection.Add(new NVPage(strLast, rm.GetString("LastPageTitle", Resource.Instance.CurrentCulture),
                    url, false, false));
            }
            return nvPageCollection;
        }
					
		
		/// <summary>
		/// Gets pack related information for a searcher.
		/// </summary>
		/// <param name="searcherID">Searcher ID of the pack</param>
		/// <returns>NVWebpack object</returns>
		internal NVWebpack GetPackInfo(string searcherID)
		{
			NVWebpack nvWebpack = null;
            CultureInfo cultureInfo = Resource.Instance.CurrentCulture;

			try
			{
				if(searcherID!=null)
				{
					Subscription subscription = StoreManager.Instance.GetSubscription(searcherID);
                    // subscription is not null-checked, so an unknown id is caught below and null
                    // is returned.
                    bool isOffline = (subscription.LastUpdatedTime != DateTime.MinValue) &&
                        (StoreManager.Instance.HasPackages(subscription.Id));
					string urlPartString        = Utils.MELSATIA_TOKEN + "/search#" + WebServer.WebServer.MELSATIA_TOKEN + "/topics?searcherid=" +
                        UrlUtility.DoubleEncode(subscription.Id) +
                        "&channelid=" + subscription.CategoryIds[0].ToString();
					string searcherDescription  = Utils.TruncateString(subscription.Description,200);
					string sizeUnit;
					string packSize             = LibraryUtilities.AdjustSize(subscription.Size, out sizeUnit);
                    string lastUpdatedTime = subscription.LastUpdatedTime.ToString("D", cultureInfo);
					nvWebpack = new NVWebpack(searcherID,WebServer.WebServer.MELSATIA_TOKEN + "/packimg?packid=" +
						UrlUtility.DoubleEncode(searcherID) + "&updated=" +
						((subscription != null) ? subscription.LastUpdatedTime.Ticks.ToString() : "0"), subscription.Name,
						(isOffline ? urlPartString : string.Empty),
						(isOffline ? lastUpdatedTime : string.Empty),
						searcherDescription,
						packSize, sizeUnit);

                    nvWebpack.ShareUrl = subscription.RegistryUrl + "/webpack-url?subs_id=" + subscription.Id;
				}
			}
			catch(Exception e)
			{
				LOG.Error("Error getting pack information for: " + searcherID, e);
			}

			return nvWebpack;
		}

		/// <summary>
		/// Determines if pack specific information and bread crumn navigations need to be built.
		/// </summary>
		/// <param name="searcherID">Searcher ID to check for</param>
		/// <param name="searchResultCount">Total Search Result Count to pass for</param>
		/// <returns>Boolean value to signify whether we are in a pack or not.</returns>
		internal bool IsPackInfoAvailable(string searcherID, int searchResultCount)
		{
			// "0" and "-1" stand for the all-webpacks and all-websites pages, which have no pack
			// info.
			if(searcherID==null || searcherID=="0" || searcherID=="-1" || Utils.IsSiteId(searcherID) || searchResultCount==0)
			{
				return false;
			}
			Melsatia.Subscriptions.Subscription subscription =
				Melsatia.Store.StoreManager.Instance.GetSubscription(searcherID);
			if(subscription!=null && subscription.Type==Melsatia.Subscriptions.Subscription.SubscriptionType.Subscription)
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// Breadcrumb that is only a browser-back link.
		/// </summary>
		internal string GetBackLinkForBreadCrumb()
		{
			string breadCrumb = NVUtils.MakeHyperlink("javascript:history.go(-1)",
				rm.GetString("NVBack", Resource.Instance.CurrentCulture));
			
			return breadCrumb;
		}

		/// <summary>
		/// Gets the bread crumb navigation depending on whether we have a search result or not.
		/// </summary>
		/// <param name="searcherID">Searcher ID to check for</param>
		/// <param name="searchResultCount">Total Search Result Count to pass for</param>
		/// <returns>String with bread crumb navigation</returns>
		internal string GetBreadCrumb(string searcherID, int searchResultCount)
		{
			string breadCrumb = string.Empty;
			try
			{
				// Without pack info the breadcrumb is only a back link; otherwise Home » All
				// webpacks » pack.
				if(!IsPackInfoAvailable(searcherID, searchResultCount))
				{
					breadCrumb = NVUtils.MakeHyperlink("javascript:history.go(-1)",
						rm.GetString("NVBack", Resource.Instance.CurrentCulture));
				}
				else
				{
					System.Text.StringBuilder builder = new System.Text.StringBuilder();

					Subscription subscription = StoreManager.Instance.GetSubscription(searcherID);

					builder.Append(NVUtils.MakeHyperlink(Utils.MELSATIA_TOKEN + "/searchhome",
						rm.GetString("NVMenu_Home", Resource.Instance.CurrentCulture)));
					builder.Append(" &raquo; ");
					builder.Append(NVUtils.MakeHyperlink(Utils.MELSATIA_TOKEN + "/allwebpacks",
						rm.GetString("NVAllWebpacks", Resource.Instance.CurrentCulture)));
					builder.Append(" &raquo; ");

					string strEncodedSubId      =   UrlUtility.DoubleEncode(searcherID);
					string strEncodedSubChannel =   subscription.CategoryIds[0].ToString();
					string  partialUrl          =   Utils.MELSATIA_TOKEN + "/search#" + WebServer.WebServer.MELSATIA_TOKEN + "/topics?searcherid=" + strEncodedSubId +
                        "&channelid=" + strEncodedSubChannel;
					
					builder.Append(NVUtils.MakeHyperlink(partialUrl, subscription.Name));

					breadCrumb = builder.ToString();
				}
			}
			catch(Exception e)
			{
				// On failure an empty string is returned, so no breadcrumb is shown.
				LOG.Error("Error getting breadcrumb for: " + searcherID, e);
			}

			return breadCrumb;
		}


		/// <summary>
		/// Gets the bread crumb navigation for the all webpacks and all websites pages.
		/// </summary>
		/// <param name="searcherID">Searcher ID to check for</param>
		/// <returns>String with bread crumb navigation</returns>
		internal string GetBreadCrumb(string searcherID)
		{
			string breadCrumb = string.Empty;
				System.Text.StringBuilder builder = new System.Text.StringBuilder();

				Subscription subscription = StoreManager.Instance.GetSubscription(searcherID);

				builder.Append(NVUtils.MakeHyperlink(WebServer.WebServer.MELSATIA_TOKEN + "/searchhome",
					rm.GetString("NVMenu_Home", Resource.Instance.CurrentCulture)));
				builder.Append(" &raquo; ");

			// Only "0" and "-1" add a last part; any other id leaves the trail ending at "Home »
			// ".
			if(searcherID=="0")
			{
				builder.Append(rm.GetString("NVAllWebpacks", Resource.Instance.CurrentCulture));
			}				
			else if(searcherID=="-1")
			{
				builder.Append(rm.GetString("NVAllWebsites", Resource.Instance.CurrentCulture));
			}
				breadCrumb = builder.ToString();

			return breadCrumb;
		}

		private static readonly ILog LOG = LogManager.GetLogger(typeof(NVContentHelper));		
	}
}
