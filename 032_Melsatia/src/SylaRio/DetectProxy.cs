using System;
using System.Net;
using System.IO;
using Melsatia.Settings;
using Melsatia.XMLStore;

namespace SylaRio
{
	public class DetectProxy
	{

		public static bool ProxyFailed()
		{
			return ProxyFailed(new Uri("http://www.google.com"));
		}

		/// <summary>
		/// True only when a proxy is configured and a request to the URL's scheme and authority,
		/// through that proxy, raises a WebException; other exceptions propagate.
		/// </summary>
		public static bool ProxyFailed(Uri url)
		{

			//If the user did not actually set a proxy setting then there is no need to check
			if(MetaDataStore.Instance.GetMelsatiaAppSettings().ProxyHost.Trim() == "" ) return false;

			try
			{	
				WebRequest request = WebRequest.Create(url.Scheme + "://" + url.Authority);

				request.Proxy = MelsatiaAppSettings.Instance.Proxy;

				request.GetResponse();
			}			
			catch(WebException)
			{				
				return true;
			}
			
			return false;
		}
	} //end class
}//end namespace
