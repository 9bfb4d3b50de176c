/*
 * Produces an HTTP error page as bytes: the error code and optional description are stored as a
 * named parameter on a page processor, which then fills the matching tag in a fixed HTML template.
 */
using System;
using System.Net.Sockets;
using System.Resources;
using Melsatia.Utilities;
using Melsatia.Core;
using Melsatia.Store;
using Melsatia.Globalization;
using Melsatia.Update;
using Melsatia.WebServer;
using log4net;
namespace Melsatia.WebServer
{
	/// <summary>
	/// Builds HTTP error pages.
	/// </summary>
	public class HttpErrorRH
	{
		
		private const string _httpErrorFormat = 
		@"<html> 
				<head>
					<title>CalroNix Error</title>
				</head>
				<body bgcolor=""white"">            
				<span><H1>Server Error in CalroNix Application.<hr width=""100%"" size=""1"" color=""silver"" /></H1>
				<h2> <i>HTTP Error <melsatiascript name=""addErrorDetails"">{1} - {2}</melsatiascript>.</i> </h2></span>				
				<hr width=""100%"" size=""1"" color=""silver""/>
				<b>Version Information:</b>Melsatia WebServer v0.1
				</body>
			</html>
		";


		private Melsatia.WebServer.Requests.ErrorPageSP _sp =
			new Melsatia.WebServer.Requests.ErrorPageSP();


		public HttpErrorRH()
		{
		}

		public byte[] GetErrorPage(int errorCode, string errorDescription)
		{
			// With a description the tag text becomes, for example, "404-Not Found"; otherwise it
			// is just "404".
			if(errorDescription != null)
			{
				_sp.AddParameter("addErrorDetails", errorCode + "-" + errorDescription);
			}
			else
			{
				_sp.AddParameter("addErrorDetails", errorCode.ToString());
			}

			// The template's {1} and {2} are never filled by string.Format; only the
			// melsatiascript tag content is replaced by the processor.
			_sp.LoadPage(System.Text.Encoding.UTF8.GetBytes(_httpErrorFormat));
			// Processing follows LoadPage, so it renders this template with the parameter added
			// above.
			byte[] page = _sp.ProcessPage();

			return page;
		}

	}	
}
