/*
 * Adds search-term highlighting to HTML pages served to the browser. pageProcess and pageProcess2
 * scan a page one character at a time and collect the text found between tags. They track tag,
 * script, quote and brace/parenthesis state to decide which collected text is visible body text.
 * Only that text goes through highlight, which runs highlightOne once per token. highlightOne uses
 * predBad, succBad and highlightEnd to reject or widen each match. The wrapper class, term_0, is
 * defined by STYLE_SHEET, which is injected once near the head or body tag.
 */
using System;
using System.Text;

namespace Melsatia.WebServer
{
	/// <summary>
	/// Summary description for Highlighter.
	/// </summary>
	public class Highlighter
	{
		#region Constants
		/// <summary>
		/// Defines the single term_0 class that highlight writes into every marked span, so the two
		/// must keep the same name.
		/// </summary>
		private const string STYLE_SHEET = 
@"<style>
.term_0
{
	color:black;background-color:#ffff66;
}
</style>";

		#endregion

		#region Construction
		public Highlighter()
		{
			
		}
		#endregion

		#region Member functions
		/// <summary>
		/// True when the character just before the match is a letter or digit, so "cat" inside
		/// "bobcat" (index 3, preceded by 'b') is rejected; a match at index 0 is never bad here.
		/// </summary>
		protected bool predBad(ref string text, int occur)
		{
			bool ret = (occur > 0 && char.IsLetterOrDigit(text[occur-1]));
			return ret;
		}

		/**
		 * Returns whether the character succeeding *index* is a letter or digit
		 */
		protected bool succBad(ref string text, int occur, string term)
		{
			// For an all-digit term, the match is rejected only when a digit follows, so "12" in
			// "123" is bad. Otherwise a following letter or digit makes it bad, except that one
			// trailing 's' is allowed when it ends the word: "cat" in "cats." passes, but "catch"
			// and "catsup" fail.
			bool ret = false;
			if (isNumber(term))
			{
				ret = (occur+term.Length < text.Length 
					&& char.IsDigit(text[occur+term.Length]));
				return ret;
			}

			// This branch is taken when at least two characters follow the term, so the second one
			// can be inspected.
			if (occur+term.Length < text.Length-1)
			{
				ret = (text.Substring(occur+term.Length, 1).ToLower() != "s"
					|| char.IsLetterOrDigit(text[occur+term.Length+1]))
					&& char.IsLetterOrDigit(text[occur+term.Length]);
			}
			else if (occur+term.Length < text.Length)
			{
				ret = (text.Substring(occur+term.Length, 1).ToLower() != "s")
					&& char.IsLetterOrDigit(text[occur+term.Length]);
			}
			else
				ret = false;

			return ret;
		}

		/// <summary>
		/// Returns true for an empty string, because the loop never runs.
		/// </summary>
		protected bool isNumber(string term)
		{
			for (int i = 0; i < term.Length; ++i)
			{
				if (!char.IsDigit(term[i]))
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// termEnd is the index of the term's last character. The end moves forward by exactly one
		/// when the next character is a letter or digit and the word ends after it. For "cats "
		/// with termEnd 2, text[3] is 's' and text[4] is a space, so the result is 3 and the
		/// trailing 's' is included.
		/// </summary>
		protected int highlightEnd(ref string text, int termEnd)
		{
			int end = termEnd;
			if (termEnd < text.Length-1 && char.IsLetterOrDigit(text[termEnd+1]))
			{
				if (termEnd < text.Length-2) 
				{
					if (!char.IsLetterOrDigit(text[termEnd+2]))
					{
						end = termEnd+1;
					}
				}
				else
				{
					end = termEnd+1;
				}
			}
			return end;
		}

		/**
		 * Markup search terms in the given text
		 */
		protected string highlight(string[] tokens, ref string excerpt)
		{
			// Kept as a copy so that any exception during marking returns the page text unchanged.
			string sOriginal = new string(excerpt.ToCharArray());
			try
			{
				//Magic guess, replace to avoid confliction
				string sPostfix = "AAABBC/xxxxCBBAAA-", sPrefix = "-AAABBCxxxxCBBAAA";
				// Every token is marked with placeholder strings instead of real tags, so a later
				// token cannot match text inside an earlier "<span class" wrapper. The prefix ends
				// in "0\">", so after replacement it reads <span class="term_0">.
				for(int i =0; i < tokens.Length; i++)
				{
					string sNewPrefix = sPrefix + Convert.ToString(0)+"\">";
					excerpt = highlightOne(tokens[i], ref excerpt,  sNewPrefix, sPostfix);
				}
				// The placeholders are swapped for the real span tags only after all tokens have
				// been processed.
				string sTrueStart = "<span class=\"term_", sTrueEnd="</span>";
				excerpt = excerpt.Replace(sPrefix, sTrueStart);
				excerpt = excerpt.Replace(sPostfix, sTrueEnd);

				return excerpt;
			}
			catch
			{
				return sOriginal;
			}
		}

		/**
		 * Mark one term with the given start mark and end mark
		 */
		protected string highlightOne(string term, 
			ref string excerpt, string startMark, string endMark)
		{
			// An empty term, or an excerpt shorter than the term, is returned untouched.
			if(term.Length <= 0 || excerpt.Length < term.Length)
				return excerpt;

			string lowerExcerpt = excerpt.ToLower();
			// The builder starts at 1.5 times the excerpt length to leave room for the inserted
			// marks.
			StringBuilder ret = new StringBuilder((excerpt.Length * 15) / 10);

			int termLen = term.Length;
			int startIdx = 0;

			/* replace all occurrance by marks */
			int occur, end, termEnd;
			string part, replace;
			int copiedTill = 0;
			// Matching is case-insensitive because both sides are lowercased, but the output is
			// always built from the original excerpt. startIdx moves past each handled or rejected
			// match, so the loop ends.
			for (occur = lowerExcerpt.IndexOf(term.ToLower(), startIdx); 
				occur != -1; 
				occur = lowerExcerpt.IndexOf(term.ToLower(), startIdx))
			{
				/* check if this occurrence is bad */
				if (!Melsatia.Utilities.Utils.isCJK(term)) 
				{
					// Word-boundary checks are skipped for CJK terms, since those scripts do not
					// separate words with spaces.
					if (succBad(ref excerpt, occur, term)
						|| predBad(ref excerpt, occur))
					{
						// A rejected occurrence advances by the full term length, so overlapping
						// matches inside it are not tried.
						startIdx = occur+termLen;
						continue;
					}
				}
				
				/* highlight a single term:
				 [ ][."!][abc][.",!][ ] --> [ ][."!][<em>][abc][</em>][.",!][ ]
				*/
				termEnd = occur+termLen-1;

				/* adjust end but not start */
				end = highlightEnd(ref excerpt, termEnd);
				/* adjust start */
				if (occur > 0 && (char.IsWhiteSpace(excerpt[occur-1]) ||
					(Melsatia.Utilities.Utils.isCJK(term) && Melsatia.Utilities.Utils.isCJKPunctations(excerpt[occur-1])
					&& !excerpt.Substring(Math.Max(0, occur - endMark.Length), Math.Min(occur, endMark.Length)).Equals(endMark))))
					occur -= 1;

				/* generate highlight terms */
				part = excerpt.Substring(occur, end-occur+1);
				// A preceding whitespace character, or a CJK punctuation mark that does not
				// directly follow an earlier end mark, is pulled inside the mark. For "a cat", the
				// match at 2 moves to 1 and the wrapped part is " cat".
				replace = startMark+part+endMark;
				
				// Unmarked text from copiedTill up to the match is written first, then the wrapped
				// part. copiedTill always points just past the last emitted character.
				ret = ret.Append(excerpt.Substring(copiedTill, occur-copiedTill)+replace);
				/* mark as the new start of string */
				startIdx = occur + part.Length;
				copiedTill = startIdx;
			}

			// Writes the remainder after the last match, or the whole excerpt if nothing matched.
			ret = ret.Append(excerpt.Substring(copiedTill, excerpt.Length - copiedTill));
			string result = ret.ToString();
			return result;
		}

		/// <summary>
		/// Process the searched result page 
		/// A < (DIV , SPAN, EM, B, BR, U, I, SUB, SUP, S, STRIKE, STRONG, TABLE, TR, TD, TH) 
		/// > should be put into the <BODY> section
		/// </summary>
		public string pageProcess(string inHtml, string[] tokens, string packagename)
		{

			bool tag = false;		//html code tag
			bool script = false;	//js code tag
			int inBody = 0;
			bool strOn = false;	//judge whether is in the js string value 
			bool singleCommentOn = false; //judge whether the script is in one/more line comment tag
			bool prefix = false;//whether the current tag is a closing tag
			bool isModified=false;

			int ctlCount = 0;  //{}
			int cssCount = 0;

			int oFactor1 = -1;	//tag position start
			int oFactor2 = -1;	//tag position end
			int noHigh = 0;	//except highlight
			StringBuilder ret = new StringBuilder((inHtml.Length * 12) / 10);
			char cri;
			int copiedTill = -1;
			StringBuilder nonProc = new StringBuilder(2048);
			// Text outside tags builds up in nonProc and is flushed at each tag start or entity.
			// It is highlighted only when it is outside script, inBody is positive and noHigh is
			// zero. Tag characters are not buffered; each whole tag is copied from inHtml between
			// oFactor1 and oFactor2.
			for(int i=0; i < inHtml.Length; i++)
			{
				cri = inHtml[i];
				switch(cri)
				{
					case '<':
						if(script)
						{
							// While braces or parentheses are open inside a script, '<' counts as
							// script text, not a tag start.
							if(ctlCount > 0 || cssCount > 0)
							{
								if(tag) 
									continue;
								nonProc.Append(cri);
								continue;
							}
						}
						if(strOn)
						{
							if(tag)
								continue;

						}
						if(nonProc.Length > 0)
						{
							string proc = nonProc.ToString();
							if((!script)  && (inBody > 0) && noHigh == 0)
							{
								proc = highlight(tokens, ref proc);
							}
							ret.Append(proc);
							nonProc.Length = 0;
							copiedTill = i-1;
						}

						//find out the comment tag
						if(i+3 < inHtml.Length && inHtml.Substring(i+1,3) == "!--")
						{
							// A comment is copied as-is through its closing "-->". If it is never
							// closed, the rest of the page is copied and the loop ends.
							int endComment = inHtml.IndexOf("-->",i+4);
							if(endComment != -1)
							{
								ret.Append(inHtml.Substring(i,endComment-i+3));
								i = endComment+3-1;
								copiedTill = i;
								break;
							}
							else
							{
								ret.Append(inHtml.Substring(i));
								copiedTill = inHtml.Length-1;
								i = inHtml.Length;
								break;
							}
							
						}

						// Starting a tag resets the per-tag flags; singleCommentOn records whether
						// an unquoted '/' occurs in this tag.
						tag = true;
						strOn = false;
						singleCommentOn = false;
						prefix = false;
						oFactor1 = i;
						break;
					case '>':
						if(script)
						{
							if(ctlCount > 0 || cssCount > 0)
							{
								if(tag) 
									continue;
								nonProc.Append(cri);
								continue;
							}
						}
						if(strOn)
						{
							if(tag)
								continue;

						}
						// A stray '>' outside any tag is treated as ordinary text.
						if(!tag)
						{
							nonProc.Append(cri);
							continue;
						}
						tag = false;
						strOn = false;
						oFactor2 = i;
						// The tag name is the first run of letters and digits. A '/' before it
						// marks a closing tag, so for "</Body >" the name is "body" and prefix is
						// true.
						string iHtmlProc = inHtml.Substring(oFactor1, oFactor2 - oFactor1+1);

						int oTagStart = 0;
						for(; oTagStart < iHtmlProc.Length; oTagStart++)
						{
							if(char.IsLetter(iHtmlProc[oTagStart]))
							{
								break;
							}
						}
						if(iHtmlProc.Substring(0,oTagStart).IndexOf('/') != -1)
							prefix = true;

						int oTagEnd = oTagStart;
						for(; oTagEnd < iHtmlProc.Length; oTagEnd++)
						{
							if(!char.IsLetterOrDigit(iHtmlProc[oTagEnd]))
							{
								break;
							}
						}
						string oTag = iHtmlProc.Substring(oTagStart, oTagEnd - oTagStart).ToLower();

						// The unquoted '/' in "</script>" sets singleCommentOn, which leaves
						// script mode. An opening "<script ...>" with no such slash enters it.
						if(oTag == "script")
						{
							if(script == true) // a sreipt code tag end
							{								
								if(singleCommentOn != false)
									script = false;
							}
							else if(script ==false)  
							{
								if(!singleCommentOn)
									script = true;
							}
						}
						else if(oTag=="body") // those code tag between <body> and </body>
						{
							// inBody counts open body tags and never goes below zero.
							if(prefix)
							{
								if(inBody > 0)
									inBody--;
							}
							else
							{
								inBody++;
							}
							// The style block is written just before the first body tag, and only
							// if a head tag has not already added it.
							if(!isModified)
							{
								ret = ret.Append(STYLE_SHEET);
								isModified = true;
							}
						}
							// in case there is no <body>
						else if(oTag == "head" && singleCommentOn == false)  
						{
							// An opening head tag gets the style block appended right after it.
							iHtmlProc += STYLE_SHEET;
							isModified = true;
						}
						else if(oTag == "select" || oTag == "noscript" || oTag == "style") /// can not do it
						{
							// Opening select, noscript and style tags raise noHigh; their closing
							// forms lower it, so text nested inside them stays unmarked.
							if(singleCommentOn == false)
								noHigh++;
							else
								if(prefix)
									noHigh--;
						}
						ret.Append(iHtmlProc);
						copiedTill = i;
						break;
					case '{':
						if(tag)
							continue;
						nonProc.Append(cri);
						if(!script)
							continue;
						// Braces and parentheses are counted only in script mode; in other text
						// they are just buffered.
						ctlCount++;
						break;
					case '}':
						if(tag)
							continue;
						nonProc.Append(cri);
						if(!script)
							continue;
						ctlCount--;
						break;

					case '&':
						if(tag)
							continue;
						// Entities such as "&amp;" or "&#38;" are flushed and copied as they are
						// so a term is never marked inside one.
						if(i+1 < inHtml.Length && ((char.IsLetter(inHtml[i+1]))
							|| (inHtml[i+1] == '#' && i+2 < inHtml.Length && char.IsDigit(inHtml[i+2]))))
						{
							if(nonProc.Length > 0)
							{
								string proc = nonProc.ToString();
								if(!script && (inBody > 0) && noHigh == 0)
								{
									proc = highlight(tokens, ref proc);
								}
								ret.Append(proc);
								nonProc.Length = 0;
							}
							// The ampersand and the following run of letters or digits are copied
							// without highlighting. A terminating ';' is not part of that run and
							// is buffered as normal text.
							int j = i+2; 
							while(j < inHtml.Length && char.IsLetterOrDigit(inHtml[j])) j++;
							ret.Append(inHtml.Substring(i, j-i));
							i = j-1;
							copiedTill = j-1;
							break;
						}
						nonProc.Append(cri);
						break;
					case '"':
						if(!tag)
						{
							nonProc.Append(cri);
							continue;
						}
						// A backslash-escaped double quote does not toggle the in-string state of
						// a tag.
						if(inHtml[i-1] == '\\')
							continue;
						strOn = (strOn==true)?false:true;						
						continue;
					case '/':
						if(!tag)
						{
							nonProc.Append(cri);
							continue;
						}
						if(strOn)
							continue;
						// Any unquoted '/' inside a tag, whether leading or self-closing, sets
						// this flag.
						singleCommentOn = true;
						break;

					case '(':
						if(tag)
							continue;
						nonProc.Append(cri);
						if(!script)
							continue;
						cssCount++;
						break;
					case ')':
						if(tag)
							continue;
						nonProc.Append(cri);
						if(!script)
							continue;
						cssCount--;
						break;
						
					default:
						if(!tag)
							nonProc.Append(cri);
						break; 

				}/////----end switch----/////
			}
			// Anything not yet emitted is written without highlighting. This is the pending buffer
			// if there is one, otherwise the raw tail after copiedTill.
			if(copiedTill < inHtml.Length-1)
			{
				if(nonProc.Length > 0)
				{
					ret.Append(nonProc.ToString());
				}
				else
				{
					ret.Append(inHtml.Substring(copiedTill+1, inHtml.Length-copiedTill-1));
				}
			}
			return ret.ToString();
		}


		/// <summary>
		/// Process the searched result page 
		/// A < (DIV , SPAN, EM, B, BR, U, I, SUB, SUP, S, STRIKE, STRONG, TABLE, TR, TD, TH) 
		/// > should be put into the <BODY> section
		/// </summary>
		public string pageProcess2(string inHtml, string[] tokens, string packagename)
		{

			bool tag = false;		//html code tag
			bool script = false;	//js code tag
			int inBody = 0;
			bool strOn = false;	//judge whether is in a quoted string value 
			bool singleCommentOn = false; //judge whether the script is in one/more line comment tag
			bool prefix = false;//whether the current tag is a closing tag
			bool singleQuoteOn = false; //inside a single quoted string within a tag
			bool doubleQuoteOn = false; //inside a double quoted string within a tag
			bool isModified=false;


			int ctlCount = 0;  //{}
			int cssCount = 0;

			int noHigh = 0;	//except highlight
			StringBuilder ret = new StringBuilder((inHtml.Length * 12) / 10);
			char cri;
			int copiedTill = -1;
			StringBuilder nonProc = new StringBuilder(2048);
			for(int i=0; i < inHtml.Length; i++)
			{
				cri = inHtml[i];
				// Here tag text is also collected in nonProc, from '<' through '>'. Single and
				// double quotes are tracked separately, and strOn is recomputed from them before
				// every character.
				strOn = (singleQuoteOn || doubleQuoteOn)?true:false;
				switch(cri)
				{
					case '<': //process by search
						// A '<' not followed by '/' or a letter, as in "a < b", is kept as text
						// instead of opening a tag.
						if((i+1 < inHtml.Length) && inHtml[i+1] != '/' && !char.IsLetter(inHtml[i+1]))
						{
							
							nonProc.Append(cri);
							break;
						}

						if(script)
						{
							if(ctlCount > 0 || cssCount > 0 || strOn)
							{
								nonProc.Append(cri);
								break;
							}
						}
						if(tag)
						{
							if(strOn || ctlCount > 0  || cssCount > 0)
							{
								nonProc.Append(cri);
								break;
							}
						}
						if(nonProc.Length > 0)
						{
							string proc = nonProc.ToString();
							// A buffer flushed while a tag is still open holds tag text, so it is
							// never highlighted.
							if(!script && (inBody > 0) && noHigh == 0 && !tag)
							{
								proc = highlight(tokens, ref proc);
							}
							ret.Append(proc);
							nonProc.Length = 0;
							copiedTill = i-1;
						}

						//find out the comment tag
						if(i+3 < inHtml.Length && inHtml.Substring(i+1,3) == "!--")
						{
							int endComment = inHtml.IndexOf("-->",i+4);
							if(endComment != -1)
							{
								ret.Append(inHtml.Substring(i,endComment-i+3));
								i = endComment+3-1;
								copiedTill = i;
								break;
							}
							else
							{
								ret.Append(inHtml.Substring(i));
								copiedTill = inHtml.Length-1;
								i = inHtml.Length;
								break;
							}
							
						}
						tag = true;
						strOn = false;
						singleCommentOn = false;
						prefix = false;
						// The '<' itself goes into the buffer, so the tag string taken at '>'
						// includes it.
						nonProc.Append(cri);
						break;
					case '>':
						if(script)
						{
							if(ctlCount > 0 || cssCount > 0 || strOn)
							{
								nonProc.Append(cri);
								break;
							}
						}
						if(tag)
						{
							if(strOn || ctlCount > 0  || cssCount > 0)
							{
								nonProc.Append(cri);
								break;
							}
						}
						tag = false;
						strOn = false;
						nonProc.Append(cri);
						// The complete tag text is taken from the buffer, and the buffer is
						// cleared so that later text starts fresh.
						string iHtmlProc = nonProc.ToString();
						nonProc.Length = 0;
						int oTagStart = 0;
						for(; oTagStart < iHtmlProc.Length; oTagStart++)
						{
							if(char.IsLetter(iHtmlProc[oTagStart]))
							{
								break;
							}
						}
						if(iHtmlProc.Substring(0,oTagStart).IndexOf('/') != -1)
							prefix = true;

						int oTagEnd = oTagStart;
						for(; oTagEnd < iHtmlProc.Length; oTagEnd++)
						{
							if(!char.IsLetterOrDigit(iHtmlProc[oTagEnd]))
							{
								break;
							}
						}
						string oTag = iHtmlProc.Substring(oTagStart, oTagEnd - oTagStart).ToLower();

						if(oTag == "script")
						{
							if(script == true) // a sreipt code tag end
							{								
								if(singleCommentOn != false)
									script = false;
							}
							else if(script ==false)  
							{
								if(!singleCommentOn)
									script = true;
							}
						}
						else if(oTag=="body") // those code tag between <body> and </body>
						{
							if(prefix)
							{
								if(inBody > 0)
									inBody--;
							}
							else
							{
								inBody++;
							}
							if(!isModified)
							{
								ret = ret.Append(STYLE_SHEET);
								isModified = true;
							}
						}
							// in case there is no <body>
						else if(oTag == "head" && singleCommentOn == false)  
						{
							iHtmlProc += STYLE_SHEET;
							isModified = true;
						}
						else if(oTag == "select" || oTag == "noscript" || oTag == "style") /// can not do it
						{
							if(singleCommentOn == false)
								noHigh++;
							else
								if(prefix)
									noHigh--;
						}
						ret.Append(iHtmlProc);
						copiedTill = i;
						break;
					case '{':
						nonProc.Append(cri);
						// Inside tags as well as scripts, braces and parentheses are counted, so
						// '<' or '>' inside attribute code does not end the tag.
						if(!script && !tag)
							continue;
						ctlCount++;
						break;
					case '}':
						nonProc.Append(cri);
						if(!script && !tag)
							continue;
						ctlCount--;
						break;

					case '&':
						if(tag)
						{
							nonProc.Append(cri);
							break;
						}
						if(i+1 < inHtml.Length && ((char.IsLetter(inHtml[i+1]))
							|| (inHtml[i+1] == '#' && i+2 < inHtml.Length && char.IsDigit(inHtml[i+2]))))
						{
							if(nonProc.Length > 0)
							{
								string proc = nonProc.ToString();
								if(!script && (inBody > 0) && noHigh == 0)
								{
									proc = highlight(tokens, ref proc);
								}
								ret.Append(proc);
								nonProc.Length = 0;
							}
							int j = i+2; 
							while(j < inHtml.Length && char.IsLetterOrDigit(inHtml[j])) j++;
							ret.Append(inHtml.Substring(i, j-i));
							i = j-1;
							copiedTill = j-1;
							break;
						}
						nonProc.Append(cri);
						break;
					case '"':		
						// A double quote toggles only outside a single-quoted value, and only when
						// it is not backslash-escaped; the single-quote case mirrors this.
						if(tag && !singleQuoteOn && inHtml[i-1] != '\\')
							doubleQuoteOn = (doubleQuoteOn==true)?false:true;
						nonProc.Append(cri);
						break;
					case '\'':
						if(tag && !doubleQuoteOn && inHtml[i-1] != '\\')
							singleQuoteOn = (singleQuoteOn==true)?false:true;
						nonProc.Append(cri);
						break;
					case '/':
						nonProc.Append(cri);
						if(!tag)
							continue;
						if(strOn)
							continue;
						// A backslash-escaped slash does not count as the closing or self-closing
						// slash.
						if(inHtml[i-1] != '\\')
							singleCommentOn = true;
						break;

					case '('://process "intenalone()()()" 
						nonProc.Append(cri);
						if(!script && !tag)
							continue;
						cssCount++;
						break;
					case ')'://process "close()()()()"
						nonProc.Append(cri);
						if(!script && !tag)
							continue;
						cssCount--;
						break;
						
					default:
						nonProc.Append(cri);
						break; 

				}/////----end switch----/////
			}
			// Flushes whatever is left once the scan ends, in the same way as pageProcess.
			if(copiedTill < inHtml.Length-1)
			{
				if(nonProc.Length > 0)
				{
					ret.Append(nonProc.ToString());
				}
				else
				{
					ret.Append(inHtml.Substring(copiedTill, inHtml.Length-copiedTill));
				}
			}
			return ret.ToString();
		}

		#endregion

	}
}
