/*
 * Stores a sites page template, read by ReadFile through DeviceUITemplateHelper, in the shared
 * static strHtml, with markers for content, title, pagination and two links.
 */
using Melsatia.Settings;
using Melsatia.Utilities;

namespace Melsatia.WebServer
{
    public class AllWebSitesHtml
    {
        public static void ReadFile(string strPath)
        {
            strHtml = DeviceUITemplateHelper.ReadFile(strPath);
        }

        public static string strHtml = "";
        public static string sitesContent = "<!-- REPLACEMEWITHMYSITES -->";
        public static string sitesTitle = "<!-- REPLACEMEWITHTITLE -->";
        public static string ReplacePaginationText = "<!-- REPLACEMEWITHPAGINATIONTEXT -->";
        /// <summary>
        /// Same marker text as seeAllTagsLink in MainpageHtml.
        /// </summary>
        public static string seeAllTagsLink = "<!-- REPLACEMEWITHSEEALLTAGS -->";
        public static string showWebsitesLink = "<!-- REPLACEMEWITHSHOWWEBSITESLINK -->";
    }
}
