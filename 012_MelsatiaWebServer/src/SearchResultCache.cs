using Lucene.Net.Search;
namespace Melsatia.WebServer
{
	/// <summary>
	/// Summary description for SearchResultCache.
	/// </summary>
	public class SearchResultCache
	{


        #region Member variables

        /// <summary>
        /// Holds one search's Hits together with the query and searcher id they came from, so a
        /// later page of results can reuse them instead of searching again.
        /// </summary>
        private Hits  cachedHits;
        private string searchQuery;
        private string searcherId;
        /// <summary>
        /// Defaults to false until it is set.
        /// </summary>
        private bool   isBUI = false;

        #endregion Member variables 
		
        #region properties

        /// <summary>
        /// Property to get or set the CachedHits
        /// </summary>
        public Lucene.Net.Search.Hits CachedHits
        {
            set { cachedHits = value; }
            get { return cachedHits; }
        }
        /// <summary>
        /// Property to get or set the SearchQuery
        /// </summary>
        public string SearchQuery
        {
            set { searchQuery = value; }
            get { return searchQuery; }
        }
        /// <summary>
        /// Property to get or set the SearcherId
        /// </summary>
        public string SearcherId
        {
            set { searcherId = value; }
            get { return searcherId; }
        }
        /// <summary>
        /// Property to get or set the IsBUI
        /// </summary>
        public bool  IsBUI
        {
            set { isBUI = value; }
            get { return isBUI; }
        }

        #endregion properties

	}
}
