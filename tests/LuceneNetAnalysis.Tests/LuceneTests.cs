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
    // with the fields and analyzers of 027 Indexer and the queries of 001 Searcher.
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

        private string WriteBoxes()
        {
            return WritePackage("101", "en",
                new[] { "http://a.example/red.html", "Red box", "a red wooden box for toys" },
                new[] { "http://a.example/blue.html", "Blue box", "a blue metal box, the box is wooden inside" },
                new[] { "http://a.example/red-car.html", "Red car", "a fast red car" });
        }

        [Fact]
        public void FindsPagesByTermPhraseBooleanAndUrl()
        {
            IndexSearcher searcher = new IndexSearcher(WriteBoxes());
            Analyzer analyzer = new ManageAnalyzers().getAnalyzer("en", false);

            Assert.Equal(2, searcher.Search(QueryParser.Parse("red", LuceneFieldConstants.TEXT, analyzer)).Length());
            Assert.Equal("Red box", Titles(searcher.Search(QueryParser.Parse("\"red wooden\"", LuceneFieldConstants.TEXT, analyzer))));

            QueryParser parser = new QueryParser(LuceneFieldConstants.TEXT, analyzer);
            parser.SetOperator(QueryParser.AND_OPERATOR);
            BooleanQuery query = new BooleanQuery();
            query.Add(parser.Parse("box wooden"), true, false);
            query.Add(QueryParser.Parse("metal", LuceneFieldConstants.TEXT, analyzer), false, true);
            Assert.Equal("Red box", Titles(searcher.Search(query)));

            string url = QueryParser.Escape("http://a.example/red-car.html");
            Hits hits = searcher.Search(MultiFieldQueryParser.Parse(url, new[] { LuceneFieldConstants.URL }, new UrlAnalyzer()));
            Assert.Equal("101-2", hits.Doc(0).Get(LuceneFieldConstants.STORE_ID));
            searcher.Close();
        }

        [Fact]
        public void SearchesTwoPackagesAsOneAndNamesEachHitsPackage()
        {
            IndexSearcher first = new IndexSearcher(WritePackage("201", "en", new[] { "http://b.example/1", "Apple pie", "apple pie recipe" }));
            IndexSearcher second = new IndexSearcher(WritePackage("202", "en", new[] { "http://c.example/1", "Pear", "pear jam" },
                new[] { "http://c.example/2", "Apple jam", "apple jam apple" }));
            MultiSearcher searcher = new MultiSearcher(new[] { first, second });

            Hits hits = searcher.Search(QueryParser.Parse("apple", LuceneFieldConstants.TEXT, new UrlAnalyzer()), new Sort(new[] { new SortField(LuceneFieldConstants.TEXT, SortField.SCORE) }));
            Assert.Equal(2, hits.Length());
            Assert.Equal("Apple jam", hits.Doc(0).Get(LuceneFieldConstants.TITLE));
            Assert.Equal("202", searcher.GetSearcherName(hits.Id(0)));
            Assert.Equal("201", searcher.GetSearcherName(hits.Id(1)));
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

        // As 001 Searcher.DeleteDocsFromPackage: unlock, delete by document number, close; the page is gone.
        [Fact]
        public void DeletedDocumentLeavesTheIndex()
        {
            string path = WriteBoxes();
            IndexReader reader = IndexReader.Open(path);
            IndexReader.Unlock(reader.Directory());
            reader.Delete(0);
            Assert.True(reader.IsDeleted(0));
            Assert.False(reader.IsDeleted(1));
            reader.Close();
            Assert.Equal("Red car", Titles(new IndexSearcher(path).Search(QueryParser.Parse("red", LuceneFieldConstants.TEXT, new UrlAnalyzer()))));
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

        [Fact]
        public void QueryWithSyntaxErrorRaisesParseException()
        {
            Assert.Throws<ParseException>(() => QueryParser.Parse("box AND (red", LuceneFieldConstants.TEXT, new UrlAnalyzer()));
        }
    }
}
