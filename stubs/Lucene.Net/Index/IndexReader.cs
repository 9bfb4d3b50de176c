// Stand-in for Lucene.Net 1.4 Lucene.Net.Index.IndexReader and MultiReader (see Lucene.Net.csproj), reading a 4.8
// index. 1.4 deleted documents through the reader; 4.8 readers are read-only, so a deletion goes through a short
// 4.8 IndexWriter on the same folder that deletes by document number (merges are off, so the numbers stay).
extern alias L48;
using System.Collections;
using L48Index = L48::Lucene.Net.Index;

namespace Lucene.Net.Index
{
    public class IndexReader
    {
        internal readonly L48Index.IndexReader Reader48;
        private readonly Lucene.Net.Store.FSDirectory directory;
        private readonly L48::Lucene.Net.Util.IBits liveDocs;
        private readonly Hashtable deleted = new Hashtable();

        internal IndexReader(L48Index.IndexReader reader, Lucene.Net.Store.FSDirectory directory)
        {
            Reader48 = reader;
            this.directory = directory;
            liveDocs = L48Index.MultiFields.GetLiveDocs(reader);
        }

        /// <summary>The project's addition: the number of the package whose index this is. IndexWriter.AddIndexes
        /// writes it into the store id of every document it copies from this reader.</summary>
        public string PackNumber { get; set; }

        public static IndexReader Open(string path)
        {
            L48::Lucene.Net.Store.FSDirectory dir = Lucene.Net.Util.Lucene48.OpenDirectory(path);
            return new IndexReader(L48Index.DirectoryReader.Open(dir), new Lucene.Net.Store.FSDirectory(dir));
        }

        /// <summary>Removes a write lock left on the index folder.</summary>
        public static void Unlock(Lucene.Net.Store.FSDirectory directory)
        {
            if (L48Index.IndexWriter.IsLocked(directory.Directory48))
                L48Index.IndexWriter.Unlock(directory.Directory48);
        }

        public Lucene.Net.Store.FSDirectory Directory()
        {
            return directory;
        }

        public int MaxDoc()
        {
            return Reader48.MaxDoc;
        }

        public bool IsDeleted(int n)
        {
            return deleted.Contains(n) || (liveDocs != null && !liveDocs.Get(n));
        }

        public Lucene.Net.Documents.Document Document(int n)
        {
            return Lucene.Net.Documents.Document.From48(Reader48.Document(n));
        }

        public void Delete(int docNum)
        {
            L48Index.IndexWriterConfig config = new L48Index.IndexWriterConfig(Lucene.Net.Util.Lucene48.Version, null);
            config.OpenMode = L48Index.OpenMode.APPEND;
            config.MergePolicy = L48Index.NoMergePolicy.COMPOUND_FILES;
            using (L48Index.IndexWriter writer = new L48Index.IndexWriter(directory.Directory48, config))
            {
                using (L48Index.DirectoryReader current = L48Index.DirectoryReader.Open(writer, false))
                {
                    if (!writer.TryDeleteDocument(current, docNum))
                        throw new System.IO.IOException("Document " + docNum + " could not be deleted");
                }
                writer.Commit();
            }
            deleted[docNum] = docNum;
        }

        public void Close()
        {
            Reader48.Dispose();
            if (directory != null)
                directory.Directory48.Dispose();
        }
    }

    /// <summary>The readers of several indexes read as one; document numbers run on from one index to the next.</summary>
    public class MultiReader : IndexReader
    {
        internal MultiReader(L48Index.MultiReader reader) : base(reader, null)
        {
        }
    }
}
