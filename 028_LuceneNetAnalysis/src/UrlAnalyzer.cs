using System.IO;

namespace Lucene.Net.Analysis
{
    /// <summary>
    /// Makes the whole text one token, unchanged, so that a URL query matches the untokenized URL field.
    /// </summary>
    public class UrlAnalyzer : Analyzer
    {
        public override TokenStream TokenStream(string fieldName, TextReader reader)
        {
            return new UrlTokenizer(reader.ReadToEnd());
        }

        private class UrlTokenizer : TokenStream
        {
            private string text;

            public UrlTokenizer(string text)
            {
                this.text = text;
            }

            public override Token Next()
            {
                if (text == null || text.Length == 0)
                    return null;
                Token token = new Token(text, 0, text.Length);
                text = null;
                return token;
            }
        }
    }
}
