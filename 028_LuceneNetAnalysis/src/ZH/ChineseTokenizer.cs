/*
 * Turns a reader's whole text into word tokens: the first call to Next reads every line, segments
 * it with the shared segmenter using newline separators and joins the results, then splits that
 * text on newlines. Later calls hand out one piece per call with running character offsets.
 */
using System;

using Lucene.Net.Analysis;
using System.IO;
using Segmenter.Net;

namespace Lucene.Net.Analysis.ZH
{
    /// <summary>
    /// 分词处理器
    /// </summary>
    // 分词处理器，不用关心其他 Token 的情况
    public class ChineseTokenizer : TokenStream
    {
        private System.IO.TextReader reader = null;
        private int currentToken = 0;

        private static int BUFFER_SIZE = 256;
        private char[] buffer = new char[BUFFER_SIZE];

        String output = null;
        String input = null;

        string[] tokens = null;

        int currentOffset = 0;
        Segmenter.Net.Segmenter seg = null;

        public ChineseTokenizer(System.IO.TextReader reader, Segmenter.Net.Segmenter seg)
        {
            this.reader = reader;
            this.seg = seg;
        }

        /// <summary>
        /// The first call drains the reader to its end, so a new tokenizer is needed for each text.
        /// </summary>
        public override Token Next()
        {
            if (tokens == null)
            {
                System.Text.StringBuilder strBuilder = new System.Text.StringBuilder();
                String line = null;
                while ((line = reader.ReadLine()) != null)
                {
                    String line2 = seg.segmentLine(line, "\n");
                    strBuilder.Append(line2 + "\n");
                }
                output = strBuilder.ToString();

                if (output.Length == 0 || output == null)
                {
                    System.Console.WriteLine("no tokens");
                    return null;
                }
                // The final newline leaves a trailing empty piece, which the end check below
                // skips; "a\nb\n" splits into three pieces and yields two tokens.
                tokens = output.Split(new char[] { '\n' });
            }

            if (currentToken == tokens.Length - 1)
                return null;

            int wordLen = ((string)(tokens[currentToken])).Length;
            Token wordToken = new Token(tokens[currentToken], currentOffset, currentOffset + wordLen);
            // Offsets advance by word length alone, with no gap for separators: pieces "ab" and
            // "c" get spans 0–2 and 2–3.
            currentOffset += wordLen;
            currentToken++;
            return wordToken;
        }
    }
}
