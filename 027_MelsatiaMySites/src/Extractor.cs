/*
 * Runs a background thread that takes downloaded pages from the shared queue manager, parses them
 * as HTML and turns their links into new fetch requests. Enqueue and the worker's Dequeue share
 * one lock object, and pulses on it wake the worker when an item arrives or when Done is set. Each
 * parsed page yields an ExtractedObject holding its text, title and a table of its outlinks, which
 * goes onto the extracted-HTML queue. Page links go to the fetch queue and other linked resources
 * to the dependency fetch queue. Stop ends the loop once a read finds the queue empty.
 */
namespace Melsatia.MySites
{
	using System;
	using System.Text;
	using System.Threading;
	using System.Collections;
	using _HTMLParser;

	using LANG = LangIdentifier.LanguageIdentifier;
	using log4net;
	using Melsatia.ObjectCreator;
	using Melsatia.Utilities;
	using Melsatia.Update;


	public class Extractor
	{
		private object _queueLock;
		private bool _isDone = false;

		private QueueManager queueManager;
		private Thread m_extractorThread;

		public delegate void ExtractionQEmpty();
		public event ExtractionQEmpty extractionQEmptyEvent;

		private static readonly ILog LOG = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

		public Extractor(QueueManager queueManager)
		{
			this.queueManager = queueManager;
			this._queueLock = new object();
			Melsatia.Utilities.SafeThread wrapThread = new Melsatia.Utilities.SafeThread(new ThreadStart(this.ExtractorThread));
			m_extractorThread = new Thread(new ThreadStart(wrapThread.WrapThread));
			m_extractorThread.Name = "ExtractorThread";
			m_extractorThread.Start();
		}

		public bool Done
		{
			get
			{
				bool isDone;
				lock (_queueLock)
				{
					isDone = _isDone;
				}

				return isDone;
			}

			set
			{
				lock (_queueLock)
				{
					_isDone = value;

					if (_isDone)
						System.Threading.Monitor.Pulse(this._queueLock);
				}
			}
		}

		public void Enqueue(DownloadedObject dObject)
		{
			lock (_queueLock)
			{
				queueManager.DownloadedObjectQ.Enqueue(dObject);
				System.Threading.Monitor.Pulse(this._queueLock);
			}
		}

		/// <summary>
		/// Returns null when the queue yields nothing. It then raises extractionQEmptyEvent and
		/// waits up to 100 ms, so the worker keeps polling even if no pulse comes. The event is
		/// raised while the lock is held.
		/// </summary>
		private DownloadedObject Dequeue()
		{
			DownloadedObject dObject = null;

			lock (_queueLock)
			{
				try
				{
					dObject = queueManager.DownloadedObjectQ.Dequeue() as DownloadedObject;

					if (dObject == null)
					{
						if (extractionQEmptyEvent != null) extractionQEmptyEvent();
						System.Threading.Monitor.Wait(this._queueLock, 100);
					}
				}
				catch (Exception e)
				{
					LOG.Error(e);
				}
			}
			return dObject;
		}

		private void ExtractorThread()
		{
			while (true)
			{
				try
				{
					DownloadedObject dObject = Dequeue();
					// After Done is set the loop keeps draining queued items and exits only on an
					// empty read.
					if (dObject == null && Done) break;
					if (dObject != null) Extract(dObject);
					else continue;

					LOG.Debug("Extracted: " + dObject.FetchObj.Url.AbsoluteUri);
				}
				catch (Exception exc)
				{
					LOG.Error(exc);
				}
			}
		}

		public unsafe void Extract(DownloadedObject dObj)
		{
			bool isBase = false;
			if (dObj.FetchObj.OutlinkObj.Type == OutlinkType.Base)
				isBase = true;

			HTMLParser parser = new HTMLParser();
			string orgData = null;
			TWErrorCode result;

			try
			{
				orgData = Utils.GetEncodingFromEncodingName(dObj.Encoding).GetString(dObj.PageData);

				if (orgData == null)
					return;

				// The byte array is pinned so the parser can receive a raw pointer to it alongside
				// the decoded string.
				fixed (byte* pagedata = dObj.PageData)
				{
					result = parser.Init(orgData, pagedata, dObj.ResponseUri, isBase, dObj.Encoding,
						dObj.FetchObj.GetImages);
				}

				if (result != TWErrorCode.TW_NO_ERROR)
					return;
			}
			catch (Exception e)
			{
				LOG.Error(e);
				return;
			}

			ExtractedObject extractedObj = new ExtractedObject(ref dObj);
			extractedObj.ExtractedText = parser.getText();
			extractedObj.ExtractedTextNodes = parser.getTextNodes();
			extractedObj.Title = parser.getTitle();
			extractedObj.EmphasisText = parser.getEmphasisText();
			extractedObj.ExtractedText = extractedObj.ExtractedText.Replace("\0", " ");

			if (parser.isFrame())
				extractedObj.DownloadedObj.FetchObj.OutlinkObj.Type = OutlinkType.FRAME_PAGE;

			bool isLocalBuildWithMyStaggeredPage = true;
			if (dObj.FetchObj.Url.AbsoluteUri.StartsWith("file://"))
			{
				if (!Melsatia.Utilities.Utils.IsConnectedToInternet())
					isLocalBuildWithMyStaggeredPage = false; //local mode without internet, no MyStaggeredPages
			}

			ArrayList outlinks = parser.getOutLinks();
			Hashtable partialHash = new Hashtable(outlinks.Count);

			foreach (OutlinkObject outlink in outlinks)
			{
				try
				{
					// Filter javascript and 'mailto' URLs
					// using a check that's insensitive to case.
					if (outlink.PartialUrl.StartsWith("javascript:", StringComparison.InvariantCultureIgnoreCase)
						|| outlink.PartialUrl.StartsWith("mailto:", StringComparison.InvariantCultureIgnoreCase))
						continue;

					FetchObject fObj = new FetchObject();
					fObj.OutlinkObj = outlink;
					fObj.Url = new System.Uri(outlink.FullUrl);

					// try to limit the crawl by moving deeper in the following cases
					if (outlink.Type == OutlinkType.HTML && extractedObj.DownloadedObj.FetchObj.OutlinkObj.Type != OutlinkType.FRAME_PAGE)
					{
						fObj.CurDepth = dObj.FetchObj.CurDepth + 1;
					}
					else
					{
						fObj.CurDepth = dObj.FetchObj.CurDepth;
					}

					if (fObj.OutlinkObj.Type == OutlinkType.META_REFRESH)
					{
						// convert the link to a usable form
						fObj.OutlinkObj.Type = OutlinkType.HTML;
					}
					// passing data into the depth limitation
					fObj.MaxDepth = dObj.FetchObj.MaxDepth;

					fObj.PkgId = dObj.FetchObj.PkgId;
					fObj.FilterType = dObj.FetchObj.FilterType;
					fObj.GetImages = dObj.FetchObj.GetImages;
					fObj.SizeLimit = dObj.FetchObj.SizeLimit;
					fObj.PageLimit = dObj.FetchObj.PageLimit;

					// Passing the file types and file size limits in from the package object
					fObj.FileType = dObj.FetchObj.FileType;
					fObj.FileSizeLimit = dObj.FetchObj.FileSizeLimit;

					if (fObj.OutlinkObj.Type == OutlinkType.HTML)
					{
						if (isLocalBuildWithMyStaggeredPage)
						{
							queueManager.FetchObjectQ.Enqueue(fObj);
						}
					}
					else if (fObj.OutlinkObj.Type != OutlinkType.NotLink)
					{
						if (isLocalBuildWithMyStaggeredPage)
						{
							queueManager.FetchObjectDepsQ.Enqueue(fObj);
						}
					}

					//For faster search in the parse phase
					partialHash.Add(fObj.OutlinkObj.PartialUrl, fObj);
				}
				catch (Exception e)
				{
					LOG.Error(outlink.FullUrl, e);
				}
			}

			extractedObj.OutlinksHash = partialHash;
			parser.Release();
			queueManager.ExtractedObjectHTMLQ.Enqueue(extractedObj);
		}

		public void Stop()
		{
			if (m_extractorThread != null)
			{
				// Join waits at most 5 seconds, and the thread reference is dropped whether or not
				// the worker has finished.
				Done = true;
				m_extractorThread.Join(5000);
				m_extractorThread = null;
			}
		}
	}
}
