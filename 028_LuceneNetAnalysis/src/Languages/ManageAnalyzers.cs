using System;
using System.Collections;
using System.IO;
using Lucene.Net.Analysis.Standard;
using Lucene.Net.Analysis.ZH;

namespace Lucene.Net.Analysis.Languages
{
    /// <summary>
    /// Gives the analyzer for a language code ("en", "zh", ...); a comma list of codes, as a package's language
    /// string holds, takes its first code. Chinese gets the Chinese analyzer, every other language the standard
    /// analyzer with Porter stemming.
    /// </summary>
    public class ManageAnalyzers
    {
        private static string[] chineseStopWords;

        /// <summary>Stemming on.</summary>
        public Analyzer getAnalyzer(string language)
        {
            return getAnalyzer(language, true);
        }

        public Analyzer getAnalyzer(string language, bool stemming)
        {
            string code = language == null ? string.Empty : language.Split(',')[0].Trim().ToLower();
            Analyzer analyzer;
            if (code.StartsWith("zh"))
            {
                string dictionaryPath = Path.Combine(Path.GetDirectoryName(typeof(ManageAnalyzers).Assembly.Location), "jieba");
                analyzer = new ChineseAnalyzer(dictionaryPath, GetChineseStopWords(dictionaryPath));
            }
            else
            {
                analyzer = new StemmingAnalyzer();
            }
            analyzer.setStemming(stemming);
            return analyzer;
        }

        private static string[] GetChineseStopWords(string dictionaryPath)
        {
            if (chineseStopWords == null)
            {
                Hashtable words = WordlistLoader.GetWordSet(new FileInfo(Path.Combine(dictionaryPath, "stopwords.txt")));
                string[] list = new string[words.Count];
                words.Keys.CopyTo(list, 0);
                chineseStopWords = list;
            }
            return chineseStopWords;
        }

        /// <summary>The standard analyzer's tokens, Porter-stemmed while stemming is on.</summary>
        private class StemmingAnalyzer : Analyzer
        {
            private readonly StandardAnalyzer standard = new StandardAnalyzer();

            public override TokenStream TokenStream(string fieldName, TextReader reader)
            {
                return new PorterStemFilter(standard.TokenStream(fieldName, reader));
            }
        }
    }
}
