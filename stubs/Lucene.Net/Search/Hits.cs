// Stand-in for Lucene.Net 1.4 Lucene.Net.Search.Hits (see Lucene.Net.csproj): the ranked hits of one search of a
// 4.8 index, fetched 100 at first and twice as many each time a caller reads past them, as 1.4 did.
extern alias L48;
using L48Search = L48::Lucene.Net.Search;

namespace Lucene.Net.Search
{
    public sealed class Hits
    {
        private readonly L48Search.IndexSearcher searcher;
        private readonly L48Search.Query query;
        private readonly L48Search.Sort sort;
        private L48Search.TopDocs top;

        internal Hits(L48Search.IndexSearcher searcher, L48Search.Query query, L48Search.Sort sort)
        {
            this.searcher = searcher;
            this.query = query;
            this.sort = sort;
            Fetch(100);
        }

        private void Fetch(int n)
        {
            if (sort == null)
                top = searcher.Search(query, n);
            else
                top = searcher.Search(query, null, n, sort, true, false);
        }

        private L48Search.ScoreDoc HitDoc(int n)
        {
            if (n < 0 || n >= top.TotalHits)
                throw new System.IndexOutOfRangeException("Not a valid hit number: " + n);
            if (n >= top.ScoreDocs.Length)
                Fetch(System.Math.Max(top.ScoreDocs.Length * 2, n + 1));
            return top.ScoreDocs[n];
        }

        public int Length()
        {
            return top.TotalHits;
        }

        /// <summary>The stored fields of the nth hit.</summary>
        public Lucene.Net.Documents.Document Doc(int n)
        {
            return Lucene.Net.Documents.Document.From48(searcher.Doc(HitDoc(n).Doc));
        }

        /// <summary>The document number of the nth hit in the searcher's numbering.</summary>
        public int Id(int n)
        {
            return HitDoc(n).Doc;
        }
    }
}
