/*
 * Keeps a process-wide cache of Lucene searchers over package indexes, and builds and runs the
 * combined queries against them. AddToSearcherHash opens one IndexSearcher per package number into
 * indexReaders. It groups them into a MultiSearcher, stored either under a searcher id in
 * mSearchers, with its language string in mLanguageStrs, or as the single multisearcher for the
 * all-id. DelSearcherHash drops those entries and closes readers. MultiIndexSort,
 * MultiIndexSortEditorPick and MultiIndexUrlSearcher pick a MultiSearcher by id, build a query
 * through GetCombinedQuery or the editor-pick builders, and search, counting themselves in
 * runningQueries under searchLock. DelSearcherHash, DeleteDocsFromPackage and DeleteDuplicteURL
 * wait until that count is zero before they change searchers or indexes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using log4net;
using Melsatia.Store;
using Lucene.Net.Analysis;
using Lucene.Net.Documents;
using Lucene.Net.Index;
using Lucene.Net.QueryParsers;
using Lucene.Net.Search;
using Lucene.Net.Search.Function;
using Lucene.Net.Util;
using System.IO;
using System.Text;
using Melsatia.Utilities;

using Lucene.Net.Analysis.Languages;
using Melsatia.LanguageSetting;
using AccessLucene.ReadLanguages;

 
namespace AccessLucene
{
    /// <summary>
    /// Singleton holding every cached searcher; obtain it through Instance, since the constructor
    /// is protected.
    /// </summary>
    public class Searcher
    {
        #region SingletonPattern
        private static readonly ILog log = LogManager.GetLogger(typeof(Searcher));
        /// <summary>
        /// Created lazily on the first Instance call and never replaced afterwards.
        /// </summary>
        private static Searcher _self = null;
        private static object _syncRoot = new object();

        #endregion
        #region Searcher constants
        
        /// <summary>
        /// Compared by string value with the searchAlgo argument; only this value adds the recency
        /// clause to a query.
        /// </summary>
        public static readonly string USE_RECENCY = "recency";
        /// <summary>
        /// Parsed as a query against the keyword field, so editor picks are the documents whose
        /// keyword field holds this term.
        /// </summary>
        public static readonly string EDITOR_PICK_KEYWORD = "ROOEDITORPICK";

        #endregion

        /// <summary>
        /// Guards runningQueries and the searcher maps, and is the monitor that Wait and PulseAll
        /// use to hand off between searches and deletions.
        /// </summary>
        private object searchLock;
        /// <summary>
        /// Searcher for the all-id, kept apart from mSearchers; it is set to null on every
        /// DelSearcherHash call whatever the id type.
        /// </summary>
        private MultiSearcher multisearcher;
        private Lucene.Net.Search.Sort sort;
        /// <summary>
        /// Package number to IndexSearcher; one opened searcher is shared by every MultiSearcher
        /// built from that package.
        /// </summary>
        private Hashtable indexReaders;
        /// <summary>
        /// Searcher id to MultiSearcher. Key "0" is the shared all-packs entry and "-1" the shared
        /// all-sites entry; other keys are pack or site ids.
        /// </summary>
        private Hashtable mSearchers;
        /// <summary>
        /// Same keys as mSearchers, holding the comma-separated language string read from the
        /// packages when that searcher was built.
        /// </summary>
        private Hashtable mLanguageStrs;
        private string[] searchFields;
        private SortField[] sortFields;
        /// <summary>
        /// Number of searches in progress; it is changed only while searchLock is held.
        /// </summary>
        private int runningQueries;
        private ReadLanguage lang;
        private ManageAnalyzers analyzer_manager;
        /// <summary>
        /// Cached recency query, valid only for lastSearcherId; AddToSearcherHash clears both
        /// whenever it builds a new MultiSearcher.
        /// </summary>
        private FunctionQuery recencyQuery;
        private string lastSearcherId;
        /// <summary>
        /// Largest package CreationTime seen by AddToSearcherHash; it is only ever raised, never
        /// lowered, and it is the reference point of the recency value source.
        /// </summary>
        private long latestCreationTime;
        /// <summary>
        /// One similarity instance, set on every IndexSearcher and MultiSearcher this class
        /// creates.
        /// </summary>
        private MelsatiaSimilarity m_MelsatiaSimilarity;
        
        /// <summary>
        /// Single-field list passed to MultiFieldQueryParser by MultiIndexUrlSearcher.
        /// </summary>
        private string[] urlSearchField = new string[] { LuceneFieldConstants.URL };

        /// <summary>
        /// Sets the default keyword and text fields, builds a score-based sort over them, and
        /// creates empty caches; no index is opened until AddToSearcherHash runs.
        /// </summary>
        protected Searcher()
        {
            searchLock = new object();
            searchFields = new string[2];
            sortFields = new SortField[2];
            searchFields[0] = LuceneFieldConstants.KEYWORD;
            searchFields[1] = LuceneFieldConstants.TEXT;
            sortFields[0] = new SortField(LuceneFieldConstants.KEYWORD, SortField.SCORE);
            sortFields[1] = new SortField(LuceneFieldConstants.TEXT, SortField.SCORE);
            sort = new Lucene.Net.Search.Sort(sortFields);
            lang = new ReadLanguage();
            analyzer_manager = new ManageAnalyzers();
            mSearchers = new Hashtable();
            mLanguageStrs = new Hashtable();
            indexReaders = new Hashtable();
            m_MelsatiaSimilarity = new MelsatiaSimilarity();
        }

        /// <summary>
        /// purpose: for the update function to process the updated language file
        /// </summary>
        private void RefreshLangageAnalyzer()
        {
            // Cleanup runs on the old reader before the new one is built, so both instances never
            // coexist.
            lang.Cleanup();
            lang = null;
            lang = new ReadLanguage();
        }

        /// <summary>
        /// for the update function to process the updated language file
        /// </summary>
        private void RefreshLangageAnalyzer(Package p)
        {
            lang.Cleanup();
            lang = null;
            lang = new ReadLanguage(p);
        }

        /// <summary>
        /// This static property provides the singleton for the class
        /// </summary>
        public static AccessLucene.Searcher Instance
        {
            get
            {
                // Taking the lock on every get makes the null check and the creation atomic, so
                // two threads cannot create two instances.
                lock (_syncRoot)
                {
                	if (_self == null)
                	    _self = new Searcher();
               	}
                
                return _self;
                
            }
        }

        /// <summary>
        /// Package number is the key of the indexReaders cache, so two packages with the same
        /// number share one IndexSearcher.
        /// </summary>
        private static string GetPackageName(Package p)
        {
            return p.Number;
        }

        /// <summary>
        /// deletes the searcher hash for all the indexes 
        /// </summary>
        public void DelSearcherHash(Package[] packages, string id)
        {
            // Runs entirely under searchLock. It first waits out in-flight searches, then prunes
            // the searcher maps by id type, then closes readers for the given packages.
            lock (searchLock)
            {
                //waiting till the running queries finishes
                while (runningQueries != 0)
                {
                    // Wait releases searchLock while blocked, so running searches can enter
                    // DecrementRunningQueries; on waking the loop rechecks, and once it exits no
                    // new search can start until this method returns.
                    Monitor.Wait(searchLock);
                }

                Melsatia.Utilities.Utils.SearcherIdType idType = Melsatia.Utilities.Utils.GetIdType(id);
                switch(idType)
                {
                    // The All id type and any unlisted type (default) both empty both maps.
                    case Melsatia.Utilities.Utils.SearcherIdType.All:
                        mSearchers.Clear();
                        mLanguageStrs.Clear();
                        break;
                    // Drops "-1" and every site id and keeps the rest. For keys
                    // {"0","-1","s1","p1"}, with s1 a site id, only "0" and "p1" survive.
                    case Melsatia.Utilities.Utils.SearcherIdType.AllSites:
                        // Surviving entries are copied into new tables rather than removed in
                        // place, because a Hashtable cannot be modified while its Keys are being
                        // enumerated.
                        Hashtable tempmSearchers = new Hashtable();
                        Hashtable tempmLanguage = new Hashtable();
                        foreach (string key in mSearchers.Keys)
                        {
                            if (key != "-1" && (key == "0" || !Melsatia.Utilities.Utils.IsSiteId(key)))
                            {
                                tempmSearchers[key] = mSearchers[key];
                            }
                        }
                        foreach (string key in mLanguageStrs.Keys)
                        {
                            if (key != "-1" && (key == "0" || !Melsatia.Utilities.Utils.IsSiteId(key)))
                            {
                                tempmLanguage[key] = mLanguageStrs[key];
                            }
                        }
                        mSearchers = tempmSearchers;
                        mLanguageStrs = tempmLanguage;
                        break;
                    // Mirror of the AllSites case: keeps "-1" and site ids and drops "0" and
                    // everything else. For keys {"0","-1","s1","p1"}, only "-1" and "s1" survive.
                    case Melsatia.Utilities.Utils.SearcherIdType.AllPacks:
                        Hashtable tempmS = new Hashtable();
                        Hashtable tempmLS = new Hashtable();
                        foreach (string key in mSearchers.Keys)
                        {
                            if (key != "0" && (key == "-1" || Melsatia.Utilities.Utils.IsSiteId(key)))
                            {
                                tempmS[key] = mSearchers[key];
                            }
                        }
                        foreach (string key in mLanguageStrs.Keys)
                        {
                            if (key != "0" && (key == "-1" || Melsatia.Utilities.Utils.IsSiteId(key)))
                            {
                                tempmLS[key] = mLanguageStrs[key];
                            }
                        }
                        mSearchers = tempmS;
                        mLanguageStrs = tempmLS;
                        break;
                    case Melsatia.Utilities.Utils.SearcherIdType.Pack:
                        // Removing a pack id also drops the shared "0" entry, so it is rebuilt on
                        // the next add.
                        if (mSearchers.Contains(id))
                            mSearchers.Remove(id);
                        if (mLanguageStrs.Contains(id))
                            mLanguageStrs.Remove(id);
                        if (mSearchers.Contains("0"))
                            mSearchers.Remove("0");
                        if (mLanguageStrs.Contains("0"))
                            mLanguageStrs.Remove("0");
                        break;
                    case Melsatia.Utilities.Utils.SearcherIdType.Site:
                        // Removing a site id also drops the shared "-1" entry.
                        if (mSearchers.Contains(id))
                            mSearchers.Remove(id);
                        if (mLanguageStrs.Contains(id))
                            mLanguageStrs.Remove(id);
                        if (mSearchers.Contains("-1"))
                            mSearchers.Remove("-1");
                        if (mLanguageStrs.Contains("-1"))
                            mLanguageStrs.Remove("-1");
                        break;
                    default :
                        mSearchers.Clear();
                        mLanguageStrs.Clear();
                        break;   

                }

                // The all-id searcher is dropped on every call, so the next AddToSearcherHash with
                // the all-id rebuilds it.
                if (multisearcher != null)
                {
                    multisearcher = null;
                }

                // Reader failures are collected so that every package is attempted before a single
                // exception is thrown at the end.
                bool errorFlag = false;

                //close and dispose all index readers
                if (packages != null)
                {
                    // A null array leaves the readers open; an empty array means close all of them
                    // and also empty both searcher maps; a non-empty array closes only the named
                    // packages.
                    if (packages.Length == 0)
                    {
                        mSearchers.Clear();
                        mLanguageStrs.Clear();
                        foreach (string packageName in indexReaders.Keys)
                        {
                            try
                            {
                                IndexSearcher indexReader = indexReaders[packageName] as IndexSearcher;
                                if (indexReader != null)
                                    indexReader.Close();
                            }
                            catch (Exception e)
                            {
                                log.Error("Could not unload searcher for: " + packageName, e);
                                errorFlag = true;
                            }
                        }

                        lock (indexReaders)
                        {
                            indexReaders.Clear();
                        }
                    }
                    else
                    {
                        // Null entries and package numbers that are not cached are skipped without
                        // error.
                        for (int j = 0; j < packages.Length; j++)
                        {
                            if (packages[j] != null)
                            {
                                string packageName = GetPackageName(packages[j]);
                                try
                                {
                                    if (indexReaders.Contains(packageName))
                                    {
                                        IndexSearcher indexReader = indexReaders[packageName] as IndexSearcher;
                                        if (indexReader != null)
                                            indexReader.Close();
                                        lock (indexReaders)
                                        {
                                            indexReaders.Remove(packageName);
                                        }
                                    }
                                }
                                catch (Exception e)
                                {
                                    log.Error("Could not unload searcher for: " + packageName, e);
                                    errorFlag = true;
                                }
                            }
                        }
                    }
                }

                // Raised only after the map changes and the other closes have taken effect; the
                // log holds which packages failed.
                if (errorFlag)
                {
                    throw new Exception("Could not unload packages");
                }
            }
        }

        /// <summary>
        /// adds to the searcher hash for all the indexes
        /// </summary>
        public void AddToSearcherHash(Package[] packages, string Id)
        {
            // Builds a searcher only when at least one package is given and the id has no entry
            // yet; for the all-id, only when multisearcher is unset.
            lock (searchLock)
            {
                if (packages != null && packages.Length > 0)
                {
                    Melsatia.Utilities.Utils.SearcherIdType idType = Melsatia.Utilities.Utils.GetIdType(Id);
                    // An existing entry is kept as is, so re-adding an id with a different package
                    // set needs DelSearcherHash for that id first.
                    if (idType != Melsatia.Utilities.Utils.SearcherIdType.All)
                    {
                        if (mSearchers.ContainsKey(Id))
                            return;
                    }
                    else
                    {
                        if (multisearcher != null)
                            return;
                    }

                    // Local list of the searchers that go into this MultiSearcher, deduplicated by
                    // reference.
                    ArrayList indexereaders = new ArrayList();

                    //create the indices readers from the packagesids which are passed. cache the index readers
                    foreach (Package package in packages)
                    {
                        if (package != null)
                        {
                            // Updated for each non-null package, before its path is checked, so a
                            // package whose index is missing still raises latestCreationTime.
                            if (package.CreationTime > latestCreationTime)
                            {
                                latestCreationTime = package.CreationTime;
                            }

                            DirectoryInfo directoryInfo = null;
                            // An IndexPath that DirectoryInfo rejects skips the package; a
                            // directory that does not exist is skipped at the Exists check.
                            try
                            {
                                directoryInfo = new DirectoryInfo(package.IndexPath);
                            }
                            catch (Exception)
                            {
                                continue;
                            }

                            string packageName = GetPackageName(package);

                            if (directoryInfo.Exists)
                            {
                                // Opened once per package number and cached; later ids reuse the
                                // same IndexSearcher.
                                if (!indexReaders.Contains(packageName))
                                {
                                    try
                                    {
                                        IndexSearcher indexReader = new IndexSearcher(package.IndexPath);
                                        indexReader.SetSimilarity(m_MelsatiaSimilarity);
                                        indexReaders[packageName] = indexReader;
                                    }
                                    catch (OutOfMemoryException e)
                                    {
                                        // Out-of-memory failures abort the whole add; any other
                                        // open failure is logged and only that package is left
                                        // out.
                                        throw e;
                                    }
                                    catch (Exception e)
                                    {
                                        log.Error("Unable to process package in AddSearcherHash: " + packageName, e);
                                    }
                                }

                                // Guards against adding the same cached searcher twice when two
                                // packages in the array share a number.
                                if (indexReaders.Contains(packageName) && !(indexereaders.Contains(indexReaders[packageName]))) //check dup
                                {
                                    indexereaders.Add(indexReaders[packageName]);
                                }
                            }
                        }
                    }


                    // Language string is read from the whole package array, including packages
                    // whose index could not be opened.
                    ReadLanguage ReadLanguages = new ReadLanguage(packages);
                    string languageStr = ReadLanguages.GetAllLanguages();
                    IndexSearcher[] searchers = (IndexSearcher[])indexereaders.ToArray(typeof(IndexSearcher));

                    // When no index opened, nothing is stored, so the id stays absent and a later
                    // call retries.
                    if (searchers.Length > 0)
                    {
                        MultiSearcher multiSearcher = new MultiSearcher(searchers);
                        multiSearcher.SetSimilarity(m_MelsatiaSimilarity);
                        // Recency cache is reset because latestCreationTime may have grown, and
                        // the cached query was built from the old value.
                        recencyQuery = null;
                        lastSearcherId = null;

                        // The all-id goes into multisearcher without a language string; searches
                        // on it use the global language option.
                        if (idType == Melsatia.Utilities.Utils.SearcherIdType.All)
                        {
                            multisearcher = multiSearcher;
                        }
                        else
                        {
                            mSearchers.Add(Id, multiSearcher);
                            mLanguageStrs.Add(Id, languageStr);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// get a reverse TS query
        /// </summary>
        public FunctionQuery GetRecencyQuery(MultiReader indexMultiReader, string searcherId)
        {
            // Returns the cached query only when it was built for the same id; a null id matches a
            // query cached under a null id.
            if (recencyQuery != null && searcherId == lastSearcherId)
            {
                return recencyQuery;
            }

            FunctionQuery q = null;

            // Cache is cleared before rebuilding, so a failed build leaves nothing cached and the
            // next call tries again.
            lastSearcherId = null;
            recencyQuery = null;

            if (indexMultiReader != null)
            {
                ValueSource v_src = new MelsatiaRevereTSSource(latestCreationTime);
                q = new FunctionQuery(v_src);
                try
                {
                    // IOException during rewrite yields null, and callers then simply leave the
                    // recency clause out.
                    q.rewrite(indexMultiReader);
                }
                catch (IOException)
                {
                    q = null;
                }
            }

            if (q != null)
            {
                recencyQuery = q;
                lastSearcherId = searcherId;
            }

            return q;
        }

        #region Query Building

        public Query GetKeyWordQuery(string searchquery, Analyzer analyzer, int conOp)
        {
            // Parses against the keyword field with the caller's default operator.
            QueryParser queryParser = new QueryParser(LuceneFieldConstants.KEYWORD, analyzer);

            queryParser.SetOperator(conOp);
            return queryParser.Parse(searchquery);
        }

        /// <summary>
        /// Purpose: Get the text query for the search query using an indexed Analyzer.
        /// </summary>        
        public Query GetTextQuery(string searchquery, Analyzer analyzer, int conOp)
        {
            QueryParser queryParser = new QueryParser(LuceneFieldConstants.TEXT, analyzer);
            queryParser.SetOperator(conOp);
            return queryParser.Parse(searchquery);
        }

        public Query GetTextStemOnOffQuery(string searchquery, Analyzer analyzer, int conOp)
        {

            // Parses each token separately so that a word whose stemmed and unstemmed forms differ
            // can match either form.
            BooleanQuery BQ = new BooleanQuery();

            // Both token lists come from the same text; only the stemming flag passed to the token
            // stream differs.
            string[] tokenOn = GetTokens(searchquery, analyzer, true);
            string[] tokenOff = GetTokens(searchquery, analyzer, false);

            int OnTokenLength = tokenOn.Length;
            int OffTokenLength = tokenOff.Length;

            // Unequal counts mean tokens cannot be paired by position, so it falls back to a plain
            // stemmed text query.
            if (OnTokenLength != OffTokenLength)
            {
                analyzer.setStemming(true);
                return GetTextQuery(searchquery, analyzer, conOp);
            }

            // Stemming is turned off so that the parser keeps the forms exactly as given; the
            // analyzer is left in this state when the method returns.
            analyzer.setStemming(false);

            QueryParser queryParser = new QueryParser(LuceneFieldConstants.TEXT, analyzer);

            for (int i = 0; i < OnTokenLength; i++)
            {
                Query query = null;

                // An unchanged token is parsed alone with conOp. A changed one, such as an on form
                // differing from its off form, is parsed as the two forms together under parser
                // operator 0.
                if (tokenOn[i].Equals(tokenOff[i]))
                {
                    queryParser.SetOperator(conOp);
                    query = queryParser.Parse(tokenOn[i]);
                }
                else
                {
                    queryParser.SetOperator(0);
                    query = queryParser.Parse(tokenOn[i] + " " + tokenOff[i]);
                }

                // With several tokens, each per-token query becomes a required clause. A single
                // token returns its query directly, and no tokens returns an empty BooleanQuery.
                if (OnTokenLength > 1)
                {
                    BQ.Add(query, true, false);
                }
                else
                {
                    return query;
                }
            }

            return BQ;
        }


        /// <summary>
        /// Purpose: Get the tokens from the search query using an indexed Analyzer.
        /// </summary>        
        public string[] GetTokens(string searchquery, Analyzer analyzer, bool stemmingFlag)
        {
            // Runs the analyzer over the text field with the given stemming flag and collects
            // every term text until the stream returns null; empty input gives an empty array.
            String[] retTokens = new String[0];

            TokenStream tokenStream = analyzer.TokenStream(LuceneFieldConstants.TEXT, new System.IO.StringReader(searchquery), stemmingFlag);
            ArrayList tokensArrayList = new ArrayList();
            Token outputToken;
            do
            {
                outputToken = tokenStream.Next();
                if (outputToken != null)
                {
                    tokensArrayList.Add(outputToken.TermText());
                }
            } while (outputToken != null);
            retTokens = (String[])tokensArrayList.ToArray(typeof(System.String));

            return retTokens;
        }

        /// <summary>
        /// Purpose: Get the phrase query for the search query using an indexed Analyzer.
        /// </summary>        
        public Query GetPhraseQuery(string searchquery, Analyzer analyzer, bool stemmingFlag)
        {
            // Only unquoted text with more than one token gets a phrase; for example red car
            // becomes "red car"~50 on the text field. Otherwise it returns null.
            String[] tokens = GetTokens(searchquery, analyzer, stemmingFlag);

            String query = null;
            if (searchquery.IndexOf("\"") == -1 && (tokens.Length > 1))
            {
                // Slop 50 lets the words match up to that many positions apart, so this clause
                // rewards proximity rather than exact order.
                string slop = "50";
                query = new StringBuilder("\"").Append(searchquery).Append("\"").ToString();
                string phraseQuery = new StringBuilder(query).Append("~").Append(slop).ToString();

                Query phrasequery = QueryParser.Parse(phraseQuery, LuceneFieldConstants.TEXT, analyzer);
                return phrasequery;
            }
            else
                return null;
        }

        public Query GetPhraseStemOnOffQuery(string searchquery, Analyzer analyzer)
        {

            String[] tokenOn = GetTokens(searchquery, analyzer, true);
            String[] tokenOff = GetTokens(searchquery, analyzer, false);

            String query = null;
            BooleanQuery boolQry = new BooleanQuery();
            // Requires more than one token both with and without stemming; quoted input or a
            // single word returns null.
            if (searchquery.IndexOf("\"") == -1 && (tokenOn.Length > 1) && (tokenOff.Length > 1))
            {
                string slop = "50";
                query = new StringBuilder("\"").Append(searchquery).Append("\"").ToString();
                string phraseQuery = new StringBuilder(query).Append("~").Append(slop).ToString();

                // QueryParser applies the analyzer's current stemming state, so the same phrase
                // string gives a stemmed and then an unstemmed phrase; stemming is left off
                // afterwards.
                analyzer.setStemming(true);
                Query phraseOnquery = QueryParser.Parse(phraseQuery, LuceneFieldConstants.TEXT, analyzer);
                analyzer.setStemming(false);
                Query phraseOffquery = QueryParser.Parse(phraseQuery, LuceneFieldConstants.TEXT, analyzer);

                // Both phrases are optional clauses, so a document matching either form scores.
                boolQry.Add(phraseOnquery, false, false);
                boolQry.Add(phraseOffquery, false, false);
                return boolQry;
            }
            else
                return null;
        }


        public Query GetUrlQuery(string searchquery, Analyzer analyzer, bool stemmingFlag)
        {
            String[] tokens = GetTokens(searchquery, analyzer, stemmingFlag);

            // Tokens are joined with a trailing space each, so red car parses as "red car "
            // against the URL index field.
            StringBuilder sb = new StringBuilder();
            foreach (string str in tokens)
            {
                sb.Append(str).Append(" ");
            }
            String query = sb.ToString();
            Query urlquery = Lucene.Net.QueryParsers.QueryParser.Parse(query, LuceneFieldConstants.URL_INDEX, analyzer);
            return urlquery;
        }

        public Query GetEmphasisTextQuery(string searchquery, Analyzer analyzer, bool stemmingFlag)
        {
            // For unquoted multi-token text, the terms are followed by a slop-5 phrase, so red car
            // becomes red car "red car"~5 on the emphasis field. Quoted or single-token text is
            // parsed as given.
            String emQuery = searchquery;

            String[] tokens = GetTokens(searchquery, analyzer, stemmingFlag);
            String query = null;
            if (searchquery.IndexOf("\"") == -1 && (tokens.Length > 1))
            {
                query = new StringBuilder("\"").Append(searchquery).Append("\"").ToString();
            }

            if (query != null)
            {
                emQuery = emQuery + " " + query + "~5";
            }

            Query empQuery = QueryParser.Parse(emQuery, LuceneFieldConstants.EMPHASIS_TEXT, analyzer);
            return empQuery;
        }

        public bool IsStemEffective(string searchQuery, Analyzer analyzer)
        {
            String[] tokenOn = GetTokens(searchQuery, analyzer, true);
            String[] tokenOff = GetTokens(searchQuery, analyzer, false);

            // Stemming counts as effective when it changes the token count or any token at the
            // same position; identical lists return false.
            if (tokenOn.Length != tokenOff.Length)
            {
                return true;
            }

            for (int cnt = 0; cnt < tokenOn.Length; cnt++)
            {
                if (!tokenOn[cnt].Equals(tokenOff[cnt]))
                {
                    return true;
                }
            }

            return false;
        }


        public BooleanQuery GetBooleanQuery(string searchquery, Analyzer analyzer, int conOp, bool stemmingFlag, string searchAlgo, string subsId, MultiReader mr)
        {
            // The text query is the only required clause; the keyword, phrase, URL, emphasis and
            // recency clauses are optional and only raise the score of documents that already
            // match the text.
            BooleanQuery BQ = new BooleanQuery();

            // Sets the analyzer state that the QueryParser-based helpers read; GetTokens gets the
            // flag passed to it directly.
            analyzer.setStemming(stemmingFlag);

            Query TQ = GetTextQuery(searchquery, analyzer, conOp);
            Query KQ = GetKeyWordQuery(searchquery, analyzer, Lucene.Net.QueryParsers.QueryParser.OR_OPERATOR);

            // Keyword terms are always combined with the OR operator, whatever conOp is.
            BQ.Add(TQ, true, false);
            BQ.Add(KQ, false, false);

            Query PQ = GetPhraseQuery(searchquery, analyzer, stemmingFlag);
            if (PQ != null)
            {
                BQ.Add(PQ, false, false);
            }

            Query UQ = GetUrlQuery(searchquery, analyzer, stemmingFlag);
            if (UQ != null)
            {
                BQ.Add(UQ, false, false);
            }

            Query EQ = GetEmphasisTextQuery(searchquery, analyzer, stemmingFlag);
            if (EQ != null)
            {
                BQ.Add(EQ, false, false);
            }

            // Recency is added only when searchAlgo equals USE_RECENCY and the recency query could
            // be built.
            if (searchAlgo == USE_RECENCY)
            {
                FunctionQuery rQ = GetRecencyQuery(mr, subsId);
                if (rQ != null)
                {
                    BQ.Add(rQ, false, false);
                }
            }


            return BQ;
        }

        public BooleanQuery GetBooleanQueryForAllQuery(string searchquery, Analyzer analyzer, int conOp, bool stemmingFlag, string searchAlgo, string subsId, MultiReader mr)
        {
            BooleanQuery BQ = new BooleanQuery();

            // Same shape as GetBooleanQuery, but the required text clause comes from
            // GetTextStemOnOffQuery and no URL clause is added.
            analyzer.setStemming(stemmingFlag);

            Query KQ = GetKeyWordQuery(searchquery, analyzer, Lucene.Net.QueryParsers.QueryParser.OR_OPERATOR);
            // GetTextStemOnOffQuery may leave stemming off, so the following steps set it back
            // before parsing.
            Query TQ = GetTextStemOnOffQuery(searchquery, analyzer, conOp);

            BQ.Add(TQ, true, false);
            BQ.Add(KQ, false, false);

            // Restores the caller's stemming flag before the phrase query is parsed.
            analyzer.setStemming(stemmingFlag);
            Query PQ = GetPhraseQuery(searchquery, analyzer, stemmingFlag);
            if (PQ != null)
            {
                BQ.Add(PQ, false, false);
            }

            // Set again for the emphasis query; the value is the same as on the previous reset.
            analyzer.setStemming(stemmingFlag);
            Query EQ = GetEmphasisTextQuery(searchquery, analyzer, stemmingFlag);

            if (EQ != null)
            {
                BQ.Add(EQ, false, false);
            }

            if (searchAlgo == USE_RECENCY)
            {
                FunctionQuery rQ = GetRecencyQuery(mr, subsId);
                if (rQ != null)
                {
                    BQ.Add(rQ, false, false);
                }
            }


            return BQ;
        }
        #endregion

        #region 3 parts
        /// <summary>
        /// Required keyword query with every term needed (AND operator), plus the optional recency
        /// clause; text, phrase, URL and emphasis are not used.
        /// </summary>
        public BooleanQuery GetRecencyBUIQuery(string searchquery, Analyzer analyzer, bool stemmingFlag, string subsId, MultiReader mr)
        {
            BooleanQuery BQ = new BooleanQuery();

            analyzer.setStemming(stemmingFlag);

            Query kq = GetKeyWordQuery(searchquery, analyzer, Lucene.Net.QueryParsers.QueryParser.AND_OPERATOR);

            BQ.Add(kq, true, false);

            FunctionQuery rQ = GetRecencyQuery(mr, subsId);
            if (rQ != null)
            {
                BQ.Add(rQ, false, false);
            }
            return BQ;
        }

        public BooleanQuery GetCombinedQuery(string searchquery, Analyzer analyzer, int conOp, bool stemmingFlag, string searchAlgo, string subsId, MultiReader mr, bool isBUIReq)
        {
            // A request marked BUI with recency takes the keyword-only query, whatever the text
            // looks like.
            if (isBUIReq && searchAlgo == USE_RECENCY)
            {
                return GetRecencyBUIQuery(searchquery, analyzer, stemmingFlag, subsId, mr);
            }

            // The stem on/off variant applies only with a null searcher id, unquoted text and a
            // query whose tokens change under stemming; every other case uses GetBooleanQuery.
            if (subsId == null && searchquery.IndexOf("\"") == -1 && IsStemEffective(searchquery, analyzer))
            {
                return GetBooleanQueryForAllQuery(searchquery, analyzer, conOp, stemmingFlag, searchAlgo, subsId, mr);
            }
            else
            {
                return GetBooleanQuery(searchquery, analyzer, conOp, stemmingFlag, searchAlgo, subsId, mr);
            }
        }
        #endregion
        /// <summary>
        /// Purpose: Search the query against the Multi-Index searcher
        /// </summary>
        public Hits MultiIndexSort(string searchquery, string subId, string searchAlgo, bool isBUIreq)
        {
            Hits hits;

            // Stemming is on by default and turned off below for site searches.
            bool stemflag = true;

            Analyzer analyzer = null;

            // Counted before any searcher is looked up, and released in finally, so deletions
            // always wait for this search even when it throws.
            lock (searchLock)
            {
                runningQueries++;
            }
            try
            {
                MultiSearcher msearcher;
                Melsatia.Utilities.Utils.SearcherIdType type = Melsatia.Utilities.Utils.GetIdType(subId);
                if (type != Melsatia.Utilities.Utils.SearcherIdType.All)
                {
                    // The id must have been registered by AddToSearcherHash; otherwise msearcher
                    // is null and the search below throws, although the count is still released.
                    msearcher = mSearchers[subId] as MultiSearcher;
                    string langStr = mLanguageStrs[subId] as string;
                    if (langStr != null)
                    {
                        // If the stored string lists a non-empty second language, the global
                        // language is used instead. For example "en" keeps the en analyzer, while
                        // "en,fr" switches to LanguageOptions.GetLanguage().
                        string[] tokenlang = langStr.Split(',');
                        if (tokenlang != null && tokenlang.Length > 1 && tokenlang[1].Trim() != string.Empty)
                            langStr = LanguageOptions.GetLanguage();
                    }
                    analyzer = analyzer_manager.getAnalyzer(langStr);


                }
                else
                {
                    // The all-id always searches multisearcher with the global language.
                    msearcher = multisearcher;
                    analyzer = analyzer_manager.getAnalyzer(LanguageOptions.GetLanguage());
                }
                // The all-sites id ("-1") and one site's id are searched with stemming off.
                if (type != Melsatia.Utilities.Utils.SearcherIdType.All && (type == Melsatia.Utilities.Utils.SearcherIdType.AllSites || type == Melsatia.Utilities.Utils.SearcherIdType.Site))
                {
                    stemflag = false;
                }

                // The id is passed on as the recency cache key, and the searcher's combined reader
                // is what the recency query rewrites against.
                BooleanQuery BQ = GetCombinedQuery(searchquery, analyzer, QueryParser.AND_OPERATOR, stemflag, searchAlgo, subId, msearcher.GetIndexMultiReader(), isBUIreq);
                hits = msearcher.Search(BQ, (Lucene.Net.Search.Sort)null);
            }
            finally
            {
                // Decrementing may wake every thread waiting to delete or unload once the count
                // reaches zero.
                DecrementRunningQueries();
            }
            return hits;
        }

        public string Explain(string searchquery, string subId, string searchAlgo, int doc, bool isBUIreq)
        {
            bool stemflag = true;

            // Same searcher, analyzer and stemming choice as MultiIndexSort, so the explanation
            // matches the query that was searched. It does not change runningQueries, and any
            // failure, including an unknown id, returns an empty string.
            try
            {
                MultiSearcher msearcher;
                Melsatia.Utilities.Utils.SearcherIdType type = Melsatia.Utilities.Utils.GetIdType(subId);

                Analyzer analyzer = null;

                if (type != Melsatia.Utilities.Utils.SearcherIdType.All)
                {
                    msearcher = mSearchers[subId] as MultiSearcher;
                    string langStr = mLanguageStrs[subId] as string;

                    if (langStr != null)
                    {
                        string[] tokenlang = langStr.Split(',');
                        if (tokenlang != null && tokenlang.Length > 1 && tokenlang[1].Trim() != string.Empty)
                            langStr = LanguageOptions.GetLanguage();
                    }

                    analyzer = analyzer_manager.getAnalyzer(langStr);

                }
                else
                {
                    msearcher = multisearcher;
                    analyzer = analyzer_manager.getAnalyzer(LanguageOptions.GetLanguage());
                }

                if (type != Melsatia.Utilities.Utils.SearcherIdType.All)
                {
                    if (type == Melsatia.Utilities.Utils.SearcherIdType.AllSites || type == Melsatia.Utilities.Utils.SearcherIdType.Site)
                    {
                        stemflag = false;
                    }
                }

                // Rebuilds the query rather than reusing one, with the same AND default operator
                // as MultiIndexSort.
                BooleanQuery BQ = GetCombinedQuery(searchquery, analyzer, QueryParser.AND_OPERATOR, stemflag, searchAlgo, subId, msearcher.GetIndexMultiReader(), isBUIreq);

                return msearcher.Explain(BQ, doc).ToString();
            }
            catch (Exception)
            {
                return String.Empty;
            }
        }

        public string[] GetParsedQuery(string inputQuery, string SearcherID)
        {
            char[] splitter = { ' ' };

            string[] retSplitedQueryStr;

            // CJK text skips the analyzer: it removes CJK punctuation, splits on spaces and trims
            // each piece, so empty pieces can remain.
            if (Melsatia.Utilities.Utils.isCJK(inputQuery))
            {
                retSplitedQueryStr = Melsatia.Utilities.Utils.RemoveCJKPunctuations(inputQuery).Split(splitter);
                if (retSplitedQueryStr != null)
                {
                    for (int i = 0; i < retSplitedQueryStr.Length; i++)
                    {
                        retSplitedQueryStr[i] = retSplitedQueryStr[i].Trim();
                    }
                }

                return retSplitedQueryStr;
            }

            string langauge = string.Empty;

            // Null or empty id uses the global language; any other id reads its stored language
            // string unchanged, even one listing several languages.
            if (SearcherID == null || SearcherID.Equals(string.Empty))
            {
                langauge = LanguageOptions.GetLanguage();
            }
            else
            {
                langauge = mLanguageStrs[SearcherID] as string;
            }

            Analyzer analyzer = null;

            analyzer = analyzer_manager.getAnalyzer(langauge);


            // Typographic right quotes become plain apostrophes before splitting.
            inputQuery = inputQuery.Replace("’", "'");
           
            string[] tempsplitedquerystr = inputQuery.Split(splitter);
            //Remove tokens like AND,OR,NOT,-,+,? from the queryStr
            System.Collections.ArrayList queryStr = System.Collections.ArrayList.Synchronized(new System.Collections.ArrayList());
            // A word is kept in its original spelling only when the analyzer, with stemming off,
            // yields at least one token for it; words that yield none, such as empty pieces from
            // repeated spaces, are dropped.
            foreach (string strFromQuery in tempsplitedquerystr)
            {       
                string[] tokens = GetTokens(strFromQuery, analyzer, false);
                if (tokens != null && tokens.Length > 0)
                {
                    queryStr.Add(strFromQuery);
                }
            }
            retSplitedQueryStr = (string[])queryStr.ToArray(typeof(string));

            return retSplitedQueryStr;
        }

        /// <summary>
        /// Called from the finally blocks of the counting search methods; each call must pair with
        /// exactly one increment.
        /// </summary>
        void DecrementRunningQueries()
        {
            lock (searchLock)
            {
                runningQueries--;

                // Pulses only when the last running query ends, waking every waiter blocked in
                // DelSearcherHash or a delete method.
                if (runningQueries == 0)
                {
                    Monitor.PulseAll(searchLock);
                }
            }
        }

        public Query GetKeywordEPQuery(Analyzer analyzer)
        {
            // AND operator and the fixed editor-pick term; the analyzer decides how that term is
            // tokenized.
            QueryParser queryParser = new QueryParser(LuceneFieldConstants.KEYWORD, analyzer);
            queryParser.SetOperator(QueryParser.AND_OPERATOR);
            Query query = queryParser.Parse(EDITOR_PICK_KEYWORD);
            return query;
        }

        public BooleanQuery GetEPBooleanQuery(Analyzer analyzer, string searchAlgo, MultiReader mr, string subId)
        {
            BooleanQuery BQ = new BooleanQuery();

            Query KQ = GetKeywordEPQuery(analyzer);

            BQ.Add(KQ, true, false);                      // Add the Keyword query as MUST

            if (searchAlgo == USE_RECENCY)
            {
                Query rQ = GetRecencyQuery(mr, subId);      // create reverse TS query (on Creation time)

                if (rQ != null)
                {
                    BQ.Add(rQ, false, false);               // add Rev TS as it is a OPTIONAL
                }
            }

            return BQ;
        }


        public Hits MultiIndexSortEditorPick(string subId, string searchAlgo)
        {
            // Editor-pick searches always use the English analyzer, whatever language the searcher
            // id has.
            Analyzer analyzer = analyzer_manager.getAnalyzer("en");     // call the analyzer for English

            Hits hits;

            string[] searchFields = new string[] { LuceneFieldConstants.KEYWORD }; // Set the keyword field
            // These locals are built per call and hide the fields of the same names; results are
            // sorted by keyword-field score.
            SortField[] sortFields = new SortField[] { new SortField(LuceneFieldConstants.KEYWORD, SortField.SCORE) };  // create a sortfield with the keyword field
            Lucene.Net.Search.Sort sort = new Lucene.Net.Search.Sort(sortFields);

            // Counted like MultiIndexSort so deletions wait for it; an unregistered id gives a
            // null searcher and throws after the count is taken.
            lock (searchLock)
            {
                runningQueries++;
            }
            try
            {
                MultiSearcher msearcher;
                Melsatia.Utilities.Utils.SearcherIdType type = Melsatia.Utilities.Utils.GetIdType(subId);
                if (type != Melsatia.Utilities.Utils.SearcherIdType.All)
                {
                    msearcher = mSearchers[subId] as MultiSearcher;
                }
                else
                {
                    msearcher = multisearcher;
                }

                // The id also keys the shared recency cache, so alternating ids rebuild the
                // recency query each time.
                BooleanQuery BQ = GetEPBooleanQuery(analyzer, searchAlgo, msearcher.GetIndexMultiReader(), subId);

                hits = msearcher.Search(BQ, sort);
            }
            finally
            {
                DecrementRunningQueries();
            }
            return hits;
        }

        /// <summary>
        /// Purpose: Search the URL query against the Multi-Index searcher
        /// </summary>
        public Hits MultiIndexUrlSearcher(string searchquery, string searcherId)
        {
            Hits hits;

            // Parsed with UrlAnalyzer before the count is taken, so a parse failure never touches
            // runningQueries.
            Query q = Lucene.Net.QueryParsers.MultiFieldQueryParser.Parse(searchquery, urlSearchField, new UrlAnalyzer());

            lock (searchLock)
            {
                runningQueries++;
            }
            try
            {
                MultiSearcher msearcher = null;

                // The all-id searcher is preferred whenever it exists, even when a specific id was
                // given.
                if (multisearcher == null)
                {

                    Melsatia.Utilities.Utils.SearcherIdType type = Melsatia.Utilities.Utils.GetIdType(searcherId);
                    if (type != Melsatia.Utilities.Utils.SearcherIdType.All)
                    {
                        msearcher = mSearchers[searcherId] as MultiSearcher;
                    }
                    else
                    {
                        // Without an all-id searcher, the all-id falls back to whichever entry the
                        // Hashtable enumerator yields first; with an empty map msearcher stays
                        // null and the search throws.
                        IEnumerator enumerator = mSearchers.Values.GetEnumerator();
                        if (enumerator.MoveNext())
                        {
                            msearcher = enumerator.Current as MultiSearcher;
                        }

                    }
                }
                else
                {
                    msearcher = multisearcher;
                }

                // Search without a sort, over the URL field only.
                hits = msearcher.Search(q);
            }
            finally
            {
                DecrementRunningQueries();
            }

            // No hits returns null rather than an empty Hits, so callers must check for null.
            if (hits.Length() > 0)
                return hits;
            else
                return null;

        }

        /// <summary>
        /// get the searcher name for the Document ID
        /// </summary>
        public string GetSearcherName(int DocumentId, string subId)
        {
            MultiSearcher multiSearcher;

            // Same id rule as the search methods; the document id must come from a search on the
            // same searcher, since the MultiSearcher maps it back to its sub-index.
            Melsatia.Utilities.Utils.SearcherIdType idType = Melsatia.Utilities.Utils.GetIdType(subId);
            if (idType != Melsatia.Utilities.Utils.SearcherIdType.All)
            {
                multiSearcher = mSearchers[subId] as MultiSearcher;
            }
            else
            {
                multiSearcher = multisearcher;
            }

            return multiSearcher.GetSearcherName(DocumentId);
        }

        /// <summary>
        /// deletes the document ids from the index available in the package
        /// </summary>
        public void DeleteDocsFromPackage(Package package, int[] docIds)
        {
            // Holds searchLock for the whole deletion, after waiting for running searches, so no
            // search starts while the index changes.
            lock (searchLock)
            {
                while (runningQueries != 0)
                {
                    Monitor.Wait(searchLock);
                }

                //Cannot delete from an index which has the deletion lock. 
                //Remove the lock before deleting a document.
                IndexReader indexReader = null;
                try
                {
                    // Opens its own reader on the package path rather than using the cached
                    // IndexSearcher.
                    indexReader = IndexReader.Open(package.IndexPath);

                    for (int i = 0; i < docIds.Length; i++)
                    {
                        // Already-deleted ids are skipped without a log entry.
                        if (indexReader.IsDeleted(docIds[i]))
                        {
                            continue;
                        }
                        else
                        {
                            try
                            {
                                // Unlocked before every delete; a failure on one id is logged and
                                // the loop moves to the next id.
                                IndexReader.Unlock(indexReader.Directory());
                                indexReader.Delete(docIds[i]);
                                log.Info("DocDeleteRequest done for index: " + package.Number + ". DocId: " + docIds[i]);
                            }
                            catch (Exception e)
                            {
                                log.Error("DocDeleteRequest NOT done for index: " + package.Number + ". DocId: " + docIds[i], e);
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    // An index that cannot be opened is logged and raised to the caller.
                    log.Error("DocDeleteRequest NOT done for index: " + package.Number, e);
                    throw;
                }
                finally
                {
                    // Closing the reader is what commits the deletions to the index, and it runs
                    // even when opening or deleting failed.
                    if (indexReader != null)
                    {
                        indexReader.Close();
                    }
                }
            }
        }

        /// <summary>
        /// delete the duplicate url from the existing packages.
        /// </summary>
        public void DeleteDuplicteURL(Package newpackage, Package[] existingpackages)
        {
            // Maps each live URL of the new package to its document number; Hashtable.Add throws
            // if two live documents there share a URL.
            Hashtable ht = new Hashtable();
            lock (searchLock)
            {
                // Waits for running searches exactly as DeleteDocsFromPackage does, and keeps
                // searchLock for the whole method.
                while (runningQueries != 0)
                {
                    Monitor.Wait(searchLock);
                }

                string indexpath = string.Empty;
                // Outside the FIXED location the new package path is resolved under the data path;
                // existing packages are opened with their IndexPath as given.
                if (MelsatiaLocation.Instance.LocationForMelsatia != Location.FIXED)
                {
                    indexpath = Path.Combine(DataPath.Instance.GetDataPath(), newpackage.IndexPath);
                }
                else
                {
                    indexpath = newpackage.IndexPath;
                }
                IndexReader newIndexReader = IndexReader.Open(indexpath);

                // MaxDoc includes deleted slots, so every number is tested with IsDeleted first.
                int totalDocs = newIndexReader.MaxDoc();

                for (int i = 0; i < totalDocs; i++)
                {
                    if (!newIndexReader.IsDeleted(i))
                    {
                        Document doc = newIndexReader.Document(i);
                        string URL = doc.Get(LuceneFieldConstants.URL);
                        ht.Add(URL, i);

                    }
                }

                for (int i = 0; i < existingpackages.Length; i++)
                {
                    string path = existingpackages[i].IndexPath;
                    // The newer copy of a URL is kept. If the new package is older than an
                    // existing one, matches are deleted from the new index; otherwise they are
                    // deleted from the existing index.
                    if (newpackage.CreationTime < existingpackages[i].CreationTime)
                    {
                        log.Info("Deleting from index : " + newpackage.Number);
                        IndexReader indexReader = IndexReader.Open(path);

                        totalDocs = indexReader.MaxDoc();
                        for (int j = 0; j < totalDocs; j++)
                        {

                            if (!indexReader.IsDeleted(j))
                            {
                                Document doc = indexReader.Document(j);
                                string URL = doc.Get(LuceneFieldConstants.URL);
                                if (ht.ContainsKey(URL))
                                {
                                    // Document numbers come from the map built before any
                                    // deletion, so each is checked again in case an earlier
                                    // existing package already removed it.
                                    IndexReader.Unlock(newIndexReader.Directory());
                                    int deleteDocNo = (int)ht[URL];
                                    if (!newIndexReader.IsDeleted(deleteDocNo))
                                    {
                                        newIndexReader.Delete(deleteDocNo);
                                        log.Info("Deleted url : " + deleteDocNo + " " + URL);

                                    }
                                }
                            }

                        }
                        // Closing each existing reader commits the deletions made through it.
                        indexReader.Close();
                    }
                    else
                    {
                        log.Info("Deleting from index : " + existingpackages[i].Number);
                        IndexReader indexReader = IndexReader.Open(path);
                        totalDocs = indexReader.MaxDoc();
                        for (int j = 0; j < totalDocs; j++)
                        {

                            if (!indexReader.IsDeleted(j))
                            {
                                Document doc = indexReader.Document(j);
                                string URL = doc.Get(LuceneFieldConstants.URL);
                                if (ht.ContainsKey(URL))
                                {
                                    // The existing index's lock is removed before each delete of a
                                    // matching URL.
                                    IndexReader.Unlock(indexReader.Directory());
                                    indexReader.Delete(j);
                                    log.Info("Deleted url : " + URL);
                                }

                            }

                        }
                        indexReader.Close();
                    }
                }
                // The new reader is closed last, after every existing package has been compared,
                // so its deletions are committed together.
                ht.Clear();
                ht = null;
                newIndexReader.Close();

            }

        }

    }
}
