// Stand-in for Lucene.Net 1.4 Lucene.Net.Search.Searcher, IndexSearcher and MultiSearcher (see Lucene.Net.csproj),
// searching 4.8 indexes on disk. MultiSearcher reads its indexes as one 4.8 MultiReader, so document numbers run
// on from one index to the next as in 1.4.
extern alias L48;
using L48Index = L48::Lucene.Net.Index;
using L48Search = L48::Lucene.Net.Search;

namespace Lucene.Net.Search
{
    public abstract class Searcher
    {
        internal L48Search.IndexSearcher Searcher48;

        public Hits Search(Query query)
        {
            return new Hits(Searcher48, query.To48(), null);
        }

        /// <summary>A null sort gives the hits in order of relevance.</summary>
        public Hits Search(Query query, Sort sort)
        {
            return new Hits(Searcher48, query.To48(), sort == null ? null : sort.To48());
        }

        public Explanation Explain(Query query, int doc)
        {
            return new Explanation(Searcher48.Explain(query.To48(), doc));
        }

        public void SetSimilarity(Similarity similarity)
        {
            Searcher48.Similarity = similarity.To48();
        }
    }

    public class IndexSearcher : Searcher
    {
        internal readonly Lucene.Net.Index.IndexReader Reader;
        internal readonly string Path;

        public IndexSearcher(string path)
        {
            Path = path;
            Reader = Lucene.Net.Index.IndexReader.Open(path);
            Searcher48 = new L48Search.IndexSearcher(Reader.Reader48);
        }

        public void Close()
        {
            Reader.Close();
        }
    }

    public class MultiSearcher : Searcher
    {
        private readonly IndexSearcher[] searchers;
        private readonly int[] starts;
        private readonly Lucene.Net.Index.MultiReader reader;

        public MultiSearcher(IndexSearcher[] searchables)
        {
            searchers = searchables;
            starts = new int[searchables.Length];
            L48Index.IndexReader[] readers = new L48Index.IndexReader[searchables.Length];
            int maxDoc = 0;
            for (int i = 0; i < searchables.Length; i++)
            {
                starts[i] = maxDoc;
                readers[i] = searchables[i].Reader.Reader48;
                maxDoc += readers[i].MaxDoc;
            }
            reader = new Lucene.Net.Index.MultiReader(new L48Index.MultiReader(readers, false));
            Searcher48 = new L48Search.IndexSearcher(reader.Reader48);
        }

        /// <summary>The project's addition: the indexes of this searcher read as one.</summary>
        public Lucene.Net.Index.MultiReader GetIndexMultiReader()
        {
            return reader;
        }

        /// <summary>The project's addition: the package whose index holds document n. The desktop keeps a
        /// package's index in &lt;package&gt;\Index, a card in MelsatiaStore\Index\&lt;package&gt;: the index
        /// folder named Index is named by the folder that holds it, any other by itself.</summary>
        public string GetSearcherName(int n)
        {
            int i = searchers.Length - 1;
            while (i > 0 && starts[i] > n)
                i--;
            string path = searchers[i].Path.Replace('\\', '/').TrimEnd('/');
            string name = path.Substring(path.LastIndexOf('/') + 1);
            if (!name.Equals("Index", System.StringComparison.OrdinalIgnoreCase))
                return name;
            string parent = path.Substring(0, System.Math.Max(path.LastIndexOf('/'), 0));
            return parent.Substring(parent.LastIndexOf('/') + 1);
        }
    }
}
