/*
 * Static HTML fragments for a page with a places drop-down inside a form, a topics list, an
 * editor's picks block and search-option radio buttons, plus marker comments and one shared page
 * text that ReadFile fills from a UTF-8 file. The fragments only form valid markup when joined in
 * sequence, because the city pieces open a div, span and form that befTopicList closes.
 */
using System.IO;
using System.Text;
using System.Resources;
using Melsatia.Globalization;


namespace Melsatia.WebServer
{
	public class EditorPickHtml
	{
		private static Resource rm = Resource.Instance.GetResource();

		public static void ReadFile(string strPath)
		{
			FileStream fs = new FileStream(strPath, System.IO.FileMode.Open,System.IO.FileAccess.Read, System.IO.FileShare.Read);
			BinaryReader r = new BinaryReader(fs);
			byte[] b = new byte[fs.Length];
			b=r.ReadBytes((int)fs.Length);
			int nByteCount = (int)fs.Length;
			// The whole file is decoded in one call, and a leading UTF-8 byte order mark stays in
			// strHtml as a U+FEFF character.
			strHtml = System.Text.Encoding.UTF8.GetString(b,0,nByteCount);
			b = null;
			fs.Close() ;
		}


        /// <summary>
        /// Must stay above divCityList because static fields initialize in textual order; a token
        /// still null there would be concatenated as an empty string into the form action.
        /// </summary>
        public static string MELSATIA_TOKEN = WebServer.MELSATIA_TOKEN;
        public static string ReplaceEditorPick = "<!-- AAABBBCCCEditorPickXXXYYYZZZ -->";

        public static string CityPopulate = "<!--A"+"AABBCcitypopulateCBBA"+"AA-->";
        public static string TopicPopulate = "<!--A"+"AABBCtopicpopulateCBBA"+"AA-->";
		public static string SelectStr="SELECTED=\"true\">";
		public static string strHtml = "";

		/// <summary>
		/// Ends inside an open hidden input tag; befCityList supplies its empty value attribute,
		/// closes the tag and opens the select, so the two must be joined with nothing in between.
		/// </summary>
		public static string divCityList = "<div id=\"topics_bar\"><br/><span id=\"topic_select\"> Places </span>"+
			"\r\n\t\t\t\t\t\t\t\t\t\t\t<span id=\"city_select_box\">" +
			"\r\n\t\t\t\t\t\t\t\t\t\t\t<form action=\"" +MELSATIA_TOKEN+"/search\" " +
			"method=\"get\" name=\"frmEP\" id=\"frmEP\">" +
			"\r\n\t\t\t\t\t\t\t\t\t\t\t<input name=\"txtEditorPick\" id=\"txtEditorPick\" type=\"hidden\"";
		public static string befCityList = "value=\"\"/>\t<select "+
			"name=\"city_select_form_list\" id=\"city_select_form_list_box\" " +
			"onchange=\"javascript:searchEditorPick()\">";
		public static string aftCityList = "   </select>";
		public static string befTopicList = "            </form>" +
		                                    "\r\n\t\t\t\t\t\t</span>" +
			                                "\r\n\t\t\t</div>"+
			                                "\r\n\t\t\t<ul id=\"topics_list\">";
		public static string aftTopicList = "</ul>";
		public static string begEditorPick = "     <div id=\"editors_picks\">"+
			                                 "\r\n\t\t\t\t<div class=\"editors_picks_header\">";
		public static string aftEditorPick = "    </div>";

		public static string befTopResults = "     <div id=\"editors_picks\">"+
			"\r\n\t\t\t\t<div class=\"editors_picks_header\">"+
			"\r\n\t\t\t\t\tResults for ";
        /// <summary>
        /// Items 0 and 2 are radio inputs left unclosed so attributes can be added before items 1
        /// and 3, which supply the closing bracket. The All label is looked up once, in the culture
        /// current when the class initializes.
        /// </summary>
        public static string [] searchOptionString ={"<input type=\"radio\" name=\"searchoption\" value=\"NULL\" id=\"all\" style=\"vertical-align:middle\"",
														"><label for=\"all\" class=\"searchoptionText\">"+
                                                        rm.GetString("AllHeader",Globalization.Resource.Instance.CurrentCulture)+ "</label>",
														"<input type=\"radio\" name=\"searchoption\" id=\"notall\" style=\"vertical-align:middle\"",
														"><label for=\"notall\" class=\"searchoptionText\">",
														"</label>"};
		public static string searchOptionReplaceString = "<!-- CCCCBBBAAsearchOptionsAABBBCCCC -->";						

		// now strings for current position and if you went to the search page from the
		// user specified map page
		public static string currentPositionStr = "<!--A" +"AABBCcurrentpositionCBBA" + "AA-->";
		public static string positionAtSearchStr = "<!--A" +"AABBCpositionatsearchCBBA" + "AA-->";
	}
}
