namespace _HTMLParser
{
 using System;
 using System.Collections;
 using System.Text;
 using Microsoft.Win32;
 
 [Serializable]
  public class OutlinkObject
 {
  public string	PartialUrl;
  public string FullUrl;
  public string BaseUrl;
  /// <summary>
  /// Which kind of reference this link came from; UNKNOWN when none matches.
  /// </summary>
  public OutlinkType	Type;
 }

 public enum OutlinkType
 {
  HTML		= 0,
  IMAGE		= 1,
  CSS		= 2,
  JAVASCRIPT= 3,
  FORM_ACTION= 4,    //buttons, input 
  META_REFRESH=5,
  FRAME_PAGE=6,
  UNKNOWN	=	7,
  NotLink	=	8,    //a link not to be fetched (robots nofollow)
  IFRAME	=	9,
  FEED_LINK	=	10,   //rss or atom feed
  Base	=	11,
  HREFEXTERN	=	12,
  LOCALFILE_LINK	=	13
 };

 public enum TWErrorCode
 {
  /// <summary>
  /// Success must stay 0, as the comment insists.
  /// </summary>
  TW_NO_ERROR			= 0, //should always be 0
  TW_FILE_NOT_FOUND		= 1,
  TW_CANT_SET_OPTS		= 2,
  TW_CANT_SET_WRAPLEN	= 3,
  TW_CANT_PARSE_FILE	= 4,
  TW_NO_INDEX			= 5
 }

 public partial class HTMLParser
 {
  #region Declarations
  
  //pointer to our tidy document
  protected unsafe _TidyDoc* m_tdoc;
  
  //this is our array list that we store our outlinks in
  //we store outlinks as urls in string "variables"
  protected ArrayList m_arLinks;
  
  //this is where we copy all the strings that are stored
  //within the document object's text nodes
  protected StringBuilder m_sbText;
  
  //the title of the current doc (created by html ele)
  protected string m_strTitle;
  
  //our this doc's url
  protected Uri m_uriBaseUrl;
  
  //this is a hashtable of all the outlinks we are storing
  protected Hashtable m_htLinks;
  
  protected ArrayList m_excerptList;
  
  protected StringBuilder m_strEmphasisText;
  
  protected bool bIndex;
  protected bool bFollow;
  protected bool bGetImages;
  protected bool bIsFrame;
   
  #endregion 

  public HTMLParser()
  {
    m_sbText = new StringBuilder();
    m_htLinks = new Hashtable();
    m_arLinks = new ArrayList();
    m_strTitle = String.Empty;
    m_strEmphasisText = new StringBuilder();
  }


  /// <summary>
  /// Always returns true; the excerpt list and the index, follow, image and frame flags are kept,
  /// so they still hold the previous page's values after release.
  /// </summary>
  public unsafe bool Release()
  {
    //freea any memory allocated for tidy document
    HTMLParser.tidyRelease(m_tdoc);

    //clear our text string builder and free up memory
    m_sbText = null;
    m_sbText = new StringBuilder();
    
    //free up memory reserved for our emphasis text
    m_strEmphasisText = null;
    m_strEmphasisText = new StringBuilder();
    
    //clear out OUR HASHTABLE of outlinks references
    //for re-use - this is the in-memory hashtable not
    //the disk one
    m_htLinks.Clear();
    // Clear() only empties the old table; a fresh one is then built, so a caller still holding the
    // old reference sees it empty, not this parse's replacement.
    m_htLinks = new Hashtable();

    //clear out OUR ARRAY LIST of outlink references
    //for re-use
    m_arLinks.Clear();
    // getOutLinks returns this list itself, so a caller's saved reference is emptied by the Clear
    // above and never sees later links.
    m_arLinks = new ArrayList();

    //clear our title string
    m_strTitle = String.Empty;

    return true;
  }
  
  public ArrayList getOutLinks()
  {
   return m_arLinks;
  }
  
  public string getText()
  {
   return m_sbText.ToString();
  }
  
  public string getTitle()
  {
   return m_strTitle;
  }

  public ArrayList getTextNodes()
  {
    // May return null, since the constructor never creates the excerpt list.
    return m_excerptList;
  }
  
  public string getEmphasisText()
  {
    return m_strEmphasisText.ToString();
  }
  
  //a simple method to
  //check if it is a frame
  public bool isFrame()
  {
   return bIsFrame;
  }
 }
}
