namespace Lucene.Net.Search
{
    /// <summary>
    /// Names of the index fields that the indexers write (027 Indexer, the pack builder) and the searchers read.
    /// </summary>
    public class LuceneFieldConstants
    {
        public const string KEYWORD = "keyword";
        public const string TEXT = "text";
        public const string TITLE = "title";
        public const string EXCERPTID = "excerptid";
        public const string STORE_ID = "storeid";
        public const string URL = "url";
        public const string URL_INDEX = "urlindex";
        public const string EMPHASIS_TEXT = "emphasistext";
        public const string BROWSEUI_TITLE = "browseuititle";
        public const string BROWSEUI_COMMENT = "browseuicomment";
        /// <summary>Creation time (ticks) of the package a document belongs to; the recency source reads it.</summary>
        public const string CREATION_TIME = "creationtime";
        /// <summary>Separates a store id from the package number that a merged index appends to it.</summary>
        public const string PACKAGE_NUMBER_DELIMITER = "|";
    }
}
