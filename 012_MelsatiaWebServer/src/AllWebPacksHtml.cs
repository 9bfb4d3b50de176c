/*
 * Holds a packs page template in the static strHtml plus its HTML comment markers; ReadFile
 * assigns strHtml only after DeviceUITemplateHelper returns, so a failed read leaves the earlier
 * text in place.
 */
using Melsatia.Settings;
using Melsatia.Utilities;

namespace Melsatia.WebServer
{
    public class AllWebPacksHtml
    {
        public static void ReadFile(string strPath)
        {
            strHtml = DeviceUITemplateHelper.ReadFile(strPath);
        }

        public static string strHtml = "";
        public static string packsContent = "<!-- REPLACEMEWITHMYPACKS -->";
        public static string packsTitle = "<!-- REPLACEMEWITHTITLE -->";
        public static string ReplacePaginationText = "<!-- REPLACEMEWITHPAGINATIONTEXT -->";
    }
}
