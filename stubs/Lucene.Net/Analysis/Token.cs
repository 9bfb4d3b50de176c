// Stand-in for Lucene.Net 1.4 Lucene.Net.Analysis.Token (see Lucene.Net.csproj).
namespace Lucene.Net.Analysis
{
    /// <summary>One term of a token stream with its character offsets.</summary>
    public class Token
    {
        private readonly string termText;
        internal readonly int StartOffset;
        internal readonly int EndOffset;
        internal int PositionIncrement = 1;

        public Token(string text, int start, int end)
        {
            termText = text;
            StartOffset = start;
            EndOffset = end;
        }

        public string TermText()
        {
            return termText;
        }
    }
}
