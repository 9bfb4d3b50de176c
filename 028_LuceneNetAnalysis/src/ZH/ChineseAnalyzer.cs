using System;
using System.Collections;
using Lucene.Net.Analysis;
using Segmenter.Net;
namespace Lucene.Net.Analysis.ZH
{
    /// <summary>An Analyzer that tokenizes text into Chinese words and
    /// filters out stop words.
    /// </summary>
    public class ChineseAnalyzer : Analyzer
    {
        private Hashtable stopTable;
        Segmenter.Net.Segmenter seg = null;
        private string DictionaryPath = string.Empty;

        public ChineseAnalyzer( String DictionaryPath, String[] Stopwords)
        {
			this.DictionaryPath = DictionaryPath;
            seg = new Segmenter.Net.Segmenter(2, true, DictionaryPath);
            stopTable = StopFilter.MakeStopSet(Stopwords);
        }

        /// <summary>Creates a TokenStream which tokenizes all the text in the
        /// provided Reader.
        /// </summary>
        /// <returns> A TokenStream build from a ChineseTokenizer filtered with
        /// StopFilter.
        /// </returns>
        public override TokenStream TokenStream(System.IO.TextReader reader)
        {
            // The tokenizer receives the segmenter built in the constructor, so every stream from
            // this analyzer shares one instance.
            TokenStream result = new ChineseTokenizer(reader, seg);
            result = new LowerCaseFilter(result);
            // Stop words are matched after lowercasing, so the stop list must hold lowercase
            // entries; stemming runs last, so stop entries are compared against unstemmed words.
            result = new StopFilter(result, stopTable);
            result = new PorterStemFilter(result);
            return result;
        }
    }
}
