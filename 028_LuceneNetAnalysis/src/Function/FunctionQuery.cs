extern alias L48;
using System.Collections;
using Lucene.Net.Index;
using L48Function = L48::Lucene.Net.Queries.Function;

namespace Lucene.Net.Search.Function
{
    /// <summary>
    /// Gives every document a value computed from the document itself, as a query: the value is the score, so as
    /// an optional clause it raises the documents with higher values.
    /// </summary>
    public class FunctionQuery : Query
    {
        private readonly ValueSource source;

        public FunctionQuery(ValueSource source)
        {
            this.source = source;
        }

        /// <summary>Prepares the query for the index the reader reads; throws IOException when it cannot be read.</summary>
        public Query rewrite(IndexReader reader)
        {
            To48().Rewrite(reader.Reader48);
            return this;
        }

        internal override L48::Lucene.Net.Search.Query To48()
        {
            return new L48Function.FunctionQuery(source.To48());
        }
    }

    /// <summary>The value of each document for a FunctionQuery.</summary>
    public abstract class ValueSource
    {
        internal abstract L48Function.ValueSource To48();
    }

    /// <summary>
    /// Reversed timestamp: the newer a document's package (LuceneFieldConstants.CREATION_TIME, in ticks), the
    /// higher its value: 1 for the newest creation time, 1/(1 + age in days) for older ones, 0 without a time.
    /// </summary>
    public class MelsatiaRevereTSSource : ValueSource
    {
        private readonly long latestCreationTime;

        public MelsatiaRevereTSSource(long latestCreationTime)
        {
            this.latestCreationTime = latestCreationTime;
        }

        internal override L48Function.ValueSource To48()
        {
            return new Source(latestCreationTime);
        }

        private sealed class Source : L48Function.ValueSource
        {
            private readonly long latest;

            internal Source(long latest)
            {
                this.latest = latest;
            }

            public override L48Function.FunctionValues GetValues(IDictionary context, L48::Lucene.Net.Index.AtomicReaderContext readerContext)
            {
                L48::Lucene.Net.Search.FieldCache.Int64s times = L48::Lucene.Net.Search.FieldCache.DEFAULT.GetInt64s(readerContext.AtomicReader, LuceneFieldConstants.CREATION_TIME, false);
                return new Values(this, times, latest);
            }

            public override bool Equals(object o)
            {
                return o is Source && ((Source)o).latest == latest;
            }

            public override int GetHashCode()
            {
                return latest.GetHashCode();
            }

            public override string GetDescription()
            {
                return "recency(" + LuceneFieldConstants.CREATION_TIME + "," + latest + ")";
            }
        }

        private sealed class Values : L48Function.DocValues.SingleDocValues
        {
            private readonly L48::Lucene.Net.Search.FieldCache.Int64s times;
            private readonly long latest;

            internal Values(L48Function.ValueSource source, L48::Lucene.Net.Search.FieldCache.Int64s times, long latest) : base(source)
            {
                this.times = times;
                this.latest = latest;
            }

            public override float SingleVal(int doc)
            {
                long time = times.Get(doc);
                if (time == 0)
                    return 0f;
                double days = System.Math.Max(0, latest - time) / (double)System.TimeSpan.TicksPerDay;
                return (float)(1.0 / (1.0 + days));
            }
        }
    }
}
