using System;
using System.IO;
using Lucene.Net.Analysis;
using Lucene.Net.Analysis.Languages;
using Lucene.Net.Documents;
using Lucene.Net.Index;
using Lucene.Net.QueryParsers;
using Lucene.Net.Search;
using Xunit;

namespace LuceneNetAnalysis.Tests
{
    // A package index written and searched through the Lucene 1.4 API (stubs/Lucene.Net over Lucene.Net 4.8),
    // with the fields and analyzers of 027 Indexer: 028's Chinese analyzer.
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

        // The Chinese analyzer splits Chinese text into words, and a Chinese page is found by one of them.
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
