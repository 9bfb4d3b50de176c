/*
 * Holds shared string values: tag and attribute names, the two order words, two file name suffixes
 * and a token. All are public static fields that any code can read.
 */
namespace Melsatia.WebServer
{
    public class MagicTxt
    {
        public static string EPTxt = "txtEditorPick";
        public static string epmsgTag = "EPMSG";
        public static string chTag = "CHANNEL";

        public static string chNameAttr = "NAME";
        public static string subChTag = "SUBCHANNEL";
        public static string subChNameAttr = "REGION";

        /// <summary>
        /// These hold the same values as subChTag and subChNameAttr, so code using either pair
        /// matches the same tag and attribute.
        /// </summary>
        public static string cityTag = "SUBCHANNEL";
        public static string cityNameAttr = "REGION";

        public static string topicTag = "TOPICS";
        public static string topicNodeTag = "TITLE";
        public static string topicMainTag = "SUBTOPIC";

        public static string topicTitleAttr = "DISPLAY";
        public static string topicSearchAttr = "SEARCH";
        
        public static string epOrderTag = "EPORDER";
        public static string epOrderAttr = "ORDER";
        /// <summary>
        /// The order value is compared against these two words.
        /// </summary>
        public static string epRandStr = "RANDOM";
        public static string epRankStr = "RANKED";

        public static string EPFileTxt = "_EditorPicks";
        public static string LastCityFileTxt = "_lastcity";

        public static string buiToken = "####";

    }
}
