// Stand-in for Lucene.Net 1.4 Lucene.Net.Analysis.Analyzer (see Lucene.Net.csproj). Subclasses build 1.4 token
// streams; IndexWriter and QueryParser read them through a 4.8 analyzer that wraps this one.
extern alias L48;
using System.IO;
using L48Analysis = L48::Lucene.Net.Analysis;
using L48Attributes = L48::Lucene.Net.Analysis.TokenAttributes;

namespace Lucene.Net.Analysis
{
    public abstract class Analyzer
    {
        // The project's addition: the stemming switch. PorterStemFilter leaves terms as they are while a stream
        // is built with stemming off.
        private bool stemming = true;
        [System.ThreadStatic] private static bool? buildStemming;
        private L48Analysis.Analyzer analyzer48;

        public virtual TokenStream TokenStream(string fieldName, TextReader reader)
        {
            return TokenStream(reader);
        }

        public virtual TokenStream TokenStream(TextReader reader)
        {
            return TokenStream(null, reader);
        }

        /// <summary>The project's addition: a stream built with stemming on or off, whatever setStemming said.</summary>
        public TokenStream TokenStream(string fieldName, TextReader reader, bool stemmingFlag)
        {
            bool? outer = buildStemming;
            buildStemming = stemmingFlag;
            try
            {
                return TokenStream(fieldName, reader);
            }
            finally
            {
                buildStemming = outer;
            }
        }

        /// <summary>The project's addition: whether streams built from now on stem their terms.</summary>
        public void setStemming(bool stemmingFlag)
        {
            stemming = stemmingFlag;
        }

        /// <summary>Stemming of the stream being built on this thread (on when built outside an analyzer).</summary>
        internal static bool Stemming
        {
            get { return buildStemming ?? true; }
        }

        internal L48Analysis.Analyzer To48()
        {
            if (analyzer48 == null)
                analyzer48 = new Analyzer48(this);
            return analyzer48;
        }

        internal bool IsStemming
        {
            get { return stemming; }
        }

        private sealed class Analyzer48 : L48Analysis.Analyzer
        {
            private readonly Analyzer analyzer;

            internal Analyzer48(Analyzer analyzer)
            {
                this.analyzer = analyzer;
            }

            protected override L48Analysis.TokenStreamComponents CreateComponents(string fieldName, TextReader reader)
            {
                return new L48Analysis.TokenStreamComponents(new AnalyzerTokenizer(analyzer, fieldName, reader));
            }
        }

        /// <summary>Builds the 1.4 stream anew for every text the 4.8 side hands in.</summary>
        private sealed class AnalyzerTokenizer : L48Analysis.Tokenizer
        {
            private readonly Analyzer analyzer;
            private readonly string fieldName;
            private readonly L48Attributes.ICharTermAttribute term;
            private readonly L48Attributes.IOffsetAttribute offset;
            private readonly L48Attributes.IPositionIncrementAttribute position;
            private TokenStream stream;
            private int lastOffset;

            internal AnalyzerTokenizer(Analyzer analyzer, string fieldName, TextReader reader) : base(reader)
            {
                this.analyzer = analyzer;
                this.fieldName = fieldName;
                term = AddAttribute<L48Attributes.ICharTermAttribute>();
                offset = AddAttribute<L48Attributes.IOffsetAttribute>();
                position = AddAttribute<L48Attributes.IPositionIncrementAttribute>();
            }

            public override void Reset()
            {
                base.Reset();
                lastOffset = 0;
                stream = analyzer.TokenStream(fieldName, m_input, analyzer.IsStemming);
            }

            public override bool IncrementToken()
            {
                ClearAttributes();
                return StreamTo48.Fill(stream.Next(), term, offset, position, ref lastOffset);
            }

            public override void End()
            {
                base.End();
                offset.SetOffset(CorrectOffset(lastOffset), CorrectOffset(lastOffset));
            }

            protected override void Dispose(bool disposing)
            {
                if (disposing && stream != null)
                {
                    stream.Close();
                    stream = null;
                }
                base.Dispose(disposing);
            }
        }
    }
}
