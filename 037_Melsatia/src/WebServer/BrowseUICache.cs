/*
 * Keeps a process-wide map from subscription id to browse UI url, filled lazily from
 * MySiteCachedUrlExtractor and dropped when the store is about to delete the matching package. One
 * instance is created on demand through Instance, and its constructor hooks ClearBrowseUICache to
 * StoreManager's PrePackageDelete event. All reads, removals and replacements of the map happen
 * under objLock.
 */
using System;
using System.Collections;

using Melsatia.Logging;
using Melsatia.Store;
using Melsatia.MySites;

namespace Melsatia.WebServer
{
	/// <summary>
	/// Caches the browse UI url of each subscription.
	/// </summary>
	public class BrowseUICache
	{
		
		private static BrowseUICache _self = null;
		private object objLock = new Object();				
		/// <summary>
		/// Keys are subscription ids and values are url strings; only non-empty urls are stored.
		/// </summary>
		Hashtable m_browseUIUrls = new Hashtable();


		private static object instanceLock = new Object();

		protected BrowseUICache()
		{
			StoreManager.Instance.PrePackageDelete += new StoreManager.PackageModified(ClearBrowseUICache);
		}

		public static BrowseUICache Instance
		{
			get
			{
				lock (instanceLock)
				{
					if(_self == null)
					{
						_self = new BrowseUICache();
					}
				}
				return _self;
			}
		}
		
		public string GetBrowseUIUrl(string subscriptionId)
		{
			if (subscriptionId == null || subscriptionId == string.Empty) 
				return string.Empty;

			string browseUIUrl = string.Empty;                        

			lock(objLock)
			{
				if(!m_browseUIUrls.Contains(subscriptionId))
				{
					// An empty or null result is returned as empty and is not cached, so the
					// extractor is asked again on the next call.
					browseUIUrl = MySiteCachedUrlExtractor.GetCachedUrl(subscriptionId);
                   
					if(browseUIUrl == string.Empty || browseUIUrl == null) 
						return string.Empty;

					m_browseUIUrls[subscriptionId] = browseUIUrl;
				}

				return m_browseUIUrls[subscriptionId] as string;
			}            
		}

		public void ClearBrowseUICache(Package package)
		{
			try
			{
				lock(objLock)
				{
					// A null package clears every entry, not just one.
					if(package == null)
					{
						m_browseUIUrls.Clear();
						return;
					}
					if(package.PackageSubscription == null || package.PackageSubscription == string.Empty) return;

					if(m_browseUIUrls.Contains(package.PackageSubscription))
						m_browseUIUrls.Remove(package.PackageSubscription);
				}
			}
			catch{}
		}

		public void RefreshBrowseUICache(string subscriptionId, string newUrl)
		{
			try
			{
				if ((subscriptionId == null) || (subscriptionId == string.Empty)) return;

				lock(objLock)
				{
					// Only ids that are already cached are updated; a blank newUrl removes the
					// entry, so the next GetBrowseUIUrl call loads it again.
					if(!m_browseUIUrls.Contains(subscriptionId)) return;

					if(newUrl == null || newUrl == string.Empty)
					{
						m_browseUIUrls.Remove(subscriptionId);
					}
					else
					{
						m_browseUIUrls[subscriptionId] = newUrl;
					}
				}
			}
			catch{}
		}
	}
}
