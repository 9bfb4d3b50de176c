/*
 * Drains the RewrittenObject queue and stores each page in two package stores: raw bytes in the
 * HTML store and extracted text in the TEXT store. It then adds a Lucene document that points to
 * both stored entries by ID. The first page that gets stored decides the language and analyzer for
 * later pages and adds a boosted domain keyword field. CreateIndex opens the writer and stores,
 * processes objects until the queue is empty or Pause is called, then closes the stores and
 * optimizes the index.
 */
using System;
using System.Text;
using Melsatia.Utilities;
using Melsatia.PackageStore;
using Melsatia.LanguageSetting;
using LuceneAnalyzer = Lucene.Net.Analysis.Languages;
using Lucene.Net.Analysis;
using Lucene.Net.Analysis.Standard;
using Lucene.Net.Index;
using Lucene.Net.Documents;
using Utils = Melsatia.Utilities.Utils;
using log4net;
using HTMLParser = _HTMLParser;

namespace Melsatia.MySites
{
  /// <summary>
	/// Summary description for Indexer.
	/// </summary>
	public class Indexer
	{
    private static readonly ILog LOG = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
    private const string TEXT_CONTENT_TYPE = "text/plain";
    private ConfigurationManager configurationManager;
    private QueueManager queueManager;
    private object _pause_lock = new object();
    /// <summary>
    /// Checked before each dequeue. Objects not yet taken stay in the queue.
    /// </summary>
    private bool _pause;
    /// <summary>
    /// Stays true until a page passes both store writes. Until then each page reruns language
    /// detection and adds its language again.
    /// </summary>
    private bool m_firstPage;

    private int m_PagesDone;
    private int m_TotalPages;

    public Indexer(ConfigurationManager confManager, QueueManager queueManager)
    {
      _pause = false;
      m_firstPage = true;
      this.configurationManager = confManager;
      this.queueManager = queueManager;
    }

    /// <summary>
    /// Returns false when the writer, a store or the language writer cannot be opened. Once
    /// draining starts it returns true, even if some pages failed and were only logged.
    /// </summary>
    public bool CreateIndex(LocalMySitesPackages mysiteLocalPkg)
    {
      IndexWriter writer= null;
      try
      {
        // The true argument makes Lucene create a new index at this path, replacing any index
        // already there.
        writer = new IndexWriter(mysiteLocalPkg.path + "\\Index", new StandardAnalyzer(), true);
        writer.SetUseCompoundFile(false);
        writer.SetSimilarity(new Lucene.Net.Search.MelsatiaSimilarity());
      }
      catch (Exception e)
      {
        LOG.Error(e);
        if (writer != null) { writer.Close(); }
        return false;
      }
      Melsatia.PackageStore.PackageStore psHtml = null;
      try
      {
        // The HTML and TEXT stores share one directory and differ only in TYPE.
        psHtml = Melsatia.PackageStore.PackageStore.CreatePackageStore(mysiteLocalPkg.path + "\\PackageStore", 
          Melsatia.PackageStore.PackageStore.TYPE.HTML, Melsatia.PackageStore.PackageStore.PACKAGETYPE.Compressed, Melsatia.PackageStore.PackageStore.COMPRESSIONTYPE.GZip, Melsatia.PackageStore.PackageStore.ACCESS.APPEND);
      }
      catch (Exception e)
      {
        LOG.Error(e);
        if (writer != null) { writer.Close(); }
        if (psHtml != null) { psHtml.close(); }
        return false;
      }
      Melsatia.PackageStore.PackageStore psExtText = null;
      try
      {
        psExtText = Melsatia.PackageStore.PackageStore.CreatePackageStore(mysiteLocalPkg.path +
          "\\PackageStore", Melsatia.PackageStore.PackageStore.TYPE.TEXT, Melsatia.PackageStore.PackageStore.PACKAGETYPE.Compressed, 
          Melsatia.PackageStore.PackageStore.COMPRESSIONTYPE.GZip, Melsatia.PackageStore.PackageStore.ACCESS.APPEND);
      }
      catch (Exception e)
      {
        LOG.Error(e);
        if (writer != null) { writer.Close(); }
        if (psHtml != null) { psHtml.close(); }
        if (psExtText != null) { psExtText.close(); }
        return false;
      }

      m_TotalPages = queueManager.RewrittenObject.Count;
      m_PagesDone = 0;
      LuceneAnalyzer.ManageAnalyzers m = new LuceneAnalyzer.ManageAnalyzers();
      Analyzer docAnalyzer = null;
      Melsatia.MySites.WriteLanguages.WriteLanguage lang = null;
      try
      {
        lang = new Melsatia.MySites.WriteLanguages.WriteLanguage(mysiteLocalPkg.path + "\\PackageStore");
      }
      catch (Exception e)
      {
        LOG.Error(e);
        if (writer != null) { writer.Close(); }
        if (psHtml != null) { psHtml.close(); }
        return false;
      }

      ExtractedObject extObj;
      // An exception from one object is logged and the loop moves on to the next.
      while (!_pause)
      {
        extObj = this.queueManager.RewrittenObject.Dequeue() as ExtractedObject;
        if (extObj == null) 
          break;
        try
        {
          processRewrittenObject(extObj, psHtml, psExtText, writer, m, ref docAnalyzer, lang);
        }
        catch (Exception e)
        {
          LOG.Error("Indexer: ", e);
        }
      }

      m = null;
      lang.writeConfiguration();
      lang.Cleanup();
      lang = null;

      docAnalyzer = null;

      if (psHtml != null) 
      { 
        psHtml.close();
        psHtml = null;
      }
      if (psExtText != null) 
      { 
        psExtText.close();
        psExtText = null;
      }
      if (writer != null) 
      { 
        // Optimize merges the index segments before the writer is closed.
        writer.Optimize();
        writer.Close(); 
        writer = null;
      }
      return true;
    }

    /// <summary>
    /// Indexes one page. Only page, frame, stylesheet (the page links to it by URL) and image
    /// outlinks are stored and indexed; every other type returns with no effect.
    /// </summary>
    private void processRewrittenObject(
      ExtractedObject eObj, 
      Melsatia.PackageStore.PackageStore ps, 
      Melsatia.PackageStore.PackageStore psExtText, 
      IndexWriter index_writer, 
      LuceneAnalyzer.ManageAnalyzers analyzer_manager, 
      ref Analyzer docAnalyzer, 
      Melsatia.MySites.WriteLanguages.WriteLanguage lang)
    {
      if (eObj.DownloadedObj.FetchObj.OutlinkObj.Type != HTMLParser.OutlinkType.HTML &&
        eObj.DownloadedObj.FetchObj.OutlinkObj.Type != HTMLParser.OutlinkType.FRAME_PAGE &&
        eObj.DownloadedObj.FetchObj.OutlinkObj.Type != HTMLParser.OutlinkType.CSS &&
        eObj.DownloadedObj.FetchObj.OutlinkObj.Type != HTMLParser.OutlinkType.IMAGE)
      {
        return;
      }

      //Get Content Type
      String contentType = null;
      if (contentType == null)
      {
        contentType = eObj.DownloadedObj.ContentType;
      }

      Encoding enc = null;
      // The encoding comes from the content-type string, or from the default encoding when no
      // content type was recorded.
      if (contentType != null)
        enc = Utils.GetEncoding(contentType);
      else
        enc = Utils.GetEncoding(Utils.GetDefaultEncoding());

      // The cleaned text replaces ExtractedText, so both the TEXT store and the index receive the
      // cleaned form.
      eObj.ExtractedText = Utils.ReplaceNonAlphaNum(eObj.ExtractedText);

      string Htmlstring = enc.GetString(eObj.DownloadedObj.PageData);
      if (m_firstPage)
      {
        string language = eObj.DownloadedObj.Language;
        // Only the first 512 characters feed language detection. A 300-character text uses all
        // 300.
        int indexNum = Math.Min(eObj.ExtractedText.Length, 512);
        
        if (language == null || language == String.Empty)
        {
          if (Melsatia.Utilities.Utils.isCJK(eObj.ExtractedText))
          {
            language = Melsatia.Utilities.Utils.getCJKLanguage(eObj.ExtractedText.Substring(0, indexNum));
            string webinatorAppLang = LanguageOptions.GetLanguage();

            // When the CJK check names no language, the UI language is used only if it is ja, kr
            // or zh.
            if (language.Equals(String.Empty))
            {    //we cannot identify, base on the UI language only
              if (webinatorAppLang.Equals("ja") || webinatorAppLang.Equals("kr") || webinatorAppLang.Equals("zh"))
              {
                language = webinatorAppLang;
              }
            }
          }
        }
        
        if (language == null || language == String.Empty)
        {
          // The general identifier runs when neither the page nor the CJK check supplied a
          // language.
          language = LangIdentifier.LanguageIdentifier.Instance.identify(eObj.ExtractedText.Substring(0, indexNum));
        }

        lang.addLanguage(language);
        lang.writeConfiguration();
        // docAnalyzer is a ref to CreateIndex's variable, so this analyzer stays in use for every
        // later page.
        docAnalyzer = analyzer_manager.getAnalyzer(language, false);
      }

      if (eObj.DownloadedObj.FetchObj.DisplayUrl == null)
      {
        // The default display URL is written back onto the FetchObject itself.
        eObj.DownloadedObj.FetchObj.DisplayUrl = eObj.DownloadedObj.FetchObj.Url.AbsoluteUri;
      }
      contentType = contentType + "<url>" + eObj.DownloadedObj.FetchObj.DisplayUrl + "</url>";

      if (eObj.DownloadedObj.FetchObj.OutlinkObj.Type == HTMLParser.OutlinkType.FRAME_PAGE)
      {
        contentType += "<frames>yes</frames>";
      }
      else
      {
        contentType += "<frames>no</frames>";
      }

      string storeID = ps.addFile(contentType, eObj.DownloadedObj.PageData);
      // When the store returns this ID the page gets no index entry.
      if (storeID == "DEADF00DDEADF00D")
      {
        return;
      }

      string excerptID = psExtText.addFile(contentType, enc.GetBytes(eObj.ExtractedText));
      // If the text store returns this ID, the HTML entry already written stays in the store with
      // no document pointing to it.
      if (excerptID == "DEADF00DDEADF00D")
      {
        return;
      }

      string fullURL = String.Empty;

      Uri displayUri = null;
      try
      {
        displayUri = new Uri(eObj.DownloadedObj.FetchObj.DisplayUrl);
        fullURL = displayUri.AbsoluteUri;
        int fragIndex = fullURL.IndexOf('#');
        if (fragIndex > 0)
        {
          fullURL = fullURL.Substring(0, fragIndex);
        }
      }
      catch (UriFormatException)
      {
        // With an invalid DisplayUrl, displayUri stays null and no domain keyword is added.
        fullURL = eObj.DownloadedObj.FetchObj.OutlinkObj.FullUrl;
      }

      StringBuilder indexedText = new StringBuilder();
      indexedText.Append(eObj.Title);
      indexedText.Append(" ");
      indexedText.Append(eObj.ExtractedText);

      StringBuilder emphasisText = new StringBuilder();
      emphasisText.Append(eObj.Title);
      emphasisText.Append(" ");
      emphasisText.Append(eObj.EmphasisText);

      Document doc = new Document();
      if (m_firstPage)
      {
        // Cleared only here, after both stores have accepted the page.
        m_firstPage = false;

        // add keyword(domain) field
        if (displayUri != null)
        {
          string host = displayUri.Host;
          string domain = UrlUtility.TLHfromHost(host);

          // Hyphens become spaces so each part of the domain becomes its own token. The domain is
          // also added to the text and emphasis fields.
          domain = domain.Replace('-', ' ');

          indexedText.Append(' ');

          indexedText.Append(domain);
          emphasisText.Append(' ');
          emphasisText.Append(domain);
          Field f = new Field(Lucene.Net.Search.LuceneFieldConstants.KEYWORD, domain, false, true, true, true);
          f.SetBoost(8.0f);
          doc.Add(f);
        }
      }

      doc.Add(new Field(Lucene.Net.Search.LuceneFieldConstants.TEXT, indexedText.ToString(), false, true, true, true));
      doc.Add(Field.Text(Lucene.Net.Search.LuceneFieldConstants.TITLE, eObj.Title));
      doc.Add(Field.UnIndexed(Lucene.Net.Search.LuceneFieldConstants.EXCERPTID, excerptID));
      doc.Add(Field.UnIndexed(Lucene.Net.Search.LuceneFieldConstants.STORE_ID, storeID));
      doc.Add(new Field(Lucene.Net.Search.LuceneFieldConstants.URL, fullURL, true, true, false, false));
      doc.Add(new Field(Lucene.Net.Search.LuceneFieldConstants.EMPHASIS_TEXT, emphasisText.ToString(), false, true, true, true));

      String urlTokens = URLTokenizer.getURLTokens(fullURL);
      // URL tokens let searches match parts of the URL as well as the whole value.
      doc.Add(new Field(Lucene.Net.Search.LuceneFieldConstants.URL_INDEX, urlTokens, false, true, true, false));

      // docAnalyzer is null when no first page set it; the writer's StandardAnalyzer is used
      // instead.
      if (docAnalyzer != null)
      {
        index_writer.AddDocument(doc, docAnalyzer);
      }
      else
      {
        index_writer.AddDocument(doc);
      }
      LOG.Debug("Indexing: " + eObj.DownloadedObj.FetchObj.OutlinkObj.FullUrl);
    }

    /// <summary>
    /// The page in progress finishes, and the loop exits before the next dequeue.
    /// </summary>
    public void Pause()
    {
      lock (_pause_lock)
      {
        _pause = true;
      }
    }
	}
}
