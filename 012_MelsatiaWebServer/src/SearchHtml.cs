/*
 * Keeps the search page template in the static strHtml, loaded through ReadFile, with markers for
 * search options and a search message.
 */
using Melsatia.Settings;
using Melsatia.Utilities;
using Melsatia.Globalization;

namespace Melsatia.WebServer
{
    public class SearchHtml
    {
        public static void ReadFile(string strPath)
        {
            strHtml = DeviceUITemplateHelper.ReadFile(strPath);
        }

        public static string strHtml = "";
        public static string ReplaceSearchOptions = "<!-- REPLACEMEWITHSEARCHOPTIONS -->";
        public static string ReplaceSearchMessage = "<!-- REPLACEMEWITHSEARCHMESSAGE -->";

        /// <summary>
        /// Obtained once, when the class's static fields are first initialized.
        /// </summary>
        private static Resource rm = Resource.Instance.GetResource();
    }
}
