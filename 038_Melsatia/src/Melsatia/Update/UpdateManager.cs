/*
 * Runs as a singleton service that ties content and client updates together. Start first clears
 * stale cached and orphaned package folders, then starts the pack and site update managers, then
 * resets the scheduler. AddSubscription sends each subscription to one of these two managers by
 * its type. The class also asks the server whether a subscription has new packages or a newer
 * client exists, saves the channel catalogue, and uploads usage logs in chunks. Initialize must
 * run before any method that reads m_session, because until then the session field is null.
 */
using System;

using System.IO;
using System.Collections;
using System.Net;

using log4net;
using System.Reflection;

using Melsatia.SessionManager;
using WelraRio;
using Melsatia.Env.PocketPc;
using Melsatia.Settings;
using Melsatia.Subscriptions;
using Melsatia.XMLStore;
using Melsatia.Utilities;
using SylaRio;
using Melsatia.Exceptions;
using WelraRio.XMLStore;
using Microsoft.Win32;
using Melsatia.Store;

namespace Melsatia.Update
{
	/// <summary>
	/// Handles the entire content and linenext client update mechanism.
	/// </summary>
	public sealed class UpdateManager : IService
	{
		private static readonly ILog LOG = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
		private static UpdateManager _instance;

        private static object syncRoot = new object();
		
		/// <summary>
		/// These two fields are set only by Initialize.
		/// </summary>
		private ISessionService m_session;
		private Melsatia2GoServiceWrapper m_w2g;

        private PackUpdateManager m_packManager;
        private SiteUpdateManager m_siteManager;		

		#region Private properties

		private UpdateManager()
		{
			// These ServicePointManager settings are process-wide, so they apply to every HTTP
			// connection the process opens. The limits allow up to 500 service points and 500
			// connections per host, and the idle timeout is 15000 ms, or 15 s.
			System.Net.ServicePointManager.MaxServicePoints   = 500;
			System.Net.ServicePointManager.MaxServicePointIdleTime = 15000;
			System.Net.ServicePointManager.UseNagleAlgorithm = true;
			System.Net.ServicePointManager.Expect100Continue = true;
			System.Net.ServicePointManager.CheckCertificateRevocationList = false;
			System.Net.ServicePointManager.DefaultConnectionLimit = 500;

            m_packManager = new PackUpdateManager();
            m_siteManager = new SiteUpdateManager(); 			
		}
		#endregion

		#region Public Properties


		/// <summary>
		/// The lock is taken on every read, and the instance is created only on the first one.
		/// </summary>
		static public UpdateManager Instance
		{
			get
			{
				lock(syncRoot)
				{
					if(_instance == null)
					{
						_instance = new UpdateManager();
					}
				}
				return _instance;
			}
		}

		public PackUpdateManager PackManager
		{
            get { return m_packManager; }
		}

        public SiteUpdateManager SiteManager
        {
            get { return m_siteManager; }
        }
		#endregion

		#region Update functions

		/// <summary>
		/// The method returns true when the server lists, for this one subscription, a package that
		/// is not among the subscription's local packages. Any failure other than a proxy error
		/// counts as "no update".
		/// </summary>
		public bool CheckForUpdate(Subscription subscription)
        {
            //Build the packageInfo object
            Subscription[] subscriptions = new Subscription[] { subscription };
            WrapperServices.UpdateInfo packageInfo = null;
            try
            {
                // This call goes through ServiceManager.W2G, but it needs the cookie of the
                // session given to Initialize.
                Hashtable replies = ServiceManager.W2G.GetPackUpdateInfo(m_session.Cookie, subscriptions);
                packageInfo = subscription.GetPackageInfo(replies);
            }
            catch (ProxyException pe)
            {
                throw pe;
            }
            catch (Exception)
            {
                return false;
            }

            if ((packageInfo == null) || (packageInfo.packages == null))
            {
                return false;
            }

            //Step 0: find the subscripitons that have updates available.
            WrapperServices.Package[] tempPacks = packageInfo.packages;

            PackageSet availablePacks = new PackageSet();

            // Remote packages are deduplicated by key, and the first one with a given key wins.
            // Only the kept entry is tagged with the subscription id.
            foreach(WrapperServices.Package p in tempPacks)
            {
                RemotePackage av = new RemotePackage(p);
                PackageKey key = av.Key;

                if (!availablePacks.ContainsKey(key))
                {
                    av.PackageSubscription = subscription.Id;
                    availablePacks.Add(key, av);
                }
            }

            //Get local packages
            PackageSet localPacks = new PackageSet();
            Melsatia.Store.Package[] ps = StoreManager.Instance.GetPackages(subscription.Id);
            if (ps != null)
            {
                foreach (Melsatia.Store.Package p in ps)
                {
                    if (!localPacks.ContainsKey(p.Key))
                    {
                        p.PackageSubscription = subscription.Id;
                        localPacks.Add(p.Key, p);
                    }
                }
            }

            // The overlap with the local set is removed from the remote set. Whatever remains
            // counts as new.
            PackageSet newPacks = availablePacks - (availablePacks & localPacks);

            if (newPacks.Count > 0)
                return true;
            else
                return false;
        }

        /// <summary>
        /// On success the server's URL and message are passed out, whatever the versions are. If
        /// the call fails, both outputs are null and the result is false.
        /// </summary>
        public bool CheckForUpgrade(out string upgradeurl, out string msg)
		{
            string currentVersion = GetCurrentVersion();
            bool forcedUpgrade = false;
            string latestversion = "";
			string statusmsg="";
			string message="";
            string url="";
			string pocketpcDeviceId="";
									
			try{
					m_w2g.doGetLatestClientVersion(2, m_session.Cookie, out latestversion, out forcedUpgrade, out message, out url, out pocketpcDeviceId);
                    upgradeurl = url;
                    msg = message;
                    	}
            catch (Exception ex)
            {
				msg = null;
				upgradeurl = null;
				
                LOG.Debug(ex.ToString());

                return false;
            }

            ClientVersion cv1 = new ClientVersion(currentVersion);
            ClientVersion cv2 = new ClientVersion(latestversion);

            // The result is true only when ClientVersion reports the server version as greater.
            // Equal versions give false, and so does a local version that is ahead.
            if (cv2 > cv1)
            {
                return true;
            }

            return false;
		}

		/// <summary>
		/// version.txt is looked up in the current working directory, which may differ from the
		/// executable's folder. Only its first line is used, so an empty file gives null.
		/// </summary>
		public string GetCurrentVersion()
		{
            if (File.Exists(Path.Combine(Directory.GetCurrentDirectory(), "version.txt")))
            {
                StreamReader sr = new StreamReader(Path.Combine(Directory.GetCurrentDirectory(), "version.txt"));
                string v1 = sr.ReadLine();
                sr.Close();

                return v1;
            }
			else
            {
                return "1.0.1";
            }
		}	

		/// <summary>
		/// Fetches the channel catalogue from the update server and saves it as channelInfo.xml
		/// under CommonApplicationData\Melsatia\Database, where ChannelDB reads it. An existing file
		/// is kept unless overwrite is set.
		/// </summary>
		public void GetChannelInfoFile(bool overwrite)
		{
			string path = Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Melsatia"), "Database");
			path = Path.Combine(path, "channelInfo.xml");
			if (!overwrite && File.Exists(path))
				return;

			string xml = ServiceManager.W2G.doGetChannels(m_session.Cookie, "");
			// An empty or whitespace reply leaves any existing file untouched.
			if (xml == null || xml.Trim() == string.Empty)
				return;

			Directory.CreateDirectory(Path.GetDirectoryName(path));
			StreamWriter sw = new StreamWriter(path, false, System.Text.Encoding.UTF8);
			sw.Write(xml);
			sw.Close();
		}
		#endregion

		#region Tracking functions


		/// <summary>
		/// The file is read line by line and the lines are joined with '\n'. A chunk is sent once
		/// it reaches 100 * Utils.KB characters, so a chunk can overshoot by up to one line. Any
		/// leftover text is sent after the loop, and an empty file sends nothing. Errors are not
		/// caught here but go up to TransferLogs.
		/// </summary>
		private void W2GSendToServer(string filename)
		{
			int uamPacketSize = 100 * (int)Utils.KB;

			string line = null;
            string txt;
			
			FileStream theLog = null;
			StreamReader sr = null;

			try
			{
				theLog = new FileStream(filename, FileMode.Open, FileAccess.Read);
				sr = new StreamReader(theLog);
			
				while((txt = sr.ReadLine()) != null)
				{
					if(line != null)  
						line += '\n' + txt;
					else
						line = txt;

					if(line.Length >= uamPacketSize)
					{
						ServiceManager.W2G.doUAMUpdate(m_session.Cookie, line);
						line = null;
					}
				}

				sr.Close();
				theLog.Close();

				if(line != null)
				{
					ServiceManager.W2G.doUAMUpdate(m_session.Cookie, line);
					line = null;
				}
			}
			finally
			{             
				if(sr != null) sr.Close();
				if(theLog != null) theLog.Close();
			}
		}
		/// <summary>
		/// For each store's profile folder, each of the two log files is deleted only after its
		/// upload finishes. A proxy or web error stops the whole loop and leaves the remaining
		/// files for a later call. Any other error moves on to the next store, which also skips
		/// that store's second file if the first one failed.
		/// </summary>
		public void TransferLogs(Object obj)
		{
			string clog = "ClientLogRead.txt";
			string deviceLog = "DeviceLog.txt";
			
			// Earlier logs are processed first, before the files are collected.
			UsageMonitor.Instance.ProcessEarlierLogs();
			IStore[] s = StoreManager.Instance.GetAllStores();

			if (s == null) return;

			for (int i = 0; i < s.Length; i++)
			{
				DirectoryInfo di = new DirectoryInfo(s[i].ProfilePath);
				if (di.Exists)
				{
					string clogFile = Path.Combine(di.FullName, clog);
					string deviceLogFile = Path.Combine(di.FullName, deviceLog);
					try
					{

						if (File.Exists(clogFile))
						{
							W2GSendToServer(clogFile);
							File.Delete(clogFile);
						}
						if (File.Exists(deviceLogFile))
						{
							W2GSendToServer(deviceLogFile);
							File.Delete(deviceLogFile);
						}
					}
					catch(ProxyException pe)
					{
						LOG.Error("Proxy error", pe);
						break;
					}
					catch(System.Net.WebException we)
					{
						LOG.Error("Web error", we);
						break;
					}
					catch (Exception e)
					{
						LOG.Error("Error in sending tracking info", e);
					}
				}
			}
			
		}
        #endregion
        #region Public Methods

		public void Initialize(ISessionService session, Melsatia2GoServiceWrapper w2g)
		{
			m_session = session;
			m_w2g = w2g;
		}

		public void AddSubscription(string subscriptionID, UpdateType type)
		{
			LOG.Debug("AddSubscription() : " + subscriptionID);

            Subscription sub = StoreManager.Instance.GetSubscription(subscriptionID);
            if (sub == null)
                return;

            // Subscription types other than these two are ignored, and so is an id with no stored
            // subscription.
            switch (sub.Type)
            {
                case Subscription.SubscriptionType.MySites:
                    m_siteManager.StartUpdate(subscriptionID, type);
                    break;
                case Subscription.SubscriptionType.Subscription:
                    m_packManager.StartUpdate(subscriptionID, type);
                    break;
            }

		}

		public void AddSubscriptions(string[] subscriptionIDs, UpdateType type)
		{
			foreach (string id in subscriptionIDs)
			{
                AddSubscription(id, type);  
			}
		}

		/// <summary>
		/// For each data location, the MySites cache content is removed first. Package folders from
		/// every location are then pooled, and any that is not a package number in the local store
		/// is deleted. For example, if a Packages folder holds 101 and 102 and the store knows only
		/// 101, then 102 is deleted. Paths are compared in lower case.
		/// </summary>
		private void CleanupFolders()
		{
			try
			{
                string[] dirs = MetaDataStore.Instance.GetAllLocations();

                IStore store = StoreManager.Instance.GetLocalStore();
                Melsatia.Store.Package[] dbPacks = store.getPackages();

                int i;
                ArrayList delPacks = new ArrayList();

                for (i = 0; i < dirs.Length; i++)
				{
					string siteRoot = Path.Combine(dirs[i], "MySites");

                    // This test depends on the app's configured location, not on dirs[i], so it
                    // gives the same answer for every location.
                    if ((MelsatiaLocation.Instance.LocationForMelsatia == Utilities.Location.MEMORY_CARD) ||
                        (MelsatiaLocation.Instance.LocationForMelsatia == Utilities.Location.INTERNAL_MEMORY))
                    {
						try
						{
							string cP = Path.Combine(siteRoot, "CachePackages");
							string lP = Path.Combine(siteRoot, "LocalPackages");

							if (Directory.Exists(cP))
								Directory.Delete(cP, true);
							if (Directory.Exists(lP))
								Directory.Delete(lP, true);

							string bvFile = Path.Combine(siteRoot, "GHBV.obj");
							if (File.Exists(bvFile))
								File.Delete(bvFile);
	
						}
						catch (Exception e)
						{
							LOG.Error("Cannot remove MySites Cache from content location " + siteRoot, e);
						}
					}

                    // On the main data path only MySites\PageCache is deleted, and the rest of
                    // MySites stays. On every other location the whole MySites folder is removed.
                    if (dirs[i].ToLower() == MelsatiaAppSettings.Instance.AbsDataPath.ToLower())
                        siteRoot = Path.Combine(siteRoot, "PageCache");

					try
					{
						if (Directory.Exists(siteRoot))
							Directory.Delete(siteRoot, true);
					}
					catch(Exception e)
					{
						LOG.Error("Cannot remove MySites Cache from content location "+ siteRoot, e);
					}

					string packRoot = Path.Combine(dirs[i], "Packages");

					try
					{
						string[] localDirs = Directory.GetDirectories(packRoot);
						
						for (int j = 0; j < localDirs.Length; j++)
						{
                            delPacks.Add(localDirs[j].ToLower());
							LOG.Info("Package folder: " + localDirs[j]);
						}
			
						for(int j = 0; j < dbPacks.Length;j++)
						{
							string dbPath = Path.Combine(packRoot, dbPacks[j].Number).ToLower();
							LOG.Info("Local package: " + dbPath);
	
							if(delPacks.Contains(dbPath))
								delPacks.Remove(dbPath);
						}
					}
					catch
					{}
				}

				for(i = 0;i < delPacks.Count;i++)
				{
					LOG.Info("Deleting package: " + (delPacks[i] as string));	

					try
					{
						Directory.Delete(delPacks[i] as string,true);
					}
					catch(Exception e)
					{
						LOG.Error("Could not remove file : " +delPacks[i].ToString(), e);
					}
				}
			}
			catch(Exception e)
			{
                LOG.Error("Error while cleaning directories", e);
			}
		}

		public bool Start()
		{
			// Cleanup runs before the update managers start, so folders are removed before any
			// update can write into them.
			CleanupFolders();

            m_packManager.Start();
            m_siteManager.Start();

		    SylaRio.ServiceManager.Scheduler.Reset();			
			
			return true;
		}

		public bool Stop()
		{
            m_packManager.Stop();
            m_siteManager.Stop();
			return true;
		}

		#endregion






	

		/// <summary>
		/// This is the fixed name under which the service is identified.
		/// </summary>
		public string Id
		{
			get{return "Melsatia.UpdateManager";}
		}
	}
}
