/*
 * Owns the nine disk-backed queues that connect the crawl stages of one thread, each stored in a
 * folder taken from a ConfigurationManager. The constructor opens all of them at once and the
 * properties expose them to stages such as the extractor. CloseFiles shuts them down at the end.
 * ReadHBV loads a binary file of integer hash codes into a set-like table.
 */
namespace Melsatia.MySites
{
	using System.IO;
	using System.Collections;
	using log4net;
	using Melsatia.Utilities;

	public class QueueManager
	{

		static QueueManager _self;

		private PersistentQ qExtractedObjectHTML;
		private PersistentQ qDownloadedObjectDEPS;
		private PersistentQ qExtractedObjectCSS;
		private PersistentQ qDownloadedObject;
		private PersistentQ qFetchObject;
		private PersistentQ qImages;
		private PersistentQ qRewrittenObject;
		private PersistentQ qRewrittenObjectGlobal;
		private PersistentQ qFetchObjectDeps;

		ConfigurationManager configurationManager;

		private static readonly ILog LOG = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
		private static object m_lock = new object();

		public QueueManager(ConfigurationManager confManager)
		{
			this.configurationManager = confManager;
			Init();
		}

		protected void Init()
		{
			try
			{
				qExtractedObjectHTML = new PersistentQ(configurationManager.QExtractorOutputDir);
				qDownloadedObjectDEPS = new PersistentQ(configurationManager.QDepsDir);
				qExtractedObjectCSS = new PersistentQ(configurationManager.QCSSDir);
				qDownloadedObject = new PersistentQ(configurationManager.QExtractorInputDir);
				qFetchObject = new PersistentQ(configurationManager.QOutlinksDir);
				qImages = new PersistentQ(configurationManager.QImages);
				qRewrittenObject = new PersistentQ(configurationManager.QRewritten);
				qRewrittenObjectGlobal = new PersistentQ(configurationManager.QRewrittenGlobal);
				qFetchObjectDeps = new PersistentQ(configurationManager.QFetchOutputDeps);
			}
			catch (IOException exc)
			{
				LOG.Error("QueueManager:Init() ", exc);
			}
		}

		/// <summary>
		/// Clear the lock and objects in the Queue
		/// </summary>
		public void CloseFiles(bool pause)
		{
			// On pause the queue contents are left in place; otherwise each queue is emptied
			// before it is closed.
			if (!pause)
			{
				qExtractedObjectHTML.Clear();
				qExtractedObjectCSS.Clear();
				qDownloadedObjectDEPS.Clear();
				qDownloadedObject.Clear();
				qFetchObject.Clear();
				qFetchObjectDeps.Clear();
				qImages.Clear();
				qRewrittenObject.Clear();
				qRewrittenObjectGlobal.Clear();
			}

			// Each Close has its own empty catch, so one failing queue does not stop the others
			// from closing.
			try {qExtractedObjectHTML.Close();} catch {}
			try {qExtractedObjectCSS.Close();} catch {}
			try {qDownloadedObjectDEPS.Close();} catch {}
			try {qDownloadedObject.Close();} catch {}
			try {qFetchObject.Close();} catch {}
            try { qFetchObjectDeps.Close(); } catch { }
			try {qImages.Close();} catch {}
			try {qRewrittenObject.Close();} catch {}
			try {qRewrittenObjectGlobal.Close();} catch {}

			_self = null;
		}

		/// <summary>
		/// Reads the HBV in memory on application start
		/// </summary>
		public Hashtable ReadHBV()
		{
			Hashtable hbv = new Hashtable();

			BinaryReader br = null;

			try
			{
				// FileShare.Write lets another writer keep the file open while it is read. A
				// missing or unreadable file falls into the outer catch and yields an empty table.
				br = new BinaryReader(File.Open(configurationManager.HBVPath, FileMode.Open, FileAccess.Read, FileShare.Write));

				try
				{
					// Reads 4-byte integers until ReadInt32 throws at end of stream, so a trailing
					// partial value is dropped. A repeated value makes Add throw, which also ends
					// the read there. For an 8-byte file holding 5 and 9, the table gets keys 5
					// and 9 with null values.
					while (true)
					{
						int hashcode = br.ReadInt32();
						hbv.Add(hashcode, null);
					}
				}
				catch {}

				br.Close();
				br = null;
			}
			catch
			{
			}
			finally
			{
				if(br != null)
					br.Close();
			}

		return hbv;
		}

		public PersistentQ ExtractedObjectHTMLQ
		{
			get
			{
				return qExtractedObjectHTML;
			}
		}

		public PersistentQ ExtractedObjectCSSQ
		{
			get
			{
				return qExtractedObjectCSS;
			}
		}

		public PersistentQ DownloadedObjectDEPSQ
		{
			get
			{
                return qDownloadedObjectDEPS;
			}
		}

		public PersistentQ DownloadedObjectQ
		{
			get
			{
				return qDownloadedObject;
			}
		}

		public PersistentQ FetchObjectQ
		{
			get
			{
				return qFetchObject;
			}
		}

		public PersistentQ FetchObjectDepsQ
		{
			get
			{
                return qFetchObjectDeps;
			}
		}

		public PersistentQ ImagesQ
		{
			get
			{
				return qImages;
			}
		}

		public PersistentQ RewrittenObject
		{
			get
			{
				return qRewrittenObject;
			}
		}

		public PersistentQ RewrittenObjectGlobal
		{
			get
			{
				return qRewrittenObjectGlobal;
			}
		}
	}
}
