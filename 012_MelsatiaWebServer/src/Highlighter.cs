/*
 * Wraps occurrences of search terms in HTML pages with spans styled by an injected term_0 class.
 * pageProcess and pageProcess2 walk the markup one character at a time, keep tags, scripts and
 * select, noscript or style content as they are, and pass runs of visible body text to highlight.
 * highlight runs highlightOne once per token. highlightOne finds case-insensitive matches, drops
 * those inside larger words through predBad and succBad, widens each match with highlightEnd and
 * writes placeholder markers, which highlight turns into span markup at the end. The style sheet
 * is written after an opening head tag, or before a body tag if no head tag came first.
 */
using System;
using System.Text;

namespace Melsatia.WebServer
{
    public class Highlighter
    {
        /// <summary>
        /// Only term_0 is defined because highlight builds every start marker with index 0, so all
        /// matches get the same colours.
        /// </summary>
        private const string STYLE_SHEET =
        @"<style>
.term_0
{
	color:black;background-color:#ffff66;
}
</style>";
        //------------------------------------------------------------------
        public Highlighter()
        { 
        }
        //------------------------------------------------------------------
        protected bool predBad(ref string text, int occur)
        //check predecessor
        {
            // A match is rejected when the character before it is a letter or digit; for example,
            // "cat" at index 3 of "bobcat" follows 'b'. The ref parameter is only read.
            return (occur > 0 && Char.IsLetterOrDigit(text[occur - 1]));
        }
        //------------------------------------------------------------------
        protected bool succBad(ref string text, int occur, string term)
        //check successor
        {
            // Digit-only terms are rejected only when a digit follows, so "12" fails in "123" but
            // passes in "12a". Other terms may be followed by one 's' that ends the word. For
            // "cat", "cats are" passes because a space follows the 's'. "catsup" fails because 'u'
            // follows the 's', and "cathode" fails on the 'h'. A match that ends the text always
            // passes.
            if (isNumber(term))
                return (occur + term.Length < text.Length && 
                Char.IsDigit(text[occur + term.Length]));
            else
                return (occur + term.Length < text.Length - 1) ? 
                    ((text.Substring(occur + term.Length, 1).ToLower() != "s" || 
                    Char.IsLetterOrDigit(text[occur + term.Length + 1])) && 
                    (Char.IsLetterOrDigit(text[occur + term.Length]))) : 
                    (occur + term.Length < text.Length)?
                    (text.Substring(occur + term.Length, 1).ToLower() != "s" &&
                    Char.IsLetterOrDigit(text[occur + term.Length])): false;
        }
        //------------------------------------------------------------------
        protected bool isNumber(string term)
        {
            // An empty term counts as a number because the loop has nothing to reject;
            // highlightOne returns before any boundary check for an empty term.
            for (int i = 0; i < term.Length; ++i)
                if (!Char.IsDigit(term[i])) return false;
            return true;
        }
        //------------------------------------------------------------------
        protected int highlightEnd(ref string text, int termEnd)
        //detect end highlightly
        {
            // termEnd is the index of the term's last character. The end moves one place only when
            // the next character is a letter or digit that is either the last in the text or
            // followed by a non-alphanumeric. That puts the plural 's' accepted by succBad inside
            // the span: for "cat" at 0 in "cats are", termEnd 2 becomes 3. Longer trailing runs
            // leave the end unchanged.
            int newEnd = termEnd;
            if (termEnd < text.Length - 1 && Char.IsLetterOrDigit(text[termEnd + 1]))
            {

                if (termEnd < text.Length - 2)
                {
                    if (!Char.IsLetterOrDigit(text[termEnd + 2])) newEnd = termEnd + 1;
                }
                else newEnd = termEnd + 1;
            }
            return newEnd;
        }
        //------------------------------------------------------------------
        protected string highlight(string[] tokens, ref string excerpt)
        //highlight the document
        {
            // The copy keeps the untouched excerpt because excerpt is reassigned for each token.
            // If any step throws, the catch returns this copy, so the caller gets text without
            // half-written markers.
            string backupExcerpt = new string(excerpt.ToCharArray());
            try
            {

                // Matches are wrapped in placeholder markers while tokens are still being
                // searched. Later tokens therefore search text that holds markers, never span tag
                // text. The markers are swapped for real markup after the loop.
                string endMark = "AAABBC/xxxxCBBAAA-";
                string startMark;
                int tokenIndex;
                string startMarkTerm;

                // Each token searches the output of the previous one, so boundary checks and the
                // CJK end-marker check see markers that earlier tokens inserted.
                for (tokenIndex = 0; tokenIndex < tokens.Length; tokenIndex++)
                {
                    // Convert.ToString(0) is "0", so after the replacements below this start
                    // marker becomes <span class="term_0">, matching the only class in
                    // STYLE_SHEET.
                    startMark = "-AAABBCxxxxCBBAAA" + Convert.ToString(0) + "\">";
                    excerpt = highlightOne(tokens[tokenIndex], ref excerpt, startMark, endMark);
                }
                startMarkTerm = "<span class=\"term_";
                // The start marker's fixed prefix is replaced first, leaving its "0\">" tail to
                // finish the opening tag; every end marker then becomes </span>.
                excerpt = excerpt.Replace("-AAABBCxxxxCBBAAA", startMarkTerm);
                excerpt = excerpt.Replace(endMark, "</span>");
            }
            catch
            { //just return immediately if anything is wrong
                return backupExcerpt;
            }
            return excerpt;
        }
        //------------------------------------------------------------------
        protected string highlightOne(string term, ref string excerpt, string startMark, string endMark)
        {
            // Nothing can match an empty term or a term longer than the excerpt, so the excerpt
            // comes back unchanged.
            if((term.Length == 0)||(excerpt.Length < term.Length)) //to have faster response
                return excerpt;

            // Searching a lower-cased copy makes matching case-insensitive. The indices found
            // there cut text from the original excerpt, so its case is kept.
            string lcExcerpt = excerpt.ToLower();
            StringBuilder ss = new StringBuilder((int)(excerpt.Length * 1.5));
            int termLen = term.Length;

            // prevEnd is the first excerpt index not yet copied into ss, nextStart is where the
            // next search begins, and end is the inclusive last index of the current span.
            int prevEnd = 0, end = 0, nextStart = 0;
            string cur, dst;

            // foreach occurrence of term
            for (int i = lcExcerpt.IndexOf(term.ToLower(), nextStart);
                     i != -1;
                     i = lcExcerpt.IndexOf(term.ToLower(), nextStart))
            {
                //for CJK term, no need to check word boundaries.
                if (!Melsatia.Utilities.Utils.isCJK(term))
                    if ((succBad(ref excerpt, i, term)) || //check successor of term
                        (predBad(ref excerpt, i)))        //check predecessor of term
                    {
                        // A rejected match is skipped whole and nothing is written; its text is
                        // copied later with the text before the next accepted match, or with the
                        // tail.
                        nextStart = i + termLen;
                        continue;
                    }
                // end may be one past the term's last character when highlightEnd takes in a
                // trailing letter or digit.
                end = highlightEnd(ref excerpt, i + termLen - 1);
                // Moving i back one place puts a leading space inside the span, or, for a CJK
                // term, a CJK punctuation mark. The punctuation case is skipped when the text
                // right before the match equals endMark.
                if (i > 0) //at least one character previous
                {
                    if (Char.IsWhiteSpace(excerpt[i - 1]) ||
                               (Melsatia.Utilities.Utils.isCJK(term) &&
                               Melsatia.Utilities.Utils.isCJKPunctations(excerpt[i - 1]) &&
                               !excerpt.Substring(Math.Max(0, i - endMark.Length), Math.Min(i, endMark.Length)).
                               Equals(endMark)))
                        --i;    // start at white space
                }
                // Worked example: excerpt "a cats b" with term "cat" gives i 2, moved to 1 by the
                // space, and end 5, so cur is " cats". ss gets "a" plus the wrapped " cats", and
                // nextStart and prevEnd both become 6.
                cur = excerpt.Substring(i, end - i + 1);
                dst = startMark + cur + endMark;
                ss = ss.Append(excerpt.Substring(prevEnd, i - prevEnd) + dst);
                nextStart = i + cur.Length;
                prevEnd = nextStart;
            }

            // Text after the last accepted match, including any rejected matches, is copied as is;
            // with no accepted match the whole excerpt is copied.
            if (prevEnd < excerpt.Length)
            {
                ss = ss.Append(excerpt.Substring(prevEnd, excerpt.Length - prevEnd));
            }
            string res = ss.ToString();

            return res;
        }
        //------------------------------------------------------------------
        public string pageProcess(string inHtml, string[] tokens, string packagename)
        //for a page being rendered,
        {
            // Text between tags collects in termBuffer and is flushed into sb when a tag or entity
            // begins. It is highlighted only in body content outside scripts and select, noscript
            // or style elements. Characters inside a tag are not buffered; when the tag closes,
            // its source from index to tagEnd is copied in one piece.
            bool inTag = false, inScript = false;

            // bodyFlag counts opening body tags not yet matched by closing ones and never drops
            // below zero; text is highlighted only while it is above zero.
            int bodyFlag = 0;

            // sortable marks a tag with a '/' before its name, that is, a closing tag. closingTag
            // is set by any '/' in the tag outside a quoted value, so it is also true for a
            // self-closing tag such as <br/>.
            bool inString = false, closingTag = false, sortable = false;
            bool styleFlag = false;
            // parenDepth and braceDepth count open parentheses and braces in script text, so a '<'
            // or '>' inside them is read as an operator rather than a tag boundary.
            int parenDepth = 0, braceDepth = 0;
            int index = -1, tagEnd = -1;
            // selectFlag counts open select, noscript and style elements; their content is never
            // highlighted.
            int selectFlag = 0;

            StringBuilder sb = new StringBuilder((int)(inHtml.Length * 1.2));
            char currentChar;
            // inHL is the index of the last source character known to be written to sb; after the
            // loop it decides which tail of inHtml still needs copying.
            int inHL = -1;
            StringBuilder termBuffer = new StringBuilder(2048);

            for (int i = 0; i < inHtml.Length; ++i)
            {
                currentChar = inHtml[i];

                switch (currentChar)
                {
                    case '<' :
                    // start of html tag
                    // output the text before '<'
                        if (inScript)
                        {
                            // Inside () or {} of a script, '<' is text. It goes to termBuffer
                            // unless a tag is open; then it is skipped, because the tag's source
                            // is copied whole at '>'.
                            if (parenDepth > 0 || braceDepth > 0) //within () or {} of a script
                            {
                                if (inTag) continue;
                                else
                                {
                                    termBuffer.Append(currentChar);
                                    continue;
                                }
                            }
                        }
                        // A '<' inside a quoted attribute value belongs to the tag and does not
                        // start a new one.
                        if (inString && inTag) continue;
                        if (termBuffer.Length > 0)
                        {
                            string dst = termBuffer.ToString();
                            // Each text run between tags is highlighted on its own, so a match
                            // never spans a tag.
                            if (inScript == false && bodyFlag > 0 && selectFlag == 0)
                                dst = highlight(tokens, ref dst);

                            //output the text inside termBuffer to sb
                            sb.Append(dst);

                            termBuffer.Length = 0;
                            inHL = i - 1;
                        }

                        //check for comment
                        //if begin with <!--, it is a comment
                            if ((i + 3 < inHtml.Length) && (inHtml.Substring(i + 1, 3) == "!--"))
                            { //we do not need to highlight inside comments
                                // The search for "-->" starts after the four characters of "<!--".
                                // Worked example: "<!--x-->" at i 10 gives startIdxEnd 15, so 8
                                // characters are copied and i becomes 17, the final '>', which the
                                // loop's ++i steps past.
                                int startIdxEnd = inHtml.IndexOf("-->", i + 4);
                                if (startIdxEnd != -1)
                                {
                                    //output the complete comment directly(without highlight some possible words inside)
                                    sb.Append(inHtml.Substring(i, startIdxEnd - i + 3));
                                    //skip the output '-->
                                    i = startIdxEnd + 3 - 1;
                                    inHL = i;
                                    continue;
                                }
                                else
                                {
                                    // With no closing "-->", the rest of the document is copied
                                    // unchanged, and setting i to the length ends the loop.
                                    sb.Append(inHtml.Substring(i));
                                    inHL = inHtml.Length - 1;
                                    //safe guard
                                    i = inHtml.Length;
                                    continue;
                                }
                            }

                        // A new tag starts: the quote and closing flags from the previous tag are
                        // cleared, and index records the '<' so the whole tag can be cut from
                        // inHtml at its '>'.
                        inTag = true;
                        inString = false;
                        closingTag = false;
                        sortable = false;

                        index = i;

                        continue;

                    case '>' :
                    // end of html tag
                        if (inScript)
                        {
                            if (parenDepth > 0 || braceDepth > 0) //within () or {} of a script
                            {

                                if (inTag) continue;
                                else
                                {
                                    termBuffer.Append(currentChar);
                                    continue;
                                }
                            }
                        }

                        if (inString && inTag) continue;
                        // A '>' outside any tag, as in "a > b", is plain text.
                        if (inTag == false)
                        {
                            termBuffer.Append(currentChar);
                            continue;
                        }

                    //not in a tag anymore
                        inTag = false;
                        inString = false;

                        // tagName holds the tag's raw source from '<' to '>', since the characters
                        // in between were skipped, not buffered.
                        tagEnd = i;

                        //extract the current tag
                        string tagName = inHtml.Substring(index, tagEnd - index + 1);
                        {
                            // get 1st character after <, and starting index of tag name >
                            int nameStartIdx = 0;
                            // The name starts at the first letter, and a '/' before it marks a
                            // closing tag. Example: for "</Body >" the name starts at 2, sortable
                            // becomes true and s is "body".
                            for (; nameStartIdx < tagName.Length; ++nameStartIdx)
                                if (Char.IsLetter(tagName[nameStartIdx])) break;

                            if ((tagName.Substring(0, nameStartIdx).IndexOf('/') != -1))
                                sortable = true;

                            int nameEndIdx = nameStartIdx;
                            //call char.isletJerordigit as few as possible to make this faster
                            for (; nameEndIdx < tagName.Length; ++nameEndIdx)
                                if (!Char.IsLetterOrDigit(tagName[nameEndIdx]))
                                    break;

                            string s = tagName.Substring(nameStartIdx, nameEndIdx - nameStartIdx).ToLower();


                            // The script state flips only when the tag fits it: an opening script
                            // tag while outside a script, or a script tag containing '/' while
                            // inside one.
                            if (s == "script")  // we're now either at the beginning or at the end of a script tag
                            {
                                if ((inScript == true) && (closingTag == true))
                                    inScript = false; //end of a script
                                else if ((inScript == false) && (closingTag == false))
                                    inScript = true; //start of a script
                            }

                            else if (s == "body")
                            {
                                // Closing body tags lower the count only while it is positive.
                                if (!sortable) ++bodyFlag;
                                else
                                {
                                    if (bodyFlag > 0) bodyFlag--;
                                }
                                // The style sheet goes into sb before the body tag itself, and
                                // only when no head tag has already carried it.
                                if (styleFlag == false)//style sheet not written yet
                                {
                                    //output the style sheet to sb
                                    sb = sb.Append(STYLE_SHEET);
                                    styleFlag = true;
                                }
                            }

                            else if (s == "head")
                            {
                                if (closingTag == false)
                                {
                                    // The style sheet is added right after the opening head tag's
                                    // text, so it is written inside the head.
                                    tagName = tagName + STYLE_SHEET;
                                    styleFlag = true;
                                }
                            }
                            else if ((s == "select") || (s == "noscript") || (s == "style"))
                            {
                                // Opening tags raise the count. A tag lowers it only when its '/'
                                // comes before the name, so a self-closing form such as <select/>
                                // changes nothing.
                                if (closingTag == false)
                                {
                                    ++selectFlag;
                                }
                                else
                                    if (sortable)
                                    {
                                        --selectFlag;
                                    }
                            }
                        }
                        {
                        //output the incoming tag
                            sb.Append(tagName);
                            inHL = i;
                        }

                        continue;

                    case '/' :
                    //support '</' existence
                        if (inTag == false) // '/' is outside a tag
                        {
                            // Outside a tag, '/' is plain text.
                            termBuffer.Append(currentChar);
                            continue;
                        }
                        // A '/' inside a quoted value, as in a URL, does not make the tag a
                        // closing tag.
                        if (inString == true) continue;
                        closingTag = true;
                        continue;

                    case '{' :
                        // Braces and parentheses inside a tag are skipped because the tag's source
                        // is copied whole. Outside tags they are text, and only inside scripts do
                        // they change the depth counts.
                        if (inTag == true) continue; // '{' is inside a tag
                        termBuffer.Append(currentChar);
                        if (inScript == false) continue;
                        ++braceDepth;
                        continue;

                    case '}' :
                        if (inTag == true) continue; // '}' is inside a tag
                        termBuffer.Append(currentChar);
                        if (inScript == false) continue;
                        --braceDepth;
                        continue;

                    case '(' :
                        if (inTag == true) continue; // '(' is inside a tag
                        termBuffer.Append(currentChar);
                        if (inScript == false) continue;
                        ++parenDepth;
                        continue;

                    case ')' :
                        if (inTag == true) continue; // ')' is inside a tag
                        termBuffer.Append(currentChar);
                        if (inScript == false) continue;
                        --parenDepth;
                        continue;

                    case '&':
                        if (inTag == false)
                        {
                            // Entities such as &amp; or &#160; are copied unhighlighted, so a term
                            // never splits one. end starts at i+2, which skips the letter or '#'
                            // already checked.
                            if (i + 1 < inHtml.Length &&
                                (char.IsLetter(inHtml[i + 1]) ||
                                (inHtml[i + 1] == '#' && i + 2 < inHtml.Length && (Char.IsDigit(inHtml[i + 2]) == true))))
                            {
                                // Buffered text is flushed and highlighted before the entity, so
                                // the entity's letters never become part of a match.
                                if (termBuffer.Length > 0)
                                {
                                    string dst = termBuffer.ToString();
                                    if (inScript == false && bodyFlag > 0 && selectFlag == 0)
                                        dst = highlight(tokens, ref dst);
                                    sb.Append(dst);
                                    termBuffer.Length = 0;
                                }
                                int end = i + 2;
                                while (end < inHtml.Length && Char.IsLetterOrDigit(inHtml[end]) == true)
                                    ++end;

                                sb.Append(inHtml.Substring(i, end - i));
                                // Example: "&amp;" at i 5 ends its scan at the ';' at index 9, so
                                // "&amp" is copied and i becomes 8; the ';' is then read as
                                // ordinary text.
                                i = end - 1;
                                inHL = end - 1;
                                continue;
                            }
                            termBuffer.Append(currentChar);
                            continue;
                        }
                        // Inside a tag, '&' is skipped like any other tag character.
                        continue;

                    case '\"' :
                    //we don't care the content inside a string if it is inside a tag
                        if (inTag == true)
                        {
                            // Inside a tag, a double quote toggles inString unless a backslash
                            // precedes it. i - 1 is valid here because an open tag means a '<'
                            // came earlier.
                            if (inHtml[i - 1] != '\\')
                                inString = (inString == true) ? false : true;
                            continue;
                        }

                        termBuffer.Append(currentChar);
                        continue;

                    //default branches
                    default:
                        // Characters inside a tag are skipped here because the whole tag is copied
                        // from inHtml when it closes.
                        if (inTag == false) termBuffer.Append(currentChar);
                        continue;
                }//switch
            }//no more tokens

            // Text still buffered at the end is appended without highlighting. With an empty
            // buffer, the source from inHL + 1 onward is copied, which covers an unclosed tag: for
            // "abc<b", inHL is 2 after the flush, so "<b" is appended.
            if (inHL < (int)(inHtml.Length - 1))
            {
                if (termBuffer.Length > 0)
                    sb.Append(termBuffer.ToString());
                else
                    sb.Append(inHtml.Substring(inHL + 1, inHtml.Length - inHL - 1));
            }
            return sb.ToString();
        }
        //------------------------------------------------------------------
        public string pageProcess2(string inHtml, string[] tokens, string packagename)
        //for a page being rendered,
        {
            // Works like pageProcess, but every character, tag text included, passes through
            // termBuffer, so a tag is the buffered text from '<' to '>'. It tracks single as well
            // as double quotes and counts parentheses and braces inside tags as well as scripts.
            // It also treats a '<' followed by anything other than a letter or '/' as text.
            bool inTag = false, inScript = false;

            int bodyFlag = 0;

            bool inSingleQuote = false, inDoubleQuote = false, inQuote = false;
            bool closingTag = false, sortable = false;
            bool styleFlag = false;
            int parenDepth = 0, braceDepth = 0, selectFlag = 0;

            StringBuilder sb = new StringBuilder((int)(inHtml.Length * 1.2));
            char currentChar;

            int inHL = -1;

            StringBuilder termBuffer = new StringBuilder(2048);
            for (int i = 0; i < inHtml.Length; ++i)
            {
                currentChar = inHtml[i];
                // inQuote is rebuilt at each character from the two quote flags, which are the
                // values that carry over between characters.
                inQuote = (inSingleQuote == true) ? true : inDoubleQuote;

                switch (currentChar)
                {
                    //CASE 1: start of an HTML tag
                    case '<' :
                        // Example: in "a < b" the '<' is followed by a space, so it stays text. A
                        // '<' that ends the input skips this test.
                        if ((inHtml.Length > (i + 1)) && (inHtml[i + 1] != '/') && (Char.IsLetter(inHtml[i + 1]) == false))
                        { //just a less sign
                            termBuffer.Append(currentChar);
                            continue; //on to next character
                        }
                        if (inScript == true)
                        {
                            // In a script, a '<' inside (), {} or quotes is text.
                            if ((parenDepth > 0) || (braceDepth > 0) || (inQuote == true))
                            { //inside (), {} or quotes of a script
                                termBuffer.Append(currentChar);
                                continue; //on to next character
                            }
                        }
                        if (inTag == true) //inside a html tag
                        {
                            // Inside a tag, a '<' in a quoted value or a bracket stays part of the
                            // tag text.
                            if ((inQuote == true) || (parenDepth > 0) || (braceDepth > 0))
                            { //inside quotes, () or {} of a tag
                                termBuffer.Append(currentChar);
                                continue; //on to next character
                            }
                        }

                        if (termBuffer.Length > 0)
                        {
                            string dst = termBuffer.ToString();

                            // inTag is also checked because, while a tag is open, the buffer holds
                            // tag text, which is flushed unchanged instead of highlighted.
                            if (inScript == false && bodyFlag > 0 && selectFlag == 0 && inTag == false)
                                dst = highlight(tokens, ref dst);

                            //output the text inside termBuffer to sb
                            sb.Append(dst);

                            //clear up the termBuffer
                            termBuffer.Length = 0;
                            inHL = i - 1;
                        }

                        //check for comment
                            if ((i + 3 < inHtml.Length) && (inHtml.Substring(i + 1, 3) == "!--")) //begin with <!--, it is a comment
                            { //we do not need to highlight inside comments
                                int startIdxEnd = inHtml.IndexOf("-->", i + 4);
                                if (startIdxEnd != -1)
                                {
                                    //output the complete comment directly(without highlight some possible words inside)
                                    sb.Append(inHtml.Substring(i, startIdxEnd - i + 3));
                                    //skip the output '-->
                                    i = startIdxEnd + 3 - 1;
                                    inHL = i;
                                    continue;
                                }
                                else
                                {
                                    sb.Append(inHtml.Substring(i));
                                    inHL = inHtml.Length - 1;
                                    //safe guard
                                    i = inHtml.Length;
                                    continue;
                                }
                            }

                        // The closing and name-slash flags are reset for the new tag.
                        inTag = true;
                        inQuote = false;
                        closingTag = false;
                        sortable = false;

                        //the tag is collected in termBuffer
                        termBuffer.Append(currentChar);
                        continue;

                    //CASE 2: end of an HTML tag
                    case '>' :
                        // Inside (), {} or quotes of a script, '>' is text.
                        if (inScript == true)
                        {
                            if ((parenDepth > 0) || (braceDepth > 0) || (inQuote == true))
                            { //inside (), {} or quotes of a script
                                termBuffer.Append(currentChar);
                                continue; //on to next character
                            }
                        }

                        // Inside a tag, a '>' in a quoted value or a bracket does not end the tag.
                        if (inTag == true)
                        {
                            if ((inQuote == true) || (parenDepth > 0) || (braceDepth > 0))
                            { //inside quotes, () or {} of a tag
                                termBuffer.Append(currentChar);
                                continue; //on to next character
                            }
                        }

                        inTag = false;
                        inQuote = false;

                        // The '>' is added before the buffer is read, so tagName runs from '<' to
                        // '>' as in pageProcess. The buffer is then cleared for the text after the
                        // tag.
                        termBuffer.Append(currentChar);

                        //extract the current tag
                        string tagName = termBuffer.ToString();
                        termBuffer.Length = 0;
                        {
                            // get 1st character after <, and starting index of tag name >
                            int nameStartIdx = 0;
                            for (; nameStartIdx < tagName.Length; ++nameStartIdx)
                                if (Char.IsLetter(tagName[nameStartIdx])) break;

                            if ((tagName.Substring(0, nameStartIdx).IndexOf('/') != -1))
                                sortable = true;

                            int nameEndIdx = nameStartIdx;
                            //call char.isletJerordigit as few as possible to make this faster
                            for (; nameEndIdx < tagName.Length; ++nameEndIdx)
                                if (!Char.IsLetterOrDigit(tagName[nameEndIdx]))
                                    break;

                            // Name parsing and the script, body, head and select rules below work
                            // the same way as in pageProcess.
                            string s = tagName.Substring(nameStartIdx, nameEndIdx - nameStartIdx).ToLower();
                            if (s == "script")  // we're now either at the beginning or at the end of a script tag
                            {
                                if ((inScript == true) && (closingTag == true))
                                    inScript = false; //end of a script
                                else if ((inScript == false) && (closingTag == false))
                                    inScript = true; //start of a script
                            }

                            else if (s == "body")
                            {
                                if (!sortable) ++bodyFlag;
                                else
                                {
                                    if (bodyFlag > 0) bodyFlag--;
                                }
                                if (styleFlag == false)//style sheet not written yet
                                {
                                    //output the style sheet to sb
                                    sb = sb.Append(STYLE_SHEET);
                                    styleFlag = true;
                                }
                            }

                            else if (s == "head")
                            {
                                if (closingTag == false)
                                {
                                    tagName = tagName + STYLE_SHEET;
                                    styleFlag = true;
                                }
                            }
                            else if ((s == "select") || (s == "noscript") || (s == "style"))
                            {
                                if (closingTag == false)
                                {
                                    ++selectFlag;
                                }
                                else
                                    if (sortable == true)
                                    {
                                        --selectFlag;
                                    }
                            }
                        }

                        //output the incoming tag
                        sb.Append(tagName);
                        // The tag, with any added style sheet, is now written, so inHL moves to
                        // its '>'.
                        inHL = i;
                        continue;

                    //'{' CASE 3:
                    case '{' :
                        termBuffer.Append(currentChar);
                        // Braces and parentheses always stay in the buffer. Their depth is tracked
                        // only inside a script or a tag, where it stops '<' and '>' from starting
                        // or ending a tag.
                        if ((inScript == false) && (inTag == false)) continue;
                        ++braceDepth;
                        continue;

                    //'}' CASE 4:
                    case '}' :
                        termBuffer.Append(currentChar);
                        if ((inScript == false) && (inTag == false)) continue;
                        --braceDepth;
                        continue;

                    case '(' :
                        termBuffer.Append(currentChar);
                        if ((inScript == false) && (inTag == false)) continue;
                        ++parenDepth;
                        continue;

                    case ')' :
                        termBuffer.Append(currentChar);
                        if ((inScript == false) && (inTag == false)) continue;
                        --parenDepth;
                        continue;

                    case '&':
                        if (inTag == false)
                        {
                            if (i + 1 < inHtml.Length &&
                                (char.IsLetter(inHtml[i + 1]) ||
                                (inHtml[i + 1] == '#' && i + 2 < inHtml.Length && (Char.IsDigit(inHtml[i + 2]) == true))))
                            {
                                if (termBuffer.Length > 0)
                                {
                                    string dst = termBuffer.ToString();
                                    if (inScript == false && bodyFlag > 0 && selectFlag == 0)
                                        dst = highlight(tokens, ref dst);
                                    sb.Append(dst);
                                    termBuffer.Length = 0;
                                }
                                int end = i + 2;
                                while (end < inHtml.Length && Char.IsLetterOrDigit(inHtml[end]) == true)
                                    ++end;

                                sb.Append(inHtml.Substring(i, end - i));
                                i = end - 1;
                                inHL = end - 1;
                                continue;
                            }
                            termBuffer.Append(currentChar);
                            continue;
                        }
                        else
                        {
                            // Inside a tag, '&' is kept with the tag text instead of being treated
                            // as an entity.
                            termBuffer.Append(currentChar);
                            continue;
                        }

                    //" CASE 5:
                    case '\"' :
                        // A double quote toggles only inside a tag, outside a single-quoted value
                        // and when not escaped by a backslash; single quotes below follow the same
                        // rule with the roles swapped. The inTag test comes first, so i - 1 is
                        // valid.
                        if ((inTag == true) && (inSingleQuote == false) && (inHtml[i - 1] != '\\'))
                            inDoubleQuote = (inDoubleQuote == true) ? false : true;
                        termBuffer.Append(currentChar);
                        continue;

                    //' CASE 6:
                    case '\'' :
                        if ((inTag == true) && (inDoubleQuote == false) && (inHtml[i - 1] != '\\'))
                            inSingleQuote = (inSingleQuote == true) ? false : true;
                        termBuffer.Append(currentChar);
                        continue;

                    //'/' CASE 7:
                    case '/' :
                        termBuffer.Append(currentChar);
                        // '/' marks a closing tag only inside a tag, outside quotes and when not
                        // escaped. The inTag test comes first, so inHtml[i - 1] is never read at
                        // index 0.
                        if ((inTag == false) || (inQuote == true) || (inHtml[i - 1] == '\\')) continue;
                        closingTag = true;
                        continue;

                    //everything else goes into termBuffer
                    default:
                        termBuffer.Append(currentChar);
                        continue;
                }//END SWITH
            }//END FOR

            //at the end, make sure the remaining chars are output.
            if (inHL < (int)(inHtml.Length - 1))
            {
                // Text still in the buffer at the end, including an unclosed tag, is appended
                // without highlighting.
                if (termBuffer.Length > 0)
                    sb.Append(termBuffer.ToString());
                else
                    sb.Append(inHtml.Substring(inHL, inHtml.Length - inHL));
            }
            return sb.ToString();
        }
    }
}
