/*
 * Holds the main page template in the static strHtml, filled by ReadFile, with markers for pack
 * and site sections, their titles, and see-all links for packs, sites and tags.
 */
using Melsatia.Settings;
using Melsatia.Utilities;

namespace Melsatia.WebServer
{
    public class MainpageHtml
    {
        public static void ReadFile(string strPath)
        {
            strHtml = DeviceUITemplateHelper.ReadFile(strPath);
        }

        public static string strHtml = "";
        /// <summary>
        /// Same marker text as AllWebPacksHtml.packsContent, and sitesContent matches
        /// AllWebSitesHtml.sitesContent.
        /// </summary>
        public static string packsContent = "<!-- REPLACEMEWITHMYPACKS -->";
        public static string sitesContent = "<!-- REPLACEMEWITHMYSITES -->";
        public static string packsTitle = "<!-- REPLACEMEWITHPACKTITLE -->";
        public static string sitesTitle = "<!-- REPLACEMEWITHSITETITLE -->";
        public static string seeAllPacksLink = "<!-- REPLACEMEWITHSEEALLPACKS -->";
        public static string seeAllSitesLink = "<!-- REPLACEMEWITHSEEALLSITES -->";
        public static string seeAllTagsLink = "<!-- REPLACEMEWITHSEEALLTAGS -->";
    }
}
