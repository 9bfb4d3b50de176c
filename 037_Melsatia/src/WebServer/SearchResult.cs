/*
 * Plain holder of one search result page: its HTML, package name, total count, previous/next
 * flags, content type, raw results and session number.
 */
using System.Text;
using System.Collections; 

namespace Melsatia.WebServer
{
	/// <summary>
	/// Summary description for SearchResult.
	/// </summary>
	public class SearchResult
	{
		#region public member data 
		public StringBuilder HtmlResult;
		public string PackageName;
		public int TotalResults;
		public bool Prev;
		public bool Next;
		public string ContentType;
		public ArrayList luceneResults;
		public int sessionId;
		#endregion
	}
}
