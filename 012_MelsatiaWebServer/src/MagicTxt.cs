/*
 * Holds fixed strings shared by the web server: XML tag and attribute names for editor-pick and
 * channel data, the two editor-pick order values, and pieces used to build file names.
 */
using System;
using Melsatia.Settings;

namespace Melsatia.WebServer
{
	public class MagicTxt
	{
		public MagicTxt()
		{
		}
		public static String EPTxt="txtEditorPick";
		public static String epmsgTag="EPMSG";
		public static String chTag="CHANNEL";
		public static String chNameAttr="NAME";
		public static String subChTag="SUBCHANNEL";
		public static String subChNameAttr="REGION";
		/// <summary>
		/// These hold the same values as subChTag and subChNameAttr, so a lookup by city names
		/// finds the same elements as a lookup by subchannel names.
		/// </summary>
		public static String cityTag="SUBCHANNEL";
		public static String cityNameAttr="REGION";
		public static String topicTag="TOPICS";
		public static String topicNodeTag="TITLE";
		public static String topicMainTag="SUBTOPIC";
		public static String topicTitleAttr="DISPLAY";
		public static String topicSearchAttr="SEARCH";

		public static String epOrderTag="EPORDER";
		public static String epOrderAttr="ORDER";
		public static String epRandStr="RANDOM";
		public static String epRankStr="RANKED";

		public static String EPFileTxt="_EditorPicks";
		public static String LastCityFileTxt="_lastcity";
		/// <summary>
		/// Prefix placed between the browse UI directory and the city name in the editor-pick file
		/// path built by SubscriptionBUI.getEPFile.
		/// </summary>
		public static String buiToken="####";
	}
}
