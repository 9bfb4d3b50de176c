using System;
using System.Collections;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using AccessLucene;
using log4net;
using Lucene.Net.Documents;
using Lucene.Net.QueryParsers;
using Lucene.Net.Search;
using Melsatia.Globalization;
using Melsatia.PackageStore;
using Melsatia.Store;
using Melsatia.Utilities;
using Searcher = AccessLucene.Searcher;

namespace Melsatia.WebServer
{
	public class Search
	{
		#region Private fields
		private static SearchResultCache resultCache = null;
		private static object cache_lock = new object();
		private static readonly ILog LOG = LogManager.GetLogger(typeof(Search));

		public int Max_Loop = 100;
		private Resource rm = Resource.Instance.GetResource();
		private int EXCERPT_LENGTH = 100;

		private string lastQuery;
		private Hits cachedHits;
		private XmlDocument encoder;
		#endregion

		public static void ClearResultCache()
		{
			lock (cache_lock)
			{
				resultCache = null;
			}
		}

		#region Private methods
		public Search()
		{
			encoder = new XmlDocument();
		}

		/// <summary>
		/// Runs the search, reusing the cached hits when the same query is repeated.
		/// @return Number of search results in total
		/// </summary>
		public int GetNumResults(string query, SearchType sType, string searcherId)
		{
			string originalQuery = query;

			query = Utils.ReplaceNonAlphaNum(query);

			try
			{
				DoSearch(query, originalQuery, searcherId, sType == SearchType.browseui);
			}
			catch (ParseException ex)
			{
				// A parse error is reported as 0 results.
				Search.LOG.Error("Lucene.Net.QueryParsers.ParseException occured while parsing the query : " + query, ex);
				return 0;
			}
			catch (Exception)
			{
				// Any other failure returns -1, which callers can tell apart from an empty result.
				return -1;
			}

			if (cachedHits == null)
				return 0;

			return cachedHits.Length();
		}

		/// <summary>
		/// xml encode text
		/// </summary>
		/// <param name="inTxt">text to be encoded</param>
		/// <returns>encoded text</returns>
		protected string XmlEncode(string inTxt)
		{
			// The shared XmlDocument is locked because it is used by every call on this instance.
			lock (encoder)
			{
				// Decoding before encoding keeps URL-escaped sequences from being escaped a second
				// time. The text node's OuterXml escapes XML special characters such as '&' and
				// '<'.
				inTxt = UrlUtility.DecodeText(inTxt);
				string outTxt = (encoder.CreateTextNode(inTxt)).OuterXml;
				return outTxt;
			}
		}

		/// <summary>
		/// Runs the search, reusing the cached hits when the same query is repeated.
		/// @return List of search results
		/// </summary>
		public ArrayList GetSearchResults(string query, int from, int to, ref int totalhits, SearchType sType, string searcherId)
		{
			string originalQuery = query;
			query = Utils.ReplaceNonAlphaNum(query);
			ArrayList returncol = new ArrayList(to - from + 1);

			// Ranges are 1-based. An inverted range or a start below 1 returns an empty list
			// without searching.
			if (to < from || from < 1)
				return returncol;

			try
			{
				DoSearch(query, originalQuery, searcherId, sType == SearchType.browseui);
			}
			catch (System.Exception)
			{
				totalhits = -1;
				return returncol;
			}

			if (cachedHits == null)
			{
				return returncol;
			}

			totalhits = cachedHits.Length();

			// Decrementing 'to' here makes it serve as an exclusive end index, which is then
			// clamped to the hit count.
			to--;
			// Clamped so that Doc(i) never runs past the last hit.
			int endIndex = cachedHits.Length() <= to ? cachedHits.Length() : to;

			if (from > endIndex)
				return returncol;

			int startIndex = from - 1;

			string query1 = string.Empty;
			string[] parsedQuery = null;

			if (sType == SearchType.browseui)
			{
				parsedQuery = Searcher.Instance.GetParsedQuery(query, searcherId);

				if (parsedQuery.Length > 0) query1 = parsedQuery[0];
			}
			else
			{
				parsedQuery = Searcher.Instance.GetParsedQuery(query, searcherId);

				if (parsedQuery.Length > 0) query1 = parsedQuery[0];
			}

			string searchAlgorithm = GetSearchAlgo(searcherId);

			for (int i = startIndex; i < endIndex; i++)
			{
				Document doc = cachedHits.Doc(i);
				Result res = new Result();
				res.Title = doc.Get(LuceneFieldConstants.TITLE);
				res.Url = doc.Get(LuceneFieldConstants.URL);

				if (res.Title == null || res.Title.Trim() == string.Empty)
				{
					try
					{
						System.Uri uri = new System.Uri(res.Url);
						res.Title = uri.Host;
					}
					catch (System.Exception)
					{
						res.Title = "[No Title]";
					}
				}
				else if (res.Title.Length > 60)
				{
					int middleBreakI = res.Title.IndexOf(' ', 40, 20);

					// IndexOf(' ', 40, 20) looks only at positions 40 to 59, so the cut lands on
					// the first space there. With no space, 57 characters plus "..." give exactly
					// 60.
					if (middleBreakI > 0)
					{
						res.Title = res.Title.Substring(0, middleBreakI) + "...";
					}
					else
					{
						res.Title = res.Title.Substring(0, 57) + "...";
					}
				}

				// Encoding happens before highlighting so the span tags added by highlight are not
				// escaped.
				res.Title = XmlEncode(res.Title);
				res.Title = this.highlight(parsedQuery, res.Title);

				string excerptId = doc.Get(LuceneFieldConstants.EXCERPTID);
				string storeId = doc.Get(LuceneFieldConstants.STORE_ID);

				// Only a delimiter after the first character splits the id. The part before it is
				// the location and the part after is the summary name.
				int packNoIndex = storeId.IndexOf(LuceneFieldConstants.PACKAGE_NUMBER_DELIMITER);

				if (packNoIndex > 0)
				{
					res.Location = storeId.Substring(0, packNoIndex);
					// Adding one skips the delimiter itself.
					res.SummaryName = storeId.Substring(packNoIndex += 1);
				}
				else
				{
					res.Location = storeId;
					// With no delimiter, the summary name comes from the searcher, looked up by
					// the Lucene document id.
					res.SummaryName = Searcher.Instance.GetSearcherName(cachedHits.Id(i), searcherId);
				}

				if (sType == SearchType.browseui && searchAlgorithm == Searcher.USE_RECENCY)
				{
					// In browse mode with the recency algorithm, the stored comment is used
					// instead of an excerpt from the package text.
					res.Excerpt = doc.Get(LuceneFieldConstants.BROWSEUI_COMMENT);

					if (res.Excerpt == null || res.Excerpt == string.Empty)
					{
						// A single space stands in for a missing excerpt.
						res.Excerpt = " ";
					}
				}
				else
				{
					// The excerpt source is the "_text" package of the summary, keyed by the
					// excerpt id.
					PackageStoreContent content = PackageStoreManager.Instance.GetFileData(res.SummaryName + "_text", excerptId);
					byte[] data = null;

					if (content != null) data = content.getContent();

					if (data == null || data.Length == 0)
					{
						res.Excerpt = " ";
					}
					else
					{
						string contentType = content.getContentType();
						Encoding enc = Utils.GetEncoding(contentType);
						string excerpt = enc.GetString(data, 0, data.Length);
						string htmlLessText;
						// The excerpt is built around the first parsed term only, while every
						// parsed term is highlighted.
						htmlLessText = this.GenerateExcerpt(query1, excerpt);
						htmlLessText = this.XmlEncode(htmlLessText);
						htmlLessText = this.highlight(parsedQuery, htmlLessText);
						res.Excerpt = htmlLessText;
					}
				}

				returncol.Add(res);
			}

			return returncol;
		}

		public string GetSearchAlgo(string subsId)
		{
			if (subsId != null)
			{
#if DEVICE
				Subscription mySubs = DeviceStoreManager.Instance.GetSubscriptionById(subsId);
#else
				Melsatia.Subscriptions.Subscription mySubs = StoreManager.Instance.GetSubscription(subsId);
#endif
				if (mySubs != null)
				{
					// The search algorithm is read from the subscription's "sa" parameter. It is
					// null when there is no id or no matching subscription.
					return mySubs.GetAppParameter("sa");
				}
			}
			return null;
		}

		#region SearchHelper methods
		private void DoSearch(string cleanQuery, string originalQuery, string searcherId, bool isBUIReq)
		{
			// Cleared first so that a failed or empty lookup never leaves hits from an earlier
			// query in this instance.
			cachedHits = null;
			lock (cache_lock)
			{
				if (resultCache != null)
				{
					// The cache key is the raw query, not the cleaned one, together with the
					// browse flag and the searcher id. A change to any of the three forces a new
					// search.
					if (originalQuery == resultCache.SearchQuery && isBUIReq == resultCache.IsBUI
						 && searcherId == resultCache.SearcherId)
					{
						cachedHits = resultCache.CachedHits;
						return;
					}
				}
			}

			try
			{
				// handle url
				System.Uri uri = new System.Uri(originalQuery);

				// The query is treated as a URL only when the parsed form matches it exactly.
				// Anything else, including strings that make Uri throw, falls through to the text
				// search.
				if (uri.AbsoluteUri.Equals(originalQuery))
				{
					// Escaped so that characters such as ':' and '/' reach the URL searcher as
					// literal text rather than as query syntax.
					string escape = QueryParser.Escape(uri.AbsoluteUri);
					cachedHits = Searcher.Instance.MultiIndexUrlSearcher(escape, searcherId);
				}
			}
			catch
			{
				cachedHits = null;
			}

			// A URL that finds nothing still gets the normal text search, using the cleaned query.
			if (cachedHits == null || cachedHits.Length() == 0)
			{
				cachedHits = Searcher.Instance.MultiIndexSort(cleanQuery, searcherId, GetSearchAlgo(searcherId), isBUIReq);
			}

			// The shared cache is replaced only by a non-null result, so a null search keeps the
			// previous entry.
			if (cachedHits != null)
			{
				SearchResultCache cache = new SearchResultCache();
				cache.SearchQuery = originalQuery;
				cache.SearcherId = searcherId;
				cache.CachedHits = cachedHits;
				cache.IsBUI = isBUIReq;
				lock (cache_lock)
				{
					resultCache = cache;
				}
			}
		}
		#endregion

		/// <summary>
		/// Runs the search, reusing the cached hits when the same query is repeated.
		/// @return List of search results
		/// </summary>
		public ArrayList GetSearchResults(string query, int from, int to, ref int totalhits, string searcherId)
		{
			string originalQuery = query;
			query = Melsatia.Utilities.Utils.ReplaceNonAlphaNum(query);
			ArrayList returncol = new ArrayList(to - from + 1);

			if (to < from || from < 1)
				return returncol;

			try
			{
				bool isBUIReq = false;
				DoSearch(query, originalQuery, searcherId, isBUIReq);

				if (cachedHits == null)
					return returncol;
			}
			catch (System.Exception)
			{
				totalhits = -1;
				return returncol;
			}

			totalhits = cachedHits.Length();

			//last index of hits list shown in results
			to--;
			int endIndex = cachedHits.Length() <= to ? cachedHits.Length() : to;

			if (from > endIndex)
				return returncol;

			int startIndex = from - 1;

			string query1 = string.Empty;
			string[] tempSortTerms = Searcher.Instance.GetParsedQuery(query, searcherId);
			if (tempSortTerms.Length > 0)
			{
				query1 = tempSortTerms[0];
			}

			for (int i = startIndex; i < endIndex; i++)
			{
				Document doc = cachedHits.Doc(i);
				Result res = new Result();
				res.Title = doc.Get(LuceneFieldConstants.TITLE);
				res.Url = doc.Get(LuceneFieldConstants.URL);

				if (res.Title == null || res.Title.Trim() == string.Empty)
				{
					try
					{
						System.Uri uri = new System.Uri(res.Url);
						res.Title = uri.Host;
					}
					catch (System.Exception)
					{
						res.Title = "[No Title]";
					}
				}
				else if (res.Title.Length > 55)
				{
					// This searches positions 40 to 54 for a space. The fallback keeps 52
					// characters plus "...", which is 55 in all.
					int middleBreakI = res.Title.IndexOf(' ', 40, 15);

					if (middleBreakI > 0)
					{
						res.Title = res.Title.Substring(0, middleBreakI) + "...";
					}
					else
					{
						res.Title = res.Title.Substring(0, 52) + "...";
					}
				}
				res.Title = XmlEncode(res.Title);
				res.Title = this.highlight(tempSortTerms, res.Title);

				string excerptId = doc.Get(Lucene.Net.Search.LuceneFieldConstants.EXCERPTID);
				string storeId = doc.Get(Lucene.Net.Search.LuceneFieldConstants.STORE_ID);

				int packNoIndex = storeId.IndexOf(Lucene.Net.Search.LuceneFieldConstants.PACKAGE_NUMBER_DELIMITER);

				if (packNoIndex > 0)
				{
					res.Location = storeId.Substring(0, packNoIndex);
					res.SummaryName = storeId.Substring(packNoIndex += 1);
				}
				else
				{
					res.Location = storeId;
					res.SummaryName = AccessLucene.Searcher.Instance.GetSearcherName(cachedHits.Id(i), searcherId);
				}

				{
					PackageStoreContent content = PackageStoreManager.Instance.GetFileData(res.SummaryName + "_text", excerptId);
					byte[] data = null;

					if (content != null)
						data = content.getContent();

					if (data == null || data.Length == 0)
					{
						res.Excerpt = " ";
					}
					else
					{
						string contentType = content.getContentType();
						Encoding enc = Utils.GetEncoding(contentType);
						string excerpt = enc.GetString(data, 0, data.Length);

						string htmlLessText;
						htmlLessText = this.GenerateExcerpt(query1, excerpt);
						htmlLessText = this.XmlEncode(htmlLessText);
						htmlLessText = this.highlight(tempSortTerms, htmlLessText);
						res.Excerpt = htmlLessText;
					}
				}

				returncol.Add(res);
			}

			return returncol;
		}

		public ArrayList GetTopicResults(string searcherId, string query, int from, int to, ref int totalhits)
		{
			string originalQuery = query;
			query = Melsatia.Utilities.Utils.ReplaceNonAlphaNum(query);
			ArrayList returncol = new ArrayList(to - from + 1);

			if (to < from || from < 1)
				return returncol;

			try
			{
				bool isBUIReq = true;
				DoSearch(query, originalQuery, searcherId, isBUIReq);

				if (cachedHits == null)
					return returncol;
			}
			catch (System.Exception)
			{
				totalhits = -1;
				return returncol;
			}

			totalhits = cachedHits.Length();

			// last index of hits list shown in results
			int endIndex = cachedHits.Length() <= to ? cachedHits.Length() : to;

			if (from > endIndex)
				return returncol;

			int startIndex = from - 1;

			string query1 = string.Empty;
			string[] tempSortTerms = AccessLucene.Searcher.Instance.GetParsedQuery(query, searcherId);
			if (tempSortTerms.Length > 0)
			{
				query1 = tempSortTerms[0];
			}

			string searchAlgorithm = GetSearchAlgo(searcherId);

			for (int i = startIndex; i < endIndex; i++)
			{
				Document doc = cachedHits.Doc(i);
				Result res = new Result();
				res.Url = doc.Get(LuceneFieldConstants.URL);
				res.Title = doc.Get(LuceneFieldConstants.TITLE);

				if (res.Title == null || res.Title.Trim() == string.Empty)
				{
					try
					{
						System.Uri uri = new System.Uri(res.Url);
						res.Title = uri.Host;
					}
					catch (System.Exception)
					{
						res.Title = "[No Title]";
					}
				}
				else if (res.Title.Length > 55)
				{
					int middleBreakI = res.Title.IndexOf(' ', 40, 15);

					if (middleBreakI > 0)
					{
						res.Title = res.Title.Substring(0, middleBreakI) + "...";
					}
					else
					{
						res.Title = res.Title.Substring(0, 52) + "...";
					}
				}
				res.Title = XmlEncode(res.Title);
				res.Title = this.highlight(tempSortTerms, res.Title);

				string excerptId = doc.Get(LuceneFieldConstants.EXCERPTID);
				string storeId = doc.Get(LuceneFieldConstants.STORE_ID);

				int packNoIndex = storeId.IndexOf(LuceneFieldConstants.PACKAGE_NUMBER_DELIMITER);

				if (packNoIndex > 0)
				{
					res.Location = storeId.Substring(0, packNoIndex);
					res.SummaryName = storeId.Substring(packNoIndex += 1);
				}
				else
				{
					res.Location = storeId;
					res.SummaryName = AccessLucene.Searcher.Instance.GetSearcherName(cachedHits.Id(i), searcherId);
				}

				if (searchAlgorithm == Searcher.USE_RECENCY)
				{
					res.Excerpt = doc.Get(LuceneFieldConstants.BROWSEUI_COMMENT);

					if (res.Excerpt == null || res.Excerpt == string.Empty)
					{
						res.Excerpt = " ";
					}
				}
				else
				{
					PackageStoreContent content = PackageStoreManager.Instance.GetFileData(res.SummaryName + "_text", excerptId);
					byte[] data = null;

					if (content != null) data = content.getContent();

					if (data == null || data.Length == 0)
					{
						res.Excerpt = " ";
					}
					else
					{
						string contentType = content.getContentType();
						Encoding enc = Utils.GetEncoding(contentType);
						string excerpt = enc.GetString(data, 0, data.Length);
						string htmlLessText;
						htmlLessText = this.GenerateExcerpt(query1, excerpt);
						htmlLessText = this.XmlEncode(htmlLessText);
						htmlLessText = this.highlight(tempSortTerms, htmlLessText);
						res.Excerpt = htmlLessText;
					}
				}

				returncol.Add(res);
			}

			return returncol;
		}


		public ArrayList GetSearchResultsForEP(int from, int to, ref int totalhits, string searcherId, bool random)
		{
			ArrayList returncol = new ArrayList(to - from + 1);

			if (to < from || from < 1)
				return returncol;

			if (lastQuery == null)
			{
				lastQuery = string.Empty;
			}

			try
			{
				cachedHits = Searcher.Instance.MultiIndexSortEditorPick(searcherId, GetSearchAlgo(searcherId));
			}
			catch (System.Exception)
			{
				totalhits = -1;
				return returncol;
			}

			// Records the searcher id whether or not any hits come back.
			lastQuery = searcherId;

			if (cachedHits == null)
			{
				totalhits = 0;
				return returncol;
			}

			int endIndex = cachedHits.Length() <= to ? cachedHits.Length() : to;

			// Featured entries are capped at 5. totalhits reports this capped count, not the full
			// hit count.
			if (endIndex > 5) endIndex = 5;

			totalhits = endIndex;

			if (from > endIndex)
				return returncol;

			int[] selectIndex = new int[endIndex];

			if (!random)
			{
				for (int i = 0; i < endIndex; ++i)
				{
					selectIndex[i] = i;
				}
			}
			else
			{
				Random ran = new Random(System.Environment.TickCount);
				// i advances only when the newly drawn index differs from all earlier picks, so no
				// entry appears twice. This always ends because endIndex is never larger than
				// cachedHits.Length().
				for (int i = 0; i < endIndex; )
				{
					int j;
					// Picks are drawn from all hits, while their count is limited by the capped
					// endIndex.
					selectIndex[i] = ran.Next(cachedHits.Length());
					for (j = 0; j < i; j++)
					{
						if (selectIndex[j] == selectIndex[i]) break;
					}
					if (j >= i) i++;
				}
			}

			for (int i = from - 1; i < endIndex; i++)
			{
				Document doc = cachedHits.Doc(selectIndex[i]);
				Result res = new Result();

				res.Title = doc.Get(LuceneFieldConstants.BROWSEUI_TITLE);
				res.Url = doc.Get(LuceneFieldConstants.URL);
				if (res.Title == null || res.Title.Trim() == string.Empty)
				{
					res.Title = doc.Get(LuceneFieldConstants.TITLE);

					// The browse title is preferred, then the normal title, then the placeholder.
					// No host name is taken from the URL here.
					if (res.Title == null || res.Title.Trim() == string.Empty)
					{
						res.Title = "[No Title]";
					}
				}

				if (res.Title.Length > 60)
				{
					int middleBreakI = res.Title.IndexOf(' ', 40, 20);

					if (middleBreakI > 0)
					{
						// Unlike the search lists, this list gets no "..." and no hard cut when a
						// long title has no space in positions 40 to 59.
						res.Title = res.Title.Substring(0, middleBreakI);
					}
				}
				res.Title = XmlEncode(res.Title);

				string storeId = doc.Get(LuceneFieldConstants.STORE_ID);

				int packNoIndex = storeId.IndexOf(LuceneFieldConstants.PACKAGE_NUMBER_DELIMITER);

				if (packNoIndex > 0)
				{
					res.Location = storeId.Substring(0, packNoIndex);
					res.SummaryName = storeId.Substring(packNoIndex += 1);
				}
				else
				{
					res.Location = storeId;
					res.SummaryName = Searcher.Instance.GetSearcherName(cachedHits.Id(selectIndex[i]), searcherId);
				}

				res.Excerpt = doc.Get(LuceneFieldConstants.BROWSEUI_COMMENT);

				// The literal text "null" stored in the field counts as empty, the same as a
				// missing value.
				if ((res.Excerpt == string.Empty) || (res.Excerpt == null) || (res.Excerpt == "null"))
				{
					res.Excerpt = " ";
				}

				res.Excerpt = XmlEncode(res.Excerpt);

				returncol.Add(res);
			}

			return returncol;
		}

		protected string GenerateExcerpt(string query, string text)
		{
			Utils.DevicePlatform pf = Utils.GetPlatformType();

			if (pf == Utils.DevicePlatform.SmartPhone)
			{
				// This overwrites the instance field, so every later excerpt from this object also
				// uses 65.
				EXCERPT_LENGTH = 65;
			}

			// Half the excerpt length, rounded up: 100 gives 50 and 65 gives 33.
			int sideLength = (int)System.Math.Ceiling(EXCERPT_LENGTH / 2.0);
			string term = query;
			int occur = -1;
			int begin = 0;
			bool begin_ok = true;

			// The text is scanned in windows of 1024, then 2048 characters, then the rest. Each
			// step moves 'begin' back by the term length so that a match crossing a window edge is
			// still found.
			int[] sufEndArray = { 1024, 2048 };
			int sufEndIdx = 0;

			while ((occur == -1) && ((begin_ok) && (term != string.Empty)))
			{
				string sufText = string.Empty;

				int offset = begin;

				if ((sufEndIdx < sufEndArray.Length) && ((begin + sufEndArray[sufEndIdx]) < text.Length))
				{
					sufText = text.Substring(begin, sufEndArray[sufEndIdx]).ToLower();
					// 'offset' keeps the window start so that a match position can be turned back
					// into a position in the whole text.
					begin = begin + sufEndArray[sufEndIdx] - term.Length;
				}
				else
				{
					sufText = text.Substring(begin, (text.Length - begin)).ToLower();
					begin_ok = false;
				}

				int tempoccur = sufText.IndexOf(term.ToLower());
				// Matches inside a longer word are skipped. A match at position 0 is accepted
				// without these checks.
				while ((tempoccur > 0) && (predBad(sufText, tempoccur) || (succBad(sufText, tempoccur, term))))
				{
					tempoccur = sufText.IndexOf(term.ToLower(), tempoccur + 1);
				}

				if (tempoccur >= 0)
				{
					occur = tempoccur + offset;
				}

				sufEndIdx++;
			}

			// A text shorter than the excerpt length is returned whole, whether or not the term
			// was found.
			if (text.Length < EXCERPT_LENGTH)
			{
				return text;
			}

			if (occur < 0)
			{
				return text.Substring(0, EXCERPT_LENGTH) + "...";
			}
			else if (occur < sideLength)
			{
				// This searches backwards from position 100 through 51 (for length 100) for a
				// space, so the excerpt ends on a word boundary.
				int endIndex = text.LastIndexOf(' ', EXCERPT_LENGTH, sideLength);

				if (endIndex < 0)
				{
					endIndex = EXCERPT_LENGTH;
				}

				return text.Substring(0, endIndex) + "...";
			}
			else
			{
				bool cjk = false;

				if (Utils.isCJK(text))
				{
					cjk = true;
				}

				int endIndex = occur + sideLength;

				int temp;

				// A sentence start is looked for in the sideLength characters before the match.
				// CJK text uses the ideographic full stop.
				temp = text.IndexOf(cjk ? "。" : ". ", occur - sideLength, sideLength);

				if (temp < 0)
				{
					// Fallback start: a space followed by a capital letter, from which a fixed
					// 100-character span is returned as it is, without "...".
					Regex r = new Regex("( [A-Z].{99})", RegexOptions.Singleline);
					Match m = r.Match(text, occur - sideLength, sideLength);

					if (m.Success)
					{
						return m.Groups[1].Value;
					}

					temp = occur - sideLength;

					temp = text.IndexOf(" ", temp, sideLength);
					if (temp < 0)
					{
						temp = occur - sideLength;
					}
					temp++;
				}
				else
				{
					// Steps past the ". " so the excerpt starts at the next sentence.
					temp += 2;
				}

				// The end is extended to the next space after the match plus half the excerpt
				// length. If the text is too short for that, the search starts at the match.
				endIndex = occur + sideLength > text.Length ? occur : occur + sideLength;
				endIndex = text.IndexOf(' ', endIndex);

				if (endIndex < 0)
				{
					if (occur + sideLength == text.Length)
					{
						endIndex = text.Length - 1;
					}
					else
					{
						endIndex = occur + sideLength > text.Length ? text.Length - 1 : occur + sideLength;
					}
				}

				// Only CJK excerpts are capped at EXCERPT_LENGTH, because they may lack spaces to
				// bound them.
				return text.Substring(temp, cjk ? System.Math.Min(EXCERPT_LENGTH, endIndex - temp + 1) : endIndex - temp + 1) + "...";
			}
		}

		protected bool predBad(string text, int occur)
		{
			bool ret = occur > 0 ? System.Char.IsLetterOrDigit(text[occur - 1]) : false;

			return ret;
		}

		protected bool succBad(string text, int occur, string term)
		{
			if (isNumber(term))
			{
				// For numeric terms only a following digit disqualifies, so "12" does not match
				// inside "123".
				bool ret = occur + term.Length < text.Length ? System.Char.IsDigit(text[occur + term.Length]) : false;
				return ret;
			}

			bool ret1;

			if (occur + term.Length < (text.Length - 1))
			{
				// A following letter or digit makes the match bad, unless it is a single "s" that
				// ends the word. This lets plurals such as "term" in "terms" count as matches.
				ret1 = ((text.Substring(occur + term.Length, 1).ToLower() != "s") || (System.Char.IsLetterOrDigit(text[occur + term.Length + 1]))) && (System.Char.IsLetterOrDigit(text[occur + term.Length]));
			}
			else if (occur + term.Length < text.Length)
			{
				ret1 = (text.Substring(occur + term.Length, 1).ToLower() != "s") && (System.Char.IsLetterOrDigit(text[occur + term.Length]));
			}
			else
			{
				ret1 = false;
			}

			return ret1;
		}

		protected bool isNumber(string term)
		{
			for (int i = 0; i < term.Length; i++)
			{
				if (!System.Char.IsDigit(term[i]))
				{
					return false;
				}
			}

			return true;
		}

		protected int highlightEnd(string text, int termEnd)
		{
			int ret = termEnd;

			// The highlight is widened by one character when exactly one letter or digit follows
			// the term, so a trailing plural "s" is highlighted with it.
			if (termEnd < (text.Length - 1) && (System.Char.IsLetterOrDigit(text[termEnd + 1])))
			{
				if (termEnd < (text.Length - 2))
				{
					if (!System.Char.IsLetterOrDigit(text[termEnd + 2]))
					{
						ret = termEnd + 1;
					}
				}
				else
				{
					ret = termEnd + 1;
				}
			}

			return ret;
		}

		protected string highlight(string[] tokens, string excerpt)
		{
			string temp = new string(excerpt.ToCharArray());

			try
			{
				// Placeholder marks are inserted first and swapped for span tags only after all
				// terms are done. This way a later term cannot match text inside a tag that was
				// already inserted.
				string startMark = "-AAABBCxxxxCBBAAA";
				string endMark = "AAABBC/xxxxCBBAAA-";

				bool isCJK = false;

				foreach (string term in tokens)
				{
					if (Utils.isCJK(term))
					{
						isCJK = true;
					}

					excerpt = this.highlightOne(term, excerpt, startMark, endMark);
				}

				string fontStyle = string.Empty;

				if (isCJK)
				{
					fontStyle = "<span class=\"cjk_search_term_highlight\">";
				}
				else
				{
					fontStyle = "<span class=\"search_term_highlight\">";
				}

				string tagEnd = "</span>";

				excerpt = excerpt.Replace(startMark, fontStyle);
				excerpt = excerpt.Replace(endMark, tagEnd);

				return excerpt;
			}
			catch
			{
				// On any failure the copy made before marking is returned, so the caller gets
				// unhighlighted text rather than half-replaced marks.
				return temp;
			}
		}

		protected string highlightOne(string term, string excerpt, string startMark, string endMark)
		{
			if (term.Length > 0)
			{
				int wordLength = term.Length;
				int startPos = 0;

				for (int temp = excerpt.ToLower().IndexOf(term.ToLower(), startPos); temp != -1; temp = excerpt.ToLower().IndexOf(term.ToLower(), startPos))
				{
					if (!Utils.isCJK(term))
					{
						// Whole-word checks apply only to non-CJK terms. CJK terms are highlighted
						// wherever they occur.
						if (succBad(excerpt, temp, term) || predBad(excerpt, temp))
						{
							startPos = temp + wordLength;
							continue;
						}
					}

					int testLength = temp + wordLength - 1;
					int testEnd = this.highlightEnd(excerpt, testLength);

					if (temp > 0)
					{
						// A preceding space, or CJK punctuation, is pulled inside the highlight.
						// The check against endMark keeps CJK punctuation from being pulled in
						// when it directly follows a previous highlight's end mark.
						if (System.Char.IsWhiteSpace(excerpt[temp - 1]) || (Utils.isCJK(term) && Utils.isCJKPunctations(excerpt[temp - 1])
							 && !excerpt.Substring(System.Math.Max(0, temp - endMark.Length), System.Math.Min(temp, endMark.Length)).Equals(endMark)))
						{
							temp = temp - 1;
						}
					}

					string hightlightText = excerpt.Substring(temp, testEnd - temp + 1);
					string surroundedText = startMark + hightlightText + endMark;
					excerpt = excerpt.Remove(temp, hightlightText.Length);
					excerpt = excerpt.Insert(temp, surroundedText);
					// Searching resumes after the inserted marks, so the same occurrence is never
					// wrapped twice.
					startPos = temp + surroundedText.Length;
				}
			}

			return excerpt;
		}

		#endregion

	}
}
