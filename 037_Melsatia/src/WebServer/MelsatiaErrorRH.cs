/*
 * Produces an HTML error page by merging a title, a description and a back-link breadcrumb into
 * the melsatiaerr.html template. If the template cannot be merged, it falls back to a bare page
 * that holds only the description.
 */
using System;
//internal libs
using Melsatia.Logging;
using Melsatia.Globalization;
using Melsatia.NVTemplate;

namespace Melsatia.WebServer
{
	/// <summary>
	/// Builds error pages.
	/// </summary>
	public class MelsatiaErrorRH
	{
		private Resource rm = Resource.Instance.GetResource();
		private const string FILENAME = "melsatiaerr.html";

		public MelsatiaErrorRH()
		{
		}

		public string GetErrorPage(int errorCode, string errorDescription)
		{
			// The title comes from the GenericError resource for the current culture.
			string errorPageTitle = rm.GetString("GenericError", Resource.Instance.CurrentCulture);
			string result = GetErrorPage(errorCode,errorPageTitle,errorDescription);
			return result;
		}

		public string GetErrorPage(int errorCode, string errorPageTitle, string errorDescription)
		{
			string returnString="<html> <body>"+errorDescription+"</body> </html>";
			try
			{
				INVTemplate nvt = new NVTemplateImpl(FILENAME); // XHTML 
				INVContextState nvCtx = NVTemplateMessagesContext.Instance;  
				nvCtx.Context.Put("NVErrorDescription",errorDescription);
				nvCtx.Context.Put("NVErrorTitle",errorPageTitle);
				nvCtx.Context.Put("ShowBreadCrumb",true);
				nvCtx.Context.Put("BreadCrumb",new NVContentHelper().GetBackLinkForBreadCrumb());
				if(nvt!=null)
				{				
					string content = nvt.MergeContextState(nvCtx); 
					if (content!=null)
						return content;					
				}
			}
			catch(Exception)
			{
			}
			// Reached when the template merge throws or returns null; errorDescription is inserted
			// into the markup as is.
			return returnString;
		}
	}
}
