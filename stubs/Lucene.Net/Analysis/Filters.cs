// Stand-in for Lucene.Net 1.4 LowerCaseFilter, StopFilter and PorterStemFilter (see Lucene.Net.csproj); each hands
// its tokens to the 4.8 filter of the same name.
extern alias L48;
using System.Collections;
using L48Analysis = L48::Lucene.Net.Analysis;

namespace Lucene.Net.Analysis
{
    public class LowerCaseFilter : TokenFilter
    {
        public LowerCaseFilter(TokenStream input)
            : base(input, s => new L48Analysis.Core.LowerCaseFilter(Lucene.Net.Util.Lucene48.Version, s))
        {
        }
    }

    public class StopFilter : TokenFilter
    {
        /// <summary>Drops the tokens whose text is a key of stopTable.</summary>
        public StopFilter(TokenStream input, Hashtable stopTable)
            : base(input, s => new L48Analysis.Core.StopFilter(Lucene.Net.Util.Lucene48.Version, s, ToSet(stopTable.Keys)))
        {
        }

        /// <summary>A stop table holding each word as key and value.</summary>
        public static Hashtable MakeStopSet(string[] stopWords)
        {
            Hashtable table = new Hashtable();
            foreach (string word in stopWords)
                table[word] = word;
            return table;
        }

        private static L48Analysis.Util.CharArraySet ToSet(ICollection words)
        {
            L48Analysis.Util.CharArraySet set = new L48Analysis.Util.CharArraySet(Lucene.Net.Util.Lucene48.Version, words.Count, false);
            foreach (object word in words)
                set.Add(word.ToString());
            return set;
        }
    }

    /// <summary>Porter stemming of each token; with the analyzer's stemming switch off (the project's addition)
    /// the tokens pass unchanged.</summary>
    public class PorterStemFilter : TokenFilter
    {
        public PorterStemFilter(TokenStream input)
            : base(input, Stem(Analyzer.Stemming))
        {
        }

        private static System.Func<L48Analysis.TokenStream, L48Analysis.TokenStream> Stem(bool stemming)
        {
            if (stemming)
                return s => new L48Analysis.En.PorterStemFilter(s);
            return s => s;
        }
    }
}
