// Stand-in for Lucene.Net 1.4 Lucene.Net.Search.Sort, SortField, Similarity, DefaultSimilarity and Explanation
// (see Lucene.Net.csproj), each handed on to its 4.8 class.
extern alias L48;
using L48Search = L48::Lucene.Net.Search;

namespace Lucene.Net.Search
{
    public class Sort
    {
        private readonly SortField[] fields;

        public Sort(SortField[] fields)
        {
            this.fields = fields;
        }

        internal L48Search.Sort To48()
        {
            L48Search.SortField[] sortFields = new L48Search.SortField[fields.Length];
            for (int i = 0; i < fields.Length; i++)
                sortFields[i] = fields[i].To48();
            return new L48Search.Sort(sortFields);
        }
    }

    public class SortField
    {
        /// <summary>Sort by relevance; the field name is not used.</summary>
        public const int SCORE = 0;

        private readonly string field;
        private readonly int type;

        public SortField(string field, int type)
        {
            this.field = field;
            this.type = type;
        }

        internal L48Search.SortField To48()
        {
            if (type == SCORE)
                return L48Search.SortField.FIELD_SCORE;
            throw new System.NotSupportedException("sort type " + type + " of field " + field);
        }
    }

    /// <summary>The scoring formula of searchers and writers.</summary>
    public abstract class Similarity
    {
        internal abstract L48Search.Similarities.Similarity To48();
    }

    public class DefaultSimilarity : Similarity
    {
        internal override L48Search.Similarities.Similarity To48()
        {
            return new L48Search.Similarities.DefaultSimilarity();
        }
    }

    /// <summary>How a document's score was reached.</summary>
    public class Explanation
    {
        private readonly L48Search.Explanation explanation;

        internal Explanation(L48Search.Explanation explanation)
        {
            this.explanation = explanation;
        }

        public override string ToString()
        {
            return explanation.ToString();
        }
    }
}
