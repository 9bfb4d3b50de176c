using System;
using System.IO;
using Lucene.Net.Analysis;
using Lucene.Net.Analysis.Languages;
using Lucene.Net.Documents;
using Lucene.Net.Index;
using Lucene.Net.QueryParsers;
using Lucene.Net.Search;
using Lucene.Net.Search.Function;
using Xunit;

namespace LuceneNetAnalysis.Tests
{
    // Package indexes written and searched through the Lucene 1.4 API (stubs/Lucene.Net over Lucene.Net 4.8),
    // with the fields and analyzers of 027 Indexer: 028's own additions (analyzers, stemming switch, Chinese, merged store ids, recency source).
    public class LuceneTests : IDisposable
    {
        private readonly string root = Path.Combine(Path.GetTempPath(), "lucene-tests-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            if (Directory.Exists(root))
                Directory.Delete(root, true);
        }

        // Writes a package index <root>/<package>/Index as 027 Indexer does; each page is { url, title, text }.
        private string WritePackage(string package, string language, params string[][] pages)
        {
            string path = Path.Combine(Path.Combine(root, package), "Index");
            IndexWriter writer = new IndexWriter(path, new Lucene.Net.Analysis.Standard.StandardAnalyzer(), true);
            writer.SetUseCompoundFile(false);
            writer.SetSimilarity(new MelsatiaSimilarity());
            Analyzer analyzer = new ManageAnalyzers().getAnalyzer(language, false);
            for (int i = 0; i < pages.Length; i++)
            {
                Document doc = new Document();
                doc.Add(new Field(LuceneFieldConstants.TEXT, pages[i][1] + " " + pages[i][2], false, true, true, true));
                doc.Add(Field.Text(LuceneFieldConstants.TITLE, pages[i][1]));
                doc.Add(Field.UnIndexed(LuceneFieldConstants.STORE_ID, package + "-" + i));
                doc.Add(new Field(LuceneFieldConstants.URL, pages[i][0], true, true, false, false));
                writer.AddDocument(doc, analyzer);
            }
            writer.Optimize();
            writer.Close();
            return path;
        }

        private static string Titles(Hits hits)
        {
            string[] titles = new string[hits.Length()];
            for (int i = 0; i < titles.Length; i++)
                titles[i] = hits.Doc(i).Get(LuceneFieldConstants.TITLE);
            return string.Join("|", titles);
        }

        [Fact]
        public void MergedIndexCarriesEachPackageNumberInTheStoreId()
        {
            IndexReader reader = IndexReader.Open(WritePackage("301", "en", new[] { "http://d.example/1", "Owl", "owl" }));
            reader.PackNumber = "301";
            string merged = Path.Combine(root, "merged");
            IndexWriter writer = new IndexWriter(merged, new ManageAnalyzers().getAnalyzer("en"), true);
            writer.AddIndexes(new[] { reader });
            writer.Close();

            Hits hits = new IndexSearcher(merged).Search(QueryParser.Parse("owl", LuceneFieldConstants.TEXT, new UrlAnalyzer()));
            Assert.Equal("301-0" + LuceneFieldConstants.PACKAGE_NUMBER_DELIMITER + "301", hits.Doc(0).Get(LuceneFieldConstants.STORE_ID));
        }

        // The recency clause of 001 Searcher: the page of the newer package scores higher.
        [Fact]
        public void RecencyQueryRanksNewerPackagesFirst()
        {
            string path = Path.Combine(root, "601");
            IndexWriter writer = new IndexWriter(path, new UrlAnalyzer(), true);
            foreach (long days in new long[] { 30, 2 })
            {
                Document doc = new Document();
                doc.Add(Field.Text(LuceneFieldConstants.TITLE, days + " days"));
                doc.Add(new Field(LuceneFieldConstants.CREATION_TIME, (1000 * TimeSpan.TicksPerDay - days * TimeSpan.TicksPerDay).ToString(), true, true, false, false));
                writer.AddDocument(doc);
            }
            writer.Close();
            MultiSearcher searcher = new MultiSearcher(new[] { new IndexSearcher(path) });
            FunctionQuery recency = new FunctionQuery(new MelsatiaRevereTSSource(1000 * TimeSpan.TicksPerDay));
            recency.rewrite(searcher.GetIndexMultiReader());
            Assert.Equal("2 days|30 days", Titles(searcher.Search(recency)));
        }

        [Fact]
        public void StemmingSwitchChangesTheTokens()
        {
            Analyzer analyzer = new ManageAnalyzers().getAnalyzer("en");
            Assert.Equal("box", analyzer.TokenStream(LuceneFieldConstants.TEXT, new StringReader("Boxes"), true).Next().TermText());
            Assert.Equal("boxes", analyzer.TokenStream(LuceneFieldConstants.TEXT, new StringReader("Boxes"), false).Next().TermText());

            // The unstemmed index holds "boxes": a stemmed query misses it, an unstemmed one finds it.
            IndexSearcher searcher = new IndexSearcher(WritePackage("401", "en", new[] { "http://e.example/1", "Store", "boxes" }));
            analyzer.setStemming(true);
            Assert.Equal(0, searcher.Search(QueryParser.Parse("boxes", LuceneFieldConstants.TEXT, analyzer)).Length());
            analyzer.setStemming(false);
            Assert.Equal(1, searcher.Search(QueryParser.Parse("boxes", LuceneFieldConstants.TEXT, analyzer)).Length());
        }

        // Z1: the Chinese analyzer splits Chinese text into words, and a Chinese page is found by one of them.
        [Fact]
        public void ChineseAnalyzerSplitsTextIntoWords()
        {
            Analyzer analyzer = new ManageAnalyzers().getAnalyzer("zh");
            TokenStream stream = analyzer.TokenStream(LuceneFieldConstants.TEXT, new StringReader("我们喜欢北京大学"), false);
            string words = "";
            for (Token token = stream.Next(); token != null; token = stream.Next())
                words += token.TermText() + "/";
            Assert.Contains("北京大学/", words);

            IndexSearcher searcher = new IndexSearcher(WritePackage("501", "zh", new[] { "http://f.example/1", "大学", "北京大学的图书馆很大" }));
            Assert.Equal(1, searcher.Search(QueryParser.Parse("图书馆", LuceneFieldConstants.TEXT, analyzer)).Length());
        }
    }
}
