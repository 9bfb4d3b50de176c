/*
 * Handles the /searchresult, /browseui and /topics requests. Process reads the query string and
 * builds a SearchResult holding an HTML or XML body, and SendResponse later writes that body, or a
 * redirect, to the connection. For searches, the text is decoded and trimmed and searchers are
 * created for the requested id. The result is either a full page with pagination and previous/next
 * links or a shorter XML result set. Browse and topic pages come from the UI handler chosen for
 * the searcher id, and several branches send a tracking message. Query values kept in
 * _responsevariables are reused to build follow-up links, and Clear resets all per-request state
 * between requests.
 */
using System;
using System.Collections;
using System.Text;

using Microsoft.Win32;

using SylaRio;
using Melsatia.Globalization;
using Melsatia.Monitor;
using Melsatia.Search;
using Melsatia.Store;
using Melsatia.Settings;
using Melsatia.SocketServer;
using Melsatia.Syncing;
using Melsatia.Utilities;
using Melsatia.WebServer;

using Timer = System.Threading.Timer;
namespace Melsatia.WebServer.Requests.Handler 
{
	/// <summary>
	/// Search results request handler
	/// </summary>
	public class SearchResultRH : IRequestHandler
	{
		/// <summary>
		/// Result of the current request; Process fills it and SendResponse reads its content type
		/// and body.
		/// </summary>
		private SearchResult sr;
		private HttpHeaders _hh;
		private string _requestType;
        private readonly string MELSATIA_TOKEN = WebServer.MELSATIA_TOKEN;

		/// <summary>
		/// Query values as received, before decoding, which the URL builders turn back into links;
		/// Hashtable enumeration order is unspecified, so parameter order in those links follows it
		/// rather than insertion order.
		/// </summary>
		private Hashtable _responsevariables = new Hashtable();
        private Melsatia.Globalization.Resource rm = Melsatia.Globalization.Resource.Instance.GetResource();
        /// <summary>
        /// A non-empty value makes SendResponse answer with a redirect to MELSATIA_TOKEN plus this
        /// path instead of the result body.
        /// </summary>
        private string redirectTo = string.Empty;

		public SearchResultRH()
		{
		}
        public void Clear()
        {
            _requestType = null;
            redirectTo = string.Empty;
            _hh = null;
            _responsevariables = new Hashtable();
            sr = null;
        }
		public bool Process(QueryString qs, HttpHeaders hh, string url, string path, string requestType)
		{
			_hh = hh;
			// Lowercased so the switch matches paths regardless of case; a null requestType would
			// throw here.
			_requestType = requestType.ToLower();
			
			// Created up front so an early break, or a path matching no case, still leaves a
			// non-null result for SendResponse.
			sr = new SearchResult();
			switch(_requestType) 
			{
				case "/searchresult":
				{
					string searchString;
					if ((searchString = qs["txtSearch"]) == null)
					{
						break;
					}
					// Stored undecoded so MakeUrl reproduces the value as the client sent it.
					_responsevariables["txtSearch"] = searchString;
					// After decoding, line breaks are removed and the text is trimmed, so input
					// made only of whitespace becomes empty and gets the no-search error page.
					searchString = UrlUtility.DoubleDecode(searchString);
					searchString = searchString.Replace("\n", "");
					searchString = searchString.Replace("\r", "");
					searchString = searchString.Trim();
					string searcheridParam = qs["searcherid"];
					string searcherid = null;
					if (searcheridParam != null)
					{
						searcherid = UrlUtility.DoubleDecode(searcheridParam);
					}
					string strAll = qs["all"];
					_responsevariables["all"] = strAll;
					if (searcheridParam != null)
					{
						_responsevariables["searcherid"] = searcheridParam;
					}
            
					if (searchString == string.Empty) 
					{
					    MelsatiaErrorRH err = new MelsatiaErrorRH();
						sr = new SearchResult();
						sr.HtmlResult = new StringBuilder(err.GetErrorPage(1, rm.GetString("noSearch", Resource.Instance.CurrentCulture)));
						sr.ContentType = Connection.HTMLCONTENTTYPE;
						return true;
					}
					SubscriptionBUI subscriptionBUI = SubscriptionBUI.Instance;
					// Searchers for the decoded id are created before any results are generated.
					subscriptionBUI.CreateSearchers(searcherid, false);
					
					GenerateSearchResult gsr = new GenerateSearchResult();
					string offset = qs["offset"];
					// The offset defaults to 1; a non-numeric value makes int.Parse throw, whereas
					// a bad showmore value below is caught.
					int off = 1;
					if (offset != null) 
					{
						off = int.Parse(offset);
					}
					string main = qs["main"];
					if (main != null) //main search result		
					{
						// When all is "true" no searcher id is passed; any other value, including
						// absent, passes the given id.
						if(strAll == "true")
						{
							sr = gsr.DeviceGetSearchData(searchString, off, null, null, null);
						}
						else
						{
							sr = gsr.DeviceGetSearchData(searchString, off, searcherid, null, null);
						}
						if (sr.TotalResults <= 0) 
						{
							sr.HtmlResult.Replace(SearchResultHtml.ReplacePaginationText, string.Format(rm.GetString("noSRPaginationText", Resource.Instance.CurrentCulture), HtmlEncode(searchString)));
						}
						else 
						{
							// With a further page, off 11 gives the range 11 to 20; on the last
							// page the upper bound is TotalResults. The title receives off, end,
							// the total and the encoded search text.
							int end;
							if (sr.Next) 
							{
								end = off + 9;
							}
							else 
							{
								end = sr.TotalResults;
							} 
							sr.HtmlResult.Replace(SearchResultHtml.ReplacePaginationText, string.Format(rm.GetString("SRPaginationTitle", Resource.Instance.CurrentCulture), off.ToString(), end.ToString(), sr.TotalResults.ToString(),HtmlEncode(searchString)));
						}
						sr.HtmlResult.Replace(SearchHtml.ReplaceSearchOptions, subscriptionBUI.searchOptionDisplay(searcheridParam, false));
						sr.ContentType = Connection.HTMLCONTENTTYPE;
						if (sr.Prev)
						{
							// Ten back, clamped to 1: off 5 gives 1, off 21 gives 11. The link
							// itself steps back in browser history, and if Next also holds, this
							// stored offset is overwritten.
							int offsetvalue = off < 11 ? 1 : off - 10;
							_responsevariables["offset"] = offsetvalue.ToString();
							_responsevariables["main"] = "1";
							sr.HtmlResult = sr.HtmlResult.Replace(SearchResultHtml.ReplacePrevString, "<a href=\"javascript:history.go(-1)\"> &#171;" + rm.GetString("Prev_Link", Resource.Instance.CurrentCulture) + "</a>");
						}
						if (sr.Next) 
						{
							// Ten ahead, so 11 becomes 21; MakeUrl turns the stored variables, now
							// with this offset and main=1, into the link, which is HTML-encoded
							// for the attribute.
							int offsetvalue = off + 10;
							_responsevariables["offset"] = offsetvalue.ToString();
							_responsevariables["main"] = "1";
							sr.HtmlResult = sr.HtmlResult.Replace(SearchResultHtml.ReplaceNextString, "<a href=\"" + HtmlEncode(MakeUrl()) + "\">" + rm.GetString("Next_Link", Resource.Instance.CurrentCulture) + "&#187;</a>");
						}
						// Built after offset is stored, so the script URL carries the updated
						// offset.
						sr.HtmlResult = sr.HtmlResult.Replace("JAVASCRIPT_URL_HERE", MakeJavascriptUrl(off));

                        MessageImpl msg = new MessageImpl("Melsatia.MiscTrackerEvent", (int)MiscMessageType.QueryMsg);
                        Querytype qt = Querytype.All;
                        // Blank decoded id with all "true" is All, id "0" with all "false" is Web,
                        // id "-1" with all "false" is Site; anything else, including an absent all
                        // value, is Topic.
                        if ((searcherid == null || searcherid.Trim() == string.Empty) && strAll == "true")
                        {
                            msg.Description = "Tracking device all search query message";
                            qt = Querytype.All;
                        }
                        else if (searcherid == "0" && strAll == "false")
                        {
                            msg.Description = "Tracking device pack search query message";
                            qt = Querytype.Web;
                        }
                        else if (searcherid == "-1" && strAll == "false")
                        {
                            msg.Description = "Tracking device site search query message";
                            qt = Querytype.Site;
                        }
                        else
                        {
                            msg.Description = "Tracking device topic search query message";
                            qt = Querytype.Topic;
                        }
                        msg.State = new QueryMsgState(DateTime.UtcNow.Ticks.ToString(), qt, url, sr.TotalResults);
                        MiscTrackerEventService.Instance.Send(msg);

						return true;
					}
					string showmore = qs["showmore"];
					// If showmore doesn't parse, the switch is left with the empty result created
					// at the start.
					if (showmore != null) 
					{
						int perpage = 0;
						try
						{
							perpage = int.Parse(showmore);
						}
						catch
						{
							break;
						}
						if(strAll == "true")
						{
							sr = gsr.DeviceGetResultData(searchString, perpage, null, null, null);
						}
						else
						{
							sr = gsr.DeviceGetResultData(searchString, perpage, searcherid, null, null);
						}
						sr.ContentType = Connection.XMLCONTENTTYPE;
						break;
					} 
					// Reached only when neither main nor showmore is given. The result placeholder
					// is filled with the CannotSearch text before the builder is made, so the
					// later replace of that placeholder acts only on any further occurrences.
					sr.HtmlResult = new StringBuilder(SearchResultHtml.strHtml.Replace(SearchResultHtml.ReplaceResultString, rm.GetString("CannotSearch", Resource.Instance.CurrentCulture)));
					sr.HtmlResult.Replace(SearchResultHtml.ReplacePaginationText, string.Format(rm.GetString("noSRPaginationText", Resource.Instance.CurrentCulture), HtmlEncode(searchString)));
					sr.HtmlResult.Replace(SearchResultHtml.ReplaceResultString, rm.GetString("noSearchResults", Resource.Instance.CurrentCulture));
					sr.HtmlResult.Replace(SearchHtml.ReplaceSearchOptions, subscriptionBUI.searchOptionDisplay(searcheridParam, false));
					sr.ContentType = Connection.HTMLCONTENTTYPE;
					break;
				}
				case "/browseui":
				{
					string searcheridParam = qs["searcherid"];
					string showall = qs["all"];
					// Without a searcher id nothing is built and the empty result from the start
					// is sent.
					if (searcheridParam == null)
					{
						break;
					}
					string searcherid = UrlUtility.DoubleDecode(searcheridParam);
					SubscriptionBUI subscriptionBUI = SubscriptionBUI.Instance;
					subscriptionBUI.CreateSearchers(searcherid, false);
					UIHandler uiHandler = UIHandlerFactory.Instance.GetUIHandler(searcherid);
					sr = uiHandler.GetUIData(qs, path);
					sr.HtmlResult = sr.HtmlResult.Replace(SearchHtml.ReplaceSearchOptions, subscriptionBUI.searchOptionDisplay(searcheridParam, false));
					sr.HtmlResult = sr.HtmlResult.Replace(BrowseUIHtml.ReplaceSearcherID, "'"+JsEncode(searcherid)+"'");
					// Only the main page is tracked. GetTopicQuery double-encodes the topic, so it
					// is decoded here before going into the message, whereas the /topics case
					// passes it encoded.
					if (qs["main"] != null)
					{
						sr.ContentType = Connection.HTMLCONTENTTYPE;
						Subscription sub = DeviceStoreManager.Instance.GetSubscriptionById(searcherid);
						//track point
						string topicQuery = UrlUtility.DoubleDecode(this.GetTopicQuery(uiHandler ,qs));
                        MessageImpl msg = new MessageImpl("Melsatia.MiscTrackerEvent", (int)MiscMessageType.TopicResultMsg);
						msg.Description = "Topic result message";
						msg.State = new TopicResultMsgState(DateTime.UtcNow.Ticks.ToString(), searcherid, sub.Name, this.GetTopicString(uiHandler ,qs), sr.TotalResults.ToString(), qs["flt"], qs["slt"], this.GetParentTopic(uiHandler ,qs), topicQuery);
						MiscTrackerEventService.Instance.Send(msg);
					}
					string rollup = qs["showmore"];
					if (rollup != null)
					{
						sr.ContentType = Connection.XMLCONTENTTYPE;
					}
					break;
				}
				case "/topics":
				{
					string searcheridParam = qs["searcherid"];
					string searcherid = UrlUtility.DoubleDecode(searcheridParam);
					SubscriptionBUI.Instance.CreateSearchers(searcherid, false);
					string flt = qs["flt"];
					string slt = qs["slt"];
					if (slt == null)
						slt = flt;
					UIHandler uiHandler = UIHandlerFactory.Instance.GetUIHandler(searcherid);
					sr = uiHandler.GetUIData(qs,path);
					sr.ContentType = Connection.HTMLCONTENTTYPE;
					Subscription sub = DeviceStoreManager.Instance.GetSubscriptionById(searcherid);
					// The searcher id is JavaScript-escaped and put in single quotes because it is
					// inserted as a script string literal. It goes in decoded: the page's search form
					// sends it, and the browser encodes it then.
					sr.HtmlResult = sr.HtmlResult.Replace(BrowseUIHtml.ReplaceSearcherID, "'"+JsEncode(searcherid)+"'");
					// With a first-level topic the view is tracked as a topic result with a result
					// count; without one, as a plain topic message.
					if(flt != null)
					{
						//track point
                        MessageImpl msg = new MessageImpl("Melsatia.MiscTrackerEvent", (int)MiscMessageType.TopicResultMsg);
						msg.Description = "Topic result message";
						msg.State = new TopicResultMsgState(DateTime.UtcNow.Ticks.ToString(), searcherid, sub.Name, this.GetTopicString(uiHandler ,qs), sr.TotalResults.ToString(), flt, slt, this.GetParentTopic(uiHandler ,qs), this.GetTopicQuery(uiHandler ,qs));
						MiscTrackerEventService.Instance.Send(msg);
					}
					else
					{
						//track point
                        MessageImpl msg = new MessageImpl("Melsatia.MiscTrackerEvent", (int)MiscMessageType.TopicMsg);
						msg.Description = "Topic message";
						msg.State = new TopicMsgState(DateTime.UtcNow.Ticks.ToString(), searcherid, sub.Name, this.GetTopicString(uiHandler ,qs), this.GetParentTopic(uiHandler ,qs));
						MiscTrackerEventService.Instance.Send(msg);
					}
					break;
				}
			}
			return true;
		}
		
		public bool SendResponse(Connection conn)
		{
			// A non-empty redirect takes precedence; otherwise status 200 is written with the
			// result's content type, and a null body becomes an empty string. Process must run
			// first, since sr is null after Clear.
			if (redirectTo != string.Empty)
			{
				conn.WriteRedirect(MELSATIA_TOKEN + redirectTo);
				return true;
			}
			conn.WriteEntireResponseFromString(200, sr.ContentType, sr.HtmlResult == null ? string.Empty : sr.HtmlResult.ToString(), false);
			return true;
		}


		/// <summary>
		/// Returns display text only when the handler is a RooPackUIHandler and both searcherid and
		/// flt are present, otherwise null; slt defaults to flt.
		/// </summary>
		public string GetTopicString(UIHandler uiHandler, QueryString qs)
		{
			RooPackUIHandler roopackUIHandler = uiHandler as RooPackUIHandler;
			string topicString = null;
			if (roopackUIHandler != null)
			{
				string searcherid = qs["searcherid"];
				string flt = qs["flt"];
				string slt = qs["slt"];
				if (searcherid != null && flt != null)
				{
					if (slt == null)
						slt = flt;
					searcherid = UrlUtility.DoubleDecode(searcherid);
					topicString = roopackUIHandler.GetDisplayString(searcherid, flt, slt);
				}
			}
			return topicString;
		}
		
		/// <summary>
		/// Same conditions as GetTopicString, but the parent depends on flt alone, so slt is not
		/// read.
		/// </summary>
		public string GetParentTopic(UIHandler uiHandler, QueryString qs)
		{
			RooPackUIHandler roopackUIHandler = uiHandler as RooPackUIHandler;
			string parentTopic = null;
			if (roopackUIHandler != null)
			{
				string searcherid = qs["searcherid"];
				string flt = qs["flt"];
				if (searcherid != null && flt != null)
				{
					searcherid = UrlUtility.DoubleDecode(searcherid);
					parentTopic = roopackUIHandler.GetParentTopicString(searcherid, flt);
				}
			}
			return parentTopic;
		}
		public string GetTopicQuery(UIHandler uiHandler, QueryString qs)
		{
			// The result starts with "&txtSearch=" in every case; the double-encoded topic is
			// appended only under the GetTopicString conditions.
			StringBuilder topicQuery = new StringBuilder("&txtSearch=", 128);
			RooPackUIHandler roopackUIHandler = uiHandler as RooPackUIHandler;
			if (roopackUIHandler != null)
			{
				string searcherid = qs["searcherid"];
				string flt = qs["flt"];
				string slt = qs["slt"];
				if (searcherid != null && flt != null)
				{
					if (slt == null)
						slt = flt;
					searcherid = UrlUtility.DoubleDecode(searcherid);
					string topicString = roopackUIHandler.GetTopicString(searcherid, flt, slt);
					topicQuery.Append(UrlUtility.DoubleEncode(topicString));
				}
			}
			return topicQuery.ToString();
		}


		private string MakeUrl() 
		{
			// Values are appended as stored, joined by &, without further encoding.
			StringBuilder sUrl = new StringBuilder(MELSATIA_TOKEN, 256).Append("/searchresult?");
			bool first = true;
			foreach (string var in _responsevariables.Keys) 
			{
				if (!first) 
				{
					sUrl.Append('&');
				}
				sUrl.Append(var).Append('=').Append(_responsevariables[var]);						
				first = false;
			}
			return sUrl.ToString();
		}
	    private string MakeAbsoluteUrl()
		{
            int port = MelsatiaSettings.Instance.Port;
			// Same as MakeUrl but absolute, using the local host name and the configured port.
			StringBuilder sUrl = new StringBuilder("http://" + Utils.GetLocalhost() + ":" + port + MELSATIA_TOKEN + "/searchresult?", 256);
			bool first = true;
			foreach (string var in _responsevariables.Keys) 
			{
				if (!first) 
				{
					sUrl.Append('&');
				}
				sUrl.Append(var).Append('=').Append(_responsevariables[var]);						
				first = false;
			}
			return sUrl.ToString();
		}
		private string MakeBUIUrl() 
		{
			// Same as MakeUrl but for the /browseui path.
			StringBuilder sUrl = new StringBuilder(MELSATIA_TOKEN, 256).Append("/browseui?");
			bool first = true;
			foreach (string var in _responsevariables.Keys) 
			{
				if (!first) 
				{
					sUrl.Append('&');
				}
				sUrl.Append(var).Append('=').Append(_responsevariables[var]);						
				first = false;
			}
			return sUrl.ToString();
		}
		private String MakeJavascriptUrl(int offset) 
		{
			// Produces a quoted script string literal. The main variable is left out so the
			// request takes the showmore branch, names and values are JavaScript-escaped, and
			// showmore is the offset plus 4, so offset 11 gives showmore=15.
			StringBuilder sUrl = new StringBuilder("'" + MELSATIA_TOKEN + "/searchresult?", 256);
			bool first = true;
			foreach (string var in _responsevariables.Keys) 
			{
				if (!first) 
				{
					sUrl.Append('&');
				}
				if (string.Compare(var, "main", true) != 0) 
				{
					sUrl.Append(JsEncode(var)).Append('=').Append(JsEncode(_responsevariables[var] as string));
				}
				first = false;
			}
			offset = offset + 4;
			sUrl.Append("&showmore=" + offset.ToString() + "'");

			return sUrl.ToString();
		}

		private static string HtmlEncode(string value)
		{
			if (value == null)
			{
				return string.Empty;
			}
			// The ampersand is replaced first so entities added by the later replacements aren't
			// escaped again.
			return new StringBuilder(value).Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;").Replace("'", "&#39;").ToString();
		}

		private static string JsEncode(string value)
		{
			if (value == null)
			{
				return string.Empty;
			}
			StringBuilder sb = new StringBuilder(value.Length + 16);
			foreach (char c in value)
			{
				if (c == '\\' || c == '\'' || c == '"' || c == '<' || c == '>' || c == '&' || c < ' ')
				{
					sb.Append("\\u").Append(((int)c).ToString("x4"));
				}
				else
				{
					sb.Append(c);
				}
			}
			return sb.ToString();
		}
	}
}
