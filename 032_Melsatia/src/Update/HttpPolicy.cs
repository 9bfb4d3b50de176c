/*
 * Web download policy whose cache is the Web subfolder of the base cache. It raises the
 * process-wide connection limit to suit its thread count. The limit is static and shared by every
 * instance, and it only rises. Each constructor therefore requests a limit, reads back what was
 * reached, and lowers its own thread count if that falls short.
 */
using System;
using System.Net;
using System.IO;
using Melsatia.Utilities;
using Melsatia.Subscriptions;

using log4net;
using System.Reflection;

namespace Melsatia.Update
{
	public class HttpPolicy: DownloadPolicy
	{
        protected static readonly ILog LOG = 
            LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /* START: Use ConnectionLimit Property instead of directly using these variables */
        protected static int httpConnectionLimit = 1;
        protected static Object httpLock = new Object();
        
        /* END: Use ConnectionLimit Property instead of directly using these variables */

		private string m_cachePath;
		
		/// <summary>
		/// Getter/Setter the max number of connections application can have
		/// </summary>
		protected int ConnectionLimit
		{
			set
			{			
				lock(httpLock)
				{
					// Increase number of connections only. If need to be decreased; Restart Melsatia
					if(value > httpConnectionLimit)
					{
						try
						{
							// This sets the limit for the whole process, and the cached value
							// changes only if the call succeeds.
							System.Net.ServicePointManager.DefaultConnectionLimit = value;
							httpConnectionLimit = value;
						}
						catch (Exception ex) 
						{
							LOG.Error("Could not set connection limit to: " + value, ex);
						}
					}
				}			
			}
			get
			{
				lock(httpLock)
				{
					return httpConnectionLimit;
				}
			}
		}

		public HttpPolicy(string subid):base(subid)
		{
			m_cachePath = Path.Combine(base.CachePath, "Web");
			if(!Directory.Exists(m_cachePath))
			{
                try
                {
				    Directory.CreateDirectory(m_cachePath);
                }
                catch (Exception)
                { }
			}

			// ConnectionLimit takes this same lock again, which the thread may re-enter. Holding
			// it keeps the set and the read-back together. With the default 4 threads the request
			// is 8.
			lock (httpLock)
			{
				this.ConnectionLimit = 2 * m_NoOfThreads;
				if(this.ConnectionLimit < m_NoOfThreads)
				{
					m_NoOfThreads = this.ConnectionLimit;
				}
			}
		}


		public HttpPolicy(int concurrentUpdates, string subId):base(subId)
		{
			m_cachePath = Path.Combine(base.CachePath, "Web");
			if(!Directory.Exists(m_cachePath))
			{
                try
                {
				    Directory.CreateDirectory(m_cachePath);
                }
                catch (Exception)
                { }
			}
						
			lock (httpLock)
			{
				if(concurrentUpdates < 1)
					concurrentUpdates = 1;

				// For example, 4 threads and 3 concurrent updates request 12. If the limit stays
				// at 8, each update gets 8 / 3 = 2 threads, and a limit of 3 or less gives 1.
				int newConnectionLimit = m_NoOfThreads * concurrentUpdates;
				this.ConnectionLimit = newConnectionLimit;
				if(this.ConnectionLimit < newConnectionLimit)
				{
					if(this.ConnectionLimit > concurrentUpdates)
					{
						m_NoOfThreads = this.ConnectionLimit / concurrentUpdates;
					}
					else
					{
						m_NoOfThreads = 1;
					}
				}
			}
		}

        public override string CachePath
		{
			get{ return m_cachePath; }
		}
	}
}
