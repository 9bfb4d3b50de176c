namespace _HTMLParser
{
 using System;
 using System.Collections;
 using System.Net;
 using System.Runtime.InteropServices;
 using System.Text;

 /// <summary>
 /// The native half of the parser: HTML Tidy (libtidy) parses the page, and the tree is walked
 /// to fill the outlinks, text, title, excerpts, emphasis text and the frame, index and follow flags.
 /// "libtidy" is mapped to the installed library by HTMLParser.dll.config.
 /// </summary>
 public partial class HTMLParser
 {
  //tidy's opaque handles
  protected struct _TidyDoc { int _opaque; }
  protected struct _TidyNode { int _opaque; }
  protected struct _TidyAttr { int _opaque; }

  [StructLayout(LayoutKind.Sequential)]
  protected unsafe struct TidyBuffer
  {
   public IntPtr allocator;
   public byte* bp;
   public uint size;
   public uint allocated;
   public uint next;
  }

  //TidyNodeType values
  private const int TidyNode_Text = 4;
  private const int TidyNode_Start = 5;
  private const int TidyNode_StartEnd = 7;

  private const string TIDY = "libtidy";

  [DllImport(TIDY)] protected static extern unsafe _TidyDoc* tidyCreate();
  [DllImport(TIDY)] protected static extern unsafe void tidyRelease(_TidyDoc* tdoc);
  [DllImport(TIDY)] private static extern unsafe int tidyOptParseValue(_TidyDoc* tdoc, string optnam, string val);
  [DllImport(TIDY)] private static extern unsafe int tidySetInCharEncoding(_TidyDoc* tdoc, string encnam);
  [DllImport(TIDY)] private static extern unsafe int tidyParseString(_TidyDoc* tdoc, byte* content);
  [DllImport(TIDY)] private static extern unsafe _TidyNode* tidyGetRoot(_TidyDoc* tdoc);
  [DllImport(TIDY)] private static extern unsafe _TidyNode* tidyGetChild(_TidyNode* tnod);
  [DllImport(TIDY)] private static extern unsafe _TidyNode* tidyGetNext(_TidyNode* tnod);
  [DllImport(TIDY)] private static extern unsafe int tidyNodeGetType(_TidyNode* tnod);
  [DllImport(TIDY)] private static extern unsafe byte* tidyNodeGetName(_TidyNode* tnod);
  [DllImport(TIDY)] private static extern unsafe int tidyNodeGetValue(_TidyDoc* tdoc, _TidyNode* tnod, TidyBuffer* buf);
  [DllImport(TIDY)] private static extern unsafe _TidyAttr* tidyAttrFirst(_TidyNode* tnod);
  [DllImport(TIDY)] private static extern unsafe _TidyAttr* tidyAttrNext(_TidyAttr* tattr);
  [DllImport(TIDY)] private static extern unsafe byte* tidyAttrName(_TidyAttr* tattr);
  [DllImport(TIDY)] private static extern unsafe byte* tidyAttrValue(_TidyAttr* tattr);
  [DllImport(TIDY)] private static extern unsafe void tidyBufFree(TidyBuffer* buf);

  /// <summary>
  /// Parses html (the page already decoded from its encoding; data points at the page's bytes,
  /// pinned by the caller for this call only, and is not kept). Relative links resolve against
  /// responseUri, or against the page's base tag. Images are listed only when getImages is set.
  /// A robots meta tag with noindex gives TW_NO_INDEX and no text; nofollow marks the page links
  /// NotLink. On any result but TW_NO_ERROR the tidy document is already freed. encoding names
  /// the charset html was decoded from; isBase marks the crawl's base page and changes nothing here.
  /// </summary>
  public unsafe TWErrorCode Init(string html, byte* data, Uri responseUri, bool isBase, string encoding, bool getImages)
  {
   if (html == null)
    return TWErrorCode.TW_FILE_NOT_FOUND;

   m_uriBaseUrl = responseUri;
   m_excerptList = new ArrayList();
   bIndex = true;
   bFollow = true;
   bIsFrame = false;
   bGetImages = getImages;

   m_tdoc = tidyCreate();
   //keep urls as written, so they match the page text when it is rewritten
   if (tidyOptParseValue(m_tdoc, "force-output", "yes") == 0
    || tidyOptParseValue(m_tdoc, "quiet", "yes") == 0
    || tidyOptParseValue(m_tdoc, "show-warnings", "no") == 0
    || tidyOptParseValue(m_tdoc, "show-errors", "0") == 0
    || tidyOptParseValue(m_tdoc, "fix-uri", "no") == 0
    || tidyOptParseValue(m_tdoc, "fix-backslash", "no") == 0
    || tidyOptParseValue(m_tdoc, "preserve-entities", "yes") == 0
    || tidySetInCharEncoding(m_tdoc, "utf8") != 0)
    return Fail(TWErrorCode.TW_CANT_SET_OPTS);
   if (tidyOptParseValue(m_tdoc, "wrap", "0") == 0)
    return Fail(TWErrorCode.TW_CANT_SET_WRAPLEN);

   int rc;
   fixed (byte* content = Encoding.UTF8.GetBytes(html + "\0"))
   {
    rc = tidyParseString(m_tdoc, content);
   }
   //1 and 2 are warnings and errors; force-output still gives the repaired tree
   if (rc < 0)
    return Fail(TWErrorCode.TW_CANT_PARSE_FILE);

   Walk(tidyGetRoot(m_tdoc), false);

   if (!bIndex)
    return Fail(TWErrorCode.TW_NO_INDEX);
   return TWErrorCode.TW_NO_ERROR;
  }

  private unsafe TWErrorCode Fail(TWErrorCode code)
  {
   tidyRelease(m_tdoc);
   m_tdoc = null;
   return code;
  }

  private unsafe void Walk(_TidyNode* node, bool inEmphasis)
  {
   for (_TidyNode* child = tidyGetChild(node); child != null; child = tidyGetNext(child))
   {
    int type = tidyNodeGetType(child);
    if (type == TidyNode_Text)
    {
     AddText(NodeValue(child), inEmphasis);
     continue;
    }
    if (type != TidyNode_Start && type != TidyNode_StartEnd)
     continue;

    string name = Utf8(tidyNodeGetName(child)).ToLowerInvariant();
    Hashtable attrs = new Hashtable();
    for (_TidyAttr* attr = tidyAttrFirst(child); attr != null; attr = tidyAttrNext(attr))
     attrs[Utf8(tidyAttrName(attr)).ToLowerInvariant()] = Utf8(tidyAttrValue(attr));

    if (name == "title")
    {
     _TidyNode* text = tidyGetChild(child);
     if (m_strTitle.Length == 0 && text != null)
      m_strTitle = WebUtility.HtmlDecode(NodeValue(text)).Trim();
     continue;
    }
    AddTag(name, attrs);
    //script and style hold no page text
    if (name != "script" && name != "style")
     Walk(child, inEmphasis || IsEmphasis(name));
   }
  }

  private void AddTag(string name, Hashtable attrs)
  {
   string value;
   switch (name)
   {
    case "base":
     if ((value = attrs["href"] as string) != null)
     {
      try { m_uriBaseUrl = new Uri(m_uriBaseUrl, WebUtility.HtmlDecode(value.Trim())); }
      catch (UriFormatException) { }
     }
     break;
    case "meta":
     value = (attrs["content"] as string ?? String.Empty).ToLowerInvariant();
     if (String.Equals(attrs["name"] as string, "robots", StringComparison.OrdinalIgnoreCase))
     {
      foreach (string token in value.Split(',', ' ', '\t'))
      {
       if (token == "noindex" || token == "none") bIndex = false;
       if (token == "nofollow" || token == "none") bFollow = false;
      }
     }
     else if (String.Equals(attrs["http-equiv"] as string, "refresh", StringComparison.OrdinalIgnoreCase)
      && value.IndexOf("url=") >= 0)
     {
      string content = (string)attrs["content"];
      AddLink(content.Substring(value.IndexOf("url=") + 4).Trim().Trim('\'', '"'), PageLink(OutlinkType.META_REFRESH));
     }
     break;
    case "a":
    case "area":
     AddLink(attrs["href"] as string, PageLink(OutlinkType.HTML));
     break;
    case "frameset":
     bIsFrame = true;
     break;
    case "frame":
     bIsFrame = true;
     AddLink(attrs["src"] as string, PageLink(OutlinkType.HTML));
     break;
    case "iframe":
     AddLink(attrs["src"] as string, PageLink(OutlinkType.IFRAME));
     break;
    case "img":
     if (bGetImages) AddLink(attrs["src"] as string, OutlinkType.IMAGE);
     break;
    case "input":
     if (bGetImages && String.Equals(attrs["type"] as string, "image", StringComparison.OrdinalIgnoreCase))
      AddLink(attrs["src"] as string, OutlinkType.IMAGE);
     break;
    case "script":
     AddLink(attrs["src"] as string, OutlinkType.JAVASCRIPT);
     break;
    case "form":
     AddLink(attrs["action"] as string, OutlinkType.FORM_ACTION);
     break;
    case "link":
     string rel = (attrs["rel"] as string ?? String.Empty).ToLowerInvariant();
     string type = (attrs["type"] as string ?? String.Empty).ToLowerInvariant();
     if (rel.IndexOf("stylesheet") >= 0)
      AddLink(attrs["href"] as string, OutlinkType.CSS);
     else if (rel.IndexOf("alternate") >= 0 && (type.IndexOf("rss") >= 0 || type.IndexOf("atom") >= 0))
      AddLink(attrs["href"] as string, OutlinkType.FEED_LINK);
     break;
   }
  }

  //links to other pages are listed as NotLink when the robots tag says nofollow
  private OutlinkType PageLink(OutlinkType type)
  {
   return bFollow ? type : OutlinkType.NotLink;
  }

  private static bool IsEmphasis(string name)
  {
   return name == "b" || name == "strong" || name == "em" || name == "i"
    || (name.Length == 2 && name[0] == 'h' && name[1] >= '1' && name[1] <= '6');
  }

  //one outlink per kind and full url; PartialUrl is the url as written in the page
  private void AddLink(string partial, OutlinkType type)
  {
   if (partial == null || (partial = partial.Trim()).Length == 0)
    return;
   Uri full;
   try { full = new Uri(m_uriBaseUrl, WebUtility.HtmlDecode(partial)); }
   catch (UriFormatException) { return; }

   string key = type + " " + full.AbsoluteUri;
   if (m_htLinks.ContainsKey(key))
    return;
   OutlinkObject link = new OutlinkObject();
   link.PartialUrl = partial;
   link.FullUrl = full.AbsoluteUri;
   link.BaseUrl = m_uriBaseUrl.AbsoluteUri;
   link.Type = type;
   m_htLinks.Add(key, link);
   m_arLinks.Add(link);
  }

  private void AddText(string text, bool inEmphasis)
  {
   text = WebUtility.HtmlDecode(text).Trim();
   if (text.Length == 0 || !bIndex)
    return;
   m_sbText.Append(text).Append(' ');
   m_excerptList.Add(text);
   if (inEmphasis)
    m_strEmphasisText.Append(text).Append(' ');
  }

  private unsafe string NodeValue(_TidyNode* node)
  {
   TidyBuffer buf = new TidyBuffer();
   string value = String.Empty;
   if (tidyNodeGetValue(m_tdoc, node, &buf) != 0 && buf.bp != null)
    value = Encoding.UTF8.GetString(buf.bp, (int)buf.size);
   tidyBufFree(&buf);
   return value;
  }

  private static unsafe string Utf8(byte* s)
  {
   if (s == null)
    return String.Empty;
   int len = 0;
   while (s[len] != 0) len++;
   return Encoding.UTF8.GetString(s, len);
  }
 }
}
