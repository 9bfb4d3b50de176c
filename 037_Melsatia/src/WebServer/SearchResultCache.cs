namespace Melsatia.WebServer {
	/// <summary>
	/// Summary description for SearchResultCache.
	/// </summary>
	public class SearchResultCache {
		/// <summary>
		/// The constructor for the SearchResultCache class
		/// </summary>
		public SearchResultCache() {}

		/// <summary>
		/// This is a plain holder; the caller sets each of the four values on its own, and none is
		/// checked.
		/// </summary>
		public Lucene.Net.Search.Hits CachedHits {
			get { return cachedHits;}
			set { cachedHits = value;}
		}
		public string SearchQuery {
			get { return searchQuery;}
			set { searchQuery = value;}
		}
		public string SearcherId {
			get { return searcherId;}
			set { searcherId = value;}
		}
		public bool IsBUI {
			get { return isBUI;}
			set { isBUI = value;}
		}

		#region Declarations
		private Lucene.Net.Search.Hits cachedHits; //This will hold the Hits object which is the search result
		private string searchQuery;//This holds the search query.
		private string searcherId;//This holds the searcher ID.
		private bool isBUI;
		#endregion Declarations
	}
} // end namespace
