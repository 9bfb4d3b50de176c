using System.Text.RegularExpressions;

namespace Melsatia.Utilities
{
    /// <summary>
    /// Static helpers that convert text between plain, XML-escaped and highlighted forms for search
    /// result display.
    /// </summary>
    public class NVUtils
    {
        /**
         * Prepare text for XML embedding.
        */
        public static string EscapeNVText(string st)
        {
            // keep in mind the HTML EscapeString does not protect single quotes
            // escape the ampersand (unless already escaped)
            st = Regex.Replace(st, "&(?!(lt;|gt;|quot;|amp;))", "&amp;");
            // and convert <> " to character encodings
            st = Regex.Replace(st, "<", "&lt;");
            // Ampersands must be handled before this point, otherwise the "&" in the new "&lt;"
            // and "&gt;" would be escaped again.
            st = Regex.Replace(st, ">", "&gt;");
            st = Regex.Replace(st, "\"", "&quot;");
            return st;
        }

        /// <summary>
        /// For result footer display, remove search term highlighting (preserve text)
        /// </summary>
        /// <param name="st">input String</param>
        /// <returns></returns>
        public static string RemoveSearchTermHighlight(string st)
        {
            // The escaped and raw forms are both stripped because text may reach here before or
            // after UnescapeSearchTermHighlight has run. The lazy (.*?) closes each span at its
            // first "</span>", so nested spans inside a highlight are not supported.
            string regexp = "(&lt;span class=&quot;search_term_highlight&quot;&gt;)(.*?)(&lt;/span&gt;)";
            string replacement = "$2";
            st = Regex.Replace(st, regexp, replacement);

            regexp = "(<span class=\"search_term_highlight\">)(.*?)(</span>)";
            replacement = "$2";
            st = Regex.Replace(st, regexp, replacement);

            // The CJK highlight class is handled separately, with the same pattern as the plain
            // highlight.
            regexp = "(&lt;span class=&quot;cjk_search_term_highlight&quot;&gt;)(.*?)(&lt;/span&gt;)";
            replacement = "$2";
            st = Regex.Replace(st, regexp, replacement);

            regexp = "(<span class=\"cjk_search_term_highlight\">)(.*?)(</span>)";
            replacement = "$2";
            st = Regex.Replace(st, regexp, replacement);
            return st;
        }

        /// <summary>
        /// Un-escape hit highlighting into spans (escaped for XML embedding) ...
        /// .... (&lt;span class=&quot;search_term_highlight&quot;&gt;) ... (&lt;/span&gt;)
        /// </summary>
        public static string UnescapeSearchTermHighlight(string st)
        {
            // Only the highlight spans are restored to markup; all other escaped text stays
            // escaped. Example: "a &lt;span
            // class=&quot;search_term_highlight&quot;&gt;b&lt;/span&gt;" becomes "a <span
            // class=\"search_term_highlight\">b</span>".
            string regexp = "(&lt;span class=&quot;search_term_highlight&quot;&gt;)(.*?)(&lt;/span&gt;)";
            string replacement = "<span class=\"search_term_highlight\">$2</span>";
            st = Regex.Replace(st, regexp, replacement);

            regexp = "(&lt;span class=&quot;cjk_search_term_highlight&quot;&gt;)(.*?)(&lt;/span&gt;)";
            replacement = "<span class=\"cjk_search_term_highlight\">$2</span>";
            st = Regex.Replace(st, regexp, replacement);
            return st;
        }


        /**
          * Create abbreviated HTML or XML text
          */
        public static string GetAbbreviatedText(string st, int truncationLimit)
        {
            string s = st;
            // Create abbreviated HTML or XML text
            if (st != null && (st.Length > truncationLimit + 3))
            {
                // The full text is placed in the title attribute without escaping, so callers must
                // pass text that is already escaped for attributes.
                s = "<abbr title=\"" + st + "\">" + Utils.TruncateString(st, truncationLimit) + "</abbr>";
            }
            return s;
        }

        /**
        * Create an anchored link with the given parameters
        * 
        * @param url the url destination
        * @return the url wrapped in a <a href> element
        */
        public static string MakeHyperlink(string url, string displayString)
        {
            // Neither the url nor the display string is escaped here.
            return "<a href = \"" + url + "\" > " + displayString + "</a>";
        }
    }
}
