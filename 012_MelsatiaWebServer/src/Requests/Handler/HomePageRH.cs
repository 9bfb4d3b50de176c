/*
 * Answers the home and demo request paths. Process only stores the query string and the
 * lower-cased request type, and always returns true. SendResponse then redirects /home to the main
 * page path under the token prefix, serves demo_mobile.html from the web root for /demo, and
 * returns false for any other type. Clear drops the stored values between requests.
 */
using System;
using System.IO;
using log4net;

using Melsatia.WebServer.Requests;
using Melsatia.Settings;
using Melsatia.WebServer;
using Melsatia.Utilities;


namespace Melsatia.WebServer.Requests.Handler
{
	public class HomePageRH : IRequestHandler
    {
        #region Constants
        private const string DEVICE_HOMEPAGE_TEMPLATE = "homepage_mobile.html";
        private const string HOME = "/home";
        private const string DEMO = "/demo";
        private const string MAINPAGE = "/mainpage";
        #endregion

        #region private vars
        private Melsatia.Utilities.QueryString _qs;

        private string _requestType;

        private readonly string MELSATIA_TOKEN = Utils.MELSATIA_TOKEN;
        //Globalization object
        Melsatia.Globalization.Resource rm = Melsatia.Globalization.Resource.Instance.GetResource();

        private static readonly ILog log = LogManager.GetLogger(typeof(HomePageRH));
        #endregion

        #region Constructor
        public HomePageRH(){}
        #endregion

        public void Clear()
        {
            _qs = null;
            _requestType = null;
        }

        #region IRequestHandler Members

        public bool Process(Melsatia.Utilities.QueryString qs, HttpHeaders hh, string url, string path, string requestType)
        {
            _qs = qs;
            // Lower-casing lets "/Home" or "/DEMO" match the constants in SendResponse.
            _requestType = requestType.ToLower();
            return true;
        }

        public bool SendResponse(Melsatia.WebServer.Connection conn)
        {
            switch (_requestType)
            {
                case HOME:
                    //redirect to mainpage
                    conn.WriteRedirect(MELSATIA_TOKEN + MAINPAGE);
                    return true;
                case DEMO:
                    // The demo file is looked up under the configured web root.
                    string filePath = Path.Combine(MelsatiaSettings.Instance.WebRoot, "demo_mobile.html");
                    conn.WriteEntireResponseFromFile(filePath, false);
                    return true;
            }
            // Any other stored type falls through here without writing a response.
            return false;
        }


        #endregion
    }
}
