namespace Lucene.Net.Search
{
    /// <summary>
    /// The similarity that the indexer and every searcher set, so that index-time norms and search-time scores
    /// come from one formula: Lucene's default one.
    /// </summary>
    public class MelsatiaSimilarity : DefaultSimilarity
    {
    }
}
