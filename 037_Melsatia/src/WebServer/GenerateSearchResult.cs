/*
 * Builds the XML for the web server's search pages. GetSearchResultXml and GetTopicResultXml run a
 * query through Search and work out the previous and next offsets. They produce an
 * xmldata/searchresult document holding the totals, the offsets, the session and searcher ids, one
 * result element per hit, and a localized message. GetTopicResults returns the raw topic result
 * list and gives an empty list on error. epGetSearchXML builds the editor's pick XML for a pack
 * and saves it to a file, which it reuses while the file is under ten days old and newer than the
 * subscription's last update. Calls on one instance share m_strResults and the Search object.
 */
using System.Xml;
using AccessLucene;
using System;
using System.Collections;
using System.Text;
using log4net;
using Melsatia.Settings;
using Melsatia.Utilities;
using Melsatia.Store;
using Melsatia.Subscriptions;
using System.IO;
using Melsatia.Globalization;

namespace Melsatia.WebServer
{
	/// <summary>
	/// Method to handle search result.
	/// </summary>
	/// 
	public class GenerateSearchResult
	{
#region Members
		

		/// <summary>
		/// Creates the result string
		/// </summary>
		protected StringBuilder m_strResults = new StringBuilder("",8192);

		/// <summary>
		/// Resource manager for the localized messages written into the XML.
		/// </summary>
		protected Resource rm = Resource.Instance.GetResource(); //Initilize Resource manager

		/// <summary>
		/// Search object shared by every method on this instance.
		/// </summary>
		protected Search      objSearch = new Search();		//Web server search class object

		/// <summary>
		/// Backing field for searchType. Nothing else in this class reads it.
		/// </summary>
		protected SearchType   sType;

		// Just need this initialized once (de-perf).
		private readonly string MELSATIA_TOKEN = WebServer.MELSATIA_TOKEN;


		private static readonly ILog LOG = LogManager.GetLogger(typeof(GenerateSearchResult));

#endregion

#region Public interface

		/// <summary>
		/// Type of search: DOCUMENT, TOPIC, REBUILD, SAMPLING/TIMING.
		/// </summary>
		public SearchType searchType
		{
			get
			{
				return sType;
			}
			set
			{
				sType = value;
			}
		}

		/// <summary>
		/// Verify incorrect format of query string types of quoted strong in query string, odd (unmatched) number of double quotes in the query string.
		/// </summary>
		/// <param name="query"></param>
		/// <returns></returns>
		public string checkQuery(string query)
		{
			// Counts the double quotes and, if the count is odd, removes the last one. For
			// example, "a" "b has three quotes and becomes "a" b.
			string strChkStrSearch = query;
			int searchStrCounter = 0;
			int pos = -1;
			
			// pos starts at -1, so the first IndexOf begins at position 0, and each later one
			// starts just after the quote found before it.
			while( (pos = query.IndexOf('"', pos + 1)) != -1 )
			{
				searchStrCounter ++;
			}

			if( searchStrCounter % 2 != 0 )
			{
				strChkStrSearch = query.Remove(query.LastIndexOf('"'), 1);
			}
			return strChkStrSearch;
		}


		/// <summary>
		/// Gets the search results.
		/// </summary>
		/// <param name="strSearchText">The sought string for searching.</param>
		/// <param name="offset">Search results offset of the web browser</param>
		/// <param name="sid">Session id</param>
		/// <param name="searcherId">Searcher id</param>
		/// <returns>search result holding the xml</returns>
		public SearchResult GetSearchResultXml(string strSearchText, int offset, int sid, string searcherId)
		{
			// Clears the shared builder. The rest of this method builds an XmlDocument instead.
			m_strResults.Remove(0, m_strResults.Length);
			SearchResult strHTMLResult = new SearchResult();
			strHTMLResult.Next = false;
			strHTMLResult.Prev = false;

			int resultCount = 0;
			int end = 0;

			try
			{
				// offset is one-based, and results is one past the last result of a 10-result
				// page. For example, offset 11 gives start 11 and results 21, both passed to
				// GetSearchResults.
				int start = offset;
				int results = offset + 10;
				
				SearchIndexTypes indexType = MelsatiaSettings.Instance.SearchIndexType;

				//Do normal search
				ArrayList searchResults = 
					objSearch.GetSearchResults(checkQuery(strSearchText), start, results, ref resultCount, searcherId);

				int prevOffset = 0;
				// The previous link appears from the second page on. For example, offset 11 gives
				// prevOffset 1.
				if (offset >= 11)
				{
					strHTMLResult.Prev = true;
					prevOffset = offset - 10;
				}

                // Example with offset 11 (results 21): 35 hits give Next, end 20 and nextoffset
                // 21. 15 hits give end 15, nextoffset 16 and no Next. A count of -1 gives end -1
                // and nextoffset 0.
                if (resultCount >= results)
                {
                    strHTMLResult.Next = true;
                    end = results - 1;
                }

                if (results > resultCount)
                {
                    end = resultCount;
                    results = resultCount + 1;
                }


				string message = string.Empty;

				XmlDocument xmlResult = new XmlDocument();
				XmlElement xmlData = xmlResult.CreateElement("xmldata");

				XmlElement xmlSearchResult = xmlResult.CreateElement("searchresult");

				xmlSearchResult.SetAttribute("totalhits", resultCount.ToString());
				xmlSearchResult.SetAttribute("nextoffset", results.ToString());
				xmlSearchResult.SetAttribute("prevoffset", prevOffset.ToString());
				xmlSearchResult.SetAttribute("sessionid", sid.ToString());
				// The query attribute keeps the text as passed in, not the quote-checked version.
				xmlSearchResult.SetAttribute("query", strSearchText);
                xmlSearchResult.SetAttribute("searcherid", searcherId);

                // Exactly one message is chosen. Result elements are added only when there is at
                // least one hit.
                if (resultCount == -1) //Search query Index error
                {
                    message = rm.GetString("indexError", Resource.Instance.CurrentCulture);
                }
                else if (resultCount == 0) //No output
                {
                    message = string.Format(rm.GetString("noSearchResults", Resource.Instance.CurrentCulture), strSearchText);
                }
                else //Output the results from the search list
                {
                    // Format arguments: first offset, last index, total hits, query.
                    message = string.Format(rm.GetString("SearchResults", Resource.Instance.CurrentCulture), offset.ToString(), end.ToString(), resultCount.ToString(), strSearchText);

                    foreach (Result localResult in searchResults)
                    {
                        XmlElement xmlSearchResultElement = xmlResult.CreateElement("result");

                        XmlElement xmlExcerpt = xmlResult.CreateElement("excerpt");
                        xmlExcerpt.AppendChild(xmlResult.CreateTextNode(localResult.Excerpt));
                        xmlSearchResultElement.AppendChild(xmlExcerpt);

                        XmlElement xmlTitle = xmlResult.CreateElement("title");
                        xmlTitle.AppendChild(xmlResult.CreateTextNode(localResult.Title));
                        xmlSearchResultElement.AppendChild(xmlTitle);

                        XmlElement xmlUrl = xmlResult.CreateElement("url");
                        xmlUrl.AppendChild(xmlResult.CreateTextNode(localResult.Location));
                        xmlSearchResultElement.AppendChild(xmlUrl);

                        XmlElement xmlOriginalUrl = xmlResult.CreateElement("originalurl");
                        xmlOriginalUrl.AppendChild(xmlResult.CreateTextNode(localResult.Url));
                        xmlSearchResultElement.AppendChild(xmlOriginalUrl);

                        XmlElement xmlPackname = xmlResult.CreateElement("packagename");
                        xmlPackname.AppendChild(xmlResult.CreateTextNode(localResult.SummaryName));
                        xmlSearchResultElement.AppendChild(xmlPackname);                       

                        xmlSearchResult.AppendChild(xmlSearchResultElement);
                    }
                }

				XmlElement xmlMessage = xmlResult.CreateElement("message");
				xmlMessage.AppendChild(xmlResult.CreateTextNode(message));
				xmlSearchResult.AppendChild(xmlMessage);

				xmlData.AppendChild(xmlSearchResult);
				xmlResult.AppendChild(xmlData);

				// The XML is carried as HtmlResult, together with the total hit count.
				strHTMLResult.HtmlResult = new StringBuilder(xmlResult.OuterXml);
				strHTMLResult.TotalResults = resultCount;
	      
			}
			catch (System.Exception ex)
			{
				// Any exception makes this method return null instead of a SearchResult.
				return null;
			}
			return strHTMLResult;
		}

		/// <summary>
		/// Typically for querying for a Topic Roo.
		/// </summary>
		/// <param name="query"></param>
		/// <param name="display"></param>
		/// <param name="offset"></param>
		/// <param name="len"></param>
		/// <param name="sid"></param>
		/// <returns></returns>
		public string GetTopicResultXml(
			string searcherId,
			string query, 
			string display, 
			int offset, 
			int len, int sid,
			string flt, string slt, bool topTopics, ref int resultCount)
		{
			m_strResults.Remove(0, m_strResults.Length);
			SearchResult strHTMLResult = new SearchResult();
			strHTMLResult.Next = false;
			strHTMLResult.Prev = false;

			int end = 0;

			try
			{
				int start = offset;
				// Here results - 1 is passed as the last index. For example, offset 1 with len 10
				// asks for results 1 to 10. resultCount is written back to the caller through ref.
				int results = offset + len;
				
				SearchIndexTypes indexType = MelsatiaSettings.Instance.SearchIndexType; 

				//Do normal search
				ArrayList searchResults = new ArrayList();

				searchResults = objSearch.GetTopicResults(searcherId, query, start, results - 1, ref resultCount);

				int prevOffset = 0;
				if (offset >= 11)
				{
					strHTMLResult.Prev = true;
					prevOffset = offset - 10;
				}

                if (resultCount >= results)
                {
                    strHTMLResult.Next = true;
                    end = results - 1;
                }

                if (results > resultCount)
                {
                    end = resultCount;
                    results = resultCount + 1;
                }


				string message = string.Empty;

				XmlDocument xmlResult = new XmlDocument();
				XmlElement xmlData = xmlResult.CreateElement("xmldata");

				XmlElement xmlSearchResult = xmlResult.CreateElement("searchresult");

				xmlSearchResult.SetAttribute("totalhits", resultCount.ToString());
				xmlSearchResult.SetAttribute("nextoffset", results.ToString());
				xmlSearchResult.SetAttribute("prevoffset", prevOffset.ToString());
				xmlSearchResult.SetAttribute("sessionid", sid.ToString());
				// flt and slt are copied into the document as they were passed in.
				xmlSearchResult.SetAttribute("searcherid", searcherId);
				xmlSearchResult.SetAttribute("flt", flt);
				xmlSearchResult.SetAttribute("slt", slt);
                
				if (resultCount == -1) //Search query Index error
				{
					message = rm.GetString("indexError", Resource.Instance.CurrentCulture);
				}
				else if (resultCount == 0) //No output
				{
					message = string.Format(rm.GetString("noSearchResults", Resource.Instance.CurrentCulture), query);
				}
				else //Output the results from the search list
				{
					// For top topics, the message is the caller's display text. Otherwise it is
					// the standard results message with an empty query slot.
					if (topTopics)
						message = display;
					else
						message = string.Format(rm.GetString("SearchResults", Resource.Instance.CurrentCulture), offset.ToString(), end.ToString(), resultCount.ToString(), "");

					foreach (Result localResult in searchResults)
					{
						XmlElement xmlSearchResultElement = xmlResult.CreateElement("result");

						XmlElement xmlExcerpt = xmlResult.CreateElement("excerpt");
						xmlExcerpt.AppendChild(xmlResult.CreateTextNode(localResult.Excerpt));
						xmlSearchResultElement.AppendChild(xmlExcerpt);

						XmlElement xmlTitle = xmlResult.CreateElement("title");
						xmlTitle.AppendChild(xmlResult.CreateTextNode(localResult.Title));
						xmlSearchResultElement.AppendChild(xmlTitle);

						XmlElement xmlUrl = xmlResult.CreateElement("url");
						xmlUrl.AppendChild(xmlResult.CreateTextNode(localResult.Location));
						xmlSearchResultElement.AppendChild(xmlUrl);

						XmlElement xmlOriginalUrl = xmlResult.CreateElement("originalurl");
						xmlOriginalUrl.AppendChild(xmlResult.CreateTextNode(localResult.Url));
						xmlSearchResultElement.AppendChild(xmlOriginalUrl);

                        XmlElement xmlPackname = xmlResult.CreateElement("packagename");
                        xmlPackname.AppendChild(xmlResult.CreateTextNode(localResult.SummaryName));
                        xmlSearchResultElement.AppendChild(xmlPackname);
                                           

						xmlSearchResult.AppendChild(xmlSearchResultElement);
					}
				}

				XmlElement xmlMessage = xmlResult.CreateElement("message");
				xmlMessage.AppendChild(xmlResult.CreateTextNode(message));
				xmlSearchResult.AppendChild(xmlMessage);

				xmlData.AppendChild(xmlSearchResult);
				xmlResult.AppendChild(xmlData);

				// Only the XML string is returned. The caller gets the hit count through the ref
				// parameter.
				string xmlString =xmlResult.OuterXml;
				return xmlString;

			}
			catch (System.Exception ex)
			{
				// Any exception returns null instead of the XML string.
				return null;
			}

		}//GetTopicResultXml
		




		/// <summary>
		/// Returns the topic results for a searcher and query.
		/// </summary>
		/// <param name="searcherId"></param>
		/// <param name="query"></param>
		/// <param name="offset"></param>
		/// <param name="results"></param>
		/// <param name="totalHits"></param>
		/// <returns></returns>
		public ArrayList GetTopicResults(string searcherId, string query, int offset, int results, ref int totalHits)
		{
			ArrayList searchResults = new ArrayList();

			try
			{

				// Turns a count into an inclusive upper index. For example, offset 11 with 10
				// results gives 11 to 20.
				int upperLimit = offset + results - 1;
				
				ArrayList searchList = objSearch.GetTopicResults(searcherId, query, offset, upperLimit, ref totalHits);    
					
				// Only if we got a non-null result set do we overwrite the default.
				if (searchList != null)
				{
					searchResults = searchList;
				}
			
			}
			catch (Exception ex)
			{
				LOG.Error("Could not get topic results for: " + searcherId + ":" + query, ex);
				// Clear what we have, just in case we have a partial result.
                searchResults.Clear();
			}
			// Never returns null. It is an empty list when Search returned null or when something
			// threw.
			return searchResults;
		}


        /// <summary>
        /// Get XML for pagecollection in editor's pick
        /// </summary>
        /// <param name="searcherId"></param>
        /// <param name="offset"></param>
        /// <returns></returns>
        public string epGetSearchXML(string searcherId, int offset)
        {
            string data = string.Empty;
            XmlDocument document = new XmlDocument();

            // Path of the cache file for this searcher. The id is trimmed before the lookup.
            string elementsFile = SubscriptionBUI.Instance.getEPFile(searcherId.Trim());
            m_strResults.Remove(0, m_strResults.Length);
            new SearchResult();

            //Check if file exists

            if (File.Exists(elementsFile))
            {

                // Check to see if the ep file is expired (is older than 10 days).

                DateTime now = DateTime.Now;
                // Ticks on both sides come from local times (DateTime.Now and GetLastWriteTime),
                // and 864,000,000,000 ticks of 100 ns is ten days.
                long currentTicks = now.Ticks;
                long modTime = File.GetLastWriteTime(elementsFile).Ticks;
                long subModTime = 0;

                Subscription curSub = StoreManager.Instance.GetSubscription(searcherId);

                if (curSub != null)
                {
                    // subModTime stays 0 for an unknown subscription, so any existing file counts
                    // as newer than it.
                    subModTime = curSub.LastUpdatedTime.Ticks;
                }

                // If the ep file is less than 10 days old AND the ep file is "newer" than the Webpack's modified time
                // then we use the cached ep file.
                if ((currentTicks < (modTime + 864000000000L)) && modTime > subModTime)
                {
                    // File is correct age and newer than subscription mod time, ok to use it.
                    try
                    {
                        // With no resolver, Load does not fetch external resources such as DTDs
                        // referenced from the cached file.
                        document.XmlResolver = null;
                        document.Load(elementsFile);
                        data = document.OuterXml;
                        return data;
                    }
                    catch (Exception ex)
                    {
                        LOG.Error("Exception occured while searching :", ex);
                        // A cached file that cannot be loaded is logged and the exception is
                        // rethrown; the file is not rebuilt.
                        throw ex;
                    }
                }
            }

            int resultsRetrieved = 0;
            try
            {
                SearchIndexTypes indexType = MelsatiaSettings.Instance.SearchIndexType; 


                ArrayList searchResults = new ArrayList();

                XmlElement xmlData = document.CreateElement("xmldata");

                // Random ordering is the default when the searcher has no RooPackUIHandler.
                bool ep_random = true;

                RooPackUIHandler ep = UIHandlerFactory.Instance.GetUIHandler(searcherId) as RooPackUIHandler;
                if (null != ep)
                {
                    ep_random = ep.IsEPRandom();                    
                }

                //Do normal search
                searchResults = objSearch.GetSearchResultsForEP(offset,offset + 4, ref resultsRetrieved ,searcherId, ep_random);

                // The request above asks for offset to offset+4, which is five results. On -1, on
                // 0, or on an empty page, the document stays a bare xmldata element, and that is
                // still written to the cache file below.
                if( resultsRetrieved == -1 )  //Indexing Error
                {
                    m_strResults.Append(string.Empty);
                }
                else 	if( resultsRetrieved == 0 ) //no output
                {
                    m_strResults.Append(string.Empty);
                }
                else if (searchResults.Count != 0) //Output the results from the search list
                {
                    int size = searchResults.Count;

                    XmlElement xmlEntityElement = document.CreateElement("editorpics");

                    string message = string.Empty;
                    if (null != ep)
                    {
                        // The pack handler's own message takes priority over the localized
                        // EPHeader text.
                        message = ep.EPMsg;
                    }
                    else
                    {
                        message = rm.GetString("EPHeader",Resource.Instance.CurrentCulture);
                    }

                    for (int i = 0; i < size; ++i)
                    {
                        Result localResult = (Result)searchResults[i];

                        XmlElement xmlEntityValElement = document.CreateElement("result");

                        XmlElement xmlTitle = document.CreateElement("title");
                        xmlTitle.AppendChild(document.CreateTextNode(localResult.Title));
                        xmlEntityValElement.AppendChild(xmlTitle);

                        // The excerpt element is left out only when the excerpt is exactly one
                        // space.
                        if (localResult.Excerpt != " " )
                        {
                            XmlElement xmlExcerpt = document.CreateElement("excerpt");
                            xmlExcerpt.AppendChild(document.CreateTextNode(localResult.Excerpt));
                            xmlEntityValElement.AppendChild(xmlExcerpt);
                        }

                        XmlElement xmlUrl = document.CreateElement("url");
                        xmlUrl.AppendChild(document.CreateTextNode(localResult.Location));
                        xmlEntityValElement.AppendChild(xmlUrl);

                        XmlElement xmlOriginalUrl = document.CreateElement("originalurl");
                        xmlOriginalUrl.AppendChild(document.CreateTextNode(localResult.Url));
                        xmlEntityValElement.AppendChild(xmlOriginalUrl);

                        XmlElement xmlPackname = document.CreateElement("packagename");
                        xmlPackname.AppendChild(document.CreateTextNode(localResult.SummaryName));
                        xmlEntityValElement.AppendChild(xmlPackname);

                        xmlEntityElement.AppendChild(xmlEntityValElement);
                    }

                    XmlElement xmlMessage = document.CreateElement("message");
                    xmlMessage.AppendChild(document.CreateTextNode(message));
                    xmlEntityElement.AppendChild(xmlMessage);

                    xmlData.AppendChild(xmlEntityElement);

                }

                document.AppendChild(xmlData);
                // Whatever was built here, empty or not, is returned and saved. Saving gives the
                // file a fresh write time, so later calls reuse it until it is ten days old or the
                // subscription is updated again.
                data = document.OuterXml;

                //Save the file
                XmlTextWriter textWriter = new XmlTextWriter(elementsFile,System.Text.Encoding.UTF8);
                // WriteRaw writes the serialized document into the file with UTF-8 encoding.
                textWriter.WriteRaw(document.OuterXml);
                textWriter.Flush();
                textWriter.Close();

            }
            catch (Exception ex)
            {
                LOG.Error("Exception occured while searching : ", ex);
                // Search and write failures are logged and rethrown to the caller.
                throw ex;
            }

            return data;
            #endregion

        }//end epGetSearchXML()



	}//end class GenerateSearchResult
	
}//end namespace WebServer
