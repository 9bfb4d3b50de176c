/*
 * Builds the browse pages for one subscription's content pack from the browseUI.xml file of its
 * newest package. The constructor parses that file once into ordered topic tables, and every later
 * request is answered from those tables. GetUIData sends "/topics" requests to the first, second
 * or third level page builders. It sends "/browseui" requests to a paged search or to an XML block
 * of more results. Topics travel in URLs only as the decimal string of their title's
 * GetHashCode(), in the flt and slt parameters. Each lookup method finds a title again by
 * comparing that string against every title in m_Topics.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Text;
using System.IO;
using System.Xml;

using Melsatia.Globalization;
using Melsatia.Settings;
using Melsatia.Log;
using Melsatia.Store;
using Melsatia.Utilities;
using Melsatia.Web;
using Store = Melsatia.Store;

namespace Melsatia.WebServer
{
    public class RooPackUIHandler : UIHandler
    {
        /// <summary>
        /// Maps each top-level topic title to a NameValueCollection from title to search string. A
        /// plain topic holds only itself, so its Count is 1. A main topic holds its own title first
        /// and then its subtopics.
        /// </summary>
        private Hashtable m_Topics;
        /// <summary>
        /// Top-level topic titles in the order they appear in the file, because the Hashtable in
        /// m_Topics keeps no order; the entry page and the third level page list topics in this
        /// order.
        /// </summary>
        private ArrayList m_OrderedTopics;
        private string m_subscriptionId;
        /// <summary>
        /// Maps each top-level title to an ArrayList of the names listed under it. A plain topic
        /// lists itself, and a main topic lists only its subtopics.
        /// </summary>
        private Hashtable m_OrderedSubTopics;
        /// <summary>
        /// Starts as the localized "EPHeader" resource and is replaced by the file's ep message
        /// when the channel element has one.
        /// </summary>
        private string m_epMessage = Resource.Instance.GetResource().GetString("EPHeader", Resource.Instance.CurrentCulture);
        /// <summary>
        /// Starts as MagicTxt.epRandStr, so IsEPRandom stays true unless the file's ep order
        /// element gives a different attribute value.
        /// </summary>
        private string m_epOrder = MagicTxt.epRandStr;
        private string m_channelName;

        /// <summary>
        /// DataPath of the newest package; it stays empty when the handler was built with no
        /// packages.
        /// </summary>
        private string latestPath = string.Empty;
        public string LatestPath { get { return latestPath; } }

        private Resource rm = Resource.Instance.GetResource();
        private readonly string MELSATIA_TOKEN = Utils.MELSATIA_TOKEN;

        public string EPMsg { get { return m_epMessage; } }
        public bool IsEPRandom() { return m_epOrder == MagicTxt.epRandStr; }

        /// <summary>
        /// All tables are created before any parsing, so with an empty package array or an
        /// unreadable file the handler still works and simply has no topics.
        /// </summary>
        public RooPackUIHandler(Package[] pkgs, string subsId)
        {
            m_subscriptionId = subsId;
            m_Topics = new Hashtable();
            m_OrderedTopics = new ArrayList();
            m_OrderedSubTopics = new Hashtable();

            SubscriptionBUI subsUI = SubscriptionBUI.Instance;
            subsUI.FillCategoryInfo();
            m_channelName = subsUI.GetChannelName(subsId);

            if( pkgs.Length > 0 )
            {
                // Picks the package with the greatest CreationTime. A later package with an equal
                // time does not replace an earlier one, so ties keep the first in array order.
                Package latest = pkgs[0];
                foreach( Package pkg in pkgs )
                {
                    if( pkg.CreationTime > latest.CreationTime )
                        latest = pkg;
                }
                latestPath = latest.DataPath;

                string buiPath = Path.Combine( latest.DataPath, "browseUI.xml" );
                makeTopics( buiPath );
            }
        }
        

        /// <summary>
        /// Parse the BUI metafile for the topics, ep message, and any configuration for browseUI display.
        /// </summary>
        /// <param name="buiPath"></param>
        private void makeTopics(string buiPath)
        {
            // With no file the topic tables stay empty, and GetTopicText then returns an empty
            // string.
            if (!File.Exists(buiPath))
                return;

            XmlDocument BUIDoc = new XmlDocument();
            XmlTextReader reader = null;
            try
            {
                // Only whitespace the document marks as significant is kept as nodes, so the child
                // loops below meet fewer non-element nodes.
                reader = new XmlTextReader(buiPath);
                reader.WhitespaceHandling = WhitespaceHandling.Significant;
                BUIDoc.Load(reader);
            }
            catch (Exception e)
            {
                // A file that fails to load is treated like a missing one: no topics, and the ep
                // message and ep order keep their defaults.
                return;
            }
            finally
            {
                reader.Close();
            }
            XmlElement root = BUIDoc.DocumentElement;
            
            try
            {
                // Only the first channel element is read, and only the first ep message and ep
                // order inside it. Any error here is swallowed, so topics are still parsed after a
                // bad channel section.
                XmlNodeList chElementlist = root.GetElementsByTagName(MagicTxt.chTag);
                if (chElementlist.Count > 0)
                {
                    XmlNodeList epMsgList = ((XmlElement)chElementlist[0]).GetElementsByTagName(MagicTxt.epmsgTag);
                    if (epMsgList.Count > 0)
                        m_epMessage = epMsgList[0].InnerText;
                    XmlNodeList epOrderList = ((XmlElement)chElementlist[0]).GetElementsByTagName(MagicTxt.epOrderTag);
                    if (epOrderList.Count > 0)
                        m_epOrder = ((XmlElement) epOrderList[0]).GetAttribute(MagicTxt.epOrderAttr);
                }
            }
            catch (Exception e) { }

            XmlNodeList topicOrLinkList = root.GetElementsByTagName(MagicTxt.topicTag);
            // Topics are read only when the document has exactly one topic container. Zero or
            // several of them leave the handler with no topics.
            if (topicOrLinkList.Count != 1)
                return;

            XmlElement topicElement = topicOrLinkList[0] as XmlElement;

            foreach (XmlNode node in ((XmlNode)topicElement).ChildNodes)
            {
                XmlElement topicOrLinkNode = node as XmlElement;
                if (topicOrLinkNode == null)
                    continue;
                // Only the two topic element names are used. Other elements and non-element nodes
                // among the container's children are skipped.
                if (((XmlNode)topicOrLinkNode).Name != MagicTxt.topicNodeTag && ((XmlNode)topicOrLinkNode).Name != MagicTxt.topicMainTag)
                    continue;

                string typename =
                    ((XmlNode) ((XmlNode) topicOrLinkNode).Attributes[MagicTxt.topicTitleAttr]).Value;
                // A repeated top-level title is ignored, so the first occurrence wins and
                // m_OrderedTopics never holds the same title twice.
                if (m_Topics.ContainsKey(typename))
                    continue;
                m_OrderedTopics.Add(typename);
                ArrayList subTopicNames = new ArrayList();
                m_OrderedSubTopics.Add(typename, subTopicNames);

                // A plain topic gets a one-entry collection. Its title is also its own subtopic,
                // which is why its links later carry the same hash as both flt and slt.
                if (((XmlNode) topicOrLinkNode).Name == MagicTxt.topicNodeTag)
                {
                    NameValueCollection nvc = new NameValueCollection(1);

                    nvc.Add(typename, ((XmlNode) ((XmlNode) topicOrLinkNode).Attributes[MagicTxt.topicSearchAttr]).Value);
                    m_Topics[typename] = nvc;
                    subTopicNames.Add(typename);
                }
                else if (((XmlNode) topicOrLinkNode).Name == MagicTxt.topicMainTag)
                {
                    // A main topic's collection starts with its own title and search string. Every
                    // element child follows it as a subtopic, whatever that child's element name.
                    NameValueCollection nvc = new NameValueCollection();

                    nvc.Add(typename, ((XmlNode) ((XmlNode) topicOrLinkNode).Attributes[MagicTxt.topicSearchAttr]).Value);
                    
                    foreach (XmlNode nodeChild in (XmlNode) topicOrLinkNode)
                    {
                        XmlElement subtopicOrLink = nodeChild as XmlElement;
                        if (subtopicOrLink == null)
                            continue;
                        string subtypename =
                            ((XmlNode) ((XmlNode) subtopicOrLink).Attributes[MagicTxt.topicTitleAttr]).Value;
                        // A subtopic whose title matches the main title or an earlier subtopic is
                        // skipped, so each key in the collection is unique.
                        if (nvc.Get(subtypename) != null)
                            continue;
                        nvc.Add(subtypename, ((XmlNode) ((XmlNode) subtopicOrLink).Attributes[MagicTxt.topicSearchAttr]).Value);
                        subTopicNames.Add(subtypename);
                    }
                    m_Topics[typename] = nvc;
                }
            }
        }

        #region --UIData-----------------------------------------
        /// <summary>
        /// UI handler based on the request path
        /// </summary>
        /// <returns>
        /// the html as a StringBuilder and the content type of the result
        /// </returns>
        public SearchResult GetUIData(QueryString qs, string path)
        {
            string searcherid = null;
            string subsId = null;

            SearchResult result = new SearchResult();
            Hashtable _responsevariables = new Hashtable();
            
            // Paths other than "/topics" and "/browseui" return the empty SearchResult created
            // above.
            switch (path)
            {
                case "/topics":
                   
                    searcherid = qs["searcherid"];
                    subsId = UrlUtility.DoubleDecode( searcherid );
                    string flt = qs["flt"];
                    string slt = qs["slt"];
                    int tmpTotalHits = 0;

                    // The parameters choose the page level: no flt gives the entry page, flt alone
                    // gives the second level, and flt with slt gives the third level. ContentType
                    // is left unset on this path.
                    if (flt == null)
                    {
                        result.HtmlResult = new StringBuilder(GetFirstLevelHtml(subsId));
                    }
                    else if (slt == null && flt != null)
                    {
                        // A flt that matches no topic makes GetSecondLevelHtml return null, and
                        // the StringBuilder then starts out empty.
                        result.HtmlResult = new StringBuilder(GetSecondLevelHtml(subsId, flt, ref tmpTotalHits));
                        result.TotalResults = tmpTotalHits;
                    }
                    else
                    {
                        result.HtmlResult = new StringBuilder(GetThirdLevelHtml(subsId, flt, slt, ref tmpTotalHits));
                        result.TotalResults = tmpTotalHits;
                    }
                    
                    
                    break;

                case "/browseui":
                    searcherid = qs["searcherid"];
                    string flt2 = qs["flt"];
                    string slt2 = qs["slt"];
                    // Without a topic, the pack's entry page, as /topics gives it.
                    if (searcherid != null && flt2 == null)
                    {
                        result.HtmlResult = new StringBuilder(GetFirstLevelHtml(UrlUtility.DoubleDecode(searcherid)));
                        result.ContentType = Connection.HTMLCONTENTTYPE;
                    }
                    // With searcherid, flt and slt all present, the topic's search string and
                    // display title are looked up once. Both the "main" and "showmore" branches
                    // use them. When both are given, the showmore result replaces the main page.
                    if (searcherid != null && flt2 != null && slt2 != null)
                    {
                        _responsevariables["searcherid"] = searcherid;
                        _responsevariables["flt"] = flt2;
                        _responsevariables["slt"] = slt2;
                        subsId = UrlUtility.DoubleDecode( searcherid );
                        string topic = GetTopicString(subsId, flt2, slt2);
                        string selDisplay = GetDisplayString(subsId, flt2, slt2);
                        GenerateSearchResult gsr = new GenerateSearchResult();

                        string offset = qs["offset"];
                        // The offset is the 1-based number of the first hit shown and defaults to
                        // 1. A non-numeric offset makes int.Parse throw.
                        int off = 1;
                        if (offset != null)
                            off = int.Parse(offset);
                        int current = off;

                        string tmp_main = qs["main"];
                        if (tmp_main != null)
                        {
                            // The search type is switched to browseui only for this call and then
                            // set back.
                            SearchType type = gsr.searchType;
                            gsr.searchType = SearchType.browseui;
                            result = gsr.DeviceGetSearchData( topic, off, subsId, flt2, slt2);
                            gsr.searchType = type;

                            result.HtmlResult.Replace(
                                SearchHtml.ReplaceSearchOptions,
                                SubscriptionBUI.Instance.searchOptionDisplay(searcherid, false));

                            // When there are no hits, the pagination text names the selected
                            // topic's display title instead of giving a range.
                            if (result.TotalResults <= 0)
                            {
                                result.HtmlResult.Replace(
                                    SearchResultHtml.ReplacePaginationText,
                                    String.Format(rm.GetString("noSRPaginationText", Resource.Instance.CurrentCulture), selDisplay));
                            }
                            else
                            {
                                int showsTill;
                                // Pages hold ten hits. With off = 11 and a next page, the text
                                // reads 11 to 20. On the last page the upper bound is the total,
                                // for example 21 to 23 when there are 23 hits.
                                if (result.Next)
                                    showsTill = off + 9;
                                else
                                    showsTill = result.TotalResults;

                                result.HtmlResult.Replace(
                                    SearchResultHtml.ReplacePaginationText,
                                    String.Format(rm.GetString("SRPaginationTitle", Resource.Instance.CurrentCulture),
                                    off.ToString(), showsTill.ToString(), result.TotalResults.ToString(), selDisplay));
                            }
                            result.ContentType = Connection.HTMLCONTENTTYPE;

                            if (result.Prev)
                            {
                                // The previous offset goes back ten and stops at 1: off = 21 gives
                                // 11, and off = 5 gives 1. The link itself uses browser history,
                                // not this offset.
                                current = off < 11 ? 1 : off - 10;
                                _responsevariables["offset"] = current.ToString();
                                _responsevariables["main"] = "1";
                                // generate "prev" link
                                result.HtmlResult = result.HtmlResult.Replace(SearchResultHtml.ReplacePrevString,
                                                    "<a href=\"javascript:history.go(-1)\"> &#171;" + rm.GetString("Prev_Link", Resource.Instance.CurrentCulture) + "</a>");
                            }
                            if (result.Next)
                            {
                                // The next offset is off + 10. When both links are made, this
                                // value overwrites the one set for the previous link, and
                                // MakeJavascriptUrl below sees it.
                                current = off + 10;
                                _responsevariables["offset"] = current.ToString();
                                _responsevariables["main"] = "1";
                                // generate Next link
                                result.HtmlResult = result.HtmlResult.Replace(SearchResultHtml.ReplaceNextString,
                                                    "<a href=\"" + MakeBUIUrl(_responsevariables) + "\">" + rm.GetString("Next_Link", Resource.Instance.CurrentCulture) + "&#187;</a>");
                            }

                            // The placeholder becomes a quoted script URL that asks for the
                            // "showmore" block. It carries the current variables except "main".
                            result.HtmlResult = result.HtmlResult.Replace("JAVASCRIPT_URL_HERE", MakeJavascriptUrl(_responsevariables, off));
                        }


                        string shMore = qs["showmore"];
                        // "showmore" returns the extra results as XML instead of a page. It can be
                        // combined with "main", and in that case it replaces the HTML result.
                        if (shMore != null)
                        {
                            int offsetInt = 0;
                            try
                            {
                                offsetInt = int.Parse(shMore);
                            }
                            catch
                            {
                                // A non-numeric showmore leaves the switch at once, so whatever
                                // result was already built is returned unchanged.
                                break;
                            }
                            SearchType type = gsr.searchType;
                            gsr.searchType = SearchType.browseui;
                            result = gsr.DeviceGetResultData(topic, offsetInt, subsId, flt2, slt2);
                            gsr.searchType = type;
                            result.ContentType = Connection.XMLCONTENTTYPE;
                        }

                    }
                    break;
            }
            return result;
        }


        /*---html gen entry function--*/
        private string MakeAbsoluteBUIUrl(Hashtable _responsevariables)
        {
            // Builds an absolute URL from the local host name, the configured port and the token
            // path. Keys and values are appended exactly as they are, in Hashtable order, which is
            // not insertion order.
            int port = MelsatiaSettings.Instance.Port;
            StringBuilder sb = new StringBuilder("http://" + Utils.GetLocalhost() + ":" + port + MELSATIA_TOKEN +"/browseui?", 256);
            bool isFirst = true;
            foreach (string key in _responsevariables.Keys)
            {
                if (!isFirst)
                    sb.Append('&');
                sb.Append(key).Append('=').Append(_responsevariables[key]);
                isFirst = false;
            }
            return sb.ToString();
        }

        private string MakeJavascriptUrl(Hashtable _responsevariables, int offset)
        {
            // The result is wrapped in single quotes so it can be pasted into script code. Keys
            // and values are escaped with JsStringEncode.
            StringBuilder sb = new StringBuilder("'" + MELSATIA_TOKEN +"/browseui?", 256);
            bool isFirst = true;
            foreach(string key in _responsevariables.Keys)
            {
                if (!isFirst)
                    sb.Append('&');
                // The "main" pair is left out, so the script URL returns only the data block. An
                // '&' is still added for its slot.
                if (String.Compare(key, "main", true) != 0)
                    sb.Append(JsStringEncode(key)).Append('=').Append(JsStringEncode(Convert.ToString(_responsevariables[key])));
                isFirst = false;
            }
            // "showmore" is off + 4. For example, off = 1 requests showmore=5.
            offset += 4;
            sb.Append("&showmore=" + offset.ToString() + "'");
            return sb.ToString();

        }
        private string MakeBUIUrl(Hashtable _responsevariables)
        {
            // This is a relative browse URL. Every key and value is attribute-encoded because the
            // result is placed inside an href; for example "a&b" becomes "a&amp;b".
            StringBuilder sb = new StringBuilder( MELSATIA_TOKEN+"/browseui?", 256);
            bool isFirst = true;
            foreach (string key in _responsevariables.Keys)
            {
                if (!isFirst)
                    sb.Append('&');
                sb.Append(HtmlAttributeEncode(key)).Append('=').Append(HtmlAttributeEncode(Convert.ToString(_responsevariables[key])));
                isFirst = false;
            }
            return sb.ToString();
        }

        private static string HtmlAttributeEncode(string value)
        {
            // Null becomes an empty string. The five characters that could end or break a quoted
            // attribute become entities, and every other character is copied unchanged.
            if (value == null)
                return string.Empty;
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

        private static string JsStringEncode(string value)
        {
            if (value == null)
                return string.Empty;
            StringBuilder sb = new StringBuilder(value.Length);
            foreach (char c in value)
            {
                // Control characters, quotes, backslash and the HTML-significant characters become
                // \x escapes of two hex digits. For example, '<' becomes "\x3c" and a tab becomes
                // "\x09", so the value cannot close a script string or a script block.
                if (c < 0x20 || c == '\\' || c == '\'' || c == '"' || c == '<' || c == '>' || c == '&')
                    sb.Append("\\x").Append(((int)c).ToString("x2"));
                else
                    sb.Append(c);
            }
            return sb.ToString();
        }
                
        /// <summary>
        /// generates the html entry page for the channel with the given subscription id.
        /// </summary>
        /// <param name="subsId"></param>
        protected string GetFirstLevelHtml(string subsId)
        {
            // Starts from the ep search page at offset 1. It then fills in the topic list and the
            // subscription's name as the header title.
            string htmlToReturn = new GenerateSearchResult().epGetSearchData(subsId, 1).HtmlResult.ToString();
            string topicsString = GetTopicText(subsId);
            htmlToReturn = htmlToReturn.Replace(BrowseUIHtml.TopicPopulate, topicsString);
            string subName = DeviceStoreManager.Instance.GetSubscriptionById(subsId).Name;
            htmlToReturn = htmlToReturn.Replace(BrowseUIHtml.ReplaceHeaderTitle, subName);
            
            return htmlToReturn;
        }

        

        /// <summary>
        /// Generates a list of topics
        /// </summary>
        protected string GetTopicText(string subsId)
        {
            // Returns an empty string when the file had no topics, so the entry page shows no
            // heading at all.
            if( m_OrderedTopics == null || m_OrderedTopics.Count == 0)
                return string.Empty;

            StringBuilder strHtml = new StringBuilder();
            string quickQueriesTitle = rm.GetString("QuickQueries", Resource.Instance.CurrentCulture);
            strHtml.Append( "<div class=\"heading\">" + quickQueriesTitle + "</div>" );
            foreach (string typename in m_OrderedTopics)
            {                
                NameValueCollection eachCate = m_Topics[typename] as NameValueCollection;
                // The subscription id is URL-encoded twice. GetUIData reverses this with
                // DoubleDecode.
                string encodedSubsId = UrlUtility.UrlEncode( UrlUtility.UrlEncode( subsId ) );

                strHtml.Append("<div class=\"cascade\">");
                // A main topic that has subtopics links to the second level with flt only. A plain
                // topic, or a main topic with none, links straight to the third level with slt
                // equal to flt.
                if (eachCate.Count > 1 )
                    strHtml.Append("<a href='" + MELSATIA_TOKEN + "/topics?searcherid=" + encodedSubsId + "&flt=" + typename.GetHashCode()+"'>" + typename + "</a> ");
                else
                    strHtml.Append("<a href='" + MELSATIA_TOKEN + "/topics?searcherid=" + encodedSubsId + "&flt=" + typename.GetHashCode()+"&slt="+ typename.GetHashCode() +"'>" + 
                        typename + "</a> ");
                strHtml.Append("</div>");
            }

            return strHtml.ToString(); ;
        }

        /// <summary>
        /// This is the page when someone clicks the first level topic.
        /// </summary>
        /// <param name="subsId"></param>
        /// <param name="flt"></param>
        protected string GetSecondLevelHtml(string subsId, string flt, ref int totalHits)
        {
            StringBuilder strHtml = new StringBuilder(BrowseUIHtml.strHtml);

            NameValueCollection nvs = null;
            ArrayList models = null;
            string selecTopic = string.Empty;
            // Finds the topic whose title hash, as a decimal string, equals flt. If several titles
            // matched, the Hashtable's order would decide which one is used.
            foreach (string typename in m_Topics.Keys)
            {
                int hashcode = typename.GetHashCode();
                if (hashcode.ToString() == flt)
                {
                    nvs = m_Topics[typename] as NameValueCollection;
                    models = m_OrderedSubTopics[typename] as ArrayList;
                    selecTopic = typename;
                    break;
                }
            }
            // An unknown flt gives null instead of a page.
            if (nvs == null)
                return null;

            string quickQueriesTitle = rm.GetString("QuickQueries", Resource.Instance.CurrentCulture);
            string link = MELSATIA_TOKEN + "/topics?searcherid=" +
                        UrlUtility.DoubleEncode( subsId );
            string topicTitle = "<div class=\"heading\"><a href=\"" + link + "\">" + quickQueriesTitle + "</a> &gt; " + selecTopic + "</div>";

            strHtml = strHtml.Replace(BrowseUIHtml.ReplaceQuickQueriesTitle, topicTitle);
            StringBuilder sb = new StringBuilder();
            foreach (string typename in models)
            {
                sb.Append("<div class=\"cascade\">");
                int hashcode = typename.GetHashCode();
                // A name whose hash equals flt is not linked, though its empty cascade div is
                // still written. This applies to a plain topic, whose list holds only itself.
                if (hashcode.ToString() != flt)
                {
                    string encodedSubsId = UrlUtility.UrlEncode( UrlUtility.UrlEncode( subsId ) );
                    sb.Append("<a href='" + MELSATIA_TOKEN + "/topics?searcherid=" + encodedSubsId + "&flt=" + flt + "&slt=" + typename.GetHashCode() + "'>" + typename + "</a> ");
                }
                sb.Append("</div>");
            }
            strHtml = strHtml.Replace(BrowseUIHtml.TopicPopulate, sb.ToString());

            // Passing flt as slt makes GetTopicString return the topic's own search string, so the
            // top results are for the whole topic. totalHits receives the hit count.
            strHtml = strHtml.Replace(BrowseUIHtml.ReplaceEditorPick, TopResult(subsId, flt, flt, selecTopic, ref totalHits));

            string subName = DeviceStoreManager.Instance.GetSubscriptionById(subsId).Name;
            strHtml = strHtml.Replace(BrowseUIHtml.ReplaceHeaderTitle, subName);

            return strHtml.ToString();
        }

        /// <summary>
        /// Provides the top 5 most relevant search results for a particular category/topics.
        /// </summary>
        protected string TopResult(string subsId, string flt, string slt, string selDisplay, ref int resCount)
        {
            StringBuilder strHtml = new StringBuilder(string.Empty);
            Search search = new Search();
            int totalHits = 0;
            string TopicToSearch = GetTopicString(subsId, flt, slt);
            // Asks for the first results with the arguments 1 and 5. totalHits comes back by
            // reference, and both -1 and 0 mean there is nothing to show.
            ArrayList results = search.GetTopicResults(subsId, TopicToSearch, 1, 5, ref totalHits);
            resCount = totalHits;

            if (totalHits != -1 && totalHits != 0)
            {
                int rank = 1; //to indicated subsequent ranking of editor pics (mini serach) in search reporting.
                string topResultsFor = rm.GetString("TopResultsFor", Resource.Instance.CurrentCulture);
                strHtml.Append("<div class=\"miniheading\">" + topResultsFor + " <span class=\"shighlight\">" + selDisplay + "</span></div>");
    
                int length = results.Count;
                for (int i = 0; i < length; i++)
                {
                    AccessLucene.Result entity = (AccessLucene.Result)results[i];
                    // ----generate the URL-------
                    StringBuilder sbSiteUrl = new StringBuilder("", 128);
                    // Each link carries the summary name with the chunk location, a rank that runs
                    // from 1, and the double-encoded source URL, followed by the subscription and
                    // topic hashes.
                    StringBuilder name = new StringBuilder(entity.SummaryName).Append("&chunkid=").Append(entity.Location).Append("&rank=").Append(rank++).Append("&url=").Append(UrlUtility.DoubleEncode(entity.Url));
                    // Double backslashes are replaced before single ones, so "a\\b" and "a\b" both
                    // become "a/b". The replacement runs over the whole built name, including the
                    // encoded URL.
                    name = name.Replace("\\\\", "/");
                    name = name.Replace("\\", "/");
                    sbSiteUrl.Append("http://" + Utils.GetLocalhost() + ":").Append(MelsatiaSettings.Instance.Port).Append(MELSATIA_TOKEN+"/page?name=").Append(name).Append("&searcherid=").Append(subsId).Append("&flt=" + flt + "&slt=" + slt);

                    // Only the href is attribute-encoded. The title and excerpt are inserted as
                    // they come from the search.
                    strHtml.Append("<div class=\"resultSite\"><a href=\"").Append(HtmlAttributeEncode(sbSiteUrl.ToString())).Append("\">").Append(entity.Title).Append("</a>");
                    strHtml.Append("<br />").Append(entity.Excerpt).Append("</div>");
                }

                // A "see more" link appears only when the total is larger than the number of
                // results listed. It opens the paged browseui view with main=1.
                if (totalHits > length)
                {
                    string encodedSubsId = UrlUtility.UrlEncode( UrlUtility.UrlEncode( subsId ) );
                    string seeMore = "<div class=\"more\"><a href=\"#\" onclick=\"document.location.href='" + MELSATIA_TOKEN +"/browseui?main=1&searcherid=" + encodedSubsId +
                            "&flt=" + JsStringEncode(flt) + "&slt=" + JsStringEncode(slt) + "'\">" +
                            rm.GetString("seeMore", Resource.Instance.CurrentCulture) +
                            " &#187; </a></div>";

                    strHtml.Append(seeMore);
                }
            }
            return strHtml.ToString();
        }
        /// <summary>
        /// This is the page when someone clicks the second level topic.
        /// Contain a list topic after the selection and showing results
        /// </summary>
        /// <param name="subsId"></param>
        /// <param name="flt"></param>
        /// <param name="slt"></param>
        protected string GetThirdLevelHtml(string subsId, string flt, string slt, ref int totalHits)
        {
            StringBuilder strHtml = new StringBuilder(BrowseUIHtml.strHtml);
            NameValueCollection nvs = null;
            string selecTopic = string.Empty;
            string selecSubTopic = string.Empty;
            // Finds the selected top-level topic by its flt hash. Its collection gives the sibling
            // subtopics below.
            foreach (string key in m_Topics.Keys)
            {                
                int hashcode = key.GetHashCode();
                if (hashcode.ToString() == flt)
                {
                    nvs = m_Topics[key] as NameValueCollection;
                    selecTopic = key;
                    break;
                }
            }
            StringBuilder sb = new StringBuilder();
            // flt and slt differ when a subtopic is chosen: its siblings are listed, the chosen
            // one as plain text. When they are equal, the whole top-level list is shown again with
            // the current plain topic unlinked.
            if (flt != slt)
            {
                // Enumerating a NameValueCollection yields its keys, so this walks the main title
                // and the subtopics in insertion order. The main title is skipped by the hash
                // test.
                foreach (string key in nvs)
                {
                    int hashcode = key.GetHashCode();
                    if (hashcode.ToString() != flt)
                    {
                        sb.Append("<div class=\"cascade\">");
                        string encodedSubsId = UrlUtility.UrlEncode( UrlUtility.UrlEncode( subsId ) );
                        hashcode = key.GetHashCode();
                        if (hashcode.ToString() == slt)
                        {
                            selecSubTopic = key;
                            sb.Append(key);
                        }
                        else
                        {
                            sb.Append("<a href='" + MELSATIA_TOKEN +"/topics?searcherid=" + encodedSubsId + "&flt=" + flt + "&slt=" + key.GetHashCode() + "'>" + key + "</a> ");
                        }
                        sb.Append("</div>");
                    }
                }
            }
            else
            {
                foreach (string key in m_OrderedTopics)
                {
                    NameValueCollection eachCate = m_Topics[key] as NameValueCollection;
                    string encodedSubsId = UrlUtility.UrlEncode( UrlUtility.UrlEncode( subsId ) );

                    sb.Append("<div class=\"cascade\">");
                    // A main topic is always linked to its second level, even when it is the
                    // current flt. Only a plain topic can be shown unlinked here.
                    if (eachCate.Count > 1)
                        sb.Append("<a href='" + MELSATIA_TOKEN +"/topics?searcherid=" + encodedSubsId + "&flt=" + key.GetHashCode() + "'>" + key + "</a> ");
                    else
                    {
                        int hashcode = key.GetHashCode();
                        if (hashcode.ToString() == flt)
                            sb.Append(key);
                        else
                        {
                            sb.Append("<a href='" + MELSATIA_TOKEN +"/topics?searcherid=" + encodedSubsId + "&flt=" + key.GetHashCode() + "&slt=" + key.GetHashCode() + "'>" +
                                key + "</a> ");
                        }
                    }

                    sb.Append("</div>");
                }
            }
            strHtml = strHtml.Replace(BrowseUIHtml.TopicPopulate, sb.ToString());

            string quickQueriesTitle = rm.GetString("QuickQueries", Resource.Instance.CurrentCulture);
            string link = MELSATIA_TOKEN +"/topics?searcherid=" +
                        UrlUtility.DoubleEncode( subsId );
            sb = new StringBuilder();
            sb.Append("<div class=\"heading\"><a href=\"" + link + "\">" + quickQueriesTitle + "</a> &gt; ");
            string linkTopic = MELSATIA_TOKEN +"/topics?searcherid=" +
                       UrlUtility.UrlEncode( UrlUtility.UrlEncode( subsId ) ) + "&flt=" + flt;
            // The breadcrumb reads Quick Queries > topic > subtopic when a subtopic is chosen, and
            // Quick Queries > topic otherwise.
            if (flt != slt)
                sb.Append("<a href=" + linkTopic + ">" + selecTopic + "</a> &gt; " + selecSubTopic);
            else
            {
                sb.Append(selecTopic);
                // With no separate subtopic, the top results are headed by the topic's own title.
                selecSubTopic = selecTopic;
            }
            sb.Append("</div>");

            strHtml = strHtml.Replace(BrowseUIHtml.ReplaceQuickQueriesTitle, sb.ToString());

            string subName = DeviceStoreManager.Instance.GetSubscriptionById(subsId).Name;
            strHtml = strHtml.Replace(BrowseUIHtml.ReplaceHeaderTitle, subName);

            strHtml = strHtml.Replace(BrowseUIHtml.ReplaceEditorPick, TopResult(subsId, flt, slt, selecSubTopic, ref totalHits));

            return strHtml.ToString();
        }

        /// <summary>
        /// Returns the parent topic name associated with flt
        /// </summary>
        /// <param name="flt"></param>
        public string GetParentTopicString(string subId, string flt)
        {
            // Returns the top-level title whose hash string equals flt, or null when none matches.
            Hashtable models = m_Topics;
            foreach (string typename in models.Keys)
            {
                if (typename.GetHashCode().ToString() == flt)
                    return (string)typename;
            }
            return null;
        }
        public string GetTopicString(string subId, string flt, string slt)
        {
            Hashtable models = m_Topics;
            string strToReturn = null;
            // Returns the search string stored under the slt key within the topic matching flt. It
            // returns null when either hash does not match. When slt equals flt, the topic's own
            // search string is returned.
            foreach (string typename in models.Keys)
            {
                if (typename.GetHashCode().ToString() == flt)
                {
                    NameValueCollection eachCate = models[typename] as NameValueCollection;
                    string[] keys = eachCate.AllKeys;
                    foreach (string key in keys)
                    {
                        if (key.GetHashCode().ToString() == slt)
                        {
                            strToReturn = eachCate[key];
                            break;
                        }
                    }
                    break;
                }
            }
            return strToReturn;
        }
       

        public string GetDisplayString(string subId, string flt, string slt)
        {
            Hashtable models = m_Topics;
            // Returns the title whose hash equals slt within the matching topic, for display in
            // pagination text. It returns an empty string instead of null when nothing matches.
            foreach (string typename in models.Keys)
            {
                int hashcode = typename.GetHashCode();
                if (hashcode.ToString() == flt)
                {
                    NameValueCollection eachCate = models[typename]as NameValueCollection; ;
                    string[] keys = eachCate.AllKeys;
                    foreach (string key in keys)
                    {
                        hashcode = key.GetHashCode();
                        if (hashcode.ToString() == slt)
                        {
                            return (string)key;
                        }
                    }
                }
            }
            return string.Empty;
        }

        protected string GetTopicResult() { return string.Empty; }
        protected string GetEditorPics() { return string.Empty; }
        #endregion
    }
}
