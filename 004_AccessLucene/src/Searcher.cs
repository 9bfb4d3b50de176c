/*
 * Keeps one process-wide registry of Lucene searchers, and builds and runs queries against them.
 * AddToSearcherHash opens an IndexSearcher for each package and keeps it in indexReaders, except
 * that packages with merged indexes share one IndexSearcher per subscription. Each registration id
 * then gets a MultiSearcher over those searchers plus a language string, or an id of type All gets
 * the single combined multisearcher. The search entry points pick a searcher and an analyzer by
 * id, build a BooleanQuery through GetCombinedQuery or the editor-pick and URL builders, and run
 * it. searchLock ties registry changes to a count of running searches, so DelSearcherHash waits
 * until counted searches have finished before it removes or closes searchers.
 */
namespace AccessLucene
{
    using Lucene.Net.Analysis;
    using Lucene.Net.Analysis.Languages;
    using Lucene.Net.Index;
    using Lucene.Net.QueryParsers;
    using Lucene.Net.Search;
    using Lucene.Net.Search.Function;
    using System;
    using System.Collections;
    using System.IO;
    using System.Reflection;
    using System.Text;
    using System.Threading;
    using Melsatia.Store;
    using Melsatia.Utilities;

    /// <summary>
    /// Callers reach this class through the Instance singleton, and the protected constructor stops
    /// code outside the class hierarchy from creating more registries, so all callers share one set
    /// of searchers.
    /// </summary>
    public class Searcher
    {
        /// <summary>
        /// The query builders compare this by value with their searchAlgo argument, and when the
        /// two are equal they add the recency clause.
        /// </summary>
        public static readonly string USE_RECENCY = "recency" ;
        /// <summary>
        /// The editor-pick queries search for this term in the keyword field, and GetKeywordEPQuery
        /// passes it through the analyzer, so it is matched in whatever form the analyzer produces.
        /// </summary>
        public static readonly string EDITOR_PICK_KEYWORD = "ROOEDITORPICK";
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private static Searcher _self = null;
        private static object _syncRoot = new Object();
        /// <summary>
        /// Guards runningQueries and the changes to the searcher tables; DelSearcherHash waits on
        /// it and DecrementRunningQueries pulses it.
        /// </summary>
        private object searchLock;

        /// <summary>
        /// The combined searcher used when an id resolves to SearcherIdType.All; AddToSearcherHash
        /// sets it, and every DelSearcherHash call sets it back to null, whatever id is removed.
        /// </summary>
        private MultiSearcher multisearcher;
        private Sort sort;

        //all the searchers hash table are user id to searcher map
        private Hashtable indexReaders;
        //this hash table maps all the user id's to their packages searcher
        //the key is package id and the value is the searcher for that package
        private Hashtable mSearchers;

        /// <summary>
        /// Uses the same registration ids as mSearchers and maps each one to the language string of
        /// its packages, which readers split on commas; in this class the two tables are filled and
        /// pruned together.
        /// </summary>
        private Hashtable mLanguageStrs;

        private string[] searchFields;

        private SortField[] sortFields;

        private AccessLucene.ReadLanguages.ReadLanguage lang;

        private Lucene.Net.Analysis.Languages.ManageAnalyzers analyzer_manager;

        /// <summary>
        /// The single-field list handed to MultiFieldQueryParser by the URL search.
        /// </summary>
        private string[] urlSearchField =new string[] {LuceneFieldConstants.URL};
        /// <summary>
        /// Number of searches that have raised the count and not yet called
        /// DecrementRunningQueries; it only changes under searchLock.
        /// </summary>
        private int runningQueries = 0;

        /// <summary>
        /// Cache for GetRecencyQuery: the last recency query built and the searcher id it was built
        /// for. AddToSearcherHash clears both whenever it registers a new MultiSearcher.
        /// </summary>
        private FunctionQuery recencyQuery = null;
        private string lastSearcherId = null;
        /// <summary>
        /// The largest package CreationTime that AddToSearcherHash has seen; it only ever grows,
        /// and it seeds the recency value source.
        /// </summary>
        private long latestCreationTime = 0;

        /// <summary>
        /// Set on every IndexSearcher and MultiSearcher this class creates, so all packages are
        /// scored with the same similarity.
        /// </summary>
        private MelsatiaSimilarity m_MelsatiaSimilarity = null;
        protected Searcher()
        {
            // Only builds the fields and empty tables; no index is opened until AddToSearcherHash
            // runs.
            searchLock = new object();
            searchFields = new string[2];
            sortFields = new SortField[2];
            searchFields[0] = LuceneFieldConstants.KEYWORD;
            searchFields[1] = LuceneFieldConstants.TEXT;
            sortFields[0] = new SortField(LuceneFieldConstants.KEYWORD, SortField.SCORE);
            sortFields[1] = new SortField(LuceneFieldConstants.TEXT, SortField.SCORE);
      
            sort = new Sort(sortFields);
            lang = new AccessLucene.ReadLanguages.ReadLanguage();
            analyzer_manager = new ManageAnalyzers();

            mSearchers = new System.Collections.Hashtable();
            mLanguageStrs = new System.Collections.Hashtable();

            indexReaders = new System.Collections.Hashtable();
            m_MelsatiaSimilarity = new MelsatiaSimilarity();
        }

        
        /// <summary>
        /// Calls Cleanup on the current language reader before replacing it with a new one; the
        /// overload below builds the new reader from a single package.
        /// </summary>
        private void RefreshLangageAnalyzer()
        {            
            lang.Cleanup();
            lang = null;
            lang= new AccessLucene.ReadLanguages.ReadLanguage();
        }

        private void RefreshLangageAnalyzer(Melsatia.Store.Package p)
        {            
            lang.Cleanup();
            lang = null;
            lang = new AccessLucene.ReadLanguages.ReadLanguage(p);
        }

        public static Searcher Instance
        {
            // Takes the lock on every access, so only the first caller constructs the instance,
            // even when several threads make their first call at once.
            get
            {
                lock (_syncRoot)
                {
                    if (_self == null)
                    {
                        _self = new Searcher();
                    }
                }
                return _self;
            }
        }

        /// <summary>
        /// The package number is the key for the package's entry in indexReaders.
        /// </summary>
        private static string GetPackageName(Package p)
        {
            return p.Number;
        }

        /// <summary>
        /// Tells whether any indexReaders key, other than the package itself and its merge group,
        /// still maps to the same IndexSearcher instance, compared by reference. Example: merged
        /// packages A and B with group G all map to searcher S. Removing A finds B, so S stays
        /// open. Removing B later finds only B and G, which are both excluded, so S is closed.
        /// </summary>
        private bool IsSharedSearcher(IndexSearcher isr, string pkg, object group)
        {
            foreach (DictionaryEntry entry in indexReaders)
            {
                if (entry.Value == (object)isr && !entry.Key.Equals(pkg) && !entry.Key.Equals(group))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Remove references to the searcher. Remove any combinations involving the removed searchers.
        /// Pass an empty array to clear all the packages.
        /// </summary>
        public  void DelSearcherHash(Package[] packages, string id)
        {
            //Note: do not update the indexreader pool here.  The indexreader pool which maps the package ids as the keys and the 
            //indexreaders(indexsearchers) as corresponding values need to be refreshed ONLY when packages are added.  For removal of packages
            //anyway the set of packages would be updated in mIndexSearchers table.  When the query comes to this layer for a particular
            //multisearcher(identified by a subscription id), the package id values are extracted out and relevant indexreaders are 
            //extracted from indexreader hash and packed together into a multisearcher.  If there exists no package id in the table it 
            //means that there exists no package in this package subscription(multisearcher) - these multisearchers are removed after 
            // packages are removed due same reaons:  since there are no packages to be associated with the multisearcher, its wasteful 
            // to create and maintian such multisearcher.
            lock (this.searchLock)
            {
                //This should not ideally happen .. but jus being safe to make sure that all the running queries have finished
                //by the time searcher/searchers are refreshed
                while (runningQueries != 0)
                {
                    // DecrementRunningQueries pulses searchLock when the count reaches zero.
                    Monitor.Wait(this.searchLock);
                }
               
                // The id type decides which registered combinations are dropped. The dropped
                // MultiSearchers are only taken out of the tables and are not closed, because
                // their IndexSearchers stay in indexReaders.
                Utils.SearcherIdType sid = Utils.GetIdType(id);
                switch (sid)
                {
                    case Utils.SearcherIdType.AllSites:
                        // For AllSites, both tables are rebuilt keeping key "0" and every non-site
                        // id, and dropping "-1" and all site ids; keys {"-1", "0", site S, user U}
                        // become {"0", U}. New tables are built and swapped in because a Hashtable
                        // cannot have entries removed while its keys are being enumerated.
                        System.Collections.Hashtable htSearchers = new Hashtable();
                        System.Collections.Hashtable htLanguageStr = new Hashtable();
                        foreach (string sid_ in mSearchers.Keys)
                        {
                            if (sid_.Equals("-1"))
                                continue;
                            if (sid_.Equals("0"))
                            {
                                htSearchers[sid_] = mSearchers[sid_];
                                continue;
                            }
                            if (!Utils.IsSiteId(sid_))     //user and library subscription searchers
                            {
                                htSearchers[sid_] = mSearchers[sid_];
                            }
                        }

                        foreach (string sid_ in mLanguageStrs.Keys)
                        {
                            if (sid_.Equals("-1"))
                                continue;
                            
                                
                            if (sid_.Equals("0"))  
                            {
                                htLanguageStr[sid_] = mLanguageStrs[sid_];
                                continue;
                            }
                            if(!Utils.IsSiteId(sid_))     //user and library subscription searchers
                            {
                                htLanguageStr[sid_] = mLanguageStrs[sid_];
                            }
                        }
                        mSearchers = htSearchers;
                        mLanguageStrs = htLanguageStr;
                        
                        break;
                    case Utils.SearcherIdType.AllPacks:

                        //dont touch site searches for remvoval of libary packages
                        System.Collections.Hashtable htSearchers1 = new Hashtable();
                        // AllPacks is the mirror case: it keeps "-1" and the site ids and drops
                        // "0" and every non-site id, so {"-1", "0", S, U} becomes {"-1", S}.
                        System.Collections.Hashtable htLanguageStr1 = new Hashtable();
                        foreach (string sid_ in mSearchers.Keys)
                        {
                            if (sid_.Equals("0"))     
                                continue;
                            
                            if (sid_.Equals("-1"))
                            {
                                htSearchers1[sid_] = mSearchers[sid_];
                                continue;
                            }
                            if (Utils.IsSiteId(sid_))     //site searches
                            {
                                htSearchers1[sid_] = mSearchers[sid_];
                            }
                           
                        }
                        
                        foreach (string sid_ in mLanguageStrs.Keys)
                        {
                            if (sid_.Equals("0"))     
                                continue;
                            if (sid_.Equals("-1"))
                            {
                                htLanguageStr1[sid_] = mLanguageStrs[sid_];
                                continue;
                            }
                            if (Utils.IsSiteId(sid_))     //site searches
                            {
                                htLanguageStr1[sid_] = mLanguageStrs[sid_];
                            }
                        }
                        mSearchers = htSearchers1;
                        mLanguageStrs = htLanguageStr1;
                        
                        break;

                    // Removing one site id also drops the "-1" entry, while removing one pack id
                    // drops the "0" entry instead.
                    case Utils.SearcherIdType.Site:
                        if (mSearchers.Contains(id))
                        {
                            mSearchers.Remove(id);
                        }
                        if (mLanguageStrs.Contains(id))
                        {
                            mLanguageStrs.Remove(id);
                        }
                        if (mSearchers.Contains("-1"))
                        {
                            mSearchers.Remove("-1");
                        }
                        if (mLanguageStrs.Contains("-1"))
                        {
                            mLanguageStrs.Remove("-1");
                        }
                        break;
                    case Utils.SearcherIdType.Pack:
                        if (mSearchers.Contains(id))
                        {
                            mSearchers.Remove(id);
                        }
                        if (mLanguageStrs.Contains(id))
                        {
                            mLanguageStrs.Remove(id);
                        }
                        if (mSearchers.Contains("0"))
                        {
                            mSearchers.Remove("0");
                        }
                        if (mLanguageStrs.Contains("0"))
                        {
                            mLanguageStrs.Remove("0");
                        }
                        break;
                    // Any other id type empties both tables.
                    default:
                        mSearchers.Clear();
                        mLanguageStrs.Clear();
                        break;
                }
                //reset combined index reader
                if (null != multisearcher)
                {
                    multisearcher = null;
                }
                //if packages are removed update indexreaders pool(hash)
                bool exceptionOccurred = false;
                // A null array leaves the IndexSearcher pool as it is, and only the tables above
                // change.
                if (null != packages)
                {
                    // An empty array clears both tables, closes every pooled searcher and then
                    // empties the pool. A failed Close is logged, the loop goes on, and the
                    // failure comes out as one exception at the end.
                    if (packages.Length == 0)
                    {
                        mSearchers.Clear();
                        mLanguageStrs.Clear();
                        foreach (string pkg in indexReaders.Keys)
                            try
                            {
                                IndexSearcher isr = indexReaders[pkg] as IndexSearcher;
                                if (null != isr)
                                    isr.Close();
                            }
                            catch (System.Exception e)
                            {
                                log.Error("Could not unload searcher for: " + pkg, e);
                                exceptionOccurred = true;
                            }
                        lock (indexReaders)
                        {
                            indexReaders.Clear();
                        }
                    }
                    else
                    {
                        for (int i = 0; i < packages.Length; i++)
                        {
                            if (null != packages[i])
                            {
                                // Each non-null package is removed by its number, and null entries
                                // are skipped.
                                string pkg = GetPackageName(packages[i]);
                                try
                                {
                                    if (indexReaders.Contains(pkg))
                                    {
                                        IndexSearcher isr = indexReaders[pkg] as IndexSearcher;
                                        // For a merged package the group key is its
                                        // PackageSubscription, which also maps to the shared
                                        // searcher; other packages have no group.
                                        object group = packages[i].HasMergedIndexes ? (object)packages[i].PackageSubscription : null;
                                        bool shared = IsSharedSearcher(isr, pkg, group);
                                        // The searcher is closed only when no other package still
                                        // maps to it.
                                        if (null != isr && !shared)
                                            isr.Close();
                                        lock (indexReaders)
                                        {
                                            indexReaders.Remove(pkg);
                                            // The group entry is removed only when this package
                                            // was the last one using the shared searcher, so a
                                            // later add for the group opens a new merged index.
                                            if (!shared && null != group && indexReaders[group] == (object)isr)
                                                indexReaders.Remove(group);
                                        }
                                    }
                                }
                                catch (System.Exception e)
                                {
                                    log.Error("Could not unload searcher for: " + pkg, e);
                                    exceptionOccurred = true;
                                }
                            }
                        }
                    }
                }
                // Raised only after every package has been tried; the changes already made to the
                // tables and the pool stay in place.
                if (exceptionOccurred)
                    throw new Exception("Could not unload packages");
            }
        }
        /// <summary>
        /// Registers a MultiSearcher over the given packages under Id, or as the combined searcher
        /// when Id is of type All. A null or empty array does nothing. If Id is already registered,
        /// or Id is All while a combined searcher exists, the method returns at once, so re-adding
        /// needs a DelSearcherHash call first.
        /// </summary>
        public  void AddToSearcherHash(Package[] packages, string Id)
        {
            lock (this.searchLock)
            {
                if (null != packages && packages.Length > 0)
                {
                    Utils.SearcherIdType sid = Utils.GetIdType(Id);
                    if ((sid != Utils.SearcherIdType.All && mSearchers.ContainsKey(Id)) ||
                        (sid == Utils.SearcherIdType.All && null != multisearcher)
                       )
                        return;

                    ArrayList searchers = new ArrayList();

                    /* Create post-seeded hashes to save the expense of creating indexsearchers that will never be accessed */
                    /* Exisintg searchers/indexreaders are expensive as it involved IO*/
                    foreach (Package package in packages)
                    {
                        if (null != package)
                        {
                            // Keeps the newest creation time across every package ever added, for
                            // use by the recency value source.
                            if (package.CreationTime > this.latestCreationTime)
                            {
                                this.latestCreationTime = package.CreationTime;
                            }

                            DirectoryInfo di = null;
                            // If DirectoryInfo rejects the path, the package is skipped; a
                            // directory that does not exist is also skipped below, so the package
                            // is left out of the MultiSearcher.
                            try
                            {
                                di = new System.IO.DirectoryInfo(package.IndexPath);
                            }
                            catch (System.Exception)
                            {
                                continue;
                            }
                            string pkg = GetPackageName(package);
                            if (di.Exists)
                            {
                                //load the searcher only if it does not exist
                                if (!indexReaders.Contains(pkg))
                                {

                                    /* First create IndexSearchers for each package then create
                                    MultiSearchers with the seach packages, finally, create
                                    MultiSearchers to search all combinations of user, group, site packages.
                                    */
                                    try
                                    {
                                        // Merged packages share one IndexSearcher, stored under
                                        // their PackageSubscription. The first package of the
                                        // group opens it at its own IndexPath, and the later ones
                                        // reuse it.
                                        if (package.HasMergedIndexes)
                                        {
                                            if (!indexReaders.Contains(package.PackageSubscription))
                                            {
                                                // Create a merged index
                                                IndexSearcher is_ = new IndexSearcher(package.IndexPath);
                                                is_.SetSimilarity(m_MelsatiaSimilarity);
                                                indexReaders[package.PackageSubscription] = is_;
                                            }
                                            // Use the merged index for all original packages
                                            indexReaders[pkg] = indexReaders[package.PackageSubscription];
                                        }
                                        else
                                        {
                                            // Shallow index
                                            IndexSearcher is_ = new IndexSearcher(package.IndexPath);
                                            is_.SetSimilarity(m_MelsatiaSimilarity);
                                            indexReaders[pkg] = is_;
                                        }
                                    }
                                    catch (System.OutOfMemoryException e)
                                    {
                                        // Running out of memory is passed on to the caller; any
                                        // other failure is logged, and the package is left out of
                                        // this searcher.
                                        throw e;
                                    }
                                    catch (System.Exception ex)
                                    {
                                        log.Error("Unable to process package in AddSearcherHash: " + pkg, ex);
                                    }
                                }

                                // Checking the list first removes duplicates of shared searchers.
                                // Example: packages A and B merged into group G, plus a separate
                                // package C, give the list [S_G, S_C].
                                if (indexReaders.Contains(pkg))
                                {
                                    if (!searchers.Contains(indexReaders[pkg]))
                                    {
                                        searchers.Add(indexReaders[pkg]);
                                    }
                                }

                            }

                        }
                    }//end for

                    // Languages are read from the whole package array, including packages that
                    // were skipped above.
                    AccessLucene.ReadLanguages.ReadLanguage packageLanguages = new AccessLucene.ReadLanguages.ReadLanguage(packages);
                    string languages = packageLanguages.GetAllLanguages();                    
                    IndexSearcher[] s =(IndexSearcher[]) searchers.ToArray(typeof(IndexSearcher));
                    // If no package produced a searcher, nothing is registered, so the same Id can
                    // be added again later.
                    if (s.Length > 0)
                    {
                        MultiSearcher ms = new MultiSearcher(s);
                        ms.SetSimilarity(m_MelsatiaSimilarity);
                        // A new searcher clears the cached recency query, which was rewritten
                        // against an older reader.
                        this.recencyQuery = null;
                        this.lastSearcherId = null;

                        if (sid == Utils.SearcherIdType.All)
                        {
                            multisearcher = ms;
                        }
                        else
                        {
                            // Hashtable.Add throws on a duplicate key, but the early return, made
                            // under the same lock, guarantees that Id is not yet in the table
                            // here.
                            mSearchers.Add(Id, ms);
                            mLanguageStrs.Add(Id, languages);
                        }
                    }
                }
            }
        }
        
        /// <summary>
        /// Create a query which uses a 'reversed timestamp' function query to boost score
        /// based on age.
        /// </summary>
        /// <param name="indexMultiReader">The multireader used to generate the revere timestamp function query value source based on all creation times</param>
        /// <param name="searcherId">The Id of the searcher. This is used to decide whether to re create the query if the searcher changed but has the same oldest creation time.</param>
        /// <returns>A FunctionQuery based on the recency query value source, or null if not applicable.</returns>
        public FunctionQuery GetRecencyQuery(Lucene.Net.Index.MultiReader indexMultiReader, string searcherId)
        {
            // A cache hit needs a cached query and the same searcher id. The reader argument is
            // not compared, which is why AddToSearcherHash clears the cache whenever the searchers
            // change.
            if (null != this.recencyQuery && searcherId == this.lastSearcherId)
                return this.recencyQuery;

            FunctionQuery ret = null;
            // The cache is cleared first, so a null reader or a failed build leaves no old query
            // behind.
            this.lastSearcherId = null;
            this.recencyQuery = null;

            if (null != indexMultiReader)
            {
                // The value source is seeded with the newest package creation time seen so far.
                MelsatiaRevereTSSource recencyQueryValueSource = new MelsatiaRevereTSSource(this.latestCreationTime);
                ret = new FunctionQuery(recencyQueryValueSource);

                // Needed to set the value source's index reader.
                try
                {
                    // If the rewrite throws an IOException, the method returns null with the cache
                    // empty, and the builders that check for null leave the recency clause out.
                    ret.rewrite(indexMultiReader);
                }
                catch (System.IO.IOException)
                {
                    ret = null;
                }
            }

            if (null != ret)
            {
                this.recencyQuery = ret;
                this.lastSearcherId = searcherId;
            }
            return ret;
        }

        /// <summary>
        /// Parses the raw query against the keyword field, with conOp as the operator between terms
        /// that have no explicit operator; malformed query syntax makes Parse throw.
        /// </summary>
        public Query GetKeyWordQuery(string searchquery, Lucene.Net.Analysis.Analyzer analyzer, int conOp)
        {
            QueryParser queryParser = new QueryParser(LuceneFieldConstants.KEYWORD, analyzer);
            
            queryParser.SetOperator(conOp);
            return queryParser.Parse(searchquery);

        }

        /// <summary>
        /// Works like GetKeyWordQuery but against the text field.
        /// </summary>
        public Query GetTextQuery(string searchquery, Lucene.Net.Analysis.Analyzer analyzer, int conOp)
        {

            QueryParser queryParser = new QueryParser(LuceneFieldConstants.TEXT, analyzer);
            queryParser.SetOperator(conOp);
            return queryParser.Parse(searchquery);
        }

        /// <summary>
        /// Builds a text query that matches either the stemmed or the unstemmed form of each word.
        /// If stemming changes the number of tokens, the two lists can't be paired position by
        /// position, so the method falls back to a plain stemmed text query.
        /// </summary>
        public Query GetTextStemOnOffQuery(string searchquery, Lucene.Net.Analysis.Analyzer analyzer, int conOp)
        {
            BooleanQuery bQuery = new BooleanQuery();
            string[] stemmingTokens = GetTokens(searchquery, analyzer, true);
            string[] nonStemmingTokens = GetTokens(searchquery, analyzer, false);

            if (stemmingTokens.Length != nonStemmingTokens.Length)
            {
                analyzer.setStemming(true);
                return GetTextQuery(searchquery, analyzer, conOp);
            }

            // Stemming is switched off so that each token is parsed as given; on this path the
            // analyzer is still unstemmed on return, which GetBooleanQueryForAllQuery undoes.
            analyzer.setStemming(false);
            QueryParser queryParser = new QueryParser(LuceneFieldConstants.TEXT, analyzer);

            for (int i = 0;i < stemmingTokens.Length; i++)
            {
                Query query = null;
                // Tokens whose two forms are equal are parsed alone with conOp, and tokens whose
                // forms differ become an OR of both forms. Example: if stemming turns running
                // shoes into run and shoe, the result requires (run OR running) and (shoe OR
                // shoes).
                if (stemmingTokens[i].Equals(nonStemmingTokens[i]))
                {
                    queryParser.SetOperator(conOp);
                    query = queryParser.Parse(stemmingTokens[i]);
                }
                else
                {
                    queryParser.SetOperator((int)QueryParser.Operator.OR);
                    query = queryParser.Parse(stemmingTokens[i] + " "+ nonStemmingTokens[i]);
                }

                // With a single token its query is returned directly; with no tokens the empty
                // BooleanQuery is returned.
                if (stemmingTokens.Length > 1)
                {
                    bQuery.Add(query, true, false);
                }
                else
                {
                    return query;
                }
            }

            return bQuery;

        }

        /// <summary>
        /// Runs the analyzer's text-field token stream with the given stemming flag and collects
        /// the text of each term until the stream ends. Empty input, or input the analyzer discards
        /// entirely, gives an empty array.
        /// </summary>
        public string[] GetTokens(string searchquery, Lucene.Net.Analysis.Analyzer analyzer, bool stemmingFlag)
        {
            TokenStream tStream = analyzer.TokenStream(LuceneFieldConstants.TEXT, new StringReader(searchquery), stemmingFlag);

            ArrayList tokenList = new ArrayList();
            string[] tokenStream = new string[] { };

            Token token;
            do
            {
                token = tStream.Next();
                if (token != null)
                {
                    tokenList.Add(token.TermText());
                }
            }
            while (token != null);

            tokenStream = (string[])tokenList.ToArray(typeof(string));

            return tokenStream;
        }

        /// <summary>
        /// Returns a sloppy phrase query only for unquoted input that analyzes to exactly two
        /// tokens, since the test needs more than one and fewer than three; otherwise it returns
        /// null. The phrase is built from the raw input rather than the tokens, so three words
        /// where the analyzer drops one still qualify. Example: red car gives "red car"~50 on the
        /// text field.
        /// </summary>
        public Query GetPhraseQuery(string searchquery, Lucene.Net.Analysis.Analyzer analyzer, bool stemmingFlag)
        {
            string[] tokenStream = GetTokens(searchquery, analyzer, stemmingFlag);
            string phrase = null;
            //query shouldnt already contain quotes
            //query should not have more than 3 words (2 or 3 i think)
            if (searchquery.IndexOf("\"") == -1 && tokenStream.Length > 1 && tokenStream.Length < 3)
            {
                string slop = "50";
                phrase = new StringBuilder("\"").Append(searchquery).Append("\"").ToString();

                string queryString = new StringBuilder(phrase).Append("~").Append(slop).ToString();
                Query phraseQuery = QueryParser.Parse(queryString, LuceneFieldConstants.TEXT, analyzer);

                return phraseQuery;
            }
            return null;


        }

        /*
         * Stemming does not make any differecne
         */ 
        public Query GetPhraseStemOnOffQuery(string searchquery, Lucene.Net.Analysis.Analyzer analyzer)
        {
            // Unlike GetPhraseQuery there is no upper limit on tokens: any unquoted query with at
            // least two tokens either way gives two optional copies of the same ~50 phrase. One
            // copy is parsed with stemming on and one with it off, and the analyzer is left with
            // stemming off.
            string[] stemmingTokens = GetTokens(searchquery, analyzer, true);
            string[] nonStemmingTokens = GetTokens(searchquery, analyzer, false);
            string phrase = null;
            BooleanQuery query = new BooleanQuery();
          
            //query shouldnt already contain quotes
            //query should not have more than 3 words (2 or 3 i think)
            if (searchquery.IndexOf("\"") == -1 && stemmingTokens.Length > 1 && nonStemmingTokens.Length > 1)
            {
                string slop = "50";
                phrase = new StringBuilder("\"").Append(searchquery).Append("\"").ToString();

                string queryString = new StringBuilder(phrase).Append("~").Append(slop).ToString();
                analyzer.setStemming(true);
                Query stemmingQuery = QueryParser.Parse(queryString, LuceneFieldConstants.TEXT, analyzer);
                analyzer.setStemming(false);
                Query nonStemmingQuery = QueryParser.Parse(queryString, LuceneFieldConstants.TEXT, analyzer);
                query.Add(stemmingQuery, false, false);
                query.Add(nonStemmingQuery, false, false);
                return query;
            }
            return null;
        }

        /// <summary>
        /// Joins the analyzed tokens back together with spaces and parses them against the URL
        /// index field, so the query matches the analyzed forms rather than the raw input; the
        /// string keeps a trailing space.
        /// </summary>
        public Query GetUrlQuery(string searchquery, Lucene.Net.Analysis.Analyzer analyzer, bool stemmingFlag)
        {
            string[] queryTokens = GetTokens(searchquery, analyzer, stemmingFlag);
            StringBuilder query = new StringBuilder();
            foreach (string token in queryTokens)
            {
                query.Append(token).Append(" ");
            }

            string queryString = query.ToString();
            Query urlQuery = QueryParser.Parse(queryString, LuceneFieldConstants.URL_INDEX, analyzer);

            return urlQuery;
        }

        /// <summary>
        /// Searches the raw query on the emphasis field and, for unquoted input with exactly two
        /// tokens, adds the same words as a phrase with slop 5. Example: red car is parsed as red
        /// car "red car"~5.
        /// </summary>
        public Query GetEmphasisTextQuery(string searchquery, Lucene.Net.Analysis.Analyzer analyzer, bool stemmingFlag)
        {
            string queryString = searchquery;
            string[] tokens = this.GetTokens(searchquery, analyzer, stemmingFlag);
            string phrase = null;
            if (searchquery.IndexOf("\"") == -1 && tokens.Length > 1 && tokens.Length < 3)
            {
                phrase = new StringBuilder("\"").Append(searchquery).Append("\"").ToString();
            }

            if (null != phrase)
            {
                queryString = queryString + " " + phrase +"~5";
            }

            Query query = QueryParser.Parse(queryString, LuceneFieldConstants.EMPHASIS_TEXT, analyzer);
            return query;
        }

        /// <summary>
        /// Returns true when stemming changes the number of tokens or any token at the same
        /// position; string != compares values here. Example: if stemming maps cats to cat, the
        /// result is true.
        /// </summary>
        public bool IsStemEffective(string searchQuery, Lucene.Net.Analysis.Analyzer analyzer)
        {
            string[] stemmingTokens = GetTokens(searchQuery, analyzer, true);
            string[] nonStemmingTokens = GetTokens(searchQuery, analyzer, false);

            if (stemmingTokens.Length != nonStemmingTokens.Length)
            {
                return true;
            }
            else
            {

                for (int i = 0; i < stemmingTokens.Length; i++)
                {
                    if (stemmingTokens[i] != nonStemmingTokens[i])
                    {
                        return true;
                    }
                }
            }
            return false;
        }


        /// <summary>
        /// Builds the standard query: the text query is the only required clause, and the keyword
        /// (OR), phrase, emphasis and recency clauses only add score. Setting stemming changes the
        /// analyzer's state, and every clause built after that point uses it.
        /// </summary>
        public BooleanQuery GetBooleanQuery(string searchquery, Lucene.Net.Analysis.Analyzer analyzer, int conOp, bool stemmingFlag, string searchAlgo, string subsId, Lucene.Net.Index.MultiReader mr)
        {
            BooleanQuery bQuery = new BooleanQuery();
            analyzer.setStemming(stemmingFlag);

            Query tQuery = GetTextQuery(searchquery, analyzer, conOp);

            //Phrase query does not take care of stemming so don't need to use the stemming option

            Query kQuery = GetKeyWordQuery(searchquery, analyzer, (int)QueryParser.Operator.OR);

            bQuery.Add(tQuery, true, false);
            bQuery.Add(kQuery, false, false);

            Query pQuery = GetPhraseQuery(searchquery, analyzer, stemmingFlag);
            if (null != pQuery)
            {
                bQuery.Add(pQuery, false, false);
            }

            Query embTextQuery = GetEmphasisTextQuery(searchquery, analyzer, stemmingFlag);
            if (null != embTextQuery)
            {
                bQuery.Add(embTextQuery, false, false);

            }
            // Add reverse time query if applicable
            if (searchAlgo == USE_RECENCY)
            {
                // Recency is added only when searchAlgo equals USE_RECENCY and a recency query can
                // be built for mr.
                FunctionQuery fQuery = GetRecencyQuery(mr, subsId);
                if (null != fQuery)
                {
                    bQuery.Add(fQuery, false, false);
                }
            }
            return bQuery;
        }


        /// <summary>
        /// The variant chosen when stemming is effective: its required text clause comes from
        /// GetTextStemOnOffQuery, so either form of each word matches.
        /// </summary>
        public BooleanQuery GetBooleanQueryForAllQuery(string searchquery, Lucene.Net.Analysis.Analyzer analyzer, int conOp, bool stemmingFlag, string searchAlgo, string subsId, Lucene.Net.Index.MultiReader mr)
        {

            BooleanQuery bQuery = new BooleanQuery();
            analyzer.setStemming(stemmingFlag);

            Query kQuery = GetKeyWordQuery(searchquery, analyzer, (int)QueryParser.Operator.OR);


             //Phrase query does not take care of stemming so don't need to use the stemming option
             //need to find a way of different analyzers
             
            Query tQuery = this.GetTextStemOnOffQuery(searchquery, analyzer, conOp);

            bQuery.Add(tQuery, true, false);
            bQuery.Add(kQuery, false, false);
            // GetTextStemOnOffQuery may have left stemming off, so the flag is set again before
            // the phrase and emphasis clauses are built.
            analyzer.setStemming(stemmingFlag);
            Query pQuery = GetPhraseQuery(searchquery, analyzer, stemmingFlag);
            if (null != pQuery)
            {
                bQuery.Add(pQuery, false, false);
            }

            analyzer.setStemming(stemmingFlag);
            Query embTextQuery = GetEmphasisTextQuery(searchquery, analyzer, stemmingFlag);
            if (null != embTextQuery)
            {
                bQuery.Add(embTextQuery, false, false);

            }
            // Add reverse time query if applicable
            if (searchAlgo == USE_RECENCY)
            {
                FunctionQuery fQuery = GetRecencyQuery(mr, subsId);
                if (null != fQuery)
                {
                    bQuery.Add(fQuery, false, false);
                }
            }
            return bQuery;

        }

        /// <summary>
        /// Used for BUI requests with recency. Only the keyword field, with AND between terms, is
        /// required, plus the optional recency clause; there are no text, phrase or emphasis
        /// clauses.
        /// </summary>
        public BooleanQuery GetRecencyBUIQuery(string searchquery, Lucene.Net.Analysis.Analyzer analyzer, bool stemmingFlag, string subsId, MultiReader mr)
        {
            BooleanQuery bQuery = new BooleanQuery();
            analyzer.setStemming(stemmingFlag);

            //Phrase query does not take care of stemming so don't need to use the stemming option

            Query kQuery = GetKeyWordQuery(searchquery, analyzer,(int)QueryParser.Operator.AND);

            bQuery.Add(kQuery, true, false);
           

            FunctionQuery fQuery = GetRecencyQuery(mr,subsId);
            if (null != fQuery)
            {
                bQuery.Add(fQuery, false, false);
            }

            return bQuery;
        }


        /// <summary>
        /// Picks the builder. BUI with recency is checked first. Otherwise the stem on/off variant
        /// is used only when subsId is null, the query has no double quote and stemming changes a
        /// token, and the standard query is used in every other case. Example: with subsId null and
        /// the query cats, if stemming gives cat, the stem on/off variant is chosen.
        /// </summary>
        public BooleanQuery GetCombinedQuery(string searchquery, Lucene.Net.Analysis.Analyzer analyzer, int conOp, bool stemmingFlag, string searchAlgo, string subsId, Lucene.Net.Index.MultiReader mr, bool isBUIReq)
        {
             if(isBUIReq && (searchAlgo == USE_RECENCY))
             {
                 return GetRecencyBUIQuery(searchquery,analyzer,stemmingFlag,subsId,mr);
             }
             else
             {
                 if ((subsId == null) && (!(searchquery.IndexOf("\"") > -1)) && IsStemEffective(searchquery, analyzer))
                 {
                     return GetBooleanQueryForAllQuery(searchquery, analyzer, conOp, stemmingFlag, searchAlgo, subsId, mr);

                 }
                 else
                 {
                    return GetBooleanQuery(searchquery, analyzer, conOp, stemmingFlag, searchAlgo, subsId, mr);
                 }
            }
        } 
     


        /// <summary>
        /// Runs the combined query against the searcher registered for subId, or against the
        /// combined searcher for an All id. The running-query count is raised before the search and
        /// lowered in the finally block, so DelSearcherHash waits while this search is in progress.
        /// </summary>
        public Hits MultiIndexSort(string searchquery, string subId, string searchAlgo, bool isBUIreq)
        {
            Hits hits;
            bool stemmingFlag = true;
            Lucene.Net.Analysis.Analyzer analyzer;
            MultiSearcher searcher;
            Utils.SearcherIdType sid;
           

            lock (searchLock)
            {
                runningQueries++;
            }

            try
            {
                sid = Utils.GetIdType(subId);
                if (sid != Utils.SearcherIdType.All)
                {
                    // An id with no registered searcher leaves searcher null and the call then
                    // throws, but the finally block still lowers the count.
                    searcher = mSearchers[subId] as MultiSearcher;
                    string langs = mLanguageStrs[subId] as string;
                    if (null != langs)
                    {
                        // When the stored list has a non-blank second entry, the client's language
                        // is used instead. Example: "en" stays en, "en,fr" switches to the client
                        // language, and "en," is passed on unchanged because its second entry is
                        // blank.
                        string[] langs_arr = langs.Split(',');
                        if (null != langs_arr && langs_arr.Length > 1 && langs_arr[1].Trim() != String.Empty)
                        {
                            //betterresults message : set the query language to client's language 
                            //when there are more languages(2 or above) exisit
                            langs = LanguageOptions.GetLanguage();
                        }
                    }
                    analyzer = analyzer_manager.getAnalyzer(langs);
                }
                else
                {
                    searcher = multisearcher;
                    analyzer = analyzer_manager.getAnalyzer(LanguageOptions.GetLanguage());
                }

                // Stemming is turned off only for AllSites ids.
                if (sid != Utils.SearcherIdType.All && sid == Utils.SearcherIdType.AllSites)
                    stemmingFlag = false;
                BooleanQuery query = GetCombinedQuery(searchquery, analyzer, (int)QueryParser.Operator.AND, stemmingFlag, searchAlgo, subId, searcher.GetIndexMultiReader(), isBUIreq);
                hits = searcher.Search(query,null);
            }
            finally
            {
                //done with the search here
                DecrementRunningQueries();
            }
            return hits;

        }



        /// <summary>
        /// Builds the same query as MultiIndexSort for subId and explains how doc, a document
        /// number within the chosen searcher, scores against it. It does not change the
        /// running-query count, and any failure, including an unknown id, returns an empty string.
        /// </summary>
        public string Explain(string searchquery, string subId, string searchAlgo, int doc, bool isBUIreq)
        {
            bool stemmingFlag = true;
            Lucene.Net.Analysis.Analyzer analyzer;
            MultiSearcher searcher;
            Utils.SearcherIdType sid;
            try
            { 
                sid = Utils.GetIdType(subId);
                if (sid != Utils.SearcherIdType.All)
                {
                    searcher = mSearchers[subId] as MultiSearcher;
                    string langs = mLanguageStrs[subId] as string;
                    if (null != langs)
                    {
                        string[] langs_arr = langs.Split(',');
                        if (null != langs_arr && langs_arr.Length > 1 && langs_arr[1].Trim() != String.Empty)
                        {
                            //betterresults message : set the query language to client's language 
                            //when there are more languages(2 or above) exisit
                            langs = LanguageOptions.GetLanguage();
                        }
                    }
                    analyzer = analyzer_manager.getAnalyzer(langs);
                }
                else
                {
                    searcher = multisearcher;
                    analyzer = analyzer_manager.getAnalyzer(LanguageOptions.GetLanguage());
                }

                if (sid != Utils.SearcherIdType.All && sid == Utils.SearcherIdType.AllSites)
                    stemmingFlag = false;
               
                BooleanQuery query = GetCombinedQuery(searchquery, analyzer, (int)QueryParser.Operator.AND, stemmingFlag, searchAlgo,subId,searcher.GetIndexMultiReader(), isBUIreq);
                string queryStr = searcher.Explain(query, doc).ToString();

                return queryStr;
            }
            catch (System.Exception)
            {
                return string.Empty;
            }
        }

        public string[] GetParsedQuery(string inputQuery,string SearcherID)
        {

            char[] delimiters = { ' ' };
            // CJK input only has its punctuation removed and is split on spaces, with each piece
            // trimmed. No analyzer is used, so empty pieces from repeated spaces can remain.
            if (Utils.isCJK(inputQuery))
            {
                string[] cjkResltArray = Utils.RemoveCJKPunctuations(inputQuery).Split(delimiters);
                if(cjkResltArray != null)
                {
                    for (int i = 0; i < cjkResltArray.Length; i++)
                    {
                        cjkResltArray[i] = cjkResltArray[i].Trim();
                    }
                }
                return cjkResltArray;
            }
            Lucene.Net.Analysis.Analyzer analyzer;
            string language = string.Empty;

            // A null or empty id uses the client language. Otherwise the id's stored list is used
            // as it is, and an unknown id gives null.
            if(SearcherID == null || SearcherID.Equals(string.Empty))
            {
                language = LanguageOptions.GetLanguage();
            }
            else
            {
                language = mLanguageStrs[SearcherID] as string;
            }
            analyzer = null;
            analyzer = analyzer_manager.getAnalyzer(language);
            // Curly apostrophes are turned into ASCII ones before analysis.
            inputQuery = inputQuery.Replace("’", "'");

            string[] queryWords = inputQuery.Split(delimiters);
            
            ArrayList queryList = ArrayList.Synchronized(new ArrayList());
            // Each word is kept in its original form only if the unstemmed analyzer yields a token
            // for it. Words the analyzer discards, and empty pieces from repeated spaces, are
            // dropped. Example: if the analyzer discards the, then the cats returns just cats.
            foreach (string queryword in queryWords)
            {
                string[] tokenStream = GetTokens(queryword, analyzer, false);
                if (tokenStream != null && tokenStream.Length > 0)
                {
                    // add the query word to queryword list only if it has been parsed properly 
                    //by the analyzer. STOP words are not parsed and added
                    queryList.Add(queryword);
                }
            }

            string[] queryWordArray = (string[])queryList.ToArray(typeof(string));
           
            return (queryWordArray);
        }


		
        /// <summary>
        /// The count is lowered under the same lock it was raised under, and reaching zero wakes
        /// every thread waiting in DelSearcherHash.
        /// </summary>
        private void DecrementRunningQueries()
        {
            lock (searchLock)
            {
                runningQueries--;
                if (runningQueries == 0)
                {
                    Monitor.PulseAll(searchLock);
                }
            }
        }

        /// <summary>
        /// Parses EDITOR_PICK_KEYWORD against the keyword field and ignores any user query.
        /// </summary>
        public Query GetKeywordEPQuery(Lucene.Net.Analysis.Analyzer analyzer)
        {
            QueryParser queryParser = new QueryParser(LuceneFieldConstants.KEYWORD, analyzer);

            queryParser.SetOperator((int)QueryParser.Operator.AND);
            Query q = queryParser.Parse(EDITOR_PICK_KEYWORD); ;
            return q;

        }
        
        // When using Editor Pick query dont use the emphasis query
        public BooleanQuery GetEPBooleanQuery(Lucene.Net.Analysis.Analyzer analyzer, string searchAlgo, MultiReader mr, string subId)
        {
            // The editor-pick term is required, and when recency is selected the recency query is
            // added as an optional scoring clause.
            BooleanQuery bQuery = new BooleanQuery();

            Query kQuery = GetKeywordEPQuery(analyzer);

            bQuery.Add(kQuery, true, false);
            if (searchAlgo == USE_RECENCY)
            {
                Query fQuery = GetRecencyQuery(mr, subId);
                bQuery.Add(fQuery, false, false);
            }
            return bQuery;
        }

       
        
        /// <summary>
        /// Finds editor picks for subId using the English analyzer, with a one-field sort on the
        /// keyword field's score. The search raises and lowers the same running-query count as the
        /// other searches.
        /// </summary>
        public Hits MultiIndexSortEditorPick(string subId, string searchAlgo)
        {
            Lucene.Net.Analysis.Analyzer analyzer = analyzer_manager.getAnalyzer("en");
            Hits hits;


            //Sort sort only for Editor Picks which is the only client which uses this MUlitsort function
            string[] sortFields = new string[] { LuceneFieldConstants.KEYWORD };
            SortField[] sortFieldArray = new SortField[1];
            sortFieldArray[0] = new SortField(LuceneFieldConstants.KEYWORD, SortField.SCORE);
            Sort sort = new Sort(sortFieldArray);

            MultiSearcher searcher;
            Utils.SearcherIdType sid;

            lock (searchLock)
            {
                runningQueries++;
            }
            try
            {
                sid = Utils.GetIdType(subId);
                if (sid != Utils.SearcherIdType.All)
                {
                    searcher = mSearchers[subId] as MultiSearcher;
                }
                else
                {
                    searcher = multisearcher;
                }


                // The only caller inputs this query uses are subId, through the chosen searcher's
                // reader, and searchAlgo.
                BooleanQuery query = GetEPBooleanQuery(analyzer, searchAlgo, searcher.GetIndexMultiReader(), subId);

                hits = searcher.Search(query, sort);
            }
            finally
            {
                //done with the search here
                DecrementRunningQueries();
            }
            return hits;
        }


       // For url admin search use service thru admnin port
        public Hits MultiIndexUrlSearcher(string searchquery, string searcherId)
        {
            // The query is parsed before the count is raised, so a malformed query throws without
            // changing the count.
            Hits hits;
            
            //Do not STEM URL searches
            Query query = MultiFieldQueryParser.Parse(searchquery, this.urlSearchField,new UrlAnalyzer());
            
            lock (searchLock)
            {
                runningQueries++;
            }

            try
            {

                MultiSearcher searcher=null;
                // The combined searcher is used whenever it exists, whatever searcherId says.
                // Otherwise a specific id uses its own searcher, and an All id takes the first
                // entry of mSearchers, in an order the Hashtable does not define.
                if (null == multisearcher)
                {
                    Utils.SearcherIdType sid = Utils.GetIdType(searcherId);
                    if (sid != Utils.SearcherIdType.All)
                    {
                        
                        searcher = mSearchers[searcherId] as MultiSearcher;
                    }
                    else
                    {
                        foreach (object searcher_ in mSearchers.Values)
                        {
                            searcher = searcher_ as MultiSearcher;
                            break;
                        }
                    }
                }
                else
                    searcher = multisearcher;
                hits = searcher.Search(query);
            }
            finally
            {
                //done with the search here
                DecrementRunningQueries();
            }
            // Zero hits return null rather than an empty result.
            if (hits.Length() > 0)
                return hits;
            return null;
        }
       
        /// <summary>
        /// Picks the searcher the same way the search methods do and passes DocumentId to its
        /// GetSearcherName; this call is not counted in runningQueries.
        /// </summary>
        public string GetSearcherName(int DocumentId,string subId)
        {
            MultiSearcher searcher;
            Utils.SearcherIdType sid = Utils.GetIdType(subId);
            if (sid != Utils.SearcherIdType.All)
            {
                searcher = mSearchers[subId] as MultiSearcher;
            }
            else
            {
                searcher = multisearcher;
            }
            return searcher.GetSearcherName(DocumentId);
        }
    }
}
