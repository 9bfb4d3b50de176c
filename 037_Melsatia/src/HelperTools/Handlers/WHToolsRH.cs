/*
 * Serves the board's tools pages. Process records the request's query, headers, url and path, and
 * SendResponse later routes on that stored path. It either writes an HTML list of every tool's
 * display name or hands the whole handler to the CGI or static-file helper. Process must therefore
 * run before SendResponse, and Clear drops the stored values between requests.
 */
namespace Melsatia.HelperTools.Handlers
{
    using System;
    using System.Diagnostics;
    using Melsatia.Utilities;
    using Melsatia.WebServer;
    using Melsatia.WebServer.Requests.Handler;
    using Melsatia.HelperTools.Tool;

    public class WHToolsRH : IRequestHandler
    {
		public QueryString      query;
		public HttpHeaders      headers;
		public string           url;
		public string           path;

		private bool handle(Connection conn)
		{
			//first see if the path matches /tools alone
			//if it does then just dump the board tools
			//if it doesn't then it's either a static file or 
			//there to service a cgi request
			string uncappath = path.ToLower();
			// The path is lower-cased and split on '/', so "/Tools" gives ["", "tools"] (length 2)
			// and "/tool/x/cgi-bin/run" gives parts[3] == "cgi-bin"; a trailing slash such as
			// "/tools/" adds an empty part and matches no branch.
			string[] parts = uncappath.Split('/');

			if ((parts.Length == 2) && (parts[1] == "tools"))
			{
				return handle_index(conn);
			}
			else
			{
				// The cgi-bin test runs first because any such path would also satisfy the
				// static-file test below.
				if ((parts.Length > 3) && (parts[1] == "tool") && (parts[3] == "cgi-bin"))
				{
					return WHTCgiHandler.handle(this, conn);
				}
				else
				if ((parts.Length > 2) && (parts[1] == "tool"))
				{
					return WHTStaticHandler.handle(this, conn);
				}
			}
			return false;
		}

        //just dump a list of all the tools we have for this board
		private bool handle_index(Connection conn)
		{
			WHTCollection tools = WHTFactory.Instance.All;
			// An empty tool collection still answers 200, with an empty body; each name is
			// followed by a <br>, with no other markup.
			string html = "";
			foreach(string toolname in tools.Keys)
			{
				MelsatiaHelperTool thetool = (MelsatiaHelperTool)tools[toolname];
				html += thetool.display_name + "<br>";
			}

			conn.WriteEntireResponseFromString(200, Connection.HTMLCONTENTTYPE, html, false);
			return true;
		}
		
		public void Clear()
		{
			query = null;
			headers = null;
			url = null;
			path = null;
		}
		
		public bool Process(QueryString qs, HttpHeaders hh, string url, string path, string requestType)
        {
            this.query = qs;
            this.headers = hh;
            this.url = url;
            this.path = path;
            //it will be our thread to save off any variables
            //we need to process with since it will be servicing
            //cgi requests, etc... so if there are variables we
            //need to save them off before we connect to the http
            //server.
            return true;
        }
        
        public bool SendResponse(Connection conn)
        {
			return handle(conn);
        }
    }
}
