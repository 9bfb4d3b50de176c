/*
 * Computes the per-thread working paths of a MySites run from the application data path and a
 * thread number, and prepares that thread's folder on disk. The constructor derives every queue
 * folder and state file path once, then wipes and recreates the thread folder. The read-only
 * properties hand those same strings to other components such as the queue manager. CleanAll
 * removes the thread folder again unless the run is only paused.
 */
namespace Melsatia.MySites
{
	using System;
	using System.IO;

	using log4net;

	using Melsatia.Settings;

	public class ConfigurationManager
	{
		private static readonly ILog LOG = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

		string m_strFetchOutputDepsDir;
		string m_strQExtractorInputDir;
		string m_strQExtractorOutputDir;
		string m_strQOutlinksDir;
		string m_strQImages;
        string m_strQDeps;
        string m_strDepsPackageStore;
        string m_strPackageStoreOutputDir;
		string m_strIndexerOutputDir;
		string m_strHBVPath;
		string m_strQRewritten;
		string m_strQRewrittenGlobal;
		string m_strFrontierState;
        string m_strQCSSDir;
		string m_strMySitesLocalPackagesDir;

		int currentThreadCode;
		string currentThreadDir;
		string m_strRewriteState;


        string m_strMySitesStatus;
		string m_strFrontierHBVPath;

		/// <summary>
		/// Each path that names a folder ends in a backslash, so callers can append file names
		/// directly. For thread code 3 the outlinks queue becomes
		/// &lt;AbsDataPath&gt;\MySites\3\Outlinks\. Only the thread folder itself is created here;
		/// its subfolders are not.
		/// </summary>
		public ConfigurationManager(int threadCode)
		{
			currentThreadCode = threadCode;

            string mysitesDataDir = MelsatiaAppSettings.Instance.AbsDataPath + "\\MySites\\";
			currentThreadDir = mysitesDataDir + Convert.ToString(threadCode) + "\\";
            string mysitesthreadDir = currentThreadDir;
			m_strFetchOutputDepsDir = mysitesthreadDir + @"wwwdeps\";
			m_strIndexerOutputDir = mysitesthreadDir + @"Indexer\";
            m_strPackageStoreOutputDir = mysitesthreadDir + @"PackageStore\";
            m_strDepsPackageStore = mysitesthreadDir + @"DepsPackageStore\";
			m_strHBVPath = mysitesthreadDir + @"hbv.obj";
			m_strQExtractorOutputDir = mysitesthreadDir + @"ExtractorOutput\";
			m_strQExtractorInputDir = mysitesthreadDir + @"ExtractorInput\";
			m_strQOutlinksDir = mysitesthreadDir + @"Outlinks\";
            m_strQDeps = mysitesthreadDir + @"Deps\";
            m_strQImages = mysitesthreadDir + @"Images\";
			m_strQRewritten = mysitesthreadDir + @"Processed\";
			m_strQRewrittenGlobal = mysitesthreadDir + @"ProcessedGlobal\";
			m_strFrontierState = mysitesthreadDir + @"FrontierState\";
            m_strQCSSDir = mysitesthreadDir + @"CSS\";
			// This one sits under MySites rather than under the thread folder, so every thread
			// code shares it.
			m_strMySitesLocalPackagesDir = mysitesDataDir + @"LocalPackages\";
            m_strMySitesStatus = mysitesthreadDir + @"mysitesstatus.obj";
			m_strFrontierHBVPath = mysitesthreadDir + @"frontierhbv.obj";
			m_strRewriteState = mysitesthreadDir + @"rewritestate.obj";

			try
			{
				String strdatadir = MelsatiaAppSettings.Instance.AbsDataPath;
				if (!Directory.Exists(strdatadir))
					Directory.CreateDirectory(strdatadir);

				String strmysitesdatadir = strdatadir + "\\MySites";
				if (!Directory.Exists(strmysitesdatadir))
					Directory.CreateDirectory(strmysitesdatadir);

				// A folder left from an earlier run with the same thread code is removed with all
				// its contents, so queues and state files start empty.
				if (Directory.Exists(currentThreadDir))
					Directory.Delete(currentThreadDir, true);

				Directory.CreateDirectory(currentThreadDir);
			}
			catch (IOException exc)
			{
				LOG.Error(exc);
			}
		}

		public String QFetchOutputDeps
		{
			get { return m_strFetchOutputDepsDir; }
		}

		public String DepsPackageStore
		{
			get { return m_strDepsPackageStore; }
		}

		public String IndexerOutputDir
		{
			get { return m_strIndexerOutputDir; }
		}

		public String PackageStoreOutputDir
		{
			get { return m_strPackageStoreOutputDir; }
		}

		public String QExtractorOutputDir
		{
			get { return m_strQExtractorOutputDir; }
		}

		public String QExtractorInputDir
		{
			get { return m_strQExtractorInputDir; }
		}

		public String QOutlinksDir
		{
			get { return m_strQOutlinksDir; }
		}

		public String QDepsDir
		{
			get { return m_strQDeps; }
		}

		public String QImages
		{
			get { return m_strQImages; }
		}

		public String HBVPath
		{
			get { return m_strHBVPath; }
		}

		public String FrontierHBVPath
		{
			get { return m_strFrontierHBVPath; }
		}

		public String QRewritten
		{
			get { return m_strQRewritten; }
		}

		public String QRewrittenGlobal
		{
			get { return m_strQRewrittenGlobal; }
		}

		public String FrontierState
		{
			get { return m_strFrontierState; }
		}

		public String QCSSDir
		{
			get { return m_strQCSSDir; }
		}

		public String MySitesLocalPackagesDir
		{
			get { return m_strMySitesLocalPackagesDir; }
		}

		public String RewriteState
		{
			get { return m_strRewriteState; }
		}

		public String MySitesStatus
		{
			get { return m_strMySitesStatus; }
		}

		/// <summary>
		/// With pause true nothing is removed, and queue and state files stay on disk. Otherwise
		/// the whole thread folder is deleted recursively.
		/// </summary>
		public void CleanAll(bool pause)
		{
			if (!pause)
			{
				if(Directory.Exists(currentThreadDir))
					Directory.Delete(currentThreadDir, true);
			}
		}
	}
}
