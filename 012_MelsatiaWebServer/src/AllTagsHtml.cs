/*
 * Keeps one HTML template in the static strHtml, loaded by ReadFile through
 * DeviceUITemplateHelper, beside fixed HTML comment markers for tags content, title and pagination
 * text.
 */
using Melsatia.Settings;
using Melsatia.Utilities;

namespace Melsatia.WebServer
{
    public class AllTagsHtml
    {
        public static void ReadFile(string strPath)
        {
            strHtml = DeviceUITemplateHelper.ReadFile(strPath);
        }

        public static string strHtml = "";
        public static string tagsContent = "<!-- REPLACEMEWITHMYTAGS -->";
        public static string tagsTitle = "<!-- REPLACEMEWITHTITLE -->";
        public static string ReplacePaginationText = "<!-- REPLACEMEWITHPAGINATIONTEXT -->";
    }
}
