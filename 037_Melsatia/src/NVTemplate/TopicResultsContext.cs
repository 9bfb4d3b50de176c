/*
 * Builds the template context for the results of one topic inside one pack. The constructor reads
 * the pack id (double-decoded), the first and second topic levels, a 1-based offset and a page
 * length from the query string. LoadContextState looks up the pack, runs its search through the
 * pack's UI handler and sends a tracking message. It then fills keys for the result rows, paging
 * links, breadcrumbs, pack info and sibling topics. Missing arguments, an unknown pack or an
 * exception during the search all end in AddNoTopicResultContext, and LoadContextState always
 * returns true.
 */
namespace Melsatia.NVTemplate
{
    using System;
    using System.Collections;
    using System.Text;

    using Melsatia.Globalization;
    using Melsatia.Utilities;
    using Melsatia.NVContextData;
    using SylaRio;
    using Melsatia.Store;
    using Melsatia.Subscriptions;
    using Melsatia.WebServer;
    using Melsatia.WebServer.Requests.Handler;

    using log4net;

    internal class TopicResultsContext : NVContextStateImpl
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(NVContentHelper));
        private INVContextState baseContextState = null;
        private Resource rm                      = Resource.Instance.GetResource();
        private NVContentHelper content          = null;
        private QueryString qs                   = null;
        private string queryTerm                 = null;
        private int offset                       = 0;
        private int len                          = 0;
        /// <summary>
        /// Paging session id, taken from the query's sid when present and otherwise from the search
        /// result.
        /// </summary>
        private int sessionId                    = 0;
        private string flt = null;
        private string slt = null;
        private string path = null;

        public TopicResultsContext(INVContextState ctxStateImpl, QueryString qs, string path) : base(ctxStateImpl.Context)
        {
            this.baseContextState = ctxStateImpl;
            this.content = new NVContentHelper();
            this.qs = qs;
            this.path = path;

            string queryTerms = this.qs[Utils.LUCENE_SEARCHERID];
            
            if (queryTerms != null)
            {
                this.queryTerm = UrlUtility.DoubleDecode(queryTerms);
            }

            this.flt = this.qs[Utils.LUCENE_FLT];
            this.slt = this.qs[Utils.LUCENE_SLT];
            // offset is 1-based (default 1), and len defaults to 10 results per page.
            this.offset = UIHelper.GetNumber(this.qs[Utils.LUCENE_OFFSET], 1);
            this.len = UIHelper.GetNumber(this.qs[Utils.LUCENE_LEN], 10);
        }

        public override bool LoadContextState()
        {
            if (this.baseContextState != null)
            {
                this.baseContextState.LoadContextState();
            }

            // Pack id, flt and slt are all required; the verbatim string passed below is two quote
            // marks, which takes the place of a pack name in the no-results heading.
            if (this.queryTerm == null || this.queryTerm == string.Empty || this.flt == null || this.slt == null)
            {
                LOG.Error("Invalid argumets for topic click");
                this.AddNoTopicResultContext(@"""""");
                return true;
            }

            Subscription sub = null;
            try
            {
                // Lookup exceptions are swallowed, so an unknown id and a throwing lookup both
                // take the sub == null branch.
                sub = StoreManager.Instance.GetSubscription(this.queryTerm);
            }
            catch
            {
            }

            if (sub == null)
            {
                LOG.Error("No pack found for: " + this.queryTerm);
                this.AddNoTopicResultContext(@"""""");
                return true;
            }

            try
            {
                // The pack's searchers are created before its UI handler is fetched and asked for
                // data; any exception from here on lands in the catch below, which logs it and
                // shows the no-results state for this pack.
                SubscriptionBUI.Instance.CreateSearchers(this.queryTerm, false);

                RooPackUIHandler packUIHandler = UIHandlerFactory.Instance.GetUIHandler(this.queryTerm) as RooPackUIHandler;

                SearchResult searchResult = packUIHandler.GetUIData(this.qs, this.path);

                SearchResultRH helper = new SearchResultRH();
                string title = helper.GetTopicString(packUIHandler, this.qs);
                string parentTopic = helper.GetParentTopic(packUIHandler, this.qs);
                string selectedTopic = UrlUtility.DoubleDecode(helper.GetTopicQuery(packUIHandler, this.qs));

                // Track this event.
                MessageImpl message = new MessageImpl("Melsatia.MiscTrackerEvent", Convert.ToInt32(MiscMessageType.TopicResultMsg));
                message.Description = "Topic result message";
                // The tracking state carries a UTC tick timestamp, the pack id and name, the topic
                // title, the total hits, both topic levels, the parent topic and the selected
                // topic.
                message.State = new TopicResultMsgState(DateTime.UtcNow.Ticks.ToString(),
                    this.queryTerm, sub.Name, title, searchResult.TotalResults.ToString(), this.flt, this.slt,
                    parentTopic, selectedTopic);

                MiscTrackerEventService.Instance.Send(message);


                // A sid in the query wins, so paging keeps the same session; otherwise the
                // search's own session id is used.
                this.sessionId = UIHelper.GetNumber(this.qs[Utils.LUCENE_SID], searchResult.sessionId);

                // Rows are ranked from the current offset, so ranks continue across pages.
                ArrayList searchResults = this.GetTopicResults(searchResult.luceneResults, searchResult.TotalResults, this.offset);

                string breadCrumb = this.content.GetBreadCrumb(this.queryTerm, searchResults.Count);
                this.nvContext.Put("BreadCrumb", breadCrumb);
                this.nvContext.Put("ShowBreadCrumb", true);
                
                string breadCrumbNew = this.GetMiniBreadCrumb(packUIHandler, sub);
                this.nvContext.Put("MiniBreadCrumb", breadCrumbNew);

                NVWebpack pinfo = this.content.GetPackInfo(this.queryTerm);
                this.nvContext.Put("PackInfo", pinfo);

                bool showPackInfo = this.content.IsPackInfoAvailable(this.queryTerm, searchResults.Count);
                this.nvContext.Put("ShowPackInfo", showPackInfo);

                ArrayList subTopicList = this.GetSubTopicList(packUIHandler, sub);
                this.nvContext.Put("SubTopicList", subTopicList);

                if (searchResults.Count > 0)
                {
                    string topicHeading = this.rm.GetString("TopicResultsTitle", Resource.Instance.CurrentCulture);
                    int pageNo = 0;                                     

                    // Page links repeat the session, both topic levels (escaped) and the pack id
                    // exactly as it arrived in the query, leaving {0} for the offset.
                    string fmt = Utils.MELSATIA_TOKEN + "/topicqr?sid=" + this.sessionId +
                    "&" + Utils.LUCENE_OFFSET + "={0}&flt=" + Uri.EscapeDataString(this.flt) + "&slt=" + Uri.EscapeDataString(this.slt) + "&" +
                    Utils.LUCENE_SEARCHERID + "=" + this.qs[Utils.LUCENE_SEARCHERID];
                    
                    // The 1-based offset is made 0-based for GetPageCollection, so offset 11
                    // becomes start index 10; pageNo comes back by reference.
                    ArrayList pcl = this.content.GetPageCollection(this.offset - 1, this.len, searchResult.TotalResults, 3, fmt, ref pageNo);
                    // With pageNo 1 and len 10 the first row is numbered 11, and 7 rows on the
                    // page make the last one 17.
                    int currentResultNo = (pageNo * this.len) + 1;
                    int endResultNo = currentResultNo + searchResults.Count - 1;

                    string truncatedTopic = NVUtils.GetAbbreviatedText(title, 50);
                    string truncatedPack = NVUtils.GetAbbreviatedText(sub.Name, 50);

                    string heading = string.Format(this.rm.GetString("TRPageCollectionTitle", Resource.Instance.CurrentCulture),
                                                   currentResultNo, endResultNo, searchResult.TotalResults, truncatedTopic, truncatedPack);

                    this.nvContext.Put("NVTopicResultsTitle", topicHeading);
                    this.nvContext.Put("SearchResults", searchResults);
                    this.nvContext.Put("NVPageCollectionTitle", heading);
                    this.nvContext.Put("PageCollection", pcl);
                    this.nvContext.Put("NVViewResult", this.rm.GetString("ViewResultTitle", Resource.Instance.CurrentCulture));
                }
                else
                {
                    // The search ran but returned no rows, so the no-results state is shown, named
                    // after the pack.
                    this.AddNoTopicResultContext(sub.Name);
                }
            }
            catch (Exception e)
            {
                LOG.Error("Could not get topic results for: " + sub.Name + ", Id: " + this.queryTerm, e);
                this.AddNoTopicResultContext(sub.Name);
            }

            // Reached on every path where the pack was found, including after an exception, so
            // these keys are always set for a known pack.
            this.nvContext.Put("NVSearchRadio_Webpacks", string.Format(this.rm.GetString("OnlyPack", Resource.Instance.CurrentCulture), sub.Name));
            this.nvContext.Put("NVSearcherId", this.queryTerm);
            this.nvContext.Put("CurrentHeaderMenu", this.rm.GetString("NVMenu_Home", Resource.Instance.CurrentCulture));
            return true;
        }

        /// <summary>
        /// Fills the no-results keys and an empty SearchResults list, so the template still has a
        /// list to iterate; packName is formatted into the page title.
        /// </summary>
        private void AddNoTopicResultContext(string packName)
        {
            string noTopicResultMessage = this.rm.GetString("NoTopicResultsFoundMessage1", Resource.Instance.CurrentCulture);
            this.nvContext.Put("NVNoTopicResultsMessage1", noTopicResultMessage);
            this.nvContext.Put("NVTopicResultsTitle", this.rm.GetString("NVNoTopicResultsTitle", Resource.Instance.CurrentCulture));

            string heading = string.Format(this.rm.GetString("TRNoTopicResultPageCollectionTitle", Resource.Instance.CurrentCulture), packName);
            this.nvContext.Put("NVPageCollectionTitle", heading);

            this.nvContext.Put("SearchResults", new ArrayList());
        }

        /// <summary>
        /// Wraps each Lucene result with the current topic levels, the pack id and a rank that
        /// starts at the given value and grows by one per row, so rank 11 with three results gives
        /// 11, 12 and 13; a total of zero returns an empty list whatever alResults holds.
        /// </summary>
        private ArrayList GetTopicResults(ArrayList alResults, int totalHits, int rank)
        {
            ArrayList searchResults = new ArrayList();

            if (totalHits > 0)
            {
                foreach (AccessLucene.Result res in alResults)
                {
                    searchResults.Add(new NVSearchResult(res.Title, res.Url, res.Excerpt, res.SummaryName,
                            res.Location, this.flt, this.slt, this.queryTerm, rank++));
                }
            }

            return searchResults;
        }

        /// <summary>
        /// Builds the trail shown above the results: a link to the pack's quick queries, then the
        /// first-level topic, then the second-level subtopic when it differs from the first. The
        /// first-level topic is a link only when a subtopic follows it, and the last entry is plain
        /// text. The pack id is double-encoded, and the channel is the pack's first category, so
        /// the pack needs at least one category id.
        /// </summary>
        private string GetMiniBreadCrumb(RooPackUIHandler packHandler, Subscription sub)
        {
            StringBuilder miniBreadCrumb = new StringBuilder();

            string encodedId = UrlUtility.DoubleEncode(sub.Id);
            string channelId = sub.CategoryIds[0].ToString();

            string url = Utils.MELSATIA_TOKEN + "/search#" + WebServer.MELSATIA_TOKEN + "/topics?"
                        + Utils.LUCENE_SEARCHERID + "=" + encodedId + "&" + Utils.LUCENE_CHANNELID + "=" + channelId;

            miniBreadCrumb.Append(NVUtils.MakeHyperlink(url, this.rm.GetString("QuickQueries", Resource.Instance.CurrentCulture)));

            if (packHandler != null)
            {
                // Passing flt for both levels asks the handler for the first-level topic's display
                // text.
                string topic = packHandler.GetDisplayString(sub.Id, this.flt, this.flt);

                url = Utils.MELSATIA_TOKEN + "/search#/toptopics?" + Utils.LUCENE_FLT + "=" + Uri.EscapeDataString(this.flt) + "&" + Utils.LUCENE_SLT + "=" + Uri.EscapeDataString(this.flt) + "&level=1"
                    + "&topic=" + UrlUtility.DoubleEncode(topic) + "&" + Utils.LUCENE_SEARCHERID + "=" + encodedId + "&" + Utils.LUCENE_CHANNELID + "=" + channelId;

                miniBreadCrumb.Append(" &raquo; " + ((this.flt != this.slt) ? NVUtils.MakeHyperlink(url, topic) : topic));

                if (this.flt != this.slt)
                {
                    string subtopic = packHandler.GetDisplayString(sub.Id, this.flt, this.slt);
                
                    url = Utils.MELSATIA_TOKEN + "/search#/toptopics?" + Utils.LUCENE_FLT + "=" + Uri.EscapeDataString(this.flt) + "&" + Utils.LUCENE_SLT + "=" + Uri.EscapeDataString(this.slt) + "&level=2"
                        + "&topic=" + UrlUtility.DoubleEncode(topic) + "&" + Utils.LUCENE_SUBTOPIC + "=" + UrlUtility.DoubleEncode(subtopic) + "&"
                        + Utils.LUCENE_SEARCHERID + "=" + encodedId + "&" + Utils.LUCENE_CHANNELID + "=" + channelId;

                    miniBreadCrumb.Append(" &raquo; " + subtopic);
                }
            }

            return miniBreadCrumb.ToString();
        }

        /// <summary>
        /// Lists the topics shown beside the results. When the current first-level topic has
        /// subtopics, each one other than the topic itself becomes a level-2 link whose slt is the
        /// hash code of its text, marked selected when that hash equals the current slt. Otherwise
        /// the pack's ordered top topics become level-1 links keyed by their text's hash and
        /// selected against flt.
        /// </summary>
        private ArrayList GetSubTopicList(RooPackUIHandler packHandler, Subscription sub)
        {
            ArrayList topicList = new ArrayList();

            string encodedId = UrlUtility.DoubleEncode(sub.Id);
            string channelId = sub.CategoryIds[0].ToString();
            string topic = packHandler.GetDisplayString(sub.Id, this.flt, this.flt);

            if (packHandler != null)
            {
                ArrayList subTopics = packHandler.GetSubTopicList(encodedId, flt);

                if (subTopics != null && subTopics.Count > 0)
                {
                    foreach (string topicText in subTopics)
                    {
                        if (topicText != topic)
                        {
                            // The link's level value is the string's hash code, and selection
                            // compares its decimal text with slt, so both sides must come from
                            // hashing the same topic text.
                            int level = topicText.GetHashCode();
                            string url2 = packHandler.GetDisplayString(sub.Id, this.flt, level.ToString());

                            string url = Utils.MELSATIA_TOKEN + "/search#/toptopics?" + Utils.LUCENE_FLT + "=" + Uri.EscapeDataString(this.flt) +
                                "&" + Utils.LUCENE_SLT + "=" + level + "&level=2&topic=" + UrlUtility.DoubleEncode(topic) +
                                 "&" + Utils.LUCENE_SUBTOPIC + "=" + UrlUtility.DoubleEncode(url2) + "&" + Utils.LUCENE_SEARCHERID + "=" + encodedId +
                                 "&" + Utils.LUCENE_CHANNELID + "=" + channelId;

                            bool selected = level.ToString() == this.slt;
                            topicList.Add(new NVTopic(topicText, url, selected));
                        }
                    }
                }
                else
                {
                    //get the top topics
                    ArrayList topTopics = packHandler.GetOrderedTopics(encodedId);
                    Hashtable tlist = packHandler.GetTopics(encodedId);

                    foreach (string topicText in topTopics)
                    {
                        int l = topicText.GetHashCode();

                        string url = Utils.MELSATIA_TOKEN + "/search#/toptopics?" + Utils.LUCENE_FLT + "=" + l +
                            "&" + Utils.LUCENE_SLT + "=" + l + "&level=1&topic=" + UrlUtility.DoubleEncode(topicText) + "&" +
                               Utils.LUCENE_SEARCHERID + "=" + encodedId + "&" + Utils.LUCENE_CHANNELID + "=" + channelId;

                        bool selected = l.ToString() == this.flt;
                        topicList.Add(new NVTopic(topicText, url, selected));
                    }
                }
            }

            return topicList;
        }
    }
}
