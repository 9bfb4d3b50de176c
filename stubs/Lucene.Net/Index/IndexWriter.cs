// Stand-in for Lucene.Net 1.4 Lucene.Net.Index.IndexWriter (see Lucene.Net.csproj), writing a 4.8 index on disk.
extern alias L48;
using L48Index = L48::Lucene.Net.Index;

namespace Lucene.Net.Index
{
    /// <summary>
    /// Keeps one 4.8 writer open over the folder and passes documents to it after converting each
    /// with To48. Changing the compound-file or similarity setting disposes that writer and opens a
    /// new one in append mode. AddIndexes gathers the leaf readers of every given reader, wrapping
    /// those that have a pack number. It then copies them in and force-merges the index into one
    /// segment.
    /// </summary>
    public class IndexWriter
    {
        private readonly L48::Lucene.Net.Store.FSDirectory directory;
        private readonly Lucene.Net.Analysis.Analyzer analyzer;
        private bool useCompoundFile = true;
        private Lucene.Net.Search.Similarity similarity;
        private L48Index.IndexWriter writer;

        /// <summary>create true makes a new, empty index in the folder; false adds to the index there.</summary>
        public IndexWriter(string path, Lucene.Net.Analysis.Analyzer a, bool create)
        {
            directory = Lucene.Net.Util.Lucene48.OpenDirectory(path);
            analyzer = a;
            Open(create ? L48Index.OpenMode.CREATE : L48Index.OpenMode.APPEND);
        }

        private void Open(L48Index.OpenMode mode)
        {
            L48Index.IndexWriterConfig config = new L48Index.IndexWriterConfig(Lucene.Net.Util.Lucene48.Version, analyzer.To48());
            config.OpenMode = mode;
            config.UseCompoundFile = useCompoundFile;
            config.MergePolicy.NoCFSRatio = useCompoundFile ? 1.0 : 0.0;
            if (similarity != null)
                config.Similarity = similarity.To48();
            writer = new L48Index.IndexWriter(directory, config);
        }

        /// <summary>4.8 takes these settings only when a writer opens, so the writer is opened again with them.</summary>
        private void Reopen()
        {
            writer.Dispose();
            Open(L48Index.OpenMode.APPEND);
        }

        public void SetUseCompoundFile(bool value)
        {
            useCompoundFile = value;
            Reopen();
        }

        public void SetSimilarity(Lucene.Net.Search.Similarity similarity)
        {
            this.similarity = similarity;
            Reopen();
        }

        public void AddDocument(Lucene.Net.Documents.Document doc)
        {
            writer.AddDocument(doc.To48());
        }

        public void AddDocument(Lucene.Net.Documents.Document doc, Lucene.Net.Analysis.Analyzer a)
        {
            writer.AddDocument(doc.To48(), a.To48());
        }

        /// <summary>Copies the documents of the readers into this index and merges it into one segment. A reader
        /// with a PackNumber (the project's addition) has its store ids written as storeid + delimiter + number.</summary>
        public void AddIndexes(IndexReader[] readers)
        {
            System.Collections.Generic.List<L48Index.IndexReader> leaves = new System.Collections.Generic.List<L48Index.IndexReader>();
            foreach (IndexReader reader in readers)
            {
                foreach (L48Index.AtomicReaderContext leaf in reader.Reader48.Leaves)
                {
                    if (reader.PackNumber == null)
                        leaves.Add(leaf.AtomicReader);
                    else
                        leaves.Add(new PackNumberReader(leaf.AtomicReader, reader.PackNumber));
                }
            }
            writer.AddIndexes(leaves.ToArray());
            Optimize();
        }

        public void Optimize()
        {
            writer.ForceMerge(1);
        }

        public void Close()
        {
            writer.Dispose();
            directory.Dispose();
        }

        /// <summary>The store id field and the delimiter before the package number, as 028's LuceneFieldConstants
        /// name them (STORE_ID, PACKAGE_NUMBER_DELIMITER).</summary>
        internal const string StoreIdField = "storeid";
        internal const string PackageNumberDelimiter = "|";

        private sealed class PackNumberReader : L48Index.FilterAtomicReader
        {
            private readonly string packNumber;

            internal PackNumberReader(L48Index.AtomicReader reader, string packNumber) : base(reader)
            {
                this.packNumber = packNumber;
            }

            public override void Document(int docID, L48Index.StoredFieldVisitor visitor)
            {
                base.Document(docID, new PackNumberVisitor(visitor, packNumber));
            }
        }

        private sealed class PackNumberVisitor : L48Index.StoredFieldVisitor
        {
            private readonly L48Index.StoredFieldVisitor visitor;
            private readonly string packNumber;

            internal PackNumberVisitor(L48Index.StoredFieldVisitor visitor, string packNumber)
            {
                this.visitor = visitor;
                this.packNumber = packNumber;
            }

            public override Status NeedsField(L48Index.FieldInfo fieldInfo) { return visitor.NeedsField(fieldInfo); }
            public override void BinaryField(L48Index.FieldInfo fieldInfo, byte[] value) { visitor.BinaryField(fieldInfo, value); }
            public override void Int32Field(L48Index.FieldInfo fieldInfo, int value) { visitor.Int32Field(fieldInfo, value); }
            public override void Int64Field(L48Index.FieldInfo fieldInfo, long value) { visitor.Int64Field(fieldInfo, value); }
            public override void SingleField(L48Index.FieldInfo fieldInfo, float value) { visitor.SingleField(fieldInfo, value); }
            public override void DoubleField(L48Index.FieldInfo fieldInfo, double value) { visitor.DoubleField(fieldInfo, value); }

            public override void StringField(L48Index.FieldInfo fieldInfo, string value)
            {
                if (fieldInfo.Name == StoreIdField)
                    value = value + PackageNumberDelimiter + packNumber;
                visitor.StringField(fieldInfo, value);
            }
        }
    }
}
