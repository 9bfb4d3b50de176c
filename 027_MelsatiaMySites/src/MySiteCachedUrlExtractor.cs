using System;
using System.IO;
using System.Xml;
using log4net;
using Melsatia.Store;
using Melsatia.XMLStore;

namespace Melsatia.MySites
{
	/// <summary>
	/// Reads a site's local address (the CachedUrl that MySitesManager.CreateBrowseUI wrote into
	/// mysitesbrowseui.xml) from the newest package of the site's subscription.
	/// </summary>
	public class MySiteCachedUrlExtractor
	{
		private static readonly ILog LOG = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
		private const string BROWSE_UI_FILE = "mysitesbrowseui.xml";

		/// <summary>
		/// Empty when the subscription has no package or its package lists no such site.
		/// </summary>
		public static string GetCachedUrl(string subscriptionId)
		{
			try
			{
				Package newest = null;
				foreach (Package p in MetaDataStore.Instance.GetPackages(subscriptionId))
				{
					if (newest == null || p.CreationTime > newest.CreationTime)
						newest = p;
				}
				if (newest == null)
					return string.Empty;

				string file = Path.Combine(MetaDataStore.AppendPathToPackage(newest).DataPath, BROWSE_UI_FILE);
				if (!File.Exists(file))
					return string.Empty;

				// The file is a list of <Site> entries appended one by one, without a root element.
				XmlDocument doc = new XmlDocument();
				doc.LoadXml("<Sites>" + File.ReadAllText(file) + "</Sites>");
				foreach (XmlNode site in doc.DocumentElement.SelectNodes("Site"))
				{
					XmlNode id = site.SelectSingleNode("Id");
					XmlNode cachedUrl = site.SelectSingleNode("CachedUrl");
					if (id != null && cachedUrl != null && id.InnerText.Trim() == subscriptionId)
						return cachedUrl.InnerText.Trim();
				}
			}
			catch (Exception e)
			{
				LOG.Error("GetCachedUrl " + subscriptionId, e);
			}
			return string.Empty;
		}
	}
}
