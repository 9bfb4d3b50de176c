/*
 * Downloads each configured web site into its own local package, one site at a time, then rewrites
 * the fetched pages and builds a Lucene index for each package. InitFrontierAndStartUpdate
 * prepares a fresh temporary directory per site and calls Update, which runs three phases:
 * download, rewrite and index. During download, Update pulls batches of fetch objects from a
 * Frontier and sends remote ones to an HTTP download manager, or reuses cached content, and it
 * reads file URLs directly. It then waits on a monitor until the extractor reports an empty queue.
 * All three completion paths feed ProcessOnDownloadComplete, which routes content by link type
 * into the extractor or the queue manager's queues and counts bytes against the site's size limit.
 * A table of in-flight URLs, guarded by a static lock, decides when a batch has drained, and
 * progress, completion and errors are published through a static message service that
 * RegisterService configures.
 */
using System;
using System.Collections;
using System.IO;
using System.Text;
using System.Threading;
using System.Collections.Specialized;

using Lucene.Net.Store;
using Lucene.Net.Index;
using Lucene.Net.Analysis;
using Lucene.Net.Documents;
using Lucene.Net.Search;
using Lucene.Net.QueryParsers;

using log4net;
using Melsatia.Crawler;
using SylaRio;
using Melsatia.Update;
using Melsatia.Subscriptions;
using Melsatia.PackageStore;
using Melsatia.Update.Http;
using CompressionInfo;
using Melsatia.Settings;
using Melsatia.Utilities;

namespace Melsatia.MySites
{
	/// <summary>
	/// Download managers call back into this class through IUpdateService. Each instance stamps its
	/// fetch objects with its own id, so callbacks for another instance's requests are ignored.
	/// </summary>
	public class MySitesManager : IUpdateService
	{
		private const string htmlRewriteCode = "rewrite?type=html&url=";
		private const string imgRewriteCode = "rewrite?type=img&id=";
		private const string otherRewriteCode = "rewrite?type=html&id=";
		/// <summary>
		/// Path prefix that CreateBrowseUI puts in front of "/rewrite" in each site's cached URL.
		/// </summary>
		public static readonly string MELSATIA_TOKEN = "/melsatia/e29f1fe6";

		/// <summary>
		/// Header names read from DownloadedObject.Headers; the file name in the
		/// Content-Disposition header is stored in m_htFileName.
		/// </summary>
		private const string HTML_CONTENT_TYPE_TAG = "Content-Type";
		private const string HTML_CONTENT_LANGUAGE_TAG = "Content-Language";
		private const string HTML_CONTENT_DISPOSTION_TAG = "Content-Disposition";
		
		/// <summary>
		/// Snapshot of g_instanceID taken in the constructor. Update copies it into each
		/// FetchObject's MySitesInstanceID, and DownloadCompleted drops results whose id differs.
		/// </summary>
		private int  m_instanceIDLocal;

		/// <summary>
		/// Maps a fetch object's DisplayUrl to the file name from its Content-Disposition header.
		/// Hashtable.Add throws on a repeated key, and the catch in ProcessOnDownloadComplete then
		/// drops that object.
		/// </summary>
		private Hashtable     m_htFileName  = new Hashtable();
		private	Frontier            m_frontier;
		private Extractor           m_extractor;
		private Indexer             m_index;
		/// <summary>
		/// m_PagesDone grows with each page progress event, and m_PagesTotal with each HTML fetch
		/// object handed out. Their ratio gives the completion percentage checked after all sites
		/// are processed.
		/// </summary>
		private int                 m_PagesDone;
		private int                 m_PagesTotal;

		/// <summary>
		/// m_DepsTotal is recomputed on each dependency event as the items done plus those still
		/// waiting in FetchObjectDepsQ.
		/// </summary>
		private int  m_DepsDone;
		private int  m_DepsTotal;

		/// <summary>
		/// m_bytesDone is the weighted byte count reported in progress messages. m_bytesCommited
		/// holds only the sizes accepted by DownloadSizeInLimits, which are checked against
		/// m_iMaxDownloadSize and passed to the frontier.
		/// </summary>
		private long  m_bytesDone;
		private long  m_bytesCommited;

		private UpdateType m_updateType;

		private Rewrite				m_rewrite;
		/// <summary>
		/// Keys are the URIs currently being fetched, and the values are null. When the table
		/// empties, m_fetchListEmpty becomes true, which lets ExtractorQEmptyHandler wake Update.
		/// </summary>
		private Hashtable			m_htDownloadingUrls;
		private bool				m_fetchListEmpty;
		/// <summary>
		/// Set by Pause. It stops the site loop, the download loop and the later phases.
		/// </summary>
		private bool				m_pause;
		private bool				m_rewritingDone;
		/// <summary>
		/// Id that the system-utilization handlers compare against the event's EventID.
		/// </summary>
		private int					m_eventId;
		private UpdateStatus        m_status;
		private UpdateErrorType	    m_error;

		/// <summary>
		/// The full site array given to InitFrontierAndStartUpdate. Progress and error messages
		/// always report element 0.
		/// </summary>
		private Site[]              m_sites;
		private string              m_currentSite;
		private LocalMySitesPackages m_mysiteLocalPkg;
		/// <summary>
		/// Update waits on this object after queuing each batch, and ExtractorQEmptyHandler pulses
		/// it.
		/// </summary>
		private object              m_fetchListMonitor = new object();
		/// <summary>
		/// Guards the page and dependency counters while they are incremented.
		/// </summary>
		private object              objPagesDoneLock = new object();

		/// <summary>
		/// Set by CancelUpdateAndSave to end the download loop while letting rewrite and index
		/// still run. InitFrontier clears it for each site.
		/// </summary>
		private bool                m_purgeDownloadQueue;
		/// <summary>
		/// True once the download managers are cancelled or disposed. In that state, an empty
		/// extractor queue wakes Update even while URLs are still in flight.
		/// </summary>
		private bool                m_DMsStopped;

		/// <summary>
		/// Set when a download fails with FILE_SIZE_EXCEEDED. It only chooses the error text when
		/// no page was downloaded.
		/// </summary>
		private bool                sizeExceeded;
		/// <summary>
		/// m_droppedUrls counts consecutive size rejections and is cleared by any accepted
		/// download. m_droppedPages counts rejected page-type objects and is subtracted from
		/// m_PagesTotal.
		/// </summary>
		private int                 m_droppedUrls;
		private int                 m_droppedPages;

		/// <summary>
		/// m_httpManager takes normal fetches. A fetch that fails with "USE_CHUNKED" is resubmitted
		/// to m_httpChunkedManager.
		/// </summary>
		private IDownloadManager    m_httpManager;
		private IDownloadManager    m_httpChunkedManager;

		private readonly IFetchType _fetchType = new HttpFetchType();

		/// <summary>
		/// Chunk id produced by the last Rewrite run, returned through InitFrontierAndStartUpdate's
		/// chunkid output.
		/// </summary>
		private string              m_LastChunkId;
		/// <summary>
		/// Byte budget for the current site, taken from its SiteSizeLimit.
		/// </summary>
		private long                m_iMaxDownloadSize;
		/// <summary>
		/// Taken from the site's ImageCopyFlag and passed inverted to RewritePages.
		/// </summary>
		private bool                m_copyImages = true;
		private object              m_dmLock = new object();
		/// <summary>
		/// Set from outside through SitesInQueue and copied into each message.
		/// </summary>
		private int                 m_totalSitesInQueue;
		private object              m_sitesInQLock = new object();
		/// <summary>
		/// Static, so Send and the service registration are serialized across all instances.
		/// </summary>
		private static object       msgServiceLock = new object( );

        /// <summary>
        /// The last package processed by InitFrontierAndStartUpdate, whose final path PackagePath
        /// exposes.
        /// </summary>
        private LocalMySitesPackages m_latestPackage;

        /// <summary>
        /// Once CancelUpdates sets StopRequested, every On... message method sends nothing.
        /// </summary>
        Melsatia.Utilities.SafeStop safeCancel = new Melsatia.Utilities.SafeStop( );

        /// <summary>
        /// Per-instance configuration and queues, created in the constructor and shared with the
        /// Frontier, Extractor, Rewrite and Indexer built later.
        /// </summary>
        ConfigurationManager configurationManager;
        QueueManager queueManager;

		/// <summary>
		/// Publishes ActionStarted with the site name, update type and queue count. Exceptions are
		/// logged and not rethrown.
		/// </summary>
		public void OnSiteUpdateStarted( string siteName )
		{
			try
			{
                if (!safeCancel.StopRequested)
                {
                    MySiteMessageState msgState = new MySiteMessageState();
                    msgState.siteName = siteName;
                    msgState.type = m_updateType;
                    msgState.sitesInQueue = SitesInQueue;

                    MessageImpl m = new MessageImpl("Melsatia.MySiteManager", (int)PredefinedMessages.ActionStarted);
                    m.Description = "My site update started message";
                    m.State = msgState;

                    lock (msgServiceLock)
                    {
                        mySiteMsgService.Send(m);
                    }
                }
			}
			catch (Exception e)
			{
				LOG.Error( "OnSiteUpdateStarted", e );
			}
		}

		/// <summary>
		/// Publishes ActionCompleted carrying the whole Site object and a caller-supplied message.
		/// </summary>
		public void OnSiteUpdateDone( Site site, string updateDoneMessage )
		{
			try
			{
                if (!safeCancel.StopRequested)
                {
                    MySiteMessageState msgState = new MySiteMessageState();
                    msgState.updateDoneMessage = updateDoneMessage;
                    msgState.site = site;
                    msgState.type = m_updateType;
                    msgState.sitesInQueue = SitesInQueue;

                    MessageImpl m = new MessageImpl("Melsatia.MySiteManager", (int)PredefinedMessages.ActionCompleted);
                    m.Description = "My site update completed message";
                    m.State = msgState;

                    lock (msgServiceLock)
                    {
                        mySiteMsgService.Send(m);
                    }
                }
			}
			catch (Exception e)
			{
				LOG.Error( "OnSiteUpdateDone", e );
			}
		}

		/// <summary>
		/// Counts one finished page and publishes an ActionProgress snapshot of all counters. Any
		/// exception is swallowed without logging.
		/// </summary>
		protected void OnMySitesUpdateProgressEvent( string CurrentSite )
		{
			try
			{
				// Only the increment is locked; the counters copied into the message below are
				// read without the lock.
				lock( objPagesDoneLock )
				{
					m_PagesDone++;
				}

                if (!safeCancel.StopRequested)
                {
                    MySiteMessageState msgState = new MySiteMessageState();
                    msgState.depsDone = m_DepsDone;
                    msgState.depsTotal = m_DepsTotal;
                    msgState.siteName = CurrentSite;
                    msgState.bytesDone = m_bytesDone;
                    msgState.pagesDone = m_PagesDone;
                    msgState.sitesInQueue = SitesInQueue;
                    msgState.site = m_sites[0];

                    MessageImpl m = new MessageImpl("Melsatia.MySiteManager", (int)PredefinedMessages.ActionProgress);
                    m.Description = "My site update progress message";
                    m.State = msgState;

                    lock (msgServiceLock)
                    {
                        mySiteMsgService.Send(m);
                    }
                }
			}
			catch
			{
			}
		}

		/// <summary>
		/// Publishes ActionStatus when Update leaves the download phase and before rewriting
		/// starts.
		/// </summary>
		protected void OnMySitesProcessingStarted()
		{
			try
			{
                if (!safeCancel.StopRequested)
                {
                    MySiteMessageState msgState = new MySiteMessageState();
                    msgState.siteName = m_currentSite;

                    MessageImpl m = new MessageImpl("Melsatia.MySiteManager", (int)PredefinedMessages.ActionStatus);
                    m.Description = "MySites Processing started";
                    m.State = msgState;

                    msgState.sitesInQueue = SitesInQueue;
                    msgState.site = m_sites[0];

                    lock (msgServiceLock)
                    {
                        mySiteMsgService.Send(m);
                    }
                }
			}
			catch (Exception e)
			{
				LOG.Error( "OnMySitesProcessingStarted", e );
			}
		}

		/// <summary>
		/// Counts one finished dependency and recomputes the total from the queue still waiting.
		/// For example, with 3 done and 7 queued, the message reports 3 of 10.
		/// </summary>
		protected void OnMySitesDepsUpdateProgressEvent( string CurrentSite )
		{
			try
			{
				lock( objPagesDoneLock )
				{
					m_DepsDone++;
                    if (queueManager != null && queueManager.FetchObjectDepsQ != null)
                    {
                        m_DepsTotal = queueManager.FetchObjectDepsQ.Count + m_DepsDone;
                    }
				}

                if (!safeCancel.StopRequested)
                {
                    MySiteMessageState msgState = new MySiteMessageState();
                    msgState.depsDone = m_DepsDone;
                    msgState.depsTotal = m_DepsTotal;
                    msgState.siteName = CurrentSite;
                    msgState.bytesDone = m_bytesDone;
                    msgState.pagesDone = m_PagesDone;
                    msgState.sitesInQueue = SitesInQueue;
                    msgState.site = m_sites[0];

                    MessageImpl m = new MessageImpl("Melsatia.MySiteManager", (int)PredefinedMessages.ActionProgress);
                    m.Description = "My site deps update progress message";
                    m.State = msgState;

                    lock (msgServiceLock)
                    {
                        mySiteMsgService.Send(m);
                    }
                }
			}
			catch
			{
			}
		}

		/// <summary>
		/// Publishes ActionException with a message key such as "NoInternetConnection" and the
		/// affected site. The queue count is not filled in here.
		/// </summary>
		protected void OnMySitesException( string errorMessage, Site site )
		{
			try
			{
                if (!safeCancel.StopRequested)
                {
                    MySiteMessageState msgState = new MySiteMessageState();
                    msgState.errorMessage = errorMessage;
                    msgState.site = site;
                    msgState.type = m_updateType;

                    MessageImpl m = new MessageImpl("Melsatia.MySiteManager", (int)PredefinedMessages.ActionException);
                    m.Description = "My site update exception message";
                    m.State = msgState;


                    lock (msgServiceLock)
                    {
                        mySiteMsgService.Send(m);
                    }
                }
			}
			catch (Exception e)
			{
				LOG.Error( "OnMySitesException", e );
			}
		}

		/// <summary>
		/// Registers the five message ids on the shared publisher. statusMessages is a copy of
		/// sourceMessages, so every id is mapped to both the Status and ERROR categories.
		/// </summary>
		public static void RegisterService()
		{
			ArrayList sourceMessages = new ArrayList();
			sourceMessages.Add( (int) PredefinedMessages.ActionStarted );
			sourceMessages.Add( (int) PredefinedMessages.ActionCompleted );
			sourceMessages.Add( (int) PredefinedMessages.ActionProgress );
			sourceMessages.Add( (int) PredefinedMessages.ActionStatus );
			sourceMessages.Add( (int) PredefinedMessages.ActionException );

			ArrayList statusMessages = new ArrayList();
			statusMessages.AddRange( sourceMessages );
			
            lock (msgServiceLock)
            {
                mySiteMsgService.AddMessageMapping(MessageCategory.Status, (int[])statusMessages.ToArray(typeof(int)));
                mySiteMsgService.AddMessageMapping(MessageCategory.ERROR, (int[])sourceMessages.ToArray(typeof(int)));
                mySiteMsgService.RegisterService();
            }
		}

		/// <summary>
		/// One publisher shared by all instances under the same service name.
		/// </summary>
		static MessageServiceImpl mySiteMsgService = new MessageServiceImpl( "Melsatia.MySiteManager", MessageServiceType.Publisher );
		
		/// <summary>
		/// The counter is incremented under the static lock, and its value becomes this instance's
		/// id. The download managers are obtained at once, so the instance can queue fetches as
		/// soon as it is built.
		/// </summary>
		public MySitesManager( UpdateType type )
		{
            lock (m_lock)
            {
                g_instanceID++;
            }
			m_instanceIDLocal = g_instanceID;
			m_status		= UpdateStatus.UNINITIALIZED;
			m_error			= UpdateErrorType.NONE;
			m_updateType	= type;

            // The configuration manager is keyed by the hash code of the constructing thread.
            configurationManager = new ConfigurationManager(Thread.CurrentThread.GetHashCode());
            queueManager = new QueueManager(configurationManager);

			InitDMs();
		}

		/// <summary>
		/// Raised by the extractor when its queue empties. It wakes Update only when the current
		/// batch has no URL in flight or the download managers were stopped; otherwise it does
		/// nothing.
		/// </summary>
		private void ExtractorQEmptyHandler()
		{
            lock (m_fetchListMonitor)
            {
                if (m_fetchListEmpty || m_DMsStopped)
                {
                    Monitor.Pulse(m_fetchListMonitor);
                }
            }
		}

		/// <summary>
		/// Processes content already in the global cache without a network fetch. Update passes the
		/// md5 from the cache lookup as responseUrl. When that text does not parse as a URI, the
		/// fetch URL becomes the response URI.
		/// </summary>
		private void dummyOnDownloadComplete( FetchObject fObj, PackageStoreContent psContent, string responseUrl )
		{
			try
			{
				if (fObj == null)
				{
					return;
				}

				// The URL leaves the in-flight set before processing here. DownloadCompleted
				// removes it only after processing.
				lock(m_downloadCompleteLock) 
				{
					m_htDownloadingUrls.Remove(fObj.Url);
				}
				DownloadedObject dObj = new DownloadedObject(ref fObj);
                try
                {
                    if (responseUrl != null)
                        dObj.ResponseUri = new Uri(responseUrl);
                    else
                        dObj.ResponseUri = fObj.Url;
                }
                catch (UriFormatException)
                {
                    dObj.ResponseUri = fObj.Url;
                }
				dObj.Headers = new NameValueCollection();
				dObj.Headers.Add(HTML_CONTENT_TYPE_TAG, psContent.getContentType());
				dObj.PageData = psContent.getContent();

				// A FileSizeLimit of -1 means no per-file limit. The bytes charged to the site
				// budget are the content length divided by Utils.ReturnDivisor for the content
				// type. Content that fails either test is silently skipped.
				if ((dObj.FetchObj.FileSizeLimit == -1 
                    || dObj.FetchObj.FileSizeLimit >= dObj.PageData.Length)
                    && DownloadSizeInLimits(dObj.PageData.Length / Utils.ReturnDivisor(psContent.getContentType(), true), dObj.FetchObj))
				{
					ProcessOnDownloadComplete(dObj, false);
				}
			}
			catch (Exception e)
			{
				LOG.Error(null, e);
			}

             // Runs after success, skip or exception, so the last cached item can mark the batch
             // as drained.
             lock (m_downloadCompleteLock)
             {
                 if (m_htDownloadingUrls.Count == 0)
                 {
                     m_fetchListEmpty = true;
                 }
             }
		}

		/// <summary>
		/// Routes one downloaded object by its link type to the extractor, the image queue or the
		/// script queue. It also counts its bytes and raises progress events. updateCache is true
		/// only for fresh network downloads, so only those are written back to the global cache.
		/// </summary>
		private void ProcessOnDownloadComplete(DownloadedObject dObj, bool updateCache)
		{
			try
			{
				string[] file_ct = dObj.Headers.GetValues(HTML_CONTENT_TYPE_TAG);
                string[] file_name = dObj.Headers.GetValues(HTML_CONTENT_DISPOSTION_TAG);
				string log;
				Hashtable hbv = m_frontier.GetHBV();

				// Without a Content-Type header the object cannot be routed and is dropped.
				if (file_ct == null)
				{
					log = String.Format("Cannot handle unknown content type <{0}>", dObj.FetchObj.Url.AbsoluteUri);
					LOG.Error(log);
					return;
				}

                // The download manager may have written the body to disk instead of memory. Files
                // larger than Utils.MB are not loaded, so their PageData stays null.
                if (dObj.PageData == null && dObj.Location != null)
                {
                    // disk cache
                    FileInfo fi = new FileInfo(dObj.Location);

                    if (fi.Length > (long)Utils.MB)
                    {
                        if (dObj.FetchObj.OutlinkObj.Type == _HTMLParser.OutlinkType.HTML)
                            LOG.Info(dObj.FetchObj.Url.ToString() + " exceeded 1mb. Dropping");
                    }
                    else
                    {
                        BinaryReader br = new BinaryReader(fi.OpenRead());

                        dObj.PageData = br.ReadBytes((int)fi.Length);
                        br.Close();
                        br = null;
                    }
                }

                // Empty bodies stop here. A null PageData, for example from an oversized disk
                // file, passes on.
                if (dObj.PageData != null && dObj.PageData.Length < 1)
                {
                    // Don't process 0 length pages
                    log = String.Format("Page Length ZERO for: {0}", dObj.FetchObj.Url.AbsoluteUri);
                    LOG.Error(log);
                    return;
                }
				string ct = file_ct[0].ToLower();
				dObj.ContentType = ct;

                if (file_name != null)
                {
                    // Keeps the text after the first double quote and trims trailing quotes. For
                    // example, attachment; filename="a.pdf" gives a.pdf. With no quote, IndexOf
                    // returns -1, so the whole header value is kept.
                    string str = file_name[0].Substring(file_name[0].IndexOf("\"") + 1);
                    str = str.TrimEnd("\"".ToCharArray()); 
                    m_htFileName.Add(dObj.FetchObj.DisplayUrl, str);
                }

				switch (dObj.FetchObj.OutlinkObj.Type)
				{
					case _HTMLParser.OutlinkType.HTML:
					case _HTMLParser.OutlinkType.FEED_LINK:
					{
						// A page link that returned non-text content is kept only when the fetch
						// object names a FileType. It is then stored like a binary file in
						// ImagesQ, at full byte weight.
						if (ct.IndexOf("text") == -1)
						{
							if (dObj.FetchObj.FileType.Length == 0)
							{
								log = String.Format("Expected HTML: {0} | Got {1}", dObj.FetchObj.Url.AbsoluteUri, ct);
								LOG.Error(log);
								return;
							}
							OnMySitesUpdateProgressEvent(m_currentSite);
							LOG.Info("TypeX: " + dObj.FetchObj.Url);

							AddSize(dObj, 1);

							queueManager.ImagesQ.Enqueue(dObj);
						}
						else
						{
							// ASCII decoding is used only to look for encoding and language
							// markers; the raw bytes stay in PageData. The content type is
							// replaced with text/html plus the sniffed charset.
							string text = ASCIIEncoding.ASCII.GetString(dObj.PageData);

							dObj.Encoding = SniffEncoding(text, ct, dObj.PageData);
							dObj.ContentType = String.Format("text/html; CHARSET={0}", dObj.Encoding);

							string[] contentLanguage = dObj.Headers.GetValues(HTML_CONTENT_LANGUAGE_TAG);

							if (contentLanguage != null)
							{
								dObj.Language = SniffLanguage(text, contentLanguage[0]);
							}
							else
							{
								dObj.Language = SniffLanguage(text, String.Empty);
							}

							// When neither the document nor the header names a language, the
							// language is inferred from the sniffed encoding.
							if (dObj.Language.Equals(String.Empty))
							{
								dObj.Language = Utilities.Utils.getLanguageFromEncoding(dObj.Encoding);
							}

							OnMySitesUpdateProgressEvent(m_currentSite);
							LOG.Info("Html: " + dObj.FetchObj.Url);

							// HTML is counted at half its size in m_bytesDone before it goes to
							// the extractor for link extraction.
							AddSize(dObj, 0.5f);
							m_extractor.Enqueue(dObj);
						}

						// Marks the URL as fetched in the frontier's table only if the frontier
						// already holds it as a key; no new key is added here.
						if (hbv.ContainsKey(dObj.FetchObj.Url))
						{
							hbv[dObj.FetchObj.Url] = true;
						}

						if (updateCache)
						{
							MySitesCacheManager.Instance.UpdateGlobalHBV(dObj, PackageStore.PackageStore.TYPE.HTML);
						}
						break;
					}
					// The test "mage" matches any image type, so this case accepts CSS or images
					// and rejects everything else. Accepted content is counted at 0.3 of its size.
					case _HTMLParser.OutlinkType.CSS:
					{
						if (ct.IndexOf("css") == -1 && ct.IndexOf("mage") == -1)
						{   // non css and images
							log = String.Format("Expected CSS/IMG: {0} | Got {1}", dObj.FetchObj.Url.AbsoluteUri, ct);
							LOG.Debug(log);
							return;
						}

						dObj.Encoding = Utils.GetEncodingString(ct);
						OnMySitesDepsUpdateProgressEvent(m_currentSite);

						AddSize(dObj, 0.3f);
						
						m_extractor.Enqueue(dObj);

						if (updateCache)
						{
							MySitesCacheManager.Instance.UpdateGlobalHBV(dObj, PackageStore.PackageStore.TYPE.HTML);
						}
						LOG.Info("CSS/IMG: " + dObj.FetchObj.Url);
						break;
					}
					// The compressor's output replaces PageData and ContentType before AddSize, so
					// in-memory images are counted at their compressed size.
					case _HTMLParser.OutlinkType.IMAGE:
					{
						if (ct.IndexOf("mage") == -1)
						{
							log = String.Format("Expected Image: {0} | Got {1}", dObj.FetchObj.Url.AbsoluteUri, ct);
							LOG.Debug(log);
							return;
						}

                        ImageCompression ic = new ImageCompression();
                        ImageCompressionResult icr = ic.Compress(dObj.PageData, dObj.ContentType);
                        dObj.PageData = icr.ImageData;
                        dObj.ContentType = icr.MimeType;

						OnMySitesDepsUpdateProgressEvent(m_currentSite);

						AddSize(dObj, 1);

						queueManager.ImagesQ.Enqueue(dObj);

						if (updateCache)
						{
							MySitesCacheManager.Instance.UpdateGlobalHBV(dObj, PackageStore.PackageStore.TYPE.IMAGES);
						}
						LOG.Debug("Img: " + dObj.FetchObj.Url.AbsoluteUri);
						break;
					}
					// "avascript" matches both text/javascript and application/x-javascript.
					// Scripts go to DownloadedObjectDEPSQ, not to the extractor.
					case _HTMLParser.OutlinkType.JAVASCRIPT:
					{
						if (ct.IndexOf("avascript") == -1)
						{
							log = String.Format("Expected Javascript: {0} | Got {1}", dObj.FetchObj.Url.AbsoluteUri, ct);
							LOG.Debug(log);
							return;
						}

						OnMySitesDepsUpdateProgressEvent(m_currentSite);

						AddSize(dObj, 0.3f);
						
						queueManager.DownloadedObjectDEPSQ.Enqueue(dObj);

						if (updateCache)
						{
							MySitesCacheManager.Instance.UpdateGlobalHBV(dObj, PackageStore.PackageStore.TYPE.HTML);
						}
						LOG.Debug("Scpt: " + dObj.FetchObj.Url.AbsoluteUri);
						break;
					}
					// Any other link type is stored unchanged in ImagesQ at full weight and counts
					// as a page, not a dependency.
					default:
					{
						// Add content size to byte count
						AddSize(dObj, 1);

						OnMySitesUpdateProgressEvent(m_currentSite);
						queueManager.ImagesQ.Enqueue(dObj);

						if (hbv.ContainsKey(dObj.FetchObj.Url))
						{
							hbv[dObj.FetchObj.Url] = true;
						}

						break;
					}
				}
			}
			catch (Exception e)
			{
				LOG.Error(null, e);
			}
		}

		/// <summary>
		/// Adds a weighted size to m_bytesDone, using the in-memory length or, when the body is on
		/// disk, the file length. For example, a 10,000-byte page at 0.5 adds 5,000. If the file
		/// cannot be read, 0 is added.
		/// </summary>
		private void AddSize(DownloadedObject dObj, float multiplier)
		{
			lock (m_lock)
			{
				if (dObj.Location == null)
				{
					m_bytesDone += (long)((dObj.PageData.LongLength) * multiplier);
				}
				else
				{
					long fileSize = 0;

					try
					{
						FileInfo fInfo = new FileInfo(dObj.Location);
						fileSize = fInfo.Length;
					}
					catch(Exception ex)
					{
						LOG.Debug("processOnDownloadComplete", ex);
					}
					m_bytesDone += (long)(fileSize * multiplier);
				}
			}
		}

		/// <summary>
		/// The order of preference is a charset declared in the document, then one in the content
		/// type, then a UTF-8 byte order mark, and otherwise whatever the content-type helper
		/// returns using the default language encoding.
		/// </summary>
		private string SniffEncoding(string html, string contentType, byte[] pageData)
		{
			string encoding = Utils.GetEncodingStringFromDocument(html);

			if (encoding == String.Empty)
			{
				// IndexOf("harset=") > 0 matches both "charset=" and "Charset=".
				if (contentType.IndexOf("harset=") > 0)
				{
					encoding = Utils.GetEncodingString(contentType, LanguageSetting.LanguageOptions.GetEncoding());
				}
				else if (pageData != null && 
					     pageData.Length > 2 && 
                         pageData[0] == 239 && 
					     pageData[1] == 187 && 
					     pageData[2] == 191)
				{
                    // Set the EF BB BF bits when public property ByteOrderMark of System.Text.UTF8Encoding is true, default setting.
                    // check http://msdn.microsoft.com/library/default.asp?url=/library/en-us/script56/html/js56jsproputf8encodingbyteordermark.asp
                    encoding = "utf-8";
				}
				else
				{
					encoding = Utils.GetEncodingString(contentType, LanguageSetting.LanguageOptions.GetEncoding());
				}
			}

			return encoding;
		}

		/// <summary>
		/// The language declared in the document wins. The Content-Language header is used only
		/// when the document gives none, and the result is empty when both are missing.
		/// </summary>
		private string SniffLanguage(string html, string language)
		{
			string language1 = Utils.GetLanguageFromDocument(html);

			if (language1.Length == 0)
			{
				if (language.Length > 0)
				{
					language1 = Utils.GetLanguageFromHeader(language.ToLower());
				}
			}

			return language1;
		}

		/// <summary>
		/// Callback from either download manager. On success it builds a DownloadedObject and
		/// processes it. On failure it classifies the error, possibly pausing the whole update, and
		/// then releases the URL from the in-flight set.
		/// </summary>
		public void DownloadCompleted( IFetchInfo ea )
		{
            try
            {
                if (ea == null || ea.FetchData.DownloadInfo == null)
                {
                    return;
                }
                // Results stamped with another instance's id belong to another manager and are
                // ignored here.
                FetchObject fObj = ea.FetchData as FetchObject;
                if (fObj.MySitesInstanceID != m_instanceIDLocal)
                {
                    return;
                }
                if (ea.FetchData.DownloadInfo.Error == null)
                {
                    // Only HTTP results are processed. The body arrives either in Bytes or as a
                    // file at Destination.
                    if (ea.FetchData.DownloadInfo as HttpDownloadInfo != null)
                    {
                        HttpDownloadInfo httpDownloadInfo = (HttpDownloadInfo)ea.FetchData.DownloadInfo as HttpDownloadInfo;
                        DownloadedObject dObj = new DownloadedObject(ref fObj);
                        dObj.ResponseUri = httpDownloadInfo.ResponseUrl;
                        dObj.Headers = httpDownloadInfo.Headers;
                        dObj.PageData = httpDownloadInfo.Bytes;
                        dObj.Location = httpDownloadInfo.Destination;
                        ProcessOnDownloadComplete(dObj, true);
                    }
                }
                else
                {
                    // "USE_CHUNKED" re-queues the same request on the chunked manager. The URL
                    // stays in the in-flight set, and the method returns early so the fetch
                    // list is not marked empty.
                    if (ea.FetchData.DownloadInfo.Error.Message == "USE_CHUNKED")
                    {
                        MySitesFetchInfo fi = new MySitesFetchInfo();
                        fi.Url = ea.Url;
                        fi.FetchType = ea.FetchType;
                        fi.UpdateService = ea.UpdateService;
                        fi.FetchData = ea.FetchData;
                        fi.FileSizeLimit = ea.FileSizeLimit;

                        lock (m_dmLock)
                        {
                            m_httpChunkedManager.AddToFetchQueue(fi);
                        }
                        return;
                    }
                    else
                    {
                        // A DNS or connect failure pauses the update only after a second check. If
                        // the machine is offline, the error is NONET; if the proxy for this URL
                        // has failed, it is PROXY; otherwise the failure is just logged. Failure
                        // to resolve the proxy name is reported as PROXY at once.
                        System.Net.WebException wEx = ea.FetchData.DownloadInfo.Error as System.Net.WebException;
                        if (wEx != null)
                        {
                            if (wEx.Status == System.Net.WebExceptionStatus.NameResolutionFailure ||
                                wEx.Status == System.Net.WebExceptionStatus.ConnectFailure)
                            {
                                if (!Utils.IsConnectedToInternet())
                                {
                                    m_status = UpdateStatus.EXCEPTION;
                                    m_error = UpdateErrorType.NONET;
                                    OnMySitesException("NoInternetConnection", m_sites[0]);
                                    LOG.Error("*** Network Connection Lost ***");
                                    Pause();
                                }
                                else if (DetectProxy.ProxyFailed(ea.Url))
                                {
                                    m_status = UpdateStatus.EXCEPTION;
                                    m_error = UpdateErrorType.PROXY;

                                    OnMySitesException("MySitesProxyFailure", m_sites[0]);
                                    LOG.Error("*** Proxy not responding ***");
                                    Pause();
                                }
                            }
                            else if (wEx.Status == System.Net.WebExceptionStatus.ProxyNameResolutionFailure)
                            {
                                m_status = UpdateStatus.EXCEPTION;
                                m_error = UpdateErrorType.PROXY;

                                OnMySitesException("MySitesProxyFailure", m_sites[0]);
                                LOG.Error("*** Proxy Name resolution failure ***");
                                Pause();
                            }
                        }
                        else if (ea.FetchData.DownloadInfo.Error.Message != "NO_REQUEST_CREATED" && ea.FetchData.DownloadInfo.Error.Message != "FILE_SIZE_EXCEEDED" && ea.FetchData.DownloadInfo.Error as System.Threading.ThreadAbortException == null)
                        {
                            LOG.Info("Checking NET connection ...");
                            if (!Utilities.Utils.NetConnectionAvailable(MelsatiaAppSettings.Instance.Proxy))
                            {
                                m_status = UpdateStatus.EXCEPTION;
                                m_error = UpdateErrorType.NONET;
                                OnMySitesException("NoInternetConnection", m_sites[0]);
                                LOG.Error("*** Network Connection Lost ***");
                                Pause();
                            }
                        }
                        if (ea.FetchData.DownloadInfo.Error.Message == "FILE_SIZE_EXCEEDED")
                        {
                            sizeExceeded = true;
                        }
                    }
                    string log = String.Format("** Error: {0} <{1}>", fObj.Url.AbsoluteUri, ea.FetchData.DownloadInfo.Error.Message);
                    LOG.Error(log);
                }
            }
            catch (Exception e)
            {
                LOG.Error("In DownloadCompleted", e);
            }

            // Runs after both success and failure so the last completion can release the download
            // wait. The URL leaves the in-flight set only now, once its page has been handed on.
            lock (m_downloadCompleteLock) 
            {
                m_htDownloadingUrls.Remove(ea.Url);
                if (m_htDownloadingUrls.Count == 0)
                {
                    m_fetchListEmpty = true;
                }
            }
		}

		/// <summary>
		/// Builds a fresh Frontier and Extractor for a single site and resets the per-site flags,
		/// so that pause or cancel state from the previous site does not stop this one.
		/// </summary>
		private void InitFrontier( Site[] sites, int maxPages )
		{
			m_frontier = new Frontier(sites, maxPages, queueManager, configurationManager);

            m_extractor = new Extractor(queueManager);

			// This subscription is the only path that pulses the monitor Update waits on.
			m_extractor.extractionQEmptyEvent += new Extractor.ExtractionQEmpty(ExtractorQEmptyHandler);

			m_fetchListEmpty				= false;
			m_extractor.Done				= false;
			m_htDownloadingUrls	= new Hashtable();
			m_pause = false;
			// A cancel of the previous site's download does not carry over to this site.
			m_purgeDownloadQueue = false;
			m_DMsStopped = false;
			
			m_currentSite   = sites[0].Name;
			m_copyImages    = sites[0].ImageCopyFlag;
		}

		/// <summary>
		/// Runs the full update for each site in order and stops early once paused. Each site is
		/// built in a temporary directory and moved into place afterwards. Counters are reset per
		/// site by Update, so the returned pages, bytes and completion check reflect the last site
		/// processed.
		/// </summary>
		public UpdateStatusDetails InitFrontierAndStartUpdate(Site[] sites, int maxPages, out string chunkid, out int PagesDone, out long BytesDone)
		{
			m_sites		= sites;
			UpdateStatusDetails status = new UpdateStatusDetails(UpdateStatus.UNINITIALIZED, UpdateErrorType.NONE);
			sizeExceeded = false;
			try
			{
				// The global cache stays open for the whole loop and is closed in the finally
				// block even if a site throws.
				MySitesCacheManager.Instance.Open();

				for (int i = 0; i < sites.Length && !m_pause; i++)
				{
					Site[] s = new Site[1];
					// The trimmed URL is written back into the caller's Site object.
					sites[i].SiteURL = sites[i].SiteURL.Trim();
					s[0] = sites[i];
					InitFrontier( s, maxPages );
					LocalMySitesPackages tmpLocalPkg = new LocalMySitesPackages(s[0].Name, s[0].SiteURL, s[0].SiteLinkLevel, null);

					// The directory name comes from the site's URL, hashed as GenerateSiteId hashes an
					// address, plus the link level.
					string displayURL = (new Uri(tmpLocalPkg.url)).GetComponents(UriComponents.HttpRequestUrl, UriFormat.SafeUnescaped).ToLowerInvariant().GetHashCode() + "_Level_" + tmpLocalPkg.level;

                    string tempPackageDir = configurationManager.MySitesLocalPackagesDir + displayURL;
					tempPackageDir += "_temp";

					// Any leftover temporary directory from an earlier run is removed, so each
					// attempt starts empty with Index and PackageStore subfolders.
					if (Directory.Exists(tempPackageDir))
					{
						Directory.Delete(tempPackageDir, true);
					}
					Directory.CreateDirectory(tempPackageDir);
					Directory.CreateDirectory(tempPackageDir + "\\Index");
					Directory.CreateDirectory(tempPackageDir + "\\PackageStore");

					tmpLocalPkg.path = tempPackageDir;
					m_iMaxDownloadSize = s[0].SiteSizeLimit;
					status.status = this.Update(tmpLocalPkg);

					// Write the status of the site in a file to find out the stage where processing stopped in the event of a crash
					if (status.status != UpdateStatus.DONE)
					{
						// File.OpenWrite does not truncate, so the status int overwrites the first
						// four bytes of any existing file. Update reads this value back as
						// prevUpdateStatus.
						BinaryWriter sw = null;	
						try
						{
							sw = new BinaryWriter(File.OpenWrite(configurationManager.MySitesStatus));
							sw.Write((int)status.status);
						}	
						finally
						{
							if(sw!=null)
							{
								sw.Close();
							}
						}	
					}

					// The package path switches from the temporary directory to the final one.
					tmpLocalPkg.path = configurationManager.MySitesLocalPackagesDir + displayURL;

					// Only a finished update replaces the site's previous package; a paused or
					// failed one is moved into place only when there is none.
					if (Directory.Exists(tmpLocalPkg.path) && status.status == UpdateStatus.DONE)
					{
						Directory.Delete(tmpLocalPkg.path, true);
					}
					if (!Directory.Exists(tmpLocalPkg.path))
					{
						Directory.Move(tempPackageDir, tmpLocalPkg.path);
					}
                    // Recorded even when the temporary directory was not moved because a previous
                    // package already existed.
                    m_latestPackage = tmpLocalPkg;
				}
			}
			finally
			{
				MySitesCacheManager.Instance.Close();
			}

			// With no page downloaded, the result is NOPAGE. The message names a user cancel
			// first, then a size overrun, and otherwise an unresponsive site.
			if (m_status != UpdateStatus.EXCEPTION )
			{
				if (m_PagesDone == 0)
				{
					status.status = UpdateStatus.EXCEPTION;
					status.error  = UpdateErrorType.NOPAGE;
					string errMessage = "MySitesSiteNotResponding";
                    if (m_purgeDownloadQueue)
                    {
                        errMessage = "FirstPageDownloadCancelled";
                    }
                    else if (this.sizeExceeded)
                    {
						errMessage = "Site_Settings_Err";
                    }
					
					OnMySitesException(errMessage, sites[0]);
				}
				else
				{
					// Pages dropped for size no longer count toward the total. For example, with
					// 50 pages handed out and 5 dropped, 36 done gives 36*100/45 = 80, which keeps
					// the status; 35 done gives 77, which sets MOSTLYDONE.
					m_PagesTotal -= m_droppedPages;
					int pctComplete = (m_PagesDone * 100) / m_PagesTotal;

					if (pctComplete < 80)
					{
						status.status = UpdateStatus.MOSTLYDONE;
					}
				}
			}
			else
			{
				// A network or proxy failure during any site overrides the per-site status with
				// the stored error type.
				status.status = UpdateStatus.EXCEPTION;
				status.error = m_error;
			}
			chunkid = m_LastChunkId;
			PagesDone = m_PagesDone;
			BytesDone = m_bytesDone;
			return status;
		}
        public string PackagePath
        {
            get
            {
                if (m_latestPackage != null)
                    return m_latestPackage.path;
                else
                    return null;
            }
        }
		/// <summary>
		/// Runs download, rewrite and index for one package and returns the status reached. DONE
		/// comes only after the index is created, and DOWNLOADING is returned when a pause arrives
		/// during download.
		/// </summary>
		public UpdateStatus Update(LocalMySitesPackages mysiteLocalPkg)
		{
			m_PagesDone		= 0;
			m_DepsDone		= 0;
			m_PagesTotal	= 0;
			m_droppedPages	= 0;
			m_DepsTotal     = 0;
			m_bytesDone		= 0;
			m_bytesCommited = 0;
			m_rewritingDone = true;

			m_status		= UpdateStatus.DOWNLOADING;

			ArrayList		fetchList	= null;

            m_mysiteLocalPkg = mysiteLocalPkg;

			UpdateStatus prevUpdateStatus = UpdateStatus.DOWNLOADING;

            try
            {
                // Reads the status saved by an earlier interrupted run. A missing or unreadable
                // file leaves DOWNLOADING as the default.
                if (File.Exists(configurationManager.MySitesStatus))
                {
                    BinaryReader statusReader = null;
                    try
                    {
                        statusReader = new BinaryReader(File.OpenRead(configurationManager.MySitesStatus));
				        prevUpdateStatus = (UpdateStatus)statusReader.ReadInt32();
                    }
                    finally
                    {
				        if(statusReader!=null)
				        {
					        statusReader.Close();
				        }
                    }
                }
			}
			catch (Exception e)
			{
				LOG.Error(null, e);
			}

			if (prevUpdateStatus == UpdateStatus.DOWNLOADING || m_status == UpdateStatus.DOWNLOADING)
			{
                m_DepsDone = 0;
				// Each round asks the frontier for up to 10 objects, given the bytes committed and
				// pages done so far. An empty batch ends the download phase.
				while (!m_pause && !m_purgeDownloadQueue)
				{
					m_fetchListEmpty  = false;

					FetchObjectReturnType type;
					fetchList = m_frontier.getNextFetchObjects(10, m_bytesCommited, m_PagesDone, out type);
					if (fetchList.Count <= 0)
					{
						break;
					}

                    foreach (FetchObject fObj in fetchList)
                    {
                        // The return type applies to the whole batch: HTML batches add to the page
                        // total, and others count as dependencies done.
                        if (type == FetchObjectReturnType.HTML)
                        {
                            m_PagesTotal++;
                        }
                        else
                        {
                            m_DepsDone++;
                        }

                        lock (m_downloadCompleteLock)
                        {
                            // Every URL must be unique among those in flight, because
                            // Hashtable.Add throws on a duplicate key.
                            m_htDownloadingUrls.Add(fObj.Url, null);
                        }

                        // File URLs are read synchronously in this thread and are not stamped with
                        // the instance id.
                        if (fObj.Url.AbsoluteUri.StartsWith("file://"))
                        {
                            HandleLocalFileDownload(fObj);
                            continue;
                        }

                        fObj.MySitesInstanceID = m_instanceIDLocal;

                        MySitesFetchInfo fi = new MySitesFetchInfo();
                        fi.Url = fObj.Url;
                        fi.FetchType = this._fetchType;
                        fi.UpdateService = this;
                        fi.FetchData = fObj;
                        fi.FileSizeLimit = fObj.FileSizeLimit;
                        fi.TotalSizeLimit = fObj.SizeLimit;
                        fi.FileType = fObj.FileType;
                        fi.CurrentDepth = fObj.CurDepth;
                        
                        string md5 = null;
                        // A hit in the global cache is processed at once from the stored content.
                        // A miss is queued on the HTTP manager, which later calls
                        // DownloadCompleted.
                        PackageStoreContent psContent = MySitesCacheManager.Instance.isGlobalIndexed(fObj,out md5);
                        
                        if (psContent == null)
                        {
                            LOG.Debug("Fetching: " + fObj.Url.AbsoluteUri);
                            lock (m_dmLock)
                            {
                                m_httpManager.AddToFetchQueue(fi);
                            }
                        }
                        else
                        {
                            LOG.Debug("Reusing: " + fObj.Url.AbsoluteUri);
                            dummyOnDownloadComplete(fObj, psContent, md5);
                        }
                    }


					// Blocks until ExtractorQEmptyHandler pulses, which needs both an empty
					// extractor queue and either a drained fetch list or stopped download
					// managers.
					lock (m_fetchListMonitor)
					{
						Monitor.Wait(m_fetchListMonitor);
					}
				}
			}

			// Tells the extractor that no more input will come, so it can finish its queue.
			m_extractor.Done = true;

			// A pause during download returns DOWNLOADING, which InitFrontierAndStartUpdate writes
			// to the status file.
			if (m_pause)
			{
				return UpdateStatus.DOWNLOADING;
			}
			
			OnMySitesProcessingStarted();

			m_status = UpdateStatus.REWRITING;

			if (prevUpdateStatus == UpdateStatus.REWRITING || m_status == UpdateStatus.REWRITING)
			{
				LOG.Info("Rewriting pages");
                try
                {
                    // Rewriting uses the frontier's fetched-URL table and the Content-Disposition
                    // file names. Errors are logged, and indexing still runs.
                    m_rewrite = new Rewrite(queueManager, configurationManager, m_frontier.GetHBV());
                    m_rewrite.RewritePages(mysiteLocalPkg, m_htFileName, !m_copyImages);
                    m_LastChunkId = m_rewrite.m_LastChunkId;
                    m_rewrite = null;
				}
                catch (Exception ex)
                {
                    LOG.Error(ex);
                    // ignore errors in case of a crash.
                }
				LOG.Info("Rewriting done");
			}

			if (m_pause )
			{
				return m_status;
			}

			// Release memory
			m_frontier = null;

			LOG.Info("Writing indexes and Packages");
			m_status = UpdateStatus.INDEXING;
			if (prevUpdateStatus == UpdateStatus.INDEXING || m_status == UpdateStatus.INDEXING)
			{
                try
                {
                    // Only a successful CreateIndex sets DONE. A false result or an exception
                    // leaves the status at INDEXING.
                    m_index = new Indexer(configurationManager, queueManager);
                    if (m_index.CreateIndex(mysiteLocalPkg))
                    {
                        m_status = UpdateStatus.DONE;
                    }
                    m_index = null;
				}
				catch (System.Exception ex)
				{
					LOG.Error(ex);
				}
			}

			LOG.Info("Indexes and Packages done");

			return m_status;
		}

		/// <summary>
		/// Turns a file URL into a DownloadedObject by reading the file from disk, guessing its
		/// content type from the extension and marking it fetched. The finally block always
		/// releases the URL from the in-flight set.
		/// </summary>
		private void HandleLocalFileDownload(FetchObject fo)
		{
			try
			{
                try
                {
                    Hashtable hbv = m_frontier.GetHBV();
                    DownloadedObject dObj = new DownloadedObject(ref fo);
                    NameValueCollection nValues = new NameValueCollection(1);
                    nValues.Add(HTML_CONTENT_TYPE_TAG, PredictContentTypeFromFileExtension(fo.Url.AbsolutePath));

                    dObj.Headers = nValues;
                    dObj.ResponseUri = new Uri(fo.DisplayUrl != null ? fo.DisplayUrl : fo.Url.AbsoluteUri);

                    // Unlike ProcessOnDownloadComplete, this adds the response URI to the fetched
                    // table when it is missing.
                    if (!hbv.Contains(dObj.ResponseUri))
                    {
                        hbv.Add(dObj.ResponseUri, true);
                    }

                    // Forward slashes become backslashes and percent escapes are decoded as UTF-8.
                    // For example, C:/docs/a%20b.htm becomes C:\docs\a b.htm.
                    string fileName = fo.Url.AbsolutePath.Replace("file://", string.Empty).Replace('/', '\\');
                    fileName = Melsatia.Utilities.UrlUtility.UrlDecode(fileName, Encoding.UTF8);
                    FileInfo fInfo = new FileInfo(fileName);

                    BinaryReader br = new BinaryReader(fInfo.OpenRead());

                    dObj.PageData = br.ReadBytes((int)fInfo.Length);
                    br.Close();

                    ProcessOnDownloadComplete(dObj, false);

                }
                catch (Exception ex)
                {
                    LOG.Error("Local File Download", ex);
                }
			}
			finally
			{
				lock(m_downloadCompleteLock) 
				{
					m_htDownloadingUrls.Remove(fo.Url);
                    if (m_htDownloadingUrls.Count == 0)
                    {
                        m_fetchListEmpty = true;
                    }
				}
			}
		}

		/// <summary>
		/// Maps a file extension to a MIME type, case-insensitively, and defaults to text/html. The
		/// last dot in the whole path is used, so "/dir.v2/readme" yields the extension
		/// "v2/readme", which falls back to the default.
		/// </summary>
		private string PredictContentTypeFromFileExtension(string fileName)
		{
			string returnVal = "text/html";

			int startExt = fileName.LastIndexOf('.');

			if (startExt == -1)
			{
				// Invalid file path ??? return default content type
				return returnVal;
			}

			// The extension without its dot, for example "html".
			string fileExt = fileName.Substring(startExt + 1).ToLower();

			switch (fileExt)
			{
				case "htm":
				case "html":
				{
					returnVal = "text/html";
					break;
				}
				case "jpg":
				case "jpeg":
				{
					returnVal = "image/jpeg";
					break;
				}
				case "gif":
				{
					returnVal = "image/gif";
					break;
				}
				case "avi":
				{
					returnVal = "video/avi";
					break;
				}
				case "mpg":
				{
					returnVal = "video/mpeg";
					break;
				}
				case "divx":
				case "mp3":
				case "swf":
				case "pdf":
				case "exe":
				{
					returnVal = "application/octet-stream";
					break;
				}
			}

			return returnVal;
		}

		/// <summary>
		/// Obtains one HTTP service and one chunked HTTP service from the factory and clears the
		/// stopped flag.
		/// </summary>
		private void InitDMs()
		{
			lock(m_dmLock) 
			{
				m_DMsStopped = false;

				m_httpManager		= DownloadManagerFactory.Instance.GetDownloadService(new HttpFetchType());
                m_httpChunkedManager = DownloadManagerFactory.Instance.GetDownloadService(new HttpChunkedFetchType());
			}
		}

		/// <summary>
		/// Disposes both managers and sets them to null, so no later fetch can be queued on this
		/// instance.
		/// </summary>
		private void StopDMs()
		{
			lock(m_dmLock) 
			{
				m_DMsStopped = true;

				if (m_httpManager != null)
				{
					m_httpManager.Dispose();
					m_httpManager = null;
				}
                if (m_httpChunkedManager != null)
                {
                    m_httpChunkedManager.Dispose();
                    m_httpChunkedManager = null;
                }
            }
		}

		/// <summary>
		/// Cancels pending downloads but keeps both managers. Setting m_DMsStopped lets
		/// ExtractorQEmptyHandler wake Update without waiting for the in-flight set to empty.
		/// </summary>
		private void CancelDMs()
		{
            lock (m_dmLock)
            {
                m_DMsStopped = true;

                if (m_httpManager != null)
                {
                    m_httpManager.CancelDownloads();
                }
                if (m_httpChunkedManager != null)
                {
                    m_httpChunkedManager.CancelDownloads();
                }
            }
		}

		/// <summary>
		/// Dump any uncommitted data to the disk. 
		/// This is going to be slow but, performance is **not an issue**. Robustness is !!
		/// </summary>
		public void Close()
		{
			// The extractor is stopped and the in-flight set cleared before the managers are
			// disposed. The queue files and configuration are then cleaned up according to whether
			// the update was paused.
			if (m_extractor != null)
			{
				m_extractor.Stop();
			}

			lock(m_downloadCompleteLock) 
			{
                if (m_htDownloadingUrls != null)
				    m_htDownloadingUrls.Clear();
			}

		    StopDMs();
			queueManager.CloseFiles(m_pause);
            configurationManager.CleanAll(m_pause);

			LOG.Info("MySites Done!");
		}
	
		/// <summary>
		/// Safe to call more than once, because only the first call acts. It forwards the pause to
		/// a running rewrite or index step and cancels all downloads. m_status is not changed here.
		/// </summary>
		public void Pause()
		{
			lock(this)
			{
				if ( m_pause )
				{
					return;
				}

				m_pause = true;

				if (m_rewrite != null)
				{
					m_rewrite.Pause();
				}

				if (m_index != null)
				{
					m_index.Pause();
				}

				CancelDMs();
			}
			LOG.Info("MySites Paused.");
		}

        private void SystemPerformanceDetection_CPUPctUtilExceeded(object objSender, Melsatia.SystemInfo.SystemUtilizationEventArgs ea)
        {
            if (ea.EventID == m_eventId)
            {
                if (m_status == UpdateStatus.PAUSED)
                {
                    return;
                }
            }
        }

        private void SystemPerformanceDetection_CPUPctUtilBelow(object objSender, Melsatia.SystemInfo.SystemUtilizationEventArgs ea)
        {
            if (ea.EventID == m_eventId)
            {
                if (m_status == UpdateStatus.PAUSED)
                {
                    Update(null);
                }
            }
        }

        /// <summary>
        /// Pauses only while downloading, and only for events carrying this manager's event id.
        /// </summary>
        private void SystemPerformanceDetection_NetworkUtilExceeded(object objSender, Melsatia.SystemInfo.SystemUtilizationEventArgs ea)
        {
            if (ea.EventID == m_eventId)
            {
                if (m_status == UpdateStatus.PAUSED)
                {
                    return;
                }

                if (m_status == UpdateStatus.DOWNLOADING)
                {
                    Pause();
                }
            }
        }

        /// <summary>
        /// Restarts Update when the matching event arrives and the status is PAUSED.
        /// </summary>
        private void SystemPerformanceDetection_NetworkUtilBelow(object objSender, Melsatia.SystemInfo.SystemUtilizationEventArgs ea)
        {
            if (ea.EventID == m_eventId)
            {
                if (m_status == UpdateStatus.PAUSED)
                {
                    Update(null);
                }
            }
        }

		/// <summary>
		/// Appends one Site element per configured site to mysitesbrowseui.xml in the last
		/// package's PackageStore. If the site URL is found in the package index, the entry is
		/// typed html and gets the stored chunk id. Otherwise it is typed img and named from
		/// Content-Disposition or the URL.
		/// </summary>
		public void CreateBrowseUI(string PackageID, string lastUpdatedTime, string chunk_id)
		{
			if (m_sites == null) return;

			StreamWriter swr = null;

			try
			{
                swr = new StreamWriter(m_mysiteLocalPkg.path + @"\PackageStore\mysitesbrowseui.xml", true, Encoding.UTF8);
			}
			catch (Exception e) 
			{
				if(swr!=null)
				{
					swr.Close();
					swr=null;
				}
				LOG.Error(e);
				return;
			}

			// Get Indexed files for the package
			IndexSearcher subIs = null;
			try
			{
                subIs = new IndexSearcher(m_mysiteLocalPkg.path + @"\Index");

				foreach (Site s in m_sites)
				{
					Uri uri = new Uri(s.DisplayUrl);

					try
					{
						string fileName = String.Empty;
						string fileType = "img";
						string url = uri.AbsoluteUri;

						// Strip anchor
						int anchorPos = url.IndexOf('#');
						if (anchorPos > 0)
						{
							url = url.Substring(0, anchorPos);
						}

						// Escapes Lucene query syntax so the URL is matched literally in the URL
						// field.
						url = QueryParser.Escape(url);
						Query query = QueryParser.Parse(url, LuceneFieldConstants.URL, new UrlAnalyzer());
						Hits hits = subIs.Search(query);

						if (hits != null && hits.Length() > 0)
						{
							// The chunk_id parameter is overwritten here, and the new value
							// carries over to later sites that have no index hit.
							chunk_id = hits.Doc(0).Get(LuceneFieldConstants.STORE_ID);
							fileType = "html";
						}
						else if (m_htFileName != null && m_htFileName.Contains(s.DisplayUrl))
						{
							fileName = (string)m_htFileName[s.DisplayUrl];
						}
						else
						{
							fileName = Utils.GetFileNameFromUrl(s.DisplayUrl);
						}

						string cIndiVal = Utilities.UrlUtility.UrlEncodeForCalroNix(s.DisplayUrl);
                        // {9} is the type, html or img, and {10} is the file name, which is
                        // appended directly after "rewrite". Text fields are wrapped in CDATA so
                        // their characters need no XML escaping.
                        swr.WriteLine(String.Format("\t<Site> <SiteName><![CDATA[ {0} ]]></SiteName>\r\n\t\t\t\t\t\t\t\t" + 
										            "<Url><![CDATA[ {1} ]]></Url>\r\n\t\t\t\t\t\t\t\t" +
                                                    "<CachedUrl><![CDATA[ " + MELSATIA_TOKEN + "/rewrite{10}?type={9}&name={2}&chunkid={3}&url={4} ]]></CachedUrl>\r\n\t\t\t\t\t\t\t\t" + 
										            "<LastUpdated>{5}</LastUpdated>\r\n\t\t\t\t\t\t\t\t" + 
										            "<Id>{6}</Id> <LinkLevel>{7}</LinkLevel> <CreatedOn>{8}</CreatedOn> <Tags><![CDATA[{11} ]]></Tags></Site>",
											            s.Name, s.DisplayUrl, PackageID,
											            chunk_id, cIndiVal, lastUpdatedTime, 
											            s.Id, s.SiteLinkLevel.ToString(), s.CreatedOn.Ticks.ToString(), fileType, fileName, s.Tags));
					}
					catch (Exception e) 
					{
						LOG.Error(e);
					}
				}
			}
			finally
			{
				if (subIs != null)
				{
					subIs.Close();
				}
				if (swr != null)
				{
					swr.Flush();
					swr.Close();
				}
			}
		}

		public void CancelUpdate(string subId)
		{
			throw new Exception("NOT_IMPLEMENTED");
		}

        /// <summary>
        /// Unlike Pause, this ends only the download phase, so Update still rewrites and indexes
        /// whatever was fetched.
        /// </summary>
        public void CancelUpdateAndSave()
        {
            m_purgeDownloadQueue = true;
            CancelDMs();
        }

		public void Dispose()
		{
			throw new Exception("NOT_IMPLEMENTED");
		}

		/// <summary>
		/// An interrupted download goes through the same path as a completed one, so its URL still
		/// leaves the in-flight set.
		/// </summary>
		public void DownloadInterrupted(IFetchInfo fetchInfo)
		{
            this.DownloadCompleted(fetchInfo);
		}

		public void StartUpdate(string subId, UpdateType type)
		{
		}

		public void DownloadStarted(IFetchInfo fetchInfo)
		{
		}

		public void Initialize()
		{
		}

		/// <summary>
		/// StopRequested is set first so that no further messages are sent while the pause takes
		/// effect.
		/// </summary>
		public void CancelUpdates()
		{
            safeCancel.StopRequested = true;
			Pause();
            if (CanCancel)
            {
                LOG.Info("My site manager update can be cancelled");
            }
		}

        public bool CanCancel
        {
            get
            {
                return safeCancel.CanStop;
            }
            set
            {
                safeCancel.CanStop = value;
            }
        }

		public void DownloadProgress(IFetchInfo fetchInfo)
		{
		}

		public string ServiceID
		{
			get
			{
				return "Melsatia.MySiteManager";
			}
		}

		/// <summary>
		/// Accepts a download when committed bytes plus expectedSize stay within the site limit,
		/// and then adds it to the committed total. A rejection counts as a drop only when less
		/// than 500 KB of budget remains; page-type objects also raise m_droppedPages.
		/// </summary>
		public bool DownloadSizeInLimits(long expectedSize, object Object)
		{
			lock(m_lock)
			{
				bool retValue = true;
				long curSizeInBytes = m_bytesCommited + expectedSize;
				if (curSizeInBytes > m_iMaxDownloadSize)
				{
					retValue = false;
					// For example, with a 10 MB limit, 9.8 MB committed and 300 KB expected, the
					// download is rejected. The remaining 200 KB is under 500 KB, so the drop
					// counts.
					if (m_iMaxDownloadSize - m_bytesCommited < (long)(500ul * Utils.KB)) 
					{
						FetchObject fo = Object as FetchObject;
						if (fo != null)
						{
							if (fo.OutlinkObj.Type == _HTMLParser.OutlinkType.HTML || fo.OutlinkObj.Type == _HTMLParser.OutlinkType.FEED_LINK || fo.OutlinkObj.Type == _HTMLParser.OutlinkType.LOCALFILE_LINK)
							{
								m_droppedPages++;
							}
						}
						m_droppedUrls++;
						// The 26th consecutive drop starts the cancel.
						if (m_droppedUrls > 25)
						{

							LOG.Info("Dropped 25 urls contiguosly. Wrapping up current site update. " + m_bytesCommited.ToString() +" : "+m_iMaxDownloadSize.ToString());

                            // CancelUpdateAndSave runs on its own thread, so this check returns
                            // its result without waiting for the downloads to be cancelled.
                            Utilities.SafeThread ckr = new Melsatia.Utilities.SafeThread("CancelSiteUpdateThread", new ThreadStart(this.CancelUpdateAndSave));
                            Thread cancelUpdaate = new Thread(new ThreadStart(ckr.WrapThread));
                            cancelUpdaate.Name = "CancelSiteUpdateThread";
                            cancelUpdaate.Start();
						}
					}
				}
				else
				{
					m_bytesCommited = curSizeInBytes;
					m_droppedUrls = 0;
				}

				return retValue;
			}
		}

		/// <summary>
		/// Each access is locked so readers see a consistent value.
		/// </summary>
		public int SitesInQueue
		{
			get
			{
				lock( m_sitesInQLock )
				{
					return m_totalSitesInQueue;
				}
			}

			set
			{
				lock (m_sitesInQLock)
				{
					m_totalSitesInQueue = value;
				}
			}
		}
		/// <summary>
		/// Static counter from which each instance takes its id.
		/// </summary>
		static int g_instanceID				= 0;
            /// <summary>
            /// Both locks are static and therefore shared by every instance. m_lock guards the
            /// instance counter and the byte totals, and m_downloadCompleteLock guards every
            /// in-flight URL table.
            /// </summary>
            static object m_lock = new object();
            static object m_downloadCompleteLock = new object();
        private static readonly ILog LOG = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

	}
}
