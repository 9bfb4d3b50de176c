/*
 * Handles My Sites requests. An edit query returns an XML description of one stored site, while
 * resourceType html renders the c_drive_my_sites.html template through the base reader.
 * SendResponse always writes _pageBytes with a 200 status and the XML content type, whichever path
 * Process took.
 */
using System;
using System.Collections;//For ArrayList
using System.Text;

using Melsatia;
using Melsatia.Globalization;
using Melsatia.Utilities;
using Melsatia.Subscriptions;
using Melsatia.Store;
using Melsatia.MySites;
using Melsatia.NVTemplate;


namespace Melsatia.WebServer.Requests.Handler 
{
	/// <summary>
	/// Wraps getting favorites to be able to save a page there.
	/// </summary>
	public class MySitesRH : HtmlTemplateReader
	{
		#region Members

		protected Resource rm = Resource.Instance.GetResource();
		private string resourceType = string.Empty;

		#endregion

		#region Constructors

		public MySitesRH()
		{
		
		}

		#endregion

		#region Overrides

		public override bool Process(QueryString qs, HttpHeaders hh, string url, string path, string requestType)
		{
			_requestType = requestType.ToLower();
            // Cleared first so that a request matching neither branch does not carry bytes over
            // from an earlier request.
            _pageBytes = null;

            string editSubID = qs["edit"];
            
            // An edit parameter takes priority and skips the resourceType check.
            if (editSubID != null)
            {
                _pageBytes = GetFavInfo(editSubID);
                return true;
            }

			resourceType = qs["resourceType"];

			// Any resourceType other than html, including none, renders nothing but still returns
			// true.
			switch(resourceType)
			{
				case "html":
					
					page = "c_drive_my_sites.html";
					base.Process(qs, hh, url, path, _requestType);

					break;
			}
            return true;
		}
		
		public override bool SendResponse(Connection conn)
		{
			conn.WriteEntireResponseFromBytes(200, Connection.XMLCONTENTTYPE, _pageBytes, false);
			return true;
		}

		#endregion

		#region Private utilities

		private byte[] GetFavInfo(string subscriptionID)
		{
            Site site = StoreManager.Instance.GetSubscription(subscriptionID) as Site;
            string result;

            if (site == null)
            {
                // An unknown id, or a subscription that is not a Site, yields an empty XmlData
                // element.
                result = "<XmlData></XmlData>";
            }
            else
            {
				// Integer division rounds the size limit down to whole Utils.MB units before the
				// int cast.
				int maxSize = (int)(site.SiteSizeLimit/(long)Utils.MB);
            
                // Name, url and tags are URL-encoded before they are placed here. UpdateTime u is
                // packed as -1 when it is -1, as 120 + u/12 when u is a multiple of 12, and
                // otherwise as (u%12)*10 + u/12. For example, 25 gives 1*10 + 2 = 12, and 24 gives
                // 120 + 2 = 122.
                const string xmlData = @"<XmlData>
	<Favorite>
		<SiteName><![CDATA[{0}]]></SiteName>
		<SiteURL>{1}</SiteURL>
		<SiteLinkLevel>{2}</SiteLinkLevel>
		<ImageCopyFlag>{3}</ImageCopyFlag>
		<DomainFilterFlag>{4}</DomainFilterFlag>
		<FileTypes>{5}</FileTypes>
		<MaxSize>{6}</MaxSize>
		<MaxPages>{7}</MaxPages>
		<FileSize>{8}</FileSize>
		<UpdateTime>{9}</UpdateTime>
		<TAG><![CDATA[{10}]]></TAG>
	</Favorite>
</XmlData>";
                
                // get the site and generate string.
                result = String.Format(xmlData, 
                    UrlUtility.Encode(site.Name),
                    UrlUtility.Encode(site.DisplayUrl),
                    site.SiteLinkLevel, 
                    site.ImageCopyFlag.ToString(), 
                    site.SiteFilterType == FILTER_TYPE.EXACT_DOMAIN ? "1" : "0",
                    site.FileTypes,
                    maxSize.ToString(),
                    site.SitePageLimit.ToString(),
                    site.FileSize,
                    site.UpdateTime == -1 ? -1 : site.UpdateTime % 12 == 0 ? 120 + site.UpdateTime / 12 : site.UpdateTime % 12 * 10 + site.UpdateTime / 12,
                    UrlUtility.Encode(site.Tags));
            }
            
            // Encoding.Default is the system's default code page, not UTF-8.
            return System.Text.Encoding.Default.GetBytes(result);
        }
		#endregion
	}
}
