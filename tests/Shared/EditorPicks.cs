using Lucene.Net.Analysis.Standard;
using Lucene.Net.Documents;
using Lucene.Net.Index;
using Lucene.Net.QueryParsers;
using Lucene.Net.Search;

namespace Tests.Shared
{
	/// <summary>
	/// An editor pick as a pack's makers add it to the pack's index (compiled into the test
	/// projects that need one, not copied): a document with the pick keyword pointing at a page.
	/// </summary>
	public static class EditorPicks
	{
		// Marks the first page whose title matches the word as a pick with its own title.
		public static void Add(string index, string titleWord, string pickTitle)
		{
			IndexSearcher searcher = new IndexSearcher(index);
			Document page = searcher.Search(QueryParser.Parse(titleWord, LuceneFieldConstants.TITLE, new StandardAnalyzer())).Doc(0);
			searcher.Close();
			IndexWriter writer = new IndexWriter(index, new StandardAnalyzer(), false);
			Document pick = new Document();
			pick.Add(new Field(LuceneFieldConstants.KEYWORD, AccessLucene.Searcher.EDITOR_PICK_KEYWORD, false, true, true, false));
			pick.Add(Field.Text(LuceneFieldConstants.TITLE, pickTitle));
			pick.Add(Field.UnIndexed(LuceneFieldConstants.STORE_ID, page.Get(LuceneFieldConstants.STORE_ID)));
			pick.Add(new Field(LuceneFieldConstants.URL, page.Get(LuceneFieldConstants.URL), true, true, false, false));
			writer.AddDocument(pick);
			writer.Close();
		}
	}
}
