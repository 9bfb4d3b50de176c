/*
 * Stores downloaded dependencies in package stores and rewrites HTML pages so that their
 * references point at MELSATIA_TOKEN-prefixed rewrite or proxy URLs. RewritePages drains three
 * queues in a fixed order: first images into an images store, then CSS/JavaScript into a
 * compressed HTML store, and last the extracted HTML pages. Each page goes through regex passes
 * (ReplaceDeps, ReplaceMeta) and then the character state machine FastReplace, which calls
 * IsEndOfLink and GenerateReplaceUrl. The URL-to-chunk-id table m_htUrlChunkID is filled by the
 * first two phases and read while pages are rewritten. Pause stops the loops, and the table is
 * then saved to the RewriteState file and reloaded by the next call.
 */
using System;
using System.IO;
using System.Text;
using System.Collections;
using System.Text.RegularExpressions;
using log4net;
using Melsatia.Utilities;
using _HTMLParser;

namespace Melsatia.MySites
{
    class Rewrite
    {
        /// <summary>
        /// Each member names how much of a tag or attribute name FastReplace has matched so far.
        /// For example, HREF_R_FOUND means "hr" has been read inside a tag already matched as a or
        /// link. EQUALS means the scanner is waiting for the first character of a value, and
        /// BEGIN_LINK means it is collecting that value's characters.
        /// </summary>
        enum STATE
        {
            BEGIN,
            /// <summary>
            /// Just after a '&lt;'. The next non-whitespace character picks the tag family.
            /// </summary>
            TAG_OPEN,
            /// <summary>
            /// Inside a closing tag. Everything is skipped up to its '&gt;'.
            /// </summary>
            TAG_CLOSE,
            A_FOUND,
            LINK_L_FOUND,
            LINK_I_FOUND,
            LINK_N_FOUND,
            LINK_K_FOUND,
            HREF_H_FOUND,
            HREF_R_FOUND,
            HREF_E_FOUND,
            HREF_F_FOUND,

            I_FOUND,
            IMG_M_FOUND,
            IMG_G_FOUND,

            S_FOUND,
            SCRIPT_C_FOUND,
            SCRIPT_R_FOUND,
            SCRIPT_I_FOUND,
            SCRIPT_P_FOUND,
            SCRIPT_T_FOUND,



            IFRAME_F_FOUND,
            IFRAME_R_FOUND,
            IFRAME_A_FOUND,
            IFRAME_M_FOUND,
            IFRAME_E_FOUND,

            FRAME_R_FOUND,
            FRAME_A_FOUND,
            FRAME_M_FOUND,
            FRAME_E_FOUND,

            STYLE_T_FOUND,
            STYLE_Y_FOUND,
            STYLE_L_FOUND,
            STYLE_E_FOUND,

            IMPORT_AT_FOUND,
            IMPORT_I_FOUND,
            IMPORT_M_FOUND,
            IMPORT_P_FOUND,
            IMPORT_O_FOUND,
            IMPORT_R_FOUND,
            IMPORT_T_FOUND,

            URL_U_FOUND,
            URL_R_FOUND,
            URL_L_FOUND,
            URL_BRACKET_OPEN_FOUND,
            URL_BRACKET_CLOSE_FOUND,

            SRC_S_FOUND,
            SRC_R_FOUND,
            SRC_C_FOUND,

            BASE_B_FOUND,
            BASE_A_FOUND,
            BASE_S_FOUND,
            BASE_E_FOUND,

            FORM_FRAME_F_FOUND,
            FORM_O_FOUND,
            FORM_R_FOUND,
            FORM_M_FOUND,

            ACTION_A_FOUND,
            ACTION_C_FOUND,
            ACTION_T_FOUND,
            ACTION_I_FOUND,
            ACTION_O_FOUND,
            ACTION_N_FOUND,

            EQUALS,
            BEGIN_LINK,
            END
        }

        /// <summary>
        /// Logger named after the declaring type; used for every failure reported in this class.
        /// </summary>
        static readonly ILog LOG = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Prefix written in front of every generated rewrite or proxy URL. ReplaceDeps also uses
        /// it to recognise values that were already rewritten.
        /// </summary>
        static readonly string MELSATIA_TOKEN = MySitesManager.MELSATIA_TOKEN;
        /// <summary>
        /// Table from original link text to a file name, supplied on each RewritePages call.
        /// GenerateReplaceUrl reads it before falling back to Utils.GetFileNameFromUrl.
        /// </summary>
        Hashtable m_htFileName;
        /// <summary>
        /// Full URL to chunk id for everything stored in a package store. A key with a null value
        /// marks an HTML page that has been processed but has no chunk of its own. Lookups of
        /// missing keys also yield null, so both cases read the same way.
        /// </summary>
        Hashtable m_htUrlChunkID;
        /// <summary>
        /// Outlink table of the page currently being rewritten. It is replaced before each page and
        /// read by the regex callbacks ReplaceDeps and ReplaceMeta, which receive no other context.
        /// </summary>
        Hashtable m_htDepsMap;
        /// <summary>
        /// URL to bool table passed in by the constructor. A true value for an HTML or IFRAME link
        /// makes GenerateReplaceUrl emit the chunk-id or highlighted form instead of the plain
        /// rewrite URL.
        /// </summary>
        Hashtable m_frontierHBV;
        /// <summary>
        /// Written under m_lock by Pause and at the start of RewritePages. Each queue loop checks
        /// it before taking the next item, so an item already in progress always finishes.
        /// </summary>
        bool _pause = false;
        object m_lock;
        /// <summary>
        /// Chooses what GenerateReplaceUrl does with a link absent from the page's outlink table:
        /// true sends it through /proxy, false leaves the text as it was.
        /// </summary>
        bool m_ignoreHMap;
        QueueManager queueManager;
        ConfigurationManager configurationManager;
       
        /// <summary>
        /// Chunk id of the most recent image-phase item, set even when it equals the failure
        /// sentinel.
        /// </summary>
        public string m_LastChunkId;

        /// <summary>
        /// Only stores the collaborators and creates the lock. The tables stay null until
        /// RewritePages sets them.
        /// </summary>
        public Rewrite(QueueManager queueManager, ConfigurationManager configurationManager, Hashtable frontierHBV)
        {
            this.queueManager = queueManager;
            this.configurationManager = configurationManager;

            m_frontierHBV = frontierHBV;
            m_lock = new object();
        }

        /// <summary>
        /// Runs the three storage and rewrite phases in order, each until its queue returns null or
        /// Pause is called. HTML pages must come last because their links are resolved against
        /// chunk ids recorded by the earlier phases. On return the state file is either written
        /// (paused) or deleted (finished), and the per-run tables are released.
        /// </summary>
        public void RewritePages(LocalMySitesPackages mysiteLocalPkg, Hashtable m_htFileNames, bool ignoreHMap)
        {
            // Clears any earlier Pause so a new run starts active. A Pause that arrives after this
            // point still stops the loops below.
            lock (m_lock)
            {
                _pause = false;
            }

            m_ignoreHMap = ignoreHMap;
            m_htFileName = m_htFileNames;

            // Delegates for Regex.Replace. Both read m_htDepsMap, so they only make sense inside
            // the page loop after that field is set.
            MatchEvaluator meDependencies = new MatchEvaluator(ReplaceDeps);

            MatchEvaluator meMetaRefresh = new MatchEvaluator(ReplaceMeta);


            /* create a packagestore to save all the images/css/javascript */
            string imagesPackagePath = Path.Combine(mysiteLocalPkg.path, "PackageStore");
            Melsatia.PackageStore.PackageStore imagesPackageStore;

            // If the images store cannot be created, the method returns before any queue is
            // touched and before any state is saved or deleted.
            try
            {
                imagesPackageStore = Melsatia.PackageStore.PackageStore.CreatePackageStore(imagesPackagePath, Melsatia.PackageStore.PackageStore.TYPE.IMAGES,
                    Melsatia.PackageStore.PackageStore.ACCESS.READWRITE); 
            }
            catch (Exception)
            {
                LOG.Error("Unable to Create Images package store");
                return;
            }
           
            // Reset so that a failed restore below falls through to a fresh table.
            m_htUrlChunkID = null;

            // Restores the table saved by a paused run. The format is an Int32 count, then for
            // each entry a string key, a bool "has value" and, only when true, a string value. For
            // example, {A→"c1", B→null} is read as 2, "A", true, "c1", "B", false.
            if (File.Exists(configurationManager.RewriteState))
            {
                FileStream fs = null;
                BinaryReader stateReader = null;
                try
                {
                    fs = new FileStream(configurationManager.RewriteState, FileMode.Open, FileAccess.Read);
                    stateReader = new BinaryReader(fs, Encoding.UTF8);
                    // Entries go into a local table that is assigned only after every entry has
                    // been read. A truncated or unreadable file therefore leaves m_htUrlChunkID
                    // null, and a new empty table is used.
                    Hashtable htState = new Hashtable();
                    int count = stateReader.ReadInt32();
                    for (int i = 0; i < count; i++)
                    {
                        string key = stateReader.ReadString();
                        string value = stateReader.ReadBoolean() ? stateReader.ReadString() : null;
                        htState[key] = value;
                    }
                    m_htUrlChunkID = htState;
                }
                catch (Exception ex)
                {
                    LOG.Error(ex);
                }
                finally
                {
                    if (fs != null)
                    {
                        fs.Close();
                        fs = null;
                    }

                    stateReader = null;
                }
            }

            if (m_htUrlChunkID == null)
            {
                m_htUrlChunkID = new Hashtable();
            }

            // Image phase. A null from Dequeue, or an item that is not a DownloadedObject, ends
            // the phase.
            while (!_pause)
            {
                DownloadedObject dlObject = queueManager.ImagesQ.Dequeue() as DownloadedObject;
                if (dlObject == null)
                {
                    break;
                }

                // The stored name is the content type followed by the absolute URI wrapped in
                // "<url>" and "</url>". The table key, however, is OutlinkObj.FullUrl, not this
                // URI.
                string fileName = dlObject.ContentType;

                fileName = fileName + "<url>" + dlObject.FetchObj.Url.AbsoluteUri + "</url>";
                // URLs already in the table, including ones restored from a saved state, are
                // dequeued and dropped without being stored again.
                if (!m_htUrlChunkID.ContainsKey(dlObject.FetchObj.OutlinkObj.FullUrl))
                {
                    string chunkId = null;
                    // No in-memory data means the content is in the file at dlObject.Location.
                    if (dlObject.PageData == null)
                    {
                        FileInfo fiImage = null;
                        try
                        {
                            // If a FileInfo cannot be made for the location, the already dequeued
                            // item is skipped and nothing is recorded for its URL.
                            fiImage = new FileInfo(dlObject.Location);
                        }
                        catch
                        {
                            continue;
                        }

                        // Files over Utils.MB are streamed in MB-sized reads into a large-file
                        // chunk. Smaller ones are read whole and added in one call.
                        if (fiImage.Length > (long)Utils.MB)
                        {
                            BinaryReader br = null;
                            try
                            {
                                br = new BinaryReader(fiImage.OpenRead());
                                chunkId = imagesPackageStore.OpenLargeFile(fileName, (int)fiImage.Length);
                                // When OpenLargeFile returns the failure sentinel, no data is
                                // appended. The sentinel then reaches the check below and is
                                // logged rather than recorded.
                                if (chunkId != "DEADF00DDEADF00D")
                                {
                                    // The offset advances by the bytes actually read. For a file
                                    // of 2.5 MB this gives three reads: MB, MB, then 0.5 MB. An
                                    // empty read throws, so the loop cannot spin forever on a file
                                    // that shrank.
                                    for (int i = 0; i < fiImage.Length; )
                                    {
                                        byte[] buffer = br.ReadBytes((int)Utils.MB);

                                        if (   buffer == null
                                            || buffer.Length < 1
                                            || !imagesPackageStore.AppendToLargeFile(chunkId, buffer)
                                            )
                                            throw new Exception("AddLargeFile failed");

                                        i += buffer.Length;
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                LOG.Error("[AddLargeFile: " + dlObject.Location + "]", ex);
                                // A failed append skips both the file deletion and the table
                                // entry, so the file stays at its location.
                                continue;
                            }
                            finally
                            {
                                // In the finally block, so the large-file chunk is closed whether
                                // the copy succeeded or threw.
                                imagesPackageStore.CloseLargeFile(chunkId);
                                if (br != null)
                                {
                                    br.Close();
                                    br = null;
                                }
                            }
                        }
                        else
                        {
                            chunkId = imagesPackageStore.addFile(fileName, File.ReadAllBytes(dlObject.Location));
                        }

                        try
                        {
                            // Reached whether or not the store returned the sentinel, so the
                            // downloaded file is removed once it has been handed to the store. A
                            // failed delete is only logged.
                            File.Delete(dlObject.Location);
                        }
                        catch (Exception ex)
                        {
                            LOG.Error("Couldnot delete file", ex);
                        }
                    }
                    else
                    {
                        // Content already in memory is added directly, and no file is involved.
                        chunkId = imagesPackageStore.addFile(fileName, dlObject.PageData);
                    }

                    m_LastChunkId = chunkId;
                    // A failed add is logged and left out of the table. Later references to this
                    // URL then fall to the url= or proxy forms in ReplaceDeps and
                    // GenerateReplaceUrl.
                    if (chunkId == "DEADF00DDEADF00D")
                    {
                        LOG.Error("Adding Dep file to PackageStore failed");
                    }
                    else
                    {
                        m_htUrlChunkID.Add(dlObject.FetchObj.OutlinkObj.FullUrl, chunkId);
                    }
                }
            }

            // The images store is closed before the HTML store is created on the same PackageStore
            // directory.
            imagesPackageStore.close();
            imagesPackageStore = null;


            /* create a htmlpackagestore to store css/javascript */
            Melsatia.PackageStore.PackageStore htmlPackageStore;

            // The HTML store is GZip-compressed. If it cannot be created the method returns early,
            // without saving or deleting the state file and with the table still populated.
            try
            {
                htmlPackageStore = Melsatia.PackageStore.PackageStore.CreatePackageStore(mysiteLocalPkg.path + "\\PackageStore", Melsatia.PackageStore.PackageStore.TYPE.HTML,
                    Melsatia.PackageStore.PackageStore.PACKAGETYPE.Compressed, Melsatia.PackageStore.PackageStore.COMPRESSIONTYPE.GZip, Melsatia.PackageStore.PackageStore.ACCESS.READWRITE); 
            }
            catch (Exception)
            {
                LOG.Error("Unable to Create HTML package store");
                return;
            }

            /* write the css/javascript first */
            while (!_pause)
            {
                // CSS/JavaScript phase. Content always comes from PageData, and the same
                // skip-if-known rule as for images applies.
                DownloadedObject dlObject = queueManager.DownloadedObjectDEPSQ.Dequeue() as DownloadedObject;
                if (dlObject == null)
                {
                    break;
                }

                string fileName = dlObject.ContentType;

                fileName = fileName + "<url>" + dlObject.FetchObj.Url.AbsoluteUri + "</url>";
                if (!m_htUrlChunkID.ContainsKey(dlObject.FetchObj.OutlinkObj.FullUrl))
                {
                    // A sentinel result is logged with the URL. Otherwise the chunk id is recorded
                    // so that page links to this file can use id= URLs.
                    string chunkId = htmlPackageStore.addFile(fileName, dlObject.PageData);

                    if (chunkId == "DEADF00DDEADF00D")
                    {
                        string sMsg = string.Format("Failed to add CSS/JAVASCRIPT {0} to PackageStore", dlObject.FetchObj.OutlinkObj.FullUrl);
                        LOG.Error(sMsg);
                    }
                    else
                    {
                        m_htUrlChunkID.Add(dlObject.FetchObj.OutlinkObj.FullUrl, chunkId);
                    }
                }
            }

            // The store is closed before any page is rewritten. Page rewriting only needs the
            // chunk ids already held in m_htUrlChunkID.
            htmlPackageStore.close();

            /* write the html pages last (this is essential because the module needs to load the images/css/javascript first when creating data structures 
             * for rewrites. when writing html files, we need to 
             * have this data structure available */

            while (!_pause)
            {
                // The head item is peeked so its outlink table can be set as m_htDepsMap before
                // the item is dequeued. The regex callbacks then see this page's links. A null
                // head ends the phase.
                ExtractedObject extractedObject = queueManager.ExtractedObjectHTMLQ.Peek() as ExtractedObject;
                if (extractedObject == null)
                {
                    break;
                }

                m_htDepsMap = extractedObject.OutlinksHash;
                extractedObject = queueManager.ExtractedObjectHTMLQ.Dequeue() as ExtractedObject;

                // The page is decoded with its own declared encoding, and the same Encoding object
                // turns the rewritten text back into bytes, so the page keeps its encoding.
                Encoding encObject = Utils.GetEncodingFromEncodingName(extractedObject.DownloadedObj.Encoding);


                String rewriteHTMLPage = encObject.GetString(extractedObject.DownloadedObj.PageData);

                // A page whose URL is already in the table is dequeued and dropped. Adding it with
                // a null value marks it as done, so a duplicate later in the queue, or after a
                // pause and resume, is not rewritten twice.
                if (!m_htUrlChunkID.ContainsKey(extractedObject.DownloadedObj.FetchObj.OutlinkObj.FullUrl))
                {
                    m_htUrlChunkID.Add(extractedObject.DownloadedObj.FetchObj.OutlinkObj.FullUrl, null);
                    // Rewrites background attributes. Group 1 is the attribute with its optional
                    // opening quote, group 2 the quote, group 3 the value up to a quote or space,
                    // and group 4 the repeated quote. For example, background="b.gif" gives
                    // 'background="', '"', 'b.gif', '"', and ReplaceDeps keeps groups 1 and 4
                    // around the new value.
                    rewriteHTMLPage = Regex.Replace(rewriteHTMLPage,
                                        "(background\\s*=\\s*(['\"]?))([^'^\"^ ]*)(\\2)",
                                        meDependencies,
                                        RegexOptions.IgnoreCase);

                    // Rewrites the url= value inside meta tags through ReplaceMeta. The value
                    // stops at a quote, whitespace or '>'.
                    rewriteHTMLPage = Regex.Replace(rewriteHTMLPage,
                                        "(<meta[^>]*url\\s*=\\s*(['\"]?))([^'^\"^\\s^>]*)(\\2)",
                                        meMetaRefresh,
                                        RegexOptions.IgnoreCase);

                    //remove base tags
                    rewriteHTMLPage = Regex.Replace(rewriteHTMLPage, "<base[^>]*>", string.Empty, RegexOptions.IgnoreCase);

                    // Rewrites CSS url(...) references, matched case-insensitively through
                    // character classes because no RegexOptions is passed. The greedy group 3
                    // backtracks so that the optional quote and the closing ')' are left for group
                    // 4.
                    rewriteHTMLPage = Regex.Replace(rewriteHTMLPage, "([Uu][Rr][Ll][\\s]*\\([\\s]*(['\"]*))([^>\\s]+)(\\2\\s*\\))",
										meDependencies);

                    // The state machine runs last, on text already changed by the regex passes.
                    // Its third argument is true only when this page was fetched as an IFRAME
                    // outlink, which turns on @import scanning outside style content.
                    rewriteHTMLPage = FastReplace(rewriteHTMLPage, extractedObject.OutlinksHash, 
                        extractedObject.DownloadedObj.FetchObj.OutlinkObj.Type == OutlinkType.IFRAME);

                    extractedObject.DownloadedObj.PageData = encObject.GetBytes(rewriteHTMLPage);
                    // Only pages that were actually rewritten reach the output queue.
                    queueManager.RewrittenObject.Enqueue(extractedObject);
                }
            }

            // Paused: the table is saved in the format that the restore step reads, so a later
            // call skips everything already stored or rewritten. Items not yet dequeued are left
            // for that later call.
            if (_pause)
            {
                FileStream fs = null;
                try
                {
                    fs = new FileStream(configurationManager.RewriteState, FileMode.Create);
                    BinaryWriter stateWriter = new BinaryWriter(fs, Encoding.UTF8);
                    // A null value is written as a false flag with no string. This is how
                    // processed pages without chunks survive a restart.
                    stateWriter.Write(m_htUrlChunkID.Count);
                    foreach (DictionaryEntry entry in m_htUrlChunkID)
                    {
                        stateWriter.Write(Convert.ToString(entry.Key));
                        string value = entry.Value as string;
                        stateWriter.Write(value != null);
                        if (value != null)
                        {
                            stateWriter.Write(value);
                        }
                    }
                    stateWriter.Flush();
                }
                finally
                {
                    if (fs != null)
                    {
                        fs.Close();
                    }
                }
            }
            else
            {
                // Finished without a pause: the state file is removed so the next run starts from
                // an empty table.
                try
                {
                    File.Delete(configurationManager.RewriteState);
                }
                catch (Exception ex)
                {
                    LOG.Error("Couldnot delete file", ex);
                }
            }

            // The per-run tables are dropped. m_htDepsMap is checked for null because no page may
            // have been processed, or the last page may have had no outlink table.
            m_htUrlChunkID.Clear();
            m_htUrlChunkID = null;
            if (m_htDepsMap != null)
            {
                m_htDepsMap.Clear();
                m_htDepsMap = null;
            }
        }

        private string FastReplace(String html, Hashtable htMap, bool isCSS)
        {
            // With no outlinks there is nothing to map, so the text comes back untouched and no
            // @import or url( scanning happens either.
            if (htMap == null || htMap.Count < 1)
                return html;
            StringBuilder sResult = new StringBuilder(html.Length * 2);
            char[] cHTML = html.ToCharArray();

            // Link buffer. iLinkLen is the index of the last stored character, so the link length
            // is iLinkLen + 1. Storage stops at index 511, and further characters of a longer
            // value are neither buffered nor copied out.
            char[] sLink = new char[512];
            int iLinkLen = 0;
            STATE ps = STATE.BEGIN;
            // Whether the current value opened with a quote, and which quote character.
            // IsEndOfLink needs both to find the end of the value.
            bool bQuote = false;
            char cQuote = '\x0';

            // Set right after a ':' inside a link, so the next character can decide whether the
            // buffered text is written out unchanged.
            bool isGoogle = false;
            // Remembers which tag the attribute belongs to, by that tag's last prefix state.
            // Failed attribute-name matches return to it, IsEndOfLink and GenerateReplaceUrl use
            // it as context, and STYLE_E_FOUND also marks style content for @import scanning.
            STATE PreviousTagState = STATE.BEGIN;

            for (int i = 0; i < html.Length; i++)
            {
                char cCurrentChar = cHTML[i];

                switch (ps)
                {
                    // A '<' starts a tag and clears any leftover quote flag. Other characters are
                    // only inspected inside style content or CSS mode, where '@' may begin
                    // @import.
                    case STATE.BEGIN:
                        if (cCurrentChar == '<')
                        {
                            ps = STATE.TAG_OPEN;
                            bQuote = false;

                        }
                        else if (PreviousTagState == STATE.STYLE_E_FOUND || isCSS)
                        {
                            if (cCurrentChar == '@')
                                ps = STATE.IMPORT_AT_FOUND;
                        }
                        break;
                    // Whitespace after '<' is skipped. Any other character that does not start a
                    // known tag family returns to BEGIN.
                    case STATE.TAG_OPEN:
                        if (cCurrentChar == 'A' || cCurrentChar == 'a')
                            ps = STATE.A_FOUND;
                        else if (cCurrentChar == 'L' || cCurrentChar == 'l')
                            ps = STATE.LINK_L_FOUND;
                        else if (cCurrentChar == 'S' || cCurrentChar == 's')
                            ps = STATE.S_FOUND;
                        else if (cCurrentChar == 'I' || cCurrentChar == 'i')
                            ps = STATE.I_FOUND;
                        else if (cCurrentChar == 'F' || cCurrentChar == 'f')
                            ps = STATE.FORM_FRAME_F_FOUND;
                        else if (cCurrentChar == '/')
                            ps = STATE.TAG_CLOSE;
                        else if (cCurrentChar == '>' || !Char.IsWhiteSpace(cCurrentChar))
                            ps = STATE.BEGIN;
                        break;

                    case STATE.TAG_CLOSE:
                        if (cCurrentChar == '>')
                        {
                            ps = STATE.BEGIN;
                        }
                        break;

                    // Scans the rest of the tag for an 'h'. For example, in a tag with title=hello
                    // then href=b.html, the 'h' of hello enters HREF_H_FOUND, the next 'e' sends
                    // the scan back here, and the 'h' of href then matches.
                    case STATE.A_FOUND:
                        if (cCurrentChar == 'H' || cCurrentChar == 'h')
                        {
                            ps = STATE.HREF_H_FOUND;
                            PreviousTagState = STATE.A_FOUND;
                        }
                        else if (cCurrentChar == '>')
                        {
                            ps = STATE.BEGIN;
                        }
                        break;

                    // Only the second letter tells script ('c') from style ('t'). Any other letter
                    // is skipped, so a tag such as span followed by a style attribute can also
                    // reach STYLE_T_FOUND.
                    case STATE.S_FOUND:
                        if (cCurrentChar == 'C' || cCurrentChar == 'c')
                        {
                            ps = STATE.SCRIPT_C_FOUND;
                        }
                        else if (cCurrentChar == 'T' || cCurrentChar == 't')
                        {
                            ps = STATE.STYLE_T_FOUND;
                        }
						else if (cCurrentChar == '>')
						{
							ps = STATE.BEGIN;
						}
                        break;

                    case STATE.LINK_L_FOUND:
                        if (cCurrentChar == 'I' || cCurrentChar == 'i')
                        {
                            ps = STATE.LINK_I_FOUND;
                        }
                        else if (cCurrentChar == '>')
                        {
                            ps = STATE.BEGIN;
                        }

                        break;

                    case STATE.LINK_I_FOUND:
                        if (cCurrentChar == 'N' || cCurrentChar == 'n')
                        {
                            ps = STATE.LINK_N_FOUND;
                        }
                        else if (cCurrentChar == '>')
                        {
                            ps = STATE.BEGIN;
                        }
                        break;

                    case STATE.LINK_N_FOUND:
                        if (cCurrentChar == 'K' || cCurrentChar == 'k')
                        {
                            ps = STATE.LINK_K_FOUND;
                        }
                        else if (cCurrentChar == '>')
                        {
                            ps = STATE.BEGIN;
                        }
                        break;

                    // Recording LINK_K_FOUND lets GenerateReplaceUrl treat an unmapped, non-HTML
                    // link from this tag as CSS and give it a rewrite URL instead of a proxy URL.
                    case STATE.LINK_K_FOUND:
                        if (cCurrentChar == 'H' || cCurrentChar == 'h')
                        {
                            PreviousTagState = STATE.LINK_K_FOUND;
                            ps = STATE.HREF_H_FOUND;
                        }
                        else if (cCurrentChar == '>')
                        {
                            ps = STATE.BEGIN;
                        }
                        break;

                    case STATE.SCRIPT_C_FOUND:
                        if (cCurrentChar == 'R' || cCurrentChar == 'r')
                        {
                            ps = STATE.SCRIPT_R_FOUND;
                        }
                        else if (cCurrentChar == '>')
                        {
                            ps = STATE.BEGIN;
                        }
                        break;

                    case STATE.SCRIPT_R_FOUND:
                        if (cCurrentChar == 'I' || cCurrentChar == 'i')
                        {
                            ps = STATE.SCRIPT_I_FOUND;
                        }
                        else if (cCurrentChar == '>')
                        {
                            ps = STATE.BEGIN;
                        }
                        break;

                    case STATE.SCRIPT_I_FOUND:
                        if (cCurrentChar == 'P' || cCurrentChar == 'p')
                        {
                            ps = STATE.SCRIPT_P_FOUND;
                        }
                        else if (cCurrentChar == '>')
                        {
                            ps = STATE.BEGIN;
                        }
                        break;

                    case STATE.SCRIPT_P_FOUND:
                        if (cCurrentChar == 'T' || cCurrentChar == 't')
                        {
                            ps = STATE.SCRIPT_T_FOUND;
                        }
                        else if (cCurrentChar == '>')
                        {
                            ps = STATE.BEGIN;
                        }
                        break;

                    // After "script" the scanner looks for the 's' of src, with this tag as the
                    // fallback state.
                    case STATE.SCRIPT_T_FOUND:
                        if (cCurrentChar == 'S' || cCurrentChar == 's')
                        {
                            PreviousTagState = STATE.SCRIPT_T_FOUND;
                            ps = STATE.SRC_S_FOUND;
                        }
                        else if (cCurrentChar == '>')
                        {
                            ps = STATE.BEGIN;
                        }
                        break;

                    // The second letter separates img ('m') from iframe ('f').
                    case STATE.I_FOUND:
                        if (cCurrentChar == 'M' || cCurrentChar == 'm')
                        {
                            ps = STATE.IMG_M_FOUND;
                        }
                        else if (cCurrentChar == 'F' || cCurrentChar == 'f')
                        {
                            ps = STATE.IFRAME_F_FOUND;
                        }
                        else if (cCurrentChar == '>')
                        {
                            ps = STATE.BEGIN;
                        }
                        break;

                    case STATE.IMG_M_FOUND:
                        if (cCurrentChar == 'G' || cCurrentChar == 'g')
                        {
                            ps = STATE.IMG_G_FOUND;
                        }
                        else if (cCurrentChar == '>')
                        {
                            ps = STATE.BEGIN;
                        }
                        break;

                    // After "img" the scanner looks for the 's' of src.
                    case STATE.IMG_G_FOUND:
                        if (cCurrentChar == 'S' || cCurrentChar == 's')
                        {
                            PreviousTagState = STATE.IMG_G_FOUND;
                            ps = STATE.SRC_S_FOUND;
                        }
                        else if (cCurrentChar == '>')
                        {
                            ps = STATE.BEGIN;
                        }
                        break;

                    case STATE.IFRAME_F_FOUND:
                        if (cCurrentChar == 'R' || cCurrentChar == 'r')
                        {
                            ps = STATE.IFRAME_R_FOUND;
                        }
                        else if (cCurrentChar == '>')
                        {
                            ps = STATE.BEGIN;
                        }
                        break;

                    case STATE.IFRAME_R_FOUND:
                        if (cCurrentChar == 'A' || cCurrentChar == 'a')
                        {
                            ps = STATE.IFRAME_A_FOUND;
                        }
                        else if (cCurrentChar == '>')
                        {
                            ps = STATE.BEGIN;
                        }
                        break;

                    case STATE.IFRAME_A_FOUND:
                        if (cCurrentChar == 'M' || cCurrentChar == 'm')
                        {
                            ps = STATE.IFRAME_M_FOUND;
                        }
                        else if (cCurrentChar == '>')
                        {
                            ps = STATE.BEGIN;
                        }
                        break;

                    case STATE.IFRAME_M_FOUND:
                        if (cCurrentChar == 'E' || cCurrentChar == 'e')
                        {
                            ps = STATE.IFRAME_E_FOUND;
                        }
                        else if (cCurrentChar == '>')
                        {
                            ps = STATE.BEGIN;
                        }
                        break;

                    // After "iframe" the scanner looks for the 's' of src, recording
                    // IFRAME_E_FOUND as the owning tag.
                    case STATE.IFRAME_E_FOUND:
                        if (cCurrentChar == 'S' || cCurrentChar == 's')
                        {
                            PreviousTagState = STATE.IFRAME_E_FOUND;
                            ps = STATE.SRC_S_FOUND;
                        }
                        else if (cCurrentChar == '>')
                        {
                            ps = STATE.BEGIN;
                        }
                        break;

                    // Reached from FORM_FRAME_F_FOUND on 'r', so frame tags share their first
                    // state with form tags.
                    case STATE.FRAME_R_FOUND:
                        if (cCurrentChar == 'A' || cCurrentChar == 'a')
                        {
                            ps = STATE.FRAME_A_FOUND;
                        }
                        else if (cCurrentChar == '>')
                        {
                            ps = STATE.BEGIN;
                        }
                        break;

                    case STATE.FRAME_A_FOUND:
                        if (cCurrentChar == 'M' || cCurrentChar == 'm')
                        {
                            ps = STATE.FRAME_M_FOUND;
                        }
                        else if (cCurrentChar == '>')
                        {
                            ps = STATE.BEGIN;
                        }
                        break;

                    case STATE.FRAME_M_FOUND:
                        if (cCurrentChar == 'E' || cCurrentChar == 'e')
                        {
                            ps = STATE.FRAME_E_FOUND;
                        }
                        else if (cCurrentChar == '>')
                        {
                            ps = STATE.BEGIN;
                        }
                        break;

                    // After "frame" the scanner looks for the 's' of src, recording FRAME_E_FOUND
                    // as the owning tag.
                    case STATE.FRAME_E_FOUND:
                        if (cCurrentChar == 'S' || cCurrentChar == 's')
                        {
                            PreviousTagState = STATE.FRAME_E_FOUND;
                            ps = STATE.SRC_S_FOUND;
                        }
                        else if (cCurrentChar == '>')
                        {
                            ps = STATE.BEGIN;
                        }
                        break;

                    // A mismatch returns to the owning tag's state and keeps looking for the
                    // attribute. The mismatching character itself is consumed, not re-examined.
                    case STATE.HREF_H_FOUND:
                        if (cCurrentChar == 'R' || cCurrentChar == 'r')
                        {
                            ps = STATE.HREF_R_FOUND;
                        }
                        else if (cCurrentChar == '>')
                        {
                            ps = STATE.BEGIN;
                        }
                        else
                        {
                            ps = PreviousTagState;
                        }
                        break;

                    // After "hre" this moves to HREF_F_FOUND, which ignores non-'=' characters, so
                    // the following 'f' is simply passed over there.
                    case STATE.HREF_R_FOUND:
                        if (cCurrentChar == 'E' || cCurrentChar == 'e')
                        {
                            ps = STATE.HREF_F_FOUND;
                        }
                        else if (cCurrentChar == '>')
                        {
                            ps = STATE.BEGIN;
                        }
                        else
                        {
                            ps = PreviousTagState;
                        }
                        break;

                    case STATE.HREF_E_FOUND:
                        if (cCurrentChar == 'F' || cCurrentChar == 'f')
                        {
                            ps = STATE.HREF_F_FOUND;
                        }
                        else if (cCurrentChar == '>')
                        {
                            ps = STATE.BEGIN;
                        }
                        else
                        {
                            ps = PreviousTagState;
                        }
                        break;

                    // Waits for '=' and allows whitespace around it, as in href = x. A '>' ends
                    // the tag without a value.
                    case STATE.HREF_F_FOUND:
                        if (!Char.IsWhiteSpace(cCurrentChar))
                        {
                            if (cCurrentChar == '=')
                            {
                                ps = STATE.EQUALS;
                            }
                            else if (cCurrentChar == '>')
                            {
                                ps = STATE.BEGIN;
                            }
                        }
                        break;


                    // src matching falls back to the owning tag on any mismatch other than '>'.
                    case STATE.SRC_S_FOUND:
                        if (cCurrentChar == 'R' || cCurrentChar == 'r')
                        {
                            ps = STATE.SRC_R_FOUND;
                        }
                        else if (cCurrentChar == '>')
                        {
                            ps = STATE.BEGIN;
                        }
                        else
                        {
                            ps = PreviousTagState;
                        }
                        break;

                    case STATE.SRC_R_FOUND:
                        if (cCurrentChar == 'C' || cCurrentChar == 'c')
                        {
                            ps = STATE.SRC_C_FOUND;
                        }
                        else if (cCurrentChar == '>')
                        {
                            ps = STATE.BEGIN;
                        }
                        else
                        {
                            ps = PreviousTagState;
                        }
                        break;

                    // Like HREF_F_FOUND: whitespace and other characters are skipped until '=' or
                    // '>'.
                    case STATE.SRC_C_FOUND:
                        if (!Char.IsWhiteSpace(cCurrentChar))
                        {
                            if (cCurrentChar == '=')
                            {
                                ps = STATE.EQUALS;
                            }
                            else if (cCurrentChar == '>')
                            {
                                ps = STATE.BEGIN;
                            }
                        }
                        break;

                    case STATE.STYLE_T_FOUND:
                        if (cCurrentChar == 'Y' || cCurrentChar == 'y')
                        {
                            ps = STATE.STYLE_Y_FOUND;
                        }
                        else if (cCurrentChar == '>')
                        {
                            ps = STATE.BEGIN;
                        }

                        break;

                    case STATE.STYLE_Y_FOUND:
                        if (cCurrentChar == 'L' || cCurrentChar == 'l')
                        {
                            ps = STATE.STYLE_L_FOUND;
                        }
                        else if (cCurrentChar == '>')
                        {
                            ps = STATE.BEGIN;
                        }
                        break;


                    case STATE.STYLE_L_FOUND:
                        if (cCurrentChar == 'E' || cCurrentChar == 'e')
                        {
                            ps = STATE.STYLE_E_FOUND;
                        }
                        else if (cCurrentChar == '>')
                        {
                            ps = STATE.BEGIN;
                        }
                        break;


                    // Entered on the character after "style", which is consumed without being
                    // examined, and the scanner then returns to BEGIN. Style mode is recorded
                    // unless the owning state is TAG_CLOSE.
                    case STATE.STYLE_E_FOUND:
                        if (PreviousTagState != STATE.TAG_CLOSE)
                        {
                            PreviousTagState = STATE.STYLE_E_FOUND;
                        }
                        else
                        {
                            PreviousTagState = STATE.BEGIN;
                        }
                        ps = STATE.BEGIN;
                        break;

                    // The @import chain has no '>' handling. Any mismatch simply returns to BEGIN.
                    case STATE.IMPORT_AT_FOUND:
                        if (cCurrentChar == 'I' || cCurrentChar == 'i')
                        {
                            ps = STATE.IMPORT_I_FOUND;
                        }
                        else
                        {
                            ps = STATE.BEGIN;
                        }

                        break;

                    case STATE.IMPORT_I_FOUND:
                        if (cCurrentChar == 'M' || cCurrentChar == 'm')
                        {
                            ps = STATE.IMPORT_M_FOUND;
                        }
                        else
                        {
                            ps = STATE.BEGIN;
                        }
                        break;


                    case STATE.IMPORT_M_FOUND:
                        if (cCurrentChar == 'P' || cCurrentChar == 'p')
                        {
                            ps = STATE.IMPORT_P_FOUND;
                        }
                        else
                        {
                            ps = STATE.BEGIN;
                        }
                        break;


                    case STATE.IMPORT_P_FOUND:
                        if (cCurrentChar == 'O' || cCurrentChar == 'o')
                        {
                            ps = STATE.IMPORT_O_FOUND;
                        }
                        else
                        {
                            ps = STATE.BEGIN;
                        }
                        break;


                    case STATE.IMPORT_O_FOUND:
                        if (cCurrentChar == 'R' || cCurrentChar == 'r')
                        {
                            ps = STATE.IMPORT_R_FOUND;
                        }
                        else
                        {
                            ps = STATE.BEGIN;
                        }
                        break;

                    case STATE.IMPORT_R_FOUND:
                        if (cCurrentChar == 'T' || cCurrentChar == 't')
                        {
                            ps = STATE.IMPORT_T_FOUND;
                        }
                        else
                        {
                            ps = STATE.BEGIN;
                        }

                        break;

                    // After "@import" whitespace is skipped. A 'u' starts url(, and a quote
                    // records bQuote before going to EQUALS. For example, with @import "a.css",
                    // the next character 'a' starts the link and the closing '"' ends it.
                    case STATE.IMPORT_T_FOUND:
                        if (cCurrentChar == 'U' || cCurrentChar == 'u')
                        {
                            ps = STATE.URL_U_FOUND;
                        }
                        else if (cCurrentChar == '\'' || cCurrentChar == '"')
                        {
                            bQuote = true;
                            cQuote = cCurrentChar;
                            ps = STATE.EQUALS;
                        }
                        else if (!Char.IsWhiteSpace(cCurrentChar))
                        {
                            ps = STATE.BEGIN;
                        }
                        break;


                    case STATE.URL_U_FOUND:
                        if (cCurrentChar == 'R' || cCurrentChar == 'r')
                        {
                            ps = STATE.URL_R_FOUND;
                        }
                        else
                        {
                            ps = STATE.BEGIN;
                        }
                        break;


                    case STATE.URL_R_FOUND:
                        if (cCurrentChar == 'L' || cCurrentChar == 'l')
                        {
                            ps = STATE.URL_L_FOUND;
                        }
                        else
                        {
                            ps = STATE.BEGIN;
                        }
                        break;


                    // After "url(" the value is read as an attribute value. A quote inside the
                    // parentheses is then handled by EQUALS, and an unquoted value ends at ')' in
                    // style content.
                    case STATE.URL_L_FOUND:
                        if (cCurrentChar == '(')
                        {
                            ps = STATE.EQUALS;
                        }
                        else
                        {
                            ps = STATE.BEGIN;
                        }
                        break;

                    // The second letter separates form ('o') from frame ('r').
                    case STATE.FORM_FRAME_F_FOUND:
                        if (cCurrentChar == 'O' || cCurrentChar == 'o')
                        {
                            ps = STATE.FORM_O_FOUND;
                        }
                        else if (cCurrentChar == 'R' || cCurrentChar == 'r')
                        {
                            ps = STATE.FRAME_R_FOUND;
                        }
                        else if (cCurrentChar == '>')
                        {
                            ps = STATE.BEGIN;
                        }
                        break;

                    case STATE.FORM_O_FOUND:
                        if (cCurrentChar == 'R' || cCurrentChar == 'r')
                        {
                            ps = STATE.FORM_R_FOUND;
                        }
                        else if (cCurrentChar == '>')
                        {
                            ps = STATE.BEGIN;
                        }
                        break;

                    case STATE.FORM_R_FOUND:
                        if (cCurrentChar == 'M' || cCurrentChar == 'm')
                        {
                            ps = STATE.FORM_M_FOUND;
                        }
                        else if (cCurrentChar == '>')
                        {
                            ps = STATE.BEGIN;
                        }
                        break;

                    // After "form" the scanner looks for the 'a' of action, recording FORM_M_FOUND
                    // as the fallback.
                    case STATE.FORM_M_FOUND:
                        if (cCurrentChar == 'A' || cCurrentChar == 'a')
                        {
                            PreviousTagState = STATE.FORM_M_FOUND;
                            ps = STATE.ACTION_A_FOUND;
                        }
                        else if (cCurrentChar == '>')
                        {
                            ps = STATE.BEGIN;
                        }
                        break;

                    // Each action letter falls back to the form tag on a mismatch, the same way as
                    // the href and src chains.
                    case STATE.ACTION_A_FOUND:
                        if (cCurrentChar == 'C' || cCurrentChar == 'c')
                        {
                            ps = STATE.ACTION_C_FOUND;
                        }
                        else if (cCurrentChar == '>')
                        {
                            ps = STATE.BEGIN;
                        }
                        else
                        {
                            ps = PreviousTagState;
                        }
                        break;

                    case STATE.ACTION_C_FOUND:
                        if (cCurrentChar == 'T' || cCurrentChar == 't')
                        {
                            ps = STATE.ACTION_T_FOUND;
                        }
                        else if (cCurrentChar == '>')
                        {
                            ps = STATE.BEGIN;
                        }
                        else
                        {
                            ps = PreviousTagState;
                        }
                        break;

                    case STATE.ACTION_T_FOUND:
                        if (cCurrentChar == 'I' || cCurrentChar == 'i')
                        {
                            ps = STATE.ACTION_I_FOUND;
                        }
                        else if (cCurrentChar == '>')
                        {
                            ps = STATE.BEGIN;
                        }
                        else
                        {
                            ps = PreviousTagState;
                        }
                        break;

                    case STATE.ACTION_I_FOUND:
                        if (cCurrentChar == 'O' || cCurrentChar == 'o')
                        {
                            ps = STATE.ACTION_O_FOUND;
                        }
                        else if (cCurrentChar == '>')
                        {
                            ps = STATE.BEGIN;
                        }
                        else
                        {
                            ps = PreviousTagState;
                        }
                        break;

                    case STATE.ACTION_O_FOUND:
                        if (cCurrentChar == 'N' || cCurrentChar == 'n')
                        {
                            ps = STATE.ACTION_N_FOUND;
                        }
                        else if (cCurrentChar == '>')
                        {
                            ps = STATE.BEGIN;
                        }
                        else
                        {
                            ps = PreviousTagState;
                        }
                        break;

                    // Like the other attribute-end states: waits for '=' and lets a '>' end the
                    // tag.
                    case STATE.ACTION_N_FOUND:
                        if (!Char.IsWhiteSpace(cCurrentChar))
                        {
                            if (cCurrentChar == '=')
                            {
                                ps = STATE.EQUALS;
                            }
                            else if (cCurrentChar == '>')
                            {
                                ps = STATE.BEGIN;
                            }
                        }
                        break;

                    // Whitespace is skipped and '>' aborts. A first quote is recorded; a second
                    // quote while already quoted means an empty value, and nothing is rewritten.
                    // Any other character is the first link character: it goes to sLink[0], and
                    // because the state becomes BEGIN_LINK it is not copied to the output.
                    case STATE.EQUALS:
                        if (!Char.IsWhiteSpace(cCurrentChar))
                        {
                            if (cCurrentChar == '>')
                            {
                                ps = STATE.BEGIN;
                            }
                            else if (cCurrentChar == '\'' || cCurrentChar == '"')
                            {
                                if (bQuote == true)
                                {
                                    ps = STATE.BEGIN;
                                    bQuote = false;
                                }
                                else
                                {
                                    bQuote = true;
                                    cQuote = cCurrentChar;
                                }
                            }
                            else
                            {
                                sLink[0] = cCurrentChar;
                                iLinkLen = 0;
                                ps = STATE.BEGIN_LINK;
                            }
                        }
                        break;

                    // Collects the value until IsEndOfLink. For href="b.html", "b.html" is
                    // buffered and replaced by GenerateReplaceUrl's output, and the closing '"' is
                    // then copied because the state is back to BEGIN.
                    case STATE.BEGIN_LINK:
                        if (IsEndOfLink(cCurrentChar, bQuote, cQuote, PreviousTagState))
                        {
                            String sOriginalLink = new String(sLink, 0, iLinkLen + 1);

                            sResult.Append(GenerateReplaceUrl(sOriginalLink, htMap, PreviousTagState, cQuote, bQuote));
                            bQuote = false;
                            ps = STATE.BEGIN;
                        }
                        else
                        {
                            // On the character after a ':', if it is not a digit and the link does
                            // not start with '/', '#' or "http" in any case, the buffered text is
                            // written out unchanged and scanning resumes. So "javascript:..."
                            // passes through as text, while "host:8080" keeps collecting.
                            if (isGoogle)
                            {
                                isGoogle = false;

                                if (!Char.IsDigit(cCurrentChar) &&
                                    sLink[0] != '/' &&
                                    sLink[0] != '#' &&
                                    !((sLink[0] == 'h' || sLink[0] == 'H') &&
                                     (sLink[1] == 't' || sLink[1] == 'T') &&
                                     (sLink[2] == 't' || sLink[2] == 'T') &&
                                     (sLink[3] == 'p' || sLink[3] == 'P')
                                      )
                                    )
                                {
                                    for (int z = 0; z <= iLinkLen; z++)
                                    {
                                        sResult.Append(sLink[z]);
                                    }
                                    ps = STATE.BEGIN;
                                }

                            }
                            else if (cCurrentChar == ':')
                            {
                                isGoogle = true;
                            }

                            // Stops storing at index 511, so the buffer never overflows.
                            if (iLinkLen != 511)
                            {
                                sLink[++iLinkLen] = cCurrentChar;
                            }
                        }
                        break;
                }

                // Characters taken into the link buffer are held back here. Everything else,
                // including the character that ended a link, is copied through.
                if (ps != STATE.BEGIN_LINK)
                {
                    sResult.Append(cCurrentChar);
                }
            }
            return sResult.ToString();
        }

        /// <summary>
        /// A value ends at unquoted whitespace, at '&gt;', at its matching quote when quoted, at
        /// ';' when unquoted in style content, and at ')' in style content. For example, url(a.png)
        /// in a style block ends at ')', while a quoted href keeps any spaces inside it.
        /// </summary>
        private bool IsEndOfLink(char c, bool bQuote, char cQuote, STATE tagState)
        {
            return (Char.IsWhiteSpace(c) && !bQuote)
                   || c == '>'
                   || (bQuote ? (c == cQuote) : (tagState == STATE.STYLE_E_FOUND) ? (c == ';') : false)
                   || (tagState == STATE.STYLE_E_FOUND && (c == ')'));
        }

        /// <summary>
        /// Regex callback for background and url( matches. The value is made absolute when Uri
        /// accepts it; otherwise the raw text is used, since relative paths make the constructor
        /// throw. Values already starting with MELSATIA_TOKEN, and any match while no outlink table
        /// is set, come back unchanged. Otherwise groups 1 and 4 are kept around the new URL.
        /// </summary>
        private string ReplaceDeps(Match m)
        {
            String beforetoken = m.Groups[1].Value;
            String realurl = null;
            String aftertoken = m.Groups[4].Value;
            String retVal = m.Groups[0].Value;

            try
            {
                realurl = new Uri(m.Groups[3].Value).AbsoluteUri;
            }
            catch
            {
                realurl = m.Groups[3].Value;
            }
            realurl = realurl.Trim();

            if (realurl.StartsWith(MELSATIA_TOKEN))
            {
                return retVal;
            }

            if (m_htDepsMap != null)
            {
                // The lookup uses the absolute or raw form computed above, so it only hits when
                // the page's outlink table uses the same spelling.
                FetchObject fobjitem = m_htDepsMap[realurl] as FetchObject;
                if (fobjitem != null)
                {
                    string chunkId = (string)m_htUrlChunkID[fobjitem.OutlinkObj.FullUrl];
                    // A stored chunk is served by id: type=img for IMAGE outlinks, type=html for
                    // everything else.
                    if (chunkId != null)
                    {
                        if (fobjitem.OutlinkObj.Type == OutlinkType.IMAGE)
                        {
                            retVal = string.Format("{0}" + MELSATIA_TOKEN + "/rewrite?type=img&id={1}{2}",
                                                   beforetoken, chunkId, aftertoken);
                        }
                        else
                        {
                            retVal = string.Format("{0}" + MELSATIA_TOKEN + "/rewrite?type=html&id={1}{2}",
                                                    beforetoken, chunkId, aftertoken);
                        }


                    }
                    else
                    {
                        // A known link without a chunk, including a page marked with a null value,
                        // goes to the html rewrite by url if it is an IFRAME and to /proxy
                        // otherwise.
                        if (fobjitem.OutlinkObj.Type == OutlinkType.IFRAME)
                        {
                            retVal = string.Format("{0}" + MELSATIA_TOKEN + "/rewrite?type=html&url={1}{2}",
                                                   beforetoken, UrlUtility.UrlEncodeForCalroNix(fobjitem.OutlinkObj.FullUrl),
                                                   aftertoken);
                        }
                        else
                        {
                            retVal = string.Format("{0}" + MELSATIA_TOKEN + "/proxy?url={1}{2}",
                                                   beforetoken, UrlUtility.UrlEncodeForCalroNix(fobjitem.OutlinkObj.FullUrl),
                                                   aftertoken);
                        }
                    }
                }
                else
                {
                    // URLs that are not in the page's outlinks are always sent through /proxy,
                    // with the encoded value.
                    retVal = string.Format("{0}" + MELSATIA_TOKEN + "/proxy?url={1}{2}", beforetoken, UrlUtility.UrlEncodeForCalroNix(realurl), aftertoken);
                }
            }
            return retVal;
        }

        /// <summary>
        /// Regex callback for meta url= values. Only a trimmed value that is an exact key of the
        /// page's outlinks is rewritten, always to an html rewrite by url. Anything else, and any
        /// match while no outlink table is set, is returned unchanged.
        /// </summary>
        private string ReplaceMeta(Match m)
        {
            String beforetoken = m.Groups[1].Value;

            String aftertoken = m.Groups[4].Value;
            String retVal = m.Groups[0].Value;
            String realurl = m.Groups[3].Value;

            if (m_htDepsMap != null)
            {
                realurl = realurl.Trim();

                FetchObject fobjitem = m_htDepsMap[realurl] as FetchObject;
                if (fobjitem != null)
                {
                    retVal = string.Format("{0}" + MELSATIA_TOKEN + "/rewrite?type=html&url={1}{2}",
                           beforetoken, UrlUtility.UrlEncodeForCalroNix(fobjitem.OutlinkObj.FullUrl),
                           aftertoken);
                }
            }
            return retVal;
        }

        /// <summary>
        /// Takes the same lock that RewritePages uses to clear the flag. The running loop stops
        /// before its next item, and RewritePages then saves the state file.
        /// </summary>
        public void Pause()
        {
            lock (m_lock)
            {
                _pause = true;
            }
        }

        /// <summary>
        /// Builds the text that replaces one link value in FastReplace. Some forms deliberately end
        /// the attribute early and append an inline style attribute. The quote character that
        /// FastReplace copies after the link then closes that style value.
        /// </summary>
        private string GenerateReplaceUrl(string OriginalUrl, Hashtable htMap, STATE tagState, char cQuote, bool bQuote)
        {
            string sAbsoluteUrl = string.Empty;
            string sReturnUrl = string.Empty;

            OriginalUrl = OriginalUrl.Trim();
            // Fragment links are kept and highlighted. For href="#top" the output is the fragment,
            // a closing '"', then style=" color:blue;background-color:#ddffdd " once FastReplace
            // appends the original closing quote. Unquoted, the style value is wrapped in its own
            // double quotes.
            if (OriginalUrl.StartsWith("#"))
            {
                return string.Format("{0}{1} style={1}{2}color:blue;background-color:#ddffdd{2}",
                OriginalUrl, bQuote ? cQuote : ' ', bQuote ? ' ' : '"');
            }

            // The lookup key is the trimmed buffered text. A miss returns straight from inside the
            // try: the raw text goes through /proxy without encoding when m_ignoreHMap is set, and
            // is left unchanged otherwise.
            FetchObject fobjitem = htMap[OriginalUrl] as FetchObject;
            try
            {
                if (fobjitem != null)
                {
                    // If the outlink's full URL cannot be parsed by Uri, the catch below encodes
                    // the original link text instead.
                    sAbsoluteUrl = UrlUtility.UrlEncodeForCalroNix(new Uri(fobjitem.OutlinkObj.FullUrl).AbsoluteUri);
                }
                else
                {
                    if (m_ignoreHMap)
                    {
                        string sReplaceUrl = MELSATIA_TOKEN + "/proxy?url=" + OriginalUrl;
                        return sReplaceUrl;
                    }
                    else
                    {
                        return OriginalUrl;
                    }

                }
            }
            catch (Exception)
            {
                sAbsoluteUrl = UrlUtility.UrlEncodeForCalroNix(OriginalUrl);
            }

            // Reaching this point means fobjitem is not null, because the miss case returned
            // inside the try. Page-type links are highlighted only when the frontier table has a
            // true entry for the item's Url.
            if (fobjitem.OutlinkObj.Type == OutlinkType.HTML || fobjitem.OutlinkObj.Type == OutlinkType.IFRAME)
            {
                if (m_frontierHBV.ContainsKey(fobjitem.Url) && (bool)m_frontierHBV[fobjitem.Url])
                {
                    string chunkId = (string)m_htUrlChunkID[fobjitem.OutlinkObj.FullUrl];
                    if (chunkId != null)
                    {
                        string sFileName = string.Empty;
                        // The file name is taken from m_htFileName by the original link text when
                        // present. Otherwise it is derived from the link with
                        // Utils.GetFileNameFromUrl.
                        if (m_htFileName != null && m_htFileName.ContainsKey(OriginalUrl))
                        {
                            /* The helper module is used to solve a strange problem. The cached responses are saved with the filenames
                             * based on the canonicalized URL's. This canonicalized URL when saved into a NamedValueCollection
                             * is accessed via the canonicalized URL, unless the canonicalized url is escaped. Some feeble attempts
                             * at escaping the canonicalized url have proven to be ineffective and hence the helper module is being used. 
                             */
                            sFileName = (string)m_htFileName[OriginalUrl];
                        }
                        else
                        {
                            sFileName = Utils.GetFileNameFromUrl(OriginalUrl);
                        }

                        // Argument {3}, the file name, sits directly after "/rewrite" and before
                        // the query, giving TOKEN/rewrite then the name then ?type=img&id= and the
                        // chunk id. The highlighted style follows, as in the fragment case.
                        sReturnUrl = string.Format(MELSATIA_TOKEN + "/rewrite{3}?type=img&id={0}{1} style={1}{2}color:blue;background-color:#ddffdd{2}", 
                            chunkId, bQuote ? cQuote : ' ', bQuote ? ' ' : '"', sFileName);
                    }
                    else
                    {
                        sReturnUrl = string.Format(MELSATIA_TOKEN + "/rewrite?type=html&url={0}{1} style={1}{2}color:blue;background-color:#ddffdd{2}",
                            sAbsoluteUrl, bQuote ? cQuote : ' ', bQuote ? ' ' : '"');
                    }
                }
                else
                {
                    // A page link whose frontier entry is missing or false gets a plain html
                    // rewrite URL with no style.
                    sReturnUrl = string.Format(MELSATIA_TOKEN + "/rewrite?type=html&url={0}", sAbsoluteUrl);
                }
            }
			else if (fobjitem.OutlinkObj.Type == OutlinkType.HREFEXTERN)
			{
				// External page links use the html rewrite with showframe=false.
				sReturnUrl = string.Format(MELSATIA_TOKEN + "/rewrite?type=html&showframe=false&url={0}", sAbsoluteUrl);
			}
            else
            {
                // Other outlink types use a stored chunk when one exists. Otherwise FORM_ACTION
                // gets type=action, a link from a link tag gets an html rewrite by url, and
                // anything else goes through /proxy.
                string chunkId = (string)m_htUrlChunkID[fobjitem.OutlinkObj.FullUrl];
                if (chunkId != null)
                {
                    if(fobjitem.OutlinkObj.Type == OutlinkType.IMAGE)
                    {
                        sReturnUrl = string.Format(MELSATIA_TOKEN + "/rewrite?type=img&id={0}", chunkId);
                    }
                    else
                    {
                        sReturnUrl = string.Format(MELSATIA_TOKEN + "/rewrite?type=html&id={0}", chunkId);
                    }
                }
                else if (fobjitem.OutlinkObj.Type == OutlinkType.FORM_ACTION)
                {
                    sReturnUrl = string.Format(MELSATIA_TOKEN + "/rewrite?type=action&url={0}", sAbsoluteUrl);
                }
                else if (tagState == STATE.LINK_K_FOUND)		// css
                {
                    sReturnUrl = string.Format(MELSATIA_TOKEN + "/rewrite?type=html&url={0}", sAbsoluteUrl);
                }
                else
                {
                    sReturnUrl = string.Format(MELSATIA_TOKEN + "/proxy?url={0}", sAbsoluteUrl);
                }
            }

            return sReturnUrl;
        }
    }
}
