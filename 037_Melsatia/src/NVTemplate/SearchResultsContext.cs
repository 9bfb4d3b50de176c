/*
 * Builds the template values for the search results page. The constructor cleans the query by
 * double URL-decoding it, removing CR and LF, and trimming it. It then resolves or creates a
 * server session and reads the paging values, which fall back to offset 1 and 10 results.
 * LoadContextState loads the wrapped context first. An empty query only gets the no-result strings
 * and an empty list. Otherwise it fetches a page of results through a helper cached in the session
 * under "NVGSR", sends a query tracking message, and adds results, paging links, titles and pack
 * details to nvContext. The searcher id sets the scope: null means all content, "0" web packs,
 * "-1" web sites, and any other value one subscription.
 */
using System;
using System.Collections;

using Melsatia.Utilities;
using Melsatia.WebServer;
using Melsatia.NVDataConnector;
using Melsatia.NVContextData;
using SylaRio;
using Melsatia.Subscriptions;
using Melsatia.Globalization;
using log4net;

namespace Melsatia.NVTemplate
{
	// The class, not the namespace Melsatia.SessionManager of the update-server session.
	using SessionManager = Melsatia.WebServer.SessionManager;

	/// <summary>
	/// Context state that wraps another INVContextState and adds search values on top of it. Its
	/// fields are all set in the constructor, and LoadContextState depends on them, above all on
	/// session.
	/// </summary>
	class SearchResultsContext : NVContextStateImpl
	{
		/// <summary>
		/// The wrapped state. LoadContextState loads it before adding anything of its own, and
		/// skips it when it is null.
		/// </summary>
		private INVContextState baseContextState;
		private NVContentHelper content;
		
		/// <summary>
		/// Session that keeps the NVQueryResultHelper between requests, so later pages of the same
		/// search use the same helper.
		/// </summary>
		private SessionManager.Session session;
		/// <summary>
		/// Cleaned query text. It stays null when no query was passed, and LoadContextState treats
		/// null the same as an empty string.
		/// </summary>
		string queryText;
		/// <summary>
		/// One-based index of the first result wanted. It is shifted to zero-based only when it is
		/// passed to GetPageCollection.
		/// </summary>
		int offset;
		int noOfResults;
        /// <summary>
        /// ID of the session actually in use. It is reassigned from the resolved session, so the
        /// paging links carry that value.
        /// </summary>
        int sessionId;
        /// <summary>
        /// Scope of the search. Null means all content, "0" web packs, "-1" web sites, and anything
        /// else is a subscription id.
        /// </summary>
        string searcherId;
        string url;
        private Resource rm = Resource.Instance.GetResource();

        private static readonly ILog LOG = LogManager.GetLogger(typeof(NVContentHelper));

		public SearchResultsContext(INVContextState ctxStateImpl,string url,string query, string strOffset,string noOfResults,string sessionID,string searcherID) : base(ctxStateImpl.Context)
		{
			this.baseContextState = ctxStateImpl;			
			this.content = new NVContentHelper();
            this.url = url;
			queryText = query;
			if (queryText != null)
			{
                // Double decoding matches the UrlUtility.DoubleEncode used on txtSearch in the
                // back link, so the query survives the trip through paging links unchanged.
                queryText = UrlUtility.DoubleDecode(queryText);
				// Line breaks are removed before the trim. For example, "cats\r\n" becomes "cats".
				queryText = queryText.Replace("\n","");
				queryText = queryText.Replace("\r","");
				queryText = queryText.Trim();
			}
						
			if(sessionID!=null)
			{
				try
				{
					// A sid that does not parse as an integer is caught below and gets a new
					// session, so the request does not fail.
					sessionId = int.Parse(sessionID);
				}
				catch
				{					
					session = SessionManager.Instance.New();
					sessionId = session.ID ;
				}
			}
			else
			{
				session = SessionManager.Instance.New();
				sessionId = session.ID ;
			}
			// Both branches end here. The parsed or newly created id is looked up through the
			// session manager, and sessionId is then taken from the session it returns.
			session = SessionManager.Instance.GetSession(sessionId);
			sessionId = session.ID;
			// The second argument to UIHelper.GetNumber is the fallback value: 1 for the offset
			// and 10 for the page size.
			offset = UIHelper.GetNumber(strOffset,1);
			this.noOfResults = UIHelper.GetNumber(noOfResults,10);
            if (searcherID != null)
            {
                // When no searcher id is given, searcherId stays null, which selects the
                // all-content branch in LoadContextState.
                this.searcherId = UrlUtility.DoubleDecode(searcherID);
            }
            
		}		
		
		/// <summary>
		/// Returns true on every path. The order matters: the wrapped state loads first, then
		/// searchers are created, then the cached helper runs the query, and the tracking message
		/// is sent before the page values are built.
		/// </summary>
		public override bool LoadContextState()
		{			
			if (baseContextState!=null)
			{
				baseContextState.LoadContextState();
			}

            // Empty query: the literal text "" (two quote marks) is shown as the query, and an
            // empty list is published. No search is run, no tracking message is sent, and neither
            // the breadcrumb nor the paging values are set.
            if (this.queryText == null || this.queryText == string.Empty)
            {
                AddNoSearchResultContext(this.searcherId, "\"\"");

                 nvContext.Put("SearchResults", new System.Collections.ArrayList());
                 return true;
            }


			// Check for new webroo-in-webpack Ids, and subscribe to/create new searchers for them.
			SubscriptionBUI.Instance.CreateSearchers(this.searcherId, false);
		
			/*  Every connection is tagged with a specific "Session" (which is created/tracked on the server).
			 * There might not be a session (this is a first connection), but there is always a Session ID.
			 * The query result helper is kept in the session, so results can be served from it.
			*/
			NVQueryResultHelper resPg = session["NVGSR"] as NVQueryResultHelper;
			// The first search in a session creates the helper and stores it, and later requests
			// in the same session reuse it.
			if (resPg==null)
			{
					resPg = new NVQueryResultHelper();
					session["NVGSR"] = resPg;
			}

			int resultsRetrieved = 0;
			// resultsRetrieved comes back through ref as the total hit count. searchResults holds
			// only the current page. Both are used below for the title, the paging links and the
			// tracking message.
			ArrayList searchResults = resPg.GetSearchResults(queryText,this.searcherId,offset,noOfResults,ref resultsRetrieved);
			nvContext.Put("SearchResults",searchResults);

			

			// Tracking message for this query. Its description, type and state are filled in
			// below, and it is sent before the page values are built.
			MessageImpl msg = new MessageImpl("Melsatia.MiscTrackerEvent",(int)MiscMessageType.QueryMsg);
			Querytype qType = Querytype.All;
			string qInSubscription = string.Empty;
			string contextSearcherId = string.Empty;

		

			// Picks the scope label and the searcher id for the template. contextSearcherId stays
			// empty for an all-content search, so the template gets "" rather than null.
			if (searcherId == null) //In all content search
			{
				msg.Description = "Tracking all search query message";
				qType = Querytype.All;
				qInSubscription = rm.GetString("InAllContent", Resource.Instance.CurrentCulture);
			}
			else if(searcherId.Equals("0")) //In Web Packs search
			{
				msg.Description = "Tracking pack search query message";
                                
				qType = Querytype.Web;
				qInSubscription = rm.GetString("InWebPacks", Resource.Instance.CurrentCulture);
				contextSearcherId = searcherId;
			}
			else if(searcherId.Equals("-1")) //In Web Sites search
			{
				msg.Description = "Tracking site search query message";
				qType = Querytype.Site;
				qInSubscription = rm.GetString("InWebSites", Resource.Instance.CurrentCulture);
				contextSearcherId = searcherId;
			}
			else //In one of the web pack search
			{
				msg.Description = "Tracking topic search query message";
				qType = Querytype.Topic;
				contextSearcherId = searcherId;

				// If the subscription is not found, the radio label is not set and the scope label
				// stays empty. Pack info is still fetched and published.
				Subscription subscription = Melsatia.Store.StoreManager.Instance.GetSubscription(searcherId);

				if (subscription != null)
				{
					nvContext.Put("NVSearchRadio_Webpacks", 
						string.Format(rm.GetString("OnlyPack", Resource.Instance.CurrentCulture),subscription.Name));

					qInSubscription = string.Format(rm.GetString("WithinPack",Resource.Instance.CurrentCulture),subscription.Name);
				}
                NVWebpack packInfo = content.GetPackInfo(searcherId);
                nvContext.Put("PackInfo", packInfo);
			}

            // The message state holds a UTC tick timestamp as a string, the query type, the
            // request url and the total hit count.
            msg.State = new QueryMsgState(DateTime.UtcNow.Ticks.ToString(), qType, url, resultsRetrieved);

			MiscTrackerEventService.Instance.Send(msg);

			int pageNum = 0;

            string strBackLink;
				// Link template for the paging links. The literal {0} where the offset goes is
				// left for GetPageCollection, and the searcher id is appended only when it is not
				// blank.
				strBackLink = Melsatia.Utilities.Utils.MELSATIA_TOKEN 
					+ "/searchresult?sid=" + sessionId 
					+ "&offset={0}&txtSearch=" + UrlUtility.DoubleEncode(queryText)  
					+  ((searcherId != null  && (searcherId.Trim() != string.Empty)) ? "&searcherid=" + UrlUtility.DoubleEncode(searcherId)  : string.Empty);

			// offset-1 turns the one-based offset into a zero-based one. pageNum comes back
			// through ref as the zero-based page index used just below.
			ArrayList pageCollection =  content.GetPageCollection(offset-1,noOfResults,resultsRetrieved,3,strBackLink,ref pageNum);

			// Example: with pageNum 2, noOfResults 10 and 5 results on this page, start is 21 and
			// end is 25.
			int start = (pageNum*noOfResults) + 1;
			int end = start + searchResults.Count - 1;
			// The query is quote-escaped before it goes into the template.
			nvContext.Put("NVCurrentQuery",Melsatia.Utilities.Utils.EscapeQuoteCharaters(queryText));
			nvContext.Put("NVSearcherId", contextSearcherId);

            // Whether pack info is shown depends on both the searcher id and how many results this
            // page has.
            bool showPackInfo = content.IsPackInfoAvailable(searcherId, searchResults.Count);
            nvContext.Put("ShowPackInfo", showPackInfo);
			
			if(searchResults.Count>0)
			{
				nvContext.Put("NVSearchResultsTitle", rm.GetString("SearchResultsTitle", Resource.Instance.CurrentCulture));
				// The query and the scope label are both abbreviated with a limit argument of 50
				// before they go into the title.
				string truncatedText = NVUtils.GetAbbreviatedText(queryText,50);
                string truncatedSearchSource = NVUtils.GetAbbreviatedText(qInSubscription, 50);

				// Format arguments, in order: first and last result shown, total hits, abbreviated
				// query, abbreviated scope.
				string strTitle = string.Format(rm.GetString("SRPageCollectionTitle", Resource.Instance.CurrentCulture), 
					start,
					end, 
					resultsRetrieved, 
					truncatedText,
                    truncatedSearchSource);
				
				nvContext.Put("NVPageCollectionTitle",strTitle);
			}
			else
			{
                // A non-empty query with no hits also gets the no-result strings, and they replace
                // the titles the template would otherwise show.
                AddNoSearchResultContext(this.searcherId, this.queryText);
			}
			// Breadcrumb, page links and menu values are set on both the results path and the
			// no-results path.
			string backLink = content.GetBackLinkForBreadCrumb();
			nvContext.Put("BreadCrumb",backLink);
			nvContext.Put("ShowBreadCrumb",true);
			nvContext.Put("PageCollection",pageCollection);
            nvContext.Put("NVViewResult", rm.GetString("ViewResultTitle", Resource.Instance.CurrentCulture));
            nvContext.Put("CurrentHeaderMenu", rm.GetString("NVMenu_Home", Resource.Instance.CurrentCulture));
			return true;
		}

        /// <summary>
        /// Publishes the no-result messages and titles. It works out the scope label itself because
        /// the empty-query path calls it before LoadContextState has computed one. It sets
        /// NVSearchResultsTitle and NVPageCollectionTitle.
        /// </summary>
        private void AddNoSearchResultContext(string searcherId, string queryText)
        {
            string message = rm.GetString("NoResultsFoundMessage1", Resource.Instance.CurrentCulture);
            string message2 = rm.GetString("NoResultsFoundMessage2", Resource.Instance.CurrentCulture);
                    string message3 = rm.GetString("NoResultsFoundMessage3", Resource.Instance.CurrentCulture);
                    string message4_1 = rm.GetString("NoResultsFoundMessage4_1", Resource.Instance.CurrentCulture);
                    string message4_2 = rm.GetString("NoResultsFoundMessage4_2", Resource.Instance.CurrentCulture);
                    nvContext.Put("NVNoSearchResultsMessage1", message);
                    nvContext.Put("NVNoSearchResultsMessage2", message2);
                    nvContext.Put("NVNoSearchResultsMessage3", message3);
                    nvContext.Put("NVNoSearchResultsMessage4_1", message4_1);
                    nvContext.Put("NVNoSearchResultsMessage4_2", message4_2);
                    nvContext.Put("NVClose", rm.GetString("CloseWindow", Resource.Instance.CurrentCulture));
                    nvContext.Put("NVAddContentInfo", rm.GetString("AddContentInfo", Resource.Instance.CurrentCulture));
                    nvContext.Put("NVAddPacksInfo", rm.GetString("AddPacksInfo", Resource.Instance.CurrentCulture));
                    nvContext.Put("NVNoSitesMessage2", rm.GetString("NVNoSitesMessage2", Resource.Instance.CurrentCulture));
                    nvContext.Put("NVNoSitesMessage3", rm.GetString("NVNoSitesMessage3", Resource.Instance.CurrentCulture));
                    nvContext.Put("NVSearchResultsTitle", rm.GetString("NoSearchResultsTitle", Resource.Instance.CurrentCulture));
                    string qInSubscription = string.Empty;

                    // Uses the same scope mapping as LoadContextState. An unknown subscription
                    // leaves the label empty.
                    if (searcherId == null) //In all content search
                    {
                        qInSubscription = rm.GetString("InAllContent", Resource.Instance.CurrentCulture);
                    }
                    else if (searcherId.Equals("0")) //In Web Packs search
                    {
                        qInSubscription = rm.GetString("InWebPacks", Resource.Instance.CurrentCulture);
                    }
                    else if (searcherId.Equals("-1")) //In Web Sites search
                    {
                        qInSubscription = rm.GetString("InWebSites", Resource.Instance.CurrentCulture);
                    }
                    else
                    {
                        Subscription subscription = Melsatia.Store.StoreManager.Instance.GetSubscription(searcherId);
                        if (subscription != null)
                        {
                            qInSubscription = string.Format(rm.GetString("WithinPack", Resource.Instance.CurrentCulture), subscription.Name);
                        }
                    }
                    string truncatedText = NVUtils.GetAbbreviatedText(queryText, 50);
                    string truncatedSearchSource = NVUtils.GetAbbreviatedText(qInSubscription, 50);
                    // This title takes only the abbreviated query and the abbreviated scope label.
                    string resultsTitle = string.Format(rm.GetString("SRNoSearchResultPageCollectionTitle", Resource.Instance.CurrentCulture), truncatedText, truncatedSearchSource);
                    nvContext.Put("NVPageCollectionTitle", resultsTitle);
        }
		
}//end class SearchResultsContext 
}//end namespace NVTemplate
