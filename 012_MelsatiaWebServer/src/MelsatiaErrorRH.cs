/*
 * Builds an HTML error page by reading the mobile template from the configured web root and
 * replacing its marker comments with the given text.
 */
using System;
using System.IO;
using Melsatia.Settings;
namespace Melsatia.WebServer
{
    public class MelsatiaErrorRH
    {
        const string FILENAME = "melsatiaerr_mobile.html";
        const string ERRCODE = "<!-- ERROR_CODE -->";
        const string ERRDESC = "<!-- ERROR_DESCRIPTION -->";
        const string ERRTITLE = "<!-- ERROR_HEADING -->";


        public string GetErrorPage(int errorCode, string errorDescription)
        {
            // The web root is joined to the file name with no separator, so the file is found only
            // if WebRoot ends with one.
            StreamReader streamReader = new StreamReader(MelsatiaSettings.Instance.WebRoot + FILENAME);
            string page = streamReader.ReadToEnd();
            // Only the description marker is replaced here, so the heading marker stays in the
            // page.
            page = page.Replace(ERRDESC, errorDescription);
            return page;
        }
        public string GetErrorPage(int errorCode, string errorTitle, string errorDescription)
        {

            StreamReader streamReader = new StreamReader(MelsatiaSettings.Instance.WebRoot + FILENAME);
            string page = streamReader.ReadToEnd();
            page = page.Replace(ERRTITLE, errorTitle).Replace(ERRDESC, errorDescription);
            return page;
        }
    }
}
