// Stand-in for Lucene.Net 1.4 Lucene.Net.Search.Query and BooleanQuery (see Lucene.Net.csproj); each query is
// turned into its 4.8 query when it is searched.
extern alias L48;
using System.Collections;
using L48Search = L48::Lucene.Net.Search;

namespace Lucene.Net.Search
{
    public abstract class Query
    {
        internal abstract L48Search.Query To48();
    }

    /// <summary>A query the 4.8 query parser made.</summary>
    internal sealed class ParsedQuery : Query
    {
        private readonly L48Search.Query query;

        internal ParsedQuery(L48Search.Query query)
        {
            this.query = query;
        }

        internal override L48Search.Query To48()
        {
            return query;
        }
    }

    public class BooleanQuery : Query
    {
        private readonly ArrayList clauses = new ArrayList();

        /// <summary>required: every hit matches it; prohibited: no hit matches it; neither: it only adds to the score.</summary>
        public void Add(Query query, bool required, bool prohibited)
        {
            L48Search.Occur occur = required ? L48Search.Occur.MUST : prohibited ? L48Search.Occur.MUST_NOT : L48Search.Occur.SHOULD;
            clauses.Add(new DictionaryEntry(query, occur));
        }

        internal override L48Search.Query To48()
        {
            L48Search.BooleanQuery query = new L48Search.BooleanQuery();
            foreach (DictionaryEntry clause in clauses)
                query.Add(((Query)clause.Key).To48(), (L48Search.Occur)clause.Value);
            return query;
        }
    }
}
