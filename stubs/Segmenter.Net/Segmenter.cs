// Stand-in for Segmenter.Net's Segmenter (the Chinese word segmenter the project's ChineseTokenizer calls), handed
// on to the jieba.NET segmenter.
using System.Collections.Generic;
using System.IO;
using JiebaNet.Segmenter;

namespace Segmenter.Net
{
    public class Segmenter
    {
        private static readonly object dictionaryLock = new object();
        private readonly JiebaSegmenter segmenter;

        /// <summary>charform says which characters the text uses (0 simplified, 1 traditional, 2 both) and
        /// loadwordfile whether the word list is read; jieba reads both forms and always uses its word list.
        /// dictPath is the folder of jieba's dictionary files; when empty, the folder jieba beside this assembly.</summary>
        public Segmenter(int charform, bool loadwordfile, string dictPath)
        {
            if (dictPath == null || dictPath.Length == 0)
                dictPath = Path.Combine(Path.GetDirectoryName(typeof(Segmenter).Assembly.Location), "jieba");
            lock (dictionaryLock)
            {
                // jieba reads its files from one folder for the whole process, on the first segmenter.
                ConfigManager.ConfigFileBaseDir = dictPath;
                segmenter = new JiebaSegmenter();
            }
        }

        /// <summary>The words of the line joined by separator; the spaces between words are dropped.</summary>
        public string segmentLine(string cline, string separator)
        {
            List<string> words = new List<string>();
            foreach (string word in segmenter.Cut(cline))
            {
                if (word.Trim().Length > 0)
                    words.Add(word);
            }
            return string.Join(separator, words);
        }
    }
}
