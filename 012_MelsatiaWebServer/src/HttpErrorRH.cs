/*
 * Builds an HTTP error page as bytes. GetErrorPage registers the error text as the addErrorDetails
 * parameter on an ErrorPageSP, loads the UTF-8 bytes of a fixed HTML template into it, and returns
 * what ProcessPage produces.
 */
using System;
using System.Text;

using Melsatia.WebServer.Requests;

namespace Melsatia.WebServer
{
    public class HttpErrorRH
    {
        #region http error page template
        /// <summary>
        /// The {1} - {2} text sits inside the melsatiascript element, which ErrorPageSP processes.
        /// Nothing here formats those placeholders.
        /// </summary>
        private const string _httpErrorFormat =
                        "<html> \n" +
                        "\t\t\t\t<head>\n" +
                        "\t\t\t\t\t<title>CalroNix Error</title>\n" +
                        "\t\t\t\t</head>\n" +
                        "\t\t\t\t<body bgcolor=\"white\">            \n" +
                        "\t\t\t\t<span><H1>Server Error in CalroNix Application.<hr width=\"100%\" size=\"1\" color=\"silver\" /></H1>\n" +
                        "\t\t\t\t<h2> <i>HTTP Error <melsatiascript name=\"addErrorDetails\">{1} - {2}</melsatiascript>.</i> </h2></span>\t\t\t\t\n" +
                        "\t\t\t\t<hr width=\"100%\" size=\"1\" color=\"silver\"/>\n" +
                        "\t\t\t\t<b>Version Information:</b>Melsatia WebServer v0.1\n" +
                        "\t\t\t\t</body>\n" +
                        "\t\t\t</html>\n" +
                        "\t\t";
        #endregion

        /// <summary>
        /// One ErrorPageSP serves every call on this instance, so each call adds its parameter to
        /// the same object.
        /// </summary>
        Melsatia.WebServer.Requests.ErrorPageSP _sp = new Melsatia.WebServer.Requests.ErrorPageSP();

        /// <summary>
        /// Create the Http Error Page Template with error code and description
        /// </summary>
        /// <param name="errorCode">Http Error code</param>
        /// <param name="errorDescription">Error description</param>
        public byte[] GetErrorPage(int errorCode, string errorDescription)
        {
            // With a description, the parameter reads as code and text joined by a hyphen, such as
            // "404-Not Found"; a null description leaves only the code, such as "404".
            if (errorDescription != null)
                _sp.AddParameter("addErrorDetails", errorCode + "-" + errorDescription);
            else
                _sp.AddParameter("addErrorDetails", errorCode.ToString());

            // The parameter is added before the template is loaded and processed.
            _sp.LoadPage(Encoding.UTF8.GetBytes(_httpErrorFormat));

            return _sp.ProcessPage();
        }
    }
}
