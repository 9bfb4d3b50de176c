// Stand-in for Lucene.Net 1.4 Lucene.Net.Analysis.TokenStream and TokenFilter (see Lucene.Net.csproj), with the
// two adapters between the 1.4 pull model (Next returns a Token) and the 4.8 attribute streams.
extern alias L48;
using L48Analysis = L48::Lucene.Net.Analysis;
using L48Attributes = L48::Lucene.Net.Analysis.TokenAttributes;

namespace Lucene.Net.Analysis
{
    /// <summary>A stream of tokens; Next returns null at the end.</summary>
    public abstract class TokenStream
    {
        public abstract Token Next();

        /// <summary>
        /// Close is internal here, whereas Lucene.Net 1.4 makes it public so callers can release a
        /// stream.
        /// </summary>
        internal virtual void Close()
        {
        }
    }

    /// <summary>A token stream that reads another one. The stock filters hand their work to the 4.8 filter of the
    /// same name, which reads the input through <see cref="StreamTo48"/>.</summary>
    public abstract class TokenFilter : TokenStream
    {
        private readonly TokenStream output;

        /// <summary>
        /// The constructor is internal and takes the 4.8 filter to wrap. Lucene.Net 1.4 instead has
        /// a protected constructor taking only the input, plus a protected input field, so
        /// subclasses cannot be written outside this assembly.
        /// </summary>
        internal TokenFilter(TokenStream input, System.Func<L48Analysis.TokenStream, L48Analysis.TokenStream> filter)
        {
            output = new StreamFrom48(filter(new StreamTo48(input)));
        }

        /// <summary>
        /// Next is implemented here by reading the wrapped 4.8 filter; in 1.4, TokenFilter leaves
        /// Next to each subclass.
        /// </summary>
        public override Token Next()
        {
            return output.Next();
        }

        internal override void Close()
        {
            output.Close();
        }
    }

    /// <summary>A 4.8 token stream read as a 1.4 one.</summary>
    internal sealed class StreamFrom48 : TokenStream
    {
        private readonly L48Analysis.TokenStream stream;
        private readonly L48Attributes.ICharTermAttribute term;
        private readonly L48Attributes.IOffsetAttribute offset;
        private readonly L48Attributes.IPositionIncrementAttribute position;
        private bool started, ended;

        internal StreamFrom48(L48Analysis.TokenStream stream)
        {
            this.stream = stream;
            term = stream.AddAttribute<L48Attributes.ICharTermAttribute>();
            offset = stream.AddAttribute<L48Attributes.IOffsetAttribute>();
            position = stream.AddAttribute<L48Attributes.IPositionIncrementAttribute>();
        }

        public override Token Next()
        {
            if (ended)
                return null;
            if (!started)
            {
                stream.Reset();
                started = true;
            }
            if (!stream.IncrementToken())
            {
                stream.End();
                Close();
                return null;
            }
            Token token = new Token(term.ToString(), offset.StartOffset, offset.EndOffset);
            token.PositionIncrement = position.PositionIncrement;
            return token;
        }

        internal override void Close()
        {
            if (!ended)
            {
                ended = true;
                stream.Dispose();
            }
        }
    }

    /// <summary>A 1.4 token stream read as a 4.8 one.</summary>
    internal sealed class StreamTo48 : L48Analysis.TokenStream
    {
        private readonly TokenStream input;
        private readonly L48Attributes.ICharTermAttribute term;
        private readonly L48Attributes.IOffsetAttribute offset;
        private readonly L48Attributes.IPositionIncrementAttribute position;
        private int lastOffset;

        internal StreamTo48(TokenStream input)
        {
            this.input = input;
            term = AddAttribute<L48Attributes.ICharTermAttribute>();
            offset = AddAttribute<L48Attributes.IOffsetAttribute>();
            position = AddAttribute<L48Attributes.IPositionIncrementAttribute>();
        }

        internal static bool Fill(Token token, L48Attributes.ICharTermAttribute term, L48Attributes.IOffsetAttribute offset,
            L48Attributes.IPositionIncrementAttribute position, ref int lastOffset)
        {
            if (token == null)
                return false;
            term.SetEmpty().Append(token.TermText());
            offset.SetOffset(token.StartOffset, token.EndOffset);
            position.PositionIncrement = token.PositionIncrement;
            lastOffset = token.EndOffset;
            return true;
        }

        public sealed override bool IncrementToken()
        {
            ClearAttributes();
            return Fill(input.Next(), term, offset, position, ref lastOffset);
        }

        public override void End()
        {
            base.End();
            offset.SetOffset(lastOffset, lastOffset);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                input.Close();
            base.Dispose(disposing);
        }
    }
}
