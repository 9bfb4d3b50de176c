namespace Melsatia.WebServer.Requests.Handler
{
	/// <summary>
	/// This class is used to process search results requests and its results.Takes care of resultpacking pagination.
	/// </summary>
	public class SearchResultRH : IRequestHandler
	{
		#region Declarations
		/// <summary>
		/// Process replaces this on every call, and SendResponse reads its ContentType and
		/// HtmlResult, so Process must run before SendResponse.
		/// </summary>
		private SearchResult sr;
		private System.Collections.Hashtable _responsevariables = new System.Collections.Hashtable();
		private readonly string MELSATIA_TOKEN = WebServer.MELSATIA_TOKEN;
		private Melsatia.Globalization.Resource rm = Melsatia.Globalization.Resource.Instance.GetResource();
		/// <summary>
		/// When not empty, SendResponse sends a redirect to MELSATIA_TOKEN plus this value instead
		/// of writing the result body.
		/// </summary>
		private string redirectTo = string.Empty;
		private HttpHeaders _hh = null;
		private string _requestType = null;

		#endregion Declarations

		#region Constructors 

		/// <summary>
		/// Initializes a new instance of the SearchResultRH class.
		/// </summary>
		public SearchResultRH() {}

		#endregion Constructors 

		#region Methods

		/// <summary>
		/// Resets all the object fields to default values.
		/// </summary>
		public void Clear()
		{
			// Clear resets all state so a reused instance cannot carry the previous request's
			// redirect or result into the next response.
			_requestType = null;
			redirectTo = string.Empty;   //To Hold the redirect url
			_hh = null;
			_responsevariables = new System.Collections.Hashtable();
			sr = null;
		}

		/// <summary>
		/// The method does prelimnary processing of the request and does the webpack format conversion.It also does the paging and then prepares the final page.
		/// </summary>
		/// <param name="qs">The query string of the request.</param>
		/// <param name="hh">The http headers are of the request.</param>
		/// <param name="url">The url for the request.</param>
		/// <param name="path">The file path in the request.</param>
		/// <param name="requestType">The type of request.</param>
		/// <returns>Returns true on success.</returns>
		public bool Process(Melsatia.Utilities.QueryString qs, HttpHeaders hh, string url, string path, string requestType)
		{			
			_hh = hh;
			// The route is lower-cased, so path matching ignores case. requestType must not be
			// null.
			_requestType = requestType.ToLower();
			// Each request gets a new result, marked as XML. A case that breaks without setting
			// HtmlResult ends up as an empty body, because SendResponse turns null into an empty string.
			sr = new SearchResult();
			sr.ContentType = Connection.XMLCONTENTTYPE;

			switch (_requestType)
			{
				// Without a packid nothing is filled in, and the response body is empty.
				case "/getpackinfo" :
					string packid = null;
					if(qs["packid"] != null)
					{
						packid = qs["packid"];	
						// Ids arrive double-encoded, matching the DoubleEncode used when the links
						// below are built.
						packid = Melsatia.Utilities.UrlUtility.DoubleDecode(packid);
						string updated = null;
						Subscriptions.Subscription subs = Store.StoreManager.Instance.GetSubscription(packid);
						if(subs == null)
							break;
						bool hasImage = false;
						// MinValue means the pack was never updated. The package check is then
						// skipped, hasImage stays false, and the browse URL stays empty.
						if(subs.LastUpdatedTime != System.DateTime.MinValue)
							hasImage = Store.StoreManager.Instance.HasPackages(subs.Id);
						// The tick count goes into the pack image URL, so that URL changes
						// whenever LastUpdatedTime changes.
						updated = subs == null ? "0" : subs.LastUpdatedTime.Ticks.ToString();
						
						// The browse URL opens the topics page for the subscription's first
						// category. CategoryIds must hold at least one entry.
						string subsUI = Melsatia.Utilities.Utils.MELSATIA_TOKEN + "/search#" + MELSATIA_TOKEN + "/topics?searcherid=" + Melsatia.Utilities.UrlUtility.DoubleEncode(subs.Id) + 
							"&channelid=" + subs.CategoryIds[0].ToString();
						string id = packid;
						NVContextData.NVWebpack wpk = new NVContextData.NVWebpack(id, MELSATIA_TOKEN + "/packimg?packid=" + Melsatia.Utilities.UrlUtility.DoubleEncode(packid) + "&updated=" + updated,
							subs.Name, hasImage? subsUI : string.Empty, hasImage, 0, string.Empty, updated);
				
						// The description is cut to 200 characters and then escaped for NVelocity
						// text.
						wpk.PackDescription = Utilities.NVUtils.EscapeNVText(Utilities.Utils.TruncateString(subs.Description,200));
						string packSizeUnit ;
						// AdjustSize returns the scaled size and hands back its unit through
						// packSizeUnit.
						wpk.PackSize = Melsatia.CalroNix.LibraryUtilities.AdjustSize(subs.Size, out packSizeUnit) ;
						wpk.PackSizeUnit = packSizeUnit;
						System.Globalization.CultureInfo culture = Melsatia.Globalization.Resource.Instance.CurrentCulture;
						// "D" is the long date pattern of the current resource culture.
						wpk.UpdatedOn = subs.LastUpdatedTime.ToString("D",culture);
						wpk.ShareUrl = subs.RegistryUrl + "/webpack-url?subs_id=" + subs.Id;
						sr.HtmlResult = GetPackInformation(wpk);
						sr.ContentType = Connection.XMLCONTENTTYPE;
					}
					break;

			case "/editorpick":
				{
					string sid = qs["searcherid"];

					// A missing searcherid leaves the body empty.
					if(sid == null)
						break;

					string srchr = Melsatia.Utilities.UrlUtility.DoubleDecode(sid);

					UIHandler uiHandler = UIHandlerFactory.Instance.GetUIHandler(srchr);
					sr = uiHandler.GetUIData(qs, path);
					sr.ContentType = Connection.XMLCONTENTTYPE;
					return true;
				}	
			case "/channellist" :
				{
					SubscriptionBUI subscriptionBui = SubscriptionBUI.Instance;

					//Strange call here to make sure web service news packages are loaded
					//before fetching the category list
					subscriptionBui.FillCategoryInfo();

					sr.HtmlResult = new System.Text.StringBuilder(subscriptionBui.GetChannels());
					sr.ContentType = Connection.XMLCONTENTTYPE;

					return true;
				}	
			case "/citylist" :
				{
					string cid = qs["channelid"];

					// A missing channelid leaves the body empty.
					if(cid == null)
						break;

					string ch = Melsatia.Utilities.UrlUtility.DoubleDecode(cid);

					SubscriptionBUI subscriptionBui = SubscriptionBUI.Instance;
					
					//Strange call here to make sure web service news packages are loaded
					//before fetching the category list
					subscriptionBui.FillCategoryInfo();

					sr.HtmlResult = new System.Text.StringBuilder(subscriptionBui.GetSubscriptions(ch));

					sr.ContentType = Connection.XMLCONTENTTYPE;

					return true;
				}	
				
			case "/topics" :
				{
					string sid = qs["searcherid"];

					string srchr = Melsatia.Utilities.UrlUtility.DoubleDecode(sid);

					// Searchers for the subscription are created before its UI handler is fetched
					// and asked for data.
					SubscriptionBUI.Instance.CreateSearchers(srchr, false);

					UIHandler uiHandler = UIHandlerFactory.Instance.GetUIHandler(srchr);
					sr = uiHandler.GetUIData(qs, path);
					sr.ContentType = Connection.XMLCONTENTTYPE;

					// log topic event message
					Subscriptions.Subscription subs =
						Store.StoreManager.Instance.GetSubscription(srchr);
					// The result is null unless the handler is a RooPackUIHandler and both
					// searcherid and flt are present.
					string searchQuery = GetTopicString(uiHandler, qs);
					if(searchQuery != null)
					{
                        SylaRio.IMessage msg = new SylaRio.MessageImpl("Melsatia.MiscTrackerEvent", System.Convert.ToInt32(SylaRio.MiscMessageType.TopicMsg));
						msg.Description = "Topic message";
						// The timestamp is the UTC tick count, written as a string.
						msg.State = new SylaRio.TopicMsgState(System.DateTime.UtcNow.Ticks.ToString(), srchr,
							subs.Name, searchQuery, GetParentTopic(uiHandler, qs));
						((SylaRio.MessageServiceImpl)SylaRio.MiscTrackerEventService.Instance).Send(msg);
					}

					break;
				}	
			
			case "/topicresult" :
				{
					string sid = qs["searcherid"];

					string srchr = Melsatia.Utilities.UrlUtility.DoubleDecode(sid);

					SubscriptionBUI.Instance.CreateSearchers(srchr, false);

					UIHandler uiHandler = UIHandlerFactory.Instance.GetUIHandler(srchr);
					sr = uiHandler.GetUIData(qs, path);
					sr.ContentType = Connection.XMLCONTENTTYPE;

					// log topic result event message
					Subscriptions.Subscription subs =
						Store.StoreManager.Instance.GetSubscription(srchr);
					// GetTopicQuery returns "&txtSearch=" followed by a double-encoded query. The
					// whole string is double-decoded here before it is logged.
					string query = Melsatia.Utilities.UrlUtility.DoubleDecode(GetTopicQuery(uiHandler, qs));
                    SylaRio.IMessage msg1 = new SylaRio.MessageImpl("Melsatia.MiscTrackerEvent", System.Convert.ToInt32(SylaRio.MiscMessageType.TopicResultMsg));
					msg1.Description = "Topic result message";
					// flt and slt are logged as received, so slt may be null here even though
					// GetTopicString falls back to flt.
					msg1.State = new SylaRio.TopicResultMsgState(System.DateTime.UtcNow.Ticks.ToString(), srchr,
						subs.Name, GetTopicString(uiHandler, qs),
						sr.TotalResults.ToString(),
						qs["flt"], qs["slt"], GetParentTopic(uiHandler, qs), query);
					((SylaRio.MessageServiceImpl)SylaRio.MiscTrackerEventService.Instance).Send(msg1);
					break;
				}	

				default:
					break;
			}
					
			return true;
		}
		/// <summary>
		/// This method writes the response to the client.
		/// </summary>
		/// <param name="conn">The connection object handling the client.</param>
		/// <returns>Returns true on success.</returns>
		public bool SendResponse(Connection conn) 
		{
			// A pending redirect takes precedence over any result body.
			if (redirectTo != string.Empty) 
			{
				conn.WriteRedirect(MELSATIA_TOKEN + redirectTo);
				return true;
			}
			
			// A null HtmlResult is sent as an empty body with status 200.
			conn.WriteEntireResponseFromString(200, sr.ContentType, sr.HtmlResult==null?string.Empty:(sr.HtmlResult).ToString(), false);
			return true;
		}

		/// <summary>
		/// This method gets the toString of the display panel.
		/// </summary>
		/// <param name="uiHandler">The UI handler of the searcher.</param>
		/// <param name="qs">The query string holding the searcher id and the topics.</param>
		/// <returns>Returns as string object.</returns>
		public string GetTopicString(UIHandler uiHandler, Melsatia.Utilities.QueryString qs)
		{
			// Only RooPackUIHandler can describe topics; any other handler yields null.
			RooPackUIHandler rooPackUIHandler = uiHandler as RooPackUIHandler;
			string searchQuery = null;
			if(rooPackUIHandler != null)
			{
				string searcherId = qs["searcherid"];
				string flt = qs["flt"];
				string slt = qs["slt"];
				if(searcherId != null && flt != null)
				{
					// With no second level given, the first level is used for both.
					if(slt == null)
						slt = flt;
					searcherId = Melsatia.Utilities.UrlUtility.DoubleDecode(searcherId);
					searchQuery = rooPackUIHandler.GetDisplayString(searcherId, flt, slt);
				}
			}
			return searchQuery;
		}

		/// <summary>
		/// Gets the parent topic's first level to be shown when back tab is clicked.
		/// </summary>
		/// <param name="uiHandler">The UI handler of the searcher.</param>
		/// <param name="qs">The query string holding the searcher id and the topic.</param>
		/// <returns>Returns as string object.</returns>
		public string GetParentTopic(UIHandler uiHandler, Melsatia.Utilities.QueryString qs)
		{
			RooPackUIHandler rooPackUIHandler = uiHandler as RooPackUIHandler;
			string parentTopic = null;
			if(rooPackUIHandler != null)
			{
				string searcherId = qs["searcherid"];
				string flt = qs["flt"];
				if(searcherId != null && flt != null)
				{
					searcherId = Melsatia.Utilities.UrlUtility.DoubleDecode(searcherId);
					parentTopic = rooPackUIHandler.GetParentTopicString(searcherId, flt);
				}
			}
			return parentTopic;
		}

		/// <summary>
		/// The result always starts with "&amp;txtSearch=". The encoded query is appended only for
		/// a RooPackUIHandler with both searcherid and flt present, so with no topic the whole
		/// result is "&amp;txtSearch=".
		/// </summary>
		public string GetTopicQuery(UIHandler uiHandler, Melsatia.Utilities.QueryString qs)
		{
			System.Text.StringBuilder txtSearchQuery = new System.Text.StringBuilder(128);
			txtSearchQuery.Append("&txtSearch=");
			RooPackUIHandler rooPackUIHandler = uiHandler as RooPackUIHandler;
			if(rooPackUIHandler != null)
			{
				string searcherId = qs["searcherid"];
				string flt = qs["flt"];
				string slt = qs["slt"];
				if(searcherId != null && flt != null)
				{
					if(slt == null)
						slt = flt;
					searcherId = Melsatia.Utilities.UrlUtility.DoubleDecode(searcherId);
					string query = rooPackUIHandler.GetTopicString(searcherId, flt, slt);
					txtSearchQuery.Append(Melsatia.Utilities.UrlUtility.DoubleEncode(query));
				}
			}
			return txtSearchQuery.ToString();
		}

		/// <summary>
		/// This fuction creates a webpack informatiom XML in the given format.
		/// </summary>
		private System.Text.StringBuilder GetPackInformation(Melsatia.NVContextData.NVWebpack wpk)
		{
			// Values go in as text nodes, so XmlDocument escapes markup characters. No XML
			// declaration is added, so OuterXml starts at <packinfo>.
			System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
			System.Xml.XmlElement el = doc.CreateElement("packinfo");
			System.Xml.XmlElement packid = doc.CreateElement("packid");
			packid.AppendChild(doc.CreateTextNode(wpk.Id));
			el.AppendChild(packid);

			System.Xml.XmlElement packtitle = doc.CreateElement("packtitle");
			packtitle.AppendChild(doc.CreateTextNode(wpk.Title));
			el.AppendChild(packtitle);

			System.Xml.XmlElement packimage = doc.CreateElement("packimage");
			packimage.AppendChild(doc.CreateTextNode(wpk.Image));
			el.AppendChild(packimage);

			System.Xml.XmlElement packdescription = doc.CreateElement("packdescription");
			packdescription.AppendChild(doc.CreateTextNode(wpk.PackDescription));
			el.AppendChild(packdescription);

			System.Xml.XmlElement packsize = doc.CreateElement("packsize");
			packsize.AppendChild(doc.CreateTextNode(wpk.PackSize));
			el.AppendChild(packsize);

			System.Xml.XmlElement packsizeunit = doc.CreateElement("packsizeunit");
			packsizeunit.AppendChild(doc.CreateTextNode(wpk.PackSizeUnit));
			el.AppendChild(packsizeunit);

			System.Xml.XmlElement packupdatedon = doc.CreateElement("packupdatedon");
			packupdatedon.AppendChild(doc.CreateTextNode(wpk.UpdatedOn));
			el.AppendChild(packupdatedon);

			System.Xml.XmlElement packbrowseuiurl = doc.CreateElement("packbrowseuiurl");
			// The URLs are encoded once more here, on top of the DoubleEncode already applied to
			// parts inside them.
			packbrowseuiurl.AppendChild(doc.CreateTextNode(Melsatia.Utilities.UrlUtility.Encode(wpk.BrowseUIUrl)));
			el.AppendChild(packbrowseuiurl);

			System.Xml.XmlElement shareurl = doc.CreateElement("packshareurl");
			shareurl.AppendChild(doc.CreateTextNode(Melsatia.Utilities.UrlUtility.Encode(wpk.ShareUrl)));
			el.AppendChild(shareurl);

			doc.AppendChild(el);
			return new System.Text.StringBuilder(doc.OuterXml);
		}
		#endregion Methods
	}	
}
