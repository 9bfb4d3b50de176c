/*
 * Declares a UIHandler whose GetUIData ignores its query string and path and always returns null,
 * so it produces no search result or HTML for any request.
 */
using System.Text;
using Melsatia.Utilities;
using Melsatia.Store;
using Melsatia.Log;
using Melsatia.Settings;
using Melsatia.Globalization;
using Melsatia.Web;

namespace Melsatia.WebServer
{
	public class MySitesUIHandler : UIHandler
	{

		#region --UIData-----------------------------------------
		/// <summary>
		/// UI handler based on the request path
		/// </summary>
		/// <returns>
		/// the html as a StringBuilder and the content type of the result
		/// </returns>
        
		public SearchResult GetUIData(QueryString qs, string path)
		{
			return null;
		}
		#endregion
	}
}
