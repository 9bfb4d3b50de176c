// Stand-in for Lucene.Net 1.4 Lucene.Net.QueryParsers.QueryParser, MultiFieldQueryParser and ParseException (see
// Lucene.Net.csproj), handed on to the 4.8 classic query parser set to parse as 1.4 did (words the analyzer splits
// become a phrase).
extern alias L48;
using Lucene.Net.Analysis;
using Lucene.Net.Search;
using L48Classic = L48::Lucene.Net.QueryParsers.Classic;

namespace Lucene.Net.QueryParsers
{
    public class QueryParser
    {
        public const int OR_OPERATOR = 0;
        public const int AND_OPERATOR = 1;

        public enum Operator
        {
            OR = OR_OPERATOR,
            AND = AND_OPERATOR
        }

        private readonly L48Classic.QueryParser parser;

        public QueryParser(string field, Analyzer analyzer)
        {
            parser = new L48Classic.QueryParser(Lucene.Net.Util.Lucene48.Version, field, analyzer.To48());
            parser.AutoGeneratePhraseQueries = true;
        }

        /// <summary>The operator between words with none written: OR_OPERATOR or AND_OPERATOR.</summary>
        public void SetOperator(int op)
        {
            parser.DefaultOperator = op == AND_OPERATOR ? L48Classic.Operator.AND : L48Classic.Operator.OR;
        }

        public Query Parse(string query)
        {
            try
            {
                return new ParsedQuery(parser.Parse(query));
            }
            catch (L48Classic.ParseException e)
            {
                throw new ParseException(e.Message);
            }
        }

        public static Query Parse(string query, string field, Analyzer analyzer)
        {
            return new QueryParser(field, analyzer).Parse(query);
        }

        /// <summary>Puts a backslash before each character that is query syntax.</summary>
        public static string Escape(string s)
        {
            return L48Classic.QueryParserBase.Escape(s);
        }
    }

    public class MultiFieldQueryParser
    {
        /// <summary>The query parsed against each field; a hit matches it in any of them.</summary>
        public static Query Parse(string query, string[] fields, Analyzer analyzer)
        {
            BooleanQuery bQuery = new BooleanQuery();
            foreach (string field in fields)
                bQuery.Add(QueryParser.Parse(query, field, analyzer), false, false);
            return bQuery;
        }
    }

    public class ParseException : System.Exception
    {
        public ParseException(string message) : base(message)
        {
        }
    }
}
