/*
 * Base for download policies. The constructor picks a data folder, preferring the DataPath of the
 * subscription named by subId and falling back to the application's absolute data path, then makes
 * a Cache folder under it. Subclasses place their own cache folders inside base.CachePath and tune
 * the thread count through the protected field.
 */
using System;
using System.IO;
using Melsatia.Utilities;
using Melsatia.Subscriptions;
using Melsatia.XMLStore;
using Melsatia.Settings;

namespace Melsatia.Update
{
    /// <summary>
    /// Abstact Download Policy
    /// </summary>
	public abstract class DownloadPolicy : IDownloadPolicy
	{
		
		private string m_RootPath;
		private string m_CachePath;
		private string m_TemporaryPath;

		protected int m_NoOfThreads = 4;
		private int m_NoOfConnectionsPerHost = 5;
        private int m_TimeOut = 60000;
		

		public DownloadPolicy(string subId)
		{
			string psDataPath = MelsatiaAppSettings.Instance.AbsDataPath;
			// A null or empty subId, or one with no stored subscription, keeps the application
			// path.
			if (subId != null && subId != "")
			{
				Subscription sub = MetaDataStore.Instance.GetSubscription(subId);
				if (sub != null)
				{
					psDataPath = sub.DataPath;
				}
			}

			m_CachePath = Path.Combine(psDataPath, "Cache");

			if (!Directory.Exists(m_CachePath))
			{
                // Creation failures are ignored, so CachePath may name a folder that does not
                // exist.
                try
                {
				    Directory.CreateDirectory(m_CachePath);
                }
                catch (Exception)
                { }
			}
			m_TemporaryPath = Path.GetTempPath();
		}

		public virtual string CachePath
		{
			get { return m_CachePath; }
		}
		
		public virtual int NoOfThreads
		{
			get { return m_NoOfThreads;}
			set
			{
				m_NoOfThreads = value;
			}
		}

		public virtual int NoOfConnectionsPerHost
		{
			get { return m_NoOfConnectionsPerHost; }
			set { m_NoOfConnectionsPerHost = value; }
		}

		public virtual int TimeOut
		{
			get { return m_TimeOut; }
			set
			{
				m_TimeOut = value;
			}
		}

		public virtual string TemporaryPath
		{
			get{ return m_TemporaryPath; }
		}

        
	}
}
