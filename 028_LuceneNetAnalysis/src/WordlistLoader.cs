using System;
using System.IO;
using System.Collections;

namespace Lucene.Net.Analysis
{
    /// <summary>Loader for text files that represent a list of stopwords.
    /// </summary>
    public class WordlistLoader
    {
        /// <summary>Loads a text file and adds every line as an entry to a Hashtable (omitting
        /// leading and trailing whitespace). Every line of the file should contain only 
        /// one word. The words need to be in lowercase if you make use of an
        /// Analyzer which uses LowerCaseFilter (like StandardAnalyzer).
        /// 
        /// </summary>
        /// <param name="wordfile">File containing the wordlist
        /// </param>
        /// <returns> A Hashtable with the reader's words
        /// </returns>
        public static System.Collections.Hashtable GetWordSet(System.IO.FileInfo wordfile)
        {
            System.Collections.Hashtable result = new System.Collections.Hashtable();
            System.IO.StreamReader sr = null;
            StreamReader sr2 = null;
            try
            {
                sr = new System.IO.StreamReader(wordfile.FullName, System.Text.Encoding.Default);
                // The second reader wraps the first one's base stream and reuses its detected
                // encoding; lines are read only through it.
                sr2 = new StreamReader(sr.BaseStream, sr.CurrentEncoding);
                System.String word = null;
                while ((word = sr2.ReadLine()) != null)
                {
                    System.String trimmedWord = word.Trim();
                    // Lines are trimmed before use as keys, so duplicates collapse into one entry,
                    // and a blank line adds the empty string as a key.
                    result[trimmedWord] = trimmedWord;
                }
            }
            finally
            {
                // The inner reader is closed first; both readers share one stream, so closing the
                // outer one afterwards closes the stream again.
                if (sr2 != null)
                    sr2.Close();
                if (sr != null)
                    sr.Close();
            }
            return result;
        }

        /// <summary>Loads a text file and adds every line as an entry to a Hashtable (omitting
        /// leading and trailing whitespace). Every line of the file should contain only 
        /// one word. The words need to be in lowercase if you make use of an
        /// Analyzer which uses LowerCaseFilter (like StandardAnalyzer).
        /// </summary>
        /// <param name="path"></param>
        /// <param name="wordfile">File containing the wordlist
        /// </param>
        /// <returns> A Hashtable with the reader's words
        /// </returns>
        public static System.Collections.Hashtable GetWordtable(System.String path, System.String wordfile)
        {
            // The directory and file name are joined with Path.Combine, so an absolute file name
            // replaces the directory.
            return GetWordtable(new System.IO.FileInfo(System.IO.Path.Combine(path, wordfile)));
        }

        /// <summary>Loads a text file and adds every line as an entry to a Hashtable (omitting
        /// leading and trailing whitespace). Every line of the file should contain only 
        /// one word. The words need to be in lowercase if you make use of an
        /// Analyzer which uses LowerCaseFilter (like StandardAnalyzer).
        /// 
        /// </summary>
        /// <param name="wordfile">File containing the wordlist
        /// </param>
        /// <returns> A Hashtable with the reader's words
        /// </returns>
        public static Hashtable GetWordtable(System.String wordfile)
        {
            return GetWordtable(new System.IO.FileInfo(wordfile));
        }

        /// <summary>Loads a text file and adds every line as an entry to a Hashtable (omitting
        /// leading and trailing whitespace). Every line of the file should contain only 
        /// one word. The words need to be in lowercase if you make use of an
        /// Analyzer which uses LowerCaseFilter (like StandardAnalyzer).
        /// 
        /// </summary>
        /// <param name="wordfile">File containing the wordlist
        /// </param>
        /// <returns>A Hashtable with the reader's words
        /// </returns>
        public static System.Collections.Hashtable GetWordtable(System.IO.FileInfo wordfile)
        {
            // Loads the raw set first, then copies it into a synchronized table.
            System.Collections.Hashtable stringTable = GetWordSet(wordfile);
            System.Collections.Hashtable result = MakeWordTable(stringTable);
            return result;
        }

        /// <summary>Builds a wordlist table, using words as both keys and values
        /// for backward compatibility.
        /// </summary>
        /// <param name="wordSet">stringTable of words
        /// </param>
        private static System.Collections.Hashtable MakeWordTable(System.Collections.Hashtable wordSet)
        {
            // The returned table is wrapped for synchronized access, unlike the set from
            // GetWordSet.
            System.Collections.Hashtable stopTable = System.Collections.Hashtable.Synchronized(new System.Collections.Hashtable());
            System.Collections.IEnumerator enumerator = wordSet.Keys.GetEnumerator();
            while (enumerator.MoveNext())
            {
                // The cast works because GetWordSet only stores strings.
                System.String stopWord = (System.String)enumerator.Current;
                stopTable[stopWord] = stopWord;
            }
            return stopTable;
        }
    }
}
