/*
 * Caches per-subscription browse UI details read from a package's mysitesbrowseui.xml, behind one
 * lazily created shared instance. GetBrowseUIUrl and GetBrowseUIData look a subscription up under
 * objLock and, on a miss, call UpdateDeviceBrowseUIData, which finds the subscription's single
 * package, parses the XML into a DeviceBrowseUIData and stores it. A failed load makes the getters
 * return an empty string or null and caches nothing, so the next call tries again.
 * ClearBrowseUICache and RefreshBrowseUICache drop or edit entries.
 */
using System;
using System.IO;
using System.Collections;
using System.Xml;
using OpenNETCF.Text;
using Melsatia.Store;

namespace Melsatia.WebServer
{
    public class DeviceBrowseUIData
    {
        public string url = string.Empty;
        public string displayUrl = string.Empty;
        public string siteName = string.Empty;
        public string linkLevel = string.Empty;
        public string tags = string.Empty;
    }

    public class BrowseUICache
    {
        private static BrowseUICache _self = null;
        private static object instanceLock = new Object();
        private object objLock;
        private Hashtable m_browseUIUrls = null;

        public static BrowseUICache Instance
        {
            get
            {
                // The null check and the creation both happen inside instanceLock, so concurrent
                // first calls still create a single instance.
                lock (instanceLock)
                {
                    if (_self == null)
                    {
                        _self = new BrowseUICache();
                    }
                }
                return _self;
            }
        }

        protected BrowseUICache()
        {
            objLock = new Object();
            m_browseUIUrls = new Hashtable();
        }

        public string GetBrowseUIUrl(string subscriptionId)
        {
            string url = string.Empty;
            
            if( subscriptionId == null || subscriptionId == string.Empty )
            {
                return url;
            }

            lock (objLock)
            {
                // On a miss the loader runs while objLock is held; its own lock on objLock
                // succeeds because a thread may re-enter a monitor it already owns.
                if (!m_browseUIUrls.Contains(subscriptionId))
                {
                    try
                    {
                        UpdateDeviceBrowseUIData(subscriptionId);
                    }
                    catch
                    {
                        // Any load failure, such as a wrong package count or malformed XML, yields
                        // an empty URL and nothing is stored.
                        return url;
                    }
                }
                // Reached only when the entry exists, either cached earlier or just stored by the
                // loader.
                url = (m_browseUIUrls[subscriptionId] as DeviceBrowseUIData).url;
            }
            return url;
        }

        private void UpdateDeviceBrowseUIData(string subscriptionId)
        {
            DeviceBrowseUIData data = new DeviceBrowseUIData();
            Package[] packages = DeviceStoreManager.Instance.GetPackagesBySubscription(subscriptionId);

            // Exactly one package must match; for example zero or two matches throw, and the
            // getters turn that into an empty result.
            if (packages.Length != 1)
            {
                throw new Exception("Wrong package count (" + packages.Length + ") for " + subscriptionId);
            }

            XmlDocument xmlDoc = null;
            
            try
            {
                xmlDoc = new XmlDocument();
                // With no resolver, external resources such as a DTD referenced by the file are
                // not fetched while loading.
                xmlDoc.XmlResolver = null;
                xmlDoc.Load(Path.Combine(packages[0].DataPath, "mysitesbrowseui.xml"));
                XmlElement xmlRoot = xmlDoc.DocumentElement;
                XmlNodeList children = xmlRoot.ChildNodes;
                // Counts every child node, not just elements, so comments or text nodes also count
                // toward the minimum of four.
                if( children.Count < 4 )
                    throw new Exception( "Malformed browseUI XML" );

                foreach (XmlNode node in children)
                {
                    XmlElement element = node as XmlElement;
                    if (element == null)
                        continue;
                    // Names are lowercased first, so matching ignores case; a repeated element
                    // overwrites the earlier value, and unknown elements are ignored.
                    switch (element.Name.ToLower())
                    {
                        case "sitename":
                            data.siteName = element.InnerText;
                            break;
                        // The url element fills displayUrl, while cachedurl below fills url, the
                        // value GetBrowseUIUrl returns.
                        case "url":
                            data.displayUrl = element.InnerText;
                            break;
                        case "linklevel":
                            data.linkLevel = element.InnerText;
                            break;
                        case "cachedurl":
                            data.url = element.InnerText;
                            break;
                        case "tags":
                            data.tags = element.InnerText;
                            break;
                    }
                }
            }
            finally
            {
                xmlDoc = null;
            }

            lock (objLock)
            {
                m_browseUIUrls[subscriptionId] = data;
            }
        }

        public DeviceBrowseUIData GetBrowseUIData(string subscriptionId)
        {
            if (subscriptionId == null || subscriptionId == string.Empty)
            {
                return null;
            }

            DeviceBrowseUIData data;
            lock (objLock)
            {
                if (!m_browseUIUrls.Contains(subscriptionId))
                {
                    try
                    {
                        UpdateDeviceBrowseUIData(subscriptionId);
                    }
                    catch
                    {
                        return null;
                    }
                }
                // The cached object itself is returned, so later RefreshBrowseUICache changes to
                // its url are visible through this reference.
                data = m_browseUIUrls[subscriptionId] as DeviceBrowseUIData;
            }
            return data;
        }

        public void ClearBrowseUICache(Package package)
        {
            try
            {
                lock (objLock)
                {
                    // A null package empties the whole cache; a package with no subscription
                    // changes nothing.
                    if (package == null)
                    {
                        m_browseUIUrls.Clear();
                        return;
                    }
                    if (package.PackageSubscription == null || package.PackageSubscription == string.Empty)
                    {
                        return;
                    }
                    if (m_browseUIUrls.Contains(package.PackageSubscription))
                    {
                        m_browseUIUrls.Remove(package.PackageSubscription);
                    }
                }
            }
            catch { }
        }

        // Replaces the cached Browse UI URL on the fly
        public void RefreshBrowseUICache(string subscriptionId, string newUrl)
        {
            try
            {
                if (subscriptionId == null || subscriptionId == string.Empty)
                {
                    return;
                }
                lock (objLock)
                {
                    // Only entries already cached are touched; an empty newUrl drops the entry so
                    // the next lookup reloads it from the XML.
                    if (!m_browseUIUrls.Contains(subscriptionId))
                    {
                        return;
                    }
                    if (newUrl == null || newUrl == string.Empty)
                    {
                        m_browseUIUrls.Remove(subscriptionId);
                    }
                    else
                    {
                        DeviceBrowseUIData data = m_browseUIUrls[subscriptionId] as DeviceBrowseUIData;
                        if (data != null)
                            data.url = newUrl;
                    }
                }
            }
            catch { }
        }
    }
}
