/*
 * Keeps a browse page template in the static strHtml, loaded by ReadFile, with its placeholder
 * markers.
 */
using Melsatia.Settings;
using Melsatia.Utilities;

namespace Melsatia.WebServer
{
    public class BrowseUIHtml
    {
        public static void ReadFile(string strPath)
        {
            strHtml = DeviceUITemplateHelper.ReadFile(strPath);
        }

        public static string strHtml = "";
        public static string ReplaceEditorPick = "<!-- REPLACEMEWITHEDITORPICKS -->";
        public static string TopicPopulate = "<!-- REPLACEMEWITHTOPICS -->";
        public static string ReplaceHeaderTitle = "<!-- REPLACEMEWITHTITLE -->";
        public static string ReplaceMoreLink = "<!-- REPLACEMEWITHMORE -->";
        /// <summary>
        /// Unlike the other markers, this one is a bare token with no HTML comment around it.
        /// </summary>
        public static string ReplaceSearcherID = "REPLACEMEWITHSEARCHERID";
        public static string ReplaceQuickQueriesTitle = "<!-- REPLACEMEWITHQUICKQUERIESTITLE -->";
    }
}
