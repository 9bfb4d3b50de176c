/*
 * Turns search hits into HTML fragments of links that point back to this local web server. Each
 * search method asks objSearch for a hit count, then for one page of hits, and turns each Result
 * into a "/page?name=..." link carrying its summary name, chunk id, double-encoded URL and rank.
 * searchType is shared state: set it before calling, because it changes both the search and the
 * link parameters. epGetSearchData keeps its fragment in a file and serves that file for up to a
 * day, unless the subscription has been updated since the file was written.
 */
using System;
using System.Text;
using System.IO;
using System.Collections;
using System.Net.Sockets;

using log4net;

using Melsatia;
using Melsatia.Settings;
using Melsatia.Utilities;
using Melsatia.WebServer.Exceptions;
using Melsatia.Globalization;
using Melsatia.Store;

using AccessLucene;

namespace Melsatia.WebServer
{
	/// <summary>
	/// Carries one rendered result page; Prev and Next are set only by DeviceGetSearchData.
	/// </summary>
	public class SearchResult
	{
		public StringBuilder HtmlResult;
		public string PackageName;
		public int TotalResults;
		public bool Prev;
		public bool Next;
		public string ContentType;
		public ArrayList luceneResults;
		public int sessionId; //for future use
	}

	public class GenerateSearchResult
	{
		private static readonly ILog LOG = LogManager.GetLogger(typeof(GenerateSearchResult));

		/// <summary>
		/// Shared across calls on this instance, so epGetSearchData clears it first; the two Device
		/// methods declare their own local builders instead.
		/// </summary>
		protected StringBuilder m_strResults = new StringBuilder("", 8192);  //for EP

		/// <summary>
		/// Source of the localized error, header and title strings.
		/// </summary>
		protected Resource rm = Resource.Instance.GetResource(); 
		
		protected Search objSearch = new Search();
		protected SearchType sType = SearchType.search;

		/// <summary>
		/// Inserted into every result URL between the port and "/page".
		/// </summary>
		private readonly string MELSATIA_TOKEN = WebServer.MELSATIA_TOKEN;

		//Gets Set to SearchService property
		public SearchType searchType
		{
			get { return sType; }
			set { sType = value; }
		}

		/// <summary>
		/// Removes the last double quote when the count is odd, e.g. `"foo bar" "baz` has 3 quotes
		/// and becomes `"foo bar" baz`; an even count returns the query unchanged.
		/// </summary>
		public string checkQuery(string query)
		{
			string returnQuery = query;
			int count = 0, ix = -1;
			while ((ix = query.IndexOf('"', ix + 1)) != -1) count++;
			if (count % 2 != 0)
			{
				returnQuery = query.Remove(query.LastIndexOf('"'), 1);
			}
			return returnQuery;
		}

		/// <summary>
		/// Null gives an empty string; the five characters below are replaced by entities, and
		/// everything else is copied as is.
		/// </summary>
		private static string HtmlEncode(string text)
		{
			if (text == null)
				return string.Empty;
			StringBuilder sb = new StringBuilder(text.Length + 16);
			foreach (char c in text)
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

		/// <summary>
		/// Builds at most 6 bare result divs with no page template; TotalResults stays -1 if
		/// counting threw.
		/// </summary>
		public SearchResult DeviceGetResultData(string searchTerm, int offset, string searcherId, string flt, string slt)
		{
			int rankVal = offset;
			SearchResult objSRes = new SearchResult();
			StringBuilder m_strResults = new StringBuilder(string.Empty,1024);
			int outTotalResults = -1;
			try
			{
				// Any exception is swallowed, leaving -1, which skips the result loop.
				outTotalResults = objSearch.GetNumResults(checkQuery(searchTerm), sType, searcherId);
			}
			catch{}

			if (outTotalResults > 0)
			{
				ArrayList lst = objSearch.GetSearchResults(checkQuery(searchTerm), offset, (offset+6), ref outTotalResults, sType, searcherId);

				// The range asks for offset to offset+6, but only the first 6 returned items are
				// rendered.
				int numResults = lst.Count < 6 ? lst.Count : 6;
				for (int i = 0; i < numResults ; i ++)
				{
					Result result = lst[i] as Result;
					if (result != null)
					{
						// rankVal increments only for items that are Result, so ranks run offset,
						// offset+1, and so on over rendered hits.
						StringBuilder Link = new StringBuilder(result.SummaryName + "&chunkid=" + result.Location + "&url="
							+ UrlUtility.DoubleEncode(result.Url));

						if (sType == SearchType.search)
							Link = Link.Append("&txtSearch=" + UrlUtility.DoubleEncode(searchTerm) + "&rank=" + (rankVal++));
						else
							Link = Link.Append("&searcherid=" + searcherId + "&flt=" + flt + "&slt=" + slt + "&rank=" + (rankVal++));
						
						// Double backslashes are replaced first, so "a\\b" becomes "a/b" rather
						// than "a//b".
						Link = Link.Replace(@"\\","/");
						Link = Link.Replace(@"\","/");

						string destURL = "http://" + Utils.GetLocalhost() + ":" + MelsatiaSettings.Instance.Port.ToString() + MELSATIA_TOKEN + "/page?name=" + Link;

						// Only the URL is entity-encoded here; title and excerpt are appended as
						// they come.
						m_strResults.Append("<div class=\"resultSite\"><a href=\"" + HtmlEncode(destURL) + "\">" + result.Title + "</a><br />" + result.Excerpt + "</div>");
					}
				}
			}
			objSRes.HtmlResult = m_strResults;
			objSRes.TotalResults = outTotalResults;

			return objSRes;
		}

		/// <summary>
		/// Like DeviceGetResultData but renders 4 hits, messages for error and empty cases, paging
		/// flags, and wraps everything in the SearchResultHtml template.
		/// </summary>
		public SearchResult DeviceGetSearchData(string searchTerm, int offset, string searcherId, string flt, string slt)
		{
			bool errorFlag = false;
			SearchResult objSRes = new SearchResult();
			StringBuilder m_strResults = new StringBuilder(string.Empty,1024);

			int outTotalResults = -1;
			int rankVal = offset;
			try
			{
				outTotalResults = objSearch.GetNumResults(checkQuery(searchTerm), sType, searcherId);
			}
			catch{}
			// -1 means counting failed; the message depends on searcherId: null or empty, "0", or
			// any other value.
			if ( outTotalResults == -1)
			{
				errorFlag = true;
				if (searcherId == null || searcherId == string.Empty)
				{
					m_strResults.Append(rm.GetString("indexErrorAll", Resource.Instance.CurrentCulture));
				}
				else if (searcherId == "0")
				{
					m_strResults.Append(rm.GetString("indexErrorPack", Resource.Instance.CurrentCulture));
				}
				else
				{
					m_strResults.Append(rm.GetString("indexErrorSite", Resource.Instance.CurrentCulture));
				}
			}
			else if (outTotalResults == 0)
			{
				// The search term is encoded before being put into the localized template.
				m_strResults.Append(string.Format(rm.GetString("noSearchResults", Resource.Instance.CurrentCulture), HtmlEncode(searchTerm)));
			}
			else 
			{
				ArrayList lst = objSearch.GetSearchResults(checkQuery(searchTerm), offset, (offset+4), ref outTotalResults, sType, searcherId);

				if (lst.Count > 0)
				{
					int numResults = lst.Count > 4 ? 4 : lst.Count;
					for (int i = 0; i < numResults ; i ++)
					{
						Result result = lst[i] as Result;
						if (result != null)
						{
							StringBuilder Link = new StringBuilder(result.SummaryName + "&chunkid=" + result.Location + "&url="
									+ UrlUtility.DoubleEncode(result.Url));

							if (sType == SearchType.search)
								Link = Link.Append("&txtSearch=" + UrlUtility.DoubleEncode(searchTerm) + "&searcherid=" + searcherId + "&rank=" + (rankVal++));
							else
								Link = Link.Append("&searcherid=" + searcherId + "&flt=" + flt + "&slt=" + slt + "&rank=" + (rankVal++));
						
							Link = Link.Replace(@"\\","/");
							Link = Link.Replace(@"\","/");

							string destURL = "http://" + Utils.GetLocalhost() + ":" + MelsatiaSettings.Instance.Port.ToString() + MELSATIA_TOKEN + "/page?name=" + Link;

							m_strResults.Append("<div class=\"resultSite\"><a href=\"" + HtmlEncode(destURL) + "\">" + result.Title + "</a><br />" + result.Excerpt + "</div>");
						}
					}
				}

				// Example: offset 0 with 25 hits gives 9 < 25 and 9 < 100, so Next is true; at
				// offset 91 the 100 limit turns it off.
				if (outTotalResults > offset + 9 && offset + 9 < 100)
				{
					objSRes.Next = true;
				}
				// Offsets 0 to 10 never show Prev.
				if (offset >= 11)
				{
					objSRes.Prev = true;
				}
				// Only set on this branch, so error and empty cases leave TotalResults at 0.
				objSRes.TotalResults = outTotalResults;

				m_strResults.Append("<div name=\"MoreResults\" id=\"MoreResults\"> </div>");
			}

			objSRes.HtmlResult = new StringBuilder(SearchResultHtml.strHtml.Replace(SearchResultHtml.ReplaceResultString, m_strResults.ToString()));

			// Error and zero-hit pages get the "CannotSearch" title, all others "SearchResults".
			if (errorFlag || outTotalResults <= 0)
				objSRes.HtmlResult.Replace(SearchResultHtml.ReplaceHeaderTitle, rm.GetString("CannotSearch", Resource.Instance.CurrentCulture));
			else 
				objSRes.HtmlResult.Replace(SearchResultHtml.ReplaceHeaderTitle, rm.GetString("SearchResults", Resource.Instance.CurrentCulture));

			return objSRes;
		}
		/// <summary>
		/// Returns the fragment inside the BrowseUIHtml template, either from the cache file or
		/// from a fresh search that then rewrites that file.
		/// </summary>
		public SearchResult epGetSearchData(string subsId, int offset)
		{
			string epFile = SubscriptionBUI.Instance.getEPFile(subsId.Trim());
			// Clears output left over from a previous call on this instance.
			m_strResults.Remove(0, m_strResults.Length);
			SearchResult epResultStruct = new SearchResult();
			if (File.Exists(epFile))
			{
				//verify if same day.
				long lnow = DateTime.Now.Ticks;
				long lfileDate = File.GetLastWriteTime(epFile).Ticks;
				// Stays 0 when the subscription is not found, so only file age decides.
				long lpacklastModified = 0;
				Subscription packSubscription = DeviceStoreManager.Instance.GetSubscriptionById(subsId);
				if (packSubscription != null)
					lpacklastModified = packSubscription.LastUpdatedTime.Ticks;

				// Example: a file written 10 hours ago for a subscription updated 20 hours ago is
				// reused; a file older than one day is not.
				if (lnow < lfileDate + TimeSpan.TicksPerDay 
					&& lfileDate > lpacklastModified)
				{
					try
					{				
						FileStream fs = new FileStream(epFile, FileMode.Open, FileAccess.Read, FileShare.Read, 1152);
						BinaryReader br = new BinaryReader(fs);

						// This allocation is replaced at once by ReadBytes.
						byte[] buffer = new byte[fs.Length];
						buffer = br.ReadBytes((int)fs.Length);
						
						int iLen = (int)fs.Length;

						br.Close();
						fs.Close();
						// The file holds only the fragment, which is decoded as UTF-8 and inserted
						// into the template.
						String strTmp = System.Text.Encoding.UTF8.GetString(buffer, 0, iLen);		

						epResultStruct.HtmlResult = new StringBuilder(BrowseUIHtml.strHtml);
						epResultStruct.HtmlResult = epResultStruct.HtmlResult.Replace(BrowseUIHtml.ReplaceEditorPick, strTmp);
						
						return epResultStruct;
					}
					catch(Exception e)
					{
						LOG.Error("Exception occured while searching : ", e);
						throw e;
					}
				}
			}
		
			int outTotalResults = 0;

			try
			{
				int epChoice = (int)MelsatiaSettings.Instance.SearchIndexType;

				ArrayList lst = new ArrayList();

				// Defaults to random unless the handler for subsId is a RooPackUIHandler.
				bool epRandom = true;

				RooPackUIHandler packageUIHandler = UIHandlerFactory.Instance.GetUIHandler(subsId) as RooPackUIHandler;
				if (packageUIHandler != null)
				{
					epRandom = packageUIHandler.IsEPRandom();
				}

				// Requests entries offset through offset+4, and every returned entry is rendered.
				lst = objSearch.GetSearchResultsForEP(offset, (offset+4), ref outTotalResults, subsId, epRandom);			
			
				// Both failure and no hits leave the fragment empty, and that empty fragment is
				// still written to the cache file.
				if (outTotalResults == -1)
				{
					m_strResults.Append(string.Empty);
				}
				else if (outTotalResults == 0)
				{
					m_strResults.Append(string.Empty);
				}
				else
				{
					if (lst.Count != 0)
					{				
						//Build Output HTML String 
						string epHeader = string.Empty;
						if(packageUIHandler != null)
						{
							// A package handler's own message replaces the localized "EPHeader".
							epHeader = packageUIHandler.EPMsg;
						}
						else
						{
							epHeader = rm.GetString("EPHeader", Resource.Instance.CurrentCulture);  
						}
				
						m_strResults.Append("<div class=\"heading\">" + epHeader + "</div>");
					
						for (int i = 0; i < lst.Count ; i ++)
						{
							// This direct cast throws for non-Result entries, which lands in the
							// catch below.
							Result result = (Result) lst[i];
							StringBuilder destURL = new StringBuilder("", 128);	//Final URL to use

                            StringBuilder Link = new StringBuilder(
                                        result.SummaryName + "&searcherid=" + subsId + "&chunkid=" + result.Location + "&url="
                                        + UrlUtility.DoubleEncode(result.Url));
                            
                            Link = Link.Replace(@"\\", "/");
							Link= Link.Replace(@"\", "/");

							destURL.Append("http://" + Utils.GetLocalhost() + ":" + MelsatiaSettings.Instance.Port + MELSATIA_TOKEN + "/page?name=" + Link);

							m_strResults.Append("<div class=\"resultSite\"><a href=\"" + HtmlEncode(destURL.ToString()) + "\">" + result.Title + "</a>");
							m_strResults.Append("<br />" + result.Excerpt + "</div>");	
					
						}
					}
				}

				epResultStruct.HtmlResult = new StringBuilder(BrowseUIHtml.strHtml);	
				epResultStruct.HtmlResult = epResultStruct.HtmlResult.Replace(BrowseUIHtml.ReplaceEditorPick, m_strResults.ToString());
				// Creates or overwrites the cache file with the bare fragment, matching what the
				// cached branch reads back.
				FileStream fw = File.Create(epFile, 1152);
				byte[] outBuffer = new UTF8Encoding().GetBytes(m_strResults.ToString());
				fw.Write(outBuffer, 0, outBuffer.Length);
				fw.Close();
			}
			catch(Exception e)
			{
				// Logged, then rethrown to the caller.
				LOG.Error("Exception occured while searching : ", e);
				throw e;
			}

			return epResultStruct;
		}
	}
}
