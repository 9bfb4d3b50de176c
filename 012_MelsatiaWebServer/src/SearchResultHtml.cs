/*
 * Holds the search results template in the static strHtml, loaded by ReadFile, with markers for
 * results, pagination text, previous and next links and a title.
 */
using Melsatia.Settings;
using Melsatia.Utilities;

namespace Melsatia.WebServer
{
    public class SearchResultHtml
    {
        /// <summary>
        /// Each call replaces strHtml for all users of the class.
        /// </summary>
        public static void ReadFile(string strPath)
        {
            strHtml = DeviceUITemplateHelper.ReadFile(strPath);
        }

        public static string strHtml = "";
        public static string ReplaceResultString = "<!-- REPLACEMEWITHSEARCHRESULTS -->";
        public static string ReplacePaginationText = "<!-- REPLACEMEWITHPAGINATIONTEXT -->";
        public static string ReplacePrevString = "<!-- REPLACEMEWITHPREVLINK -->";
        public static string ReplaceNextString = "<!-- REPLACEMEWITHNEXTLINK -->";
        public static string ReplaceHeaderTitle = "<!-- REPLACEMEWITHTITLE -->";
    }
}
