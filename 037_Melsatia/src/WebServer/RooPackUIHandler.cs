/*
 * Builds the topic navigation for one subscription's packages. The constructor picks the newest
 * package by CreationTime and reads its browseUI.xml into topic tables, and GetUIData answers
 * /topics, /topicqr, /topicresult and /editorpick requests from them. Requests address topics and
 * sub-topics by the decimal string of their title's GetHashCode, so lookups scan the tables
 * comparing hash strings. Paged topic queries keep a GenerateSearchResult in a session under the
 * key GSR, creating a session when no sid is given. Answers come back as a SearchResult carrying
 * XML text or Lucene results, the hit count and the session id.
 */
using System;
using System.IO;
using System.Xml;
using System.Text;
using System.Collections;
using System.Collections.Specialized;
using System.Collections.Generic;

using Melsatia.Utilities;
using Melsatia.Globalization;
using Melsatia.Store;
using Melsatia.Preferences;
using Melsatia.Logging;
using Melsatia.AccessLuceneCommand;
using Melsatia.Icon;

namespace Melsatia.WebServer
{
  public class RooPackUIHandler : UIHandler
  {
    readonly string MELSATIA_TOKEN = Utils.MELSATIA_TOKEN;

    #region Private Variables

    // Topics
    private Hashtable m_Topics;
    /// <summary>
    /// Holds the top-level titles in file order, since m_Topics is a Hashtable and keeps none.
    /// m_Topics maps each title to a NameValueCollection whose first entry is the title itself with
    /// its search string, followed by any sub-topic titles and their search strings.
    /// </summary>
    private ArrayList m_OrderedTopics;
    private string m_subscriptionId;
    /// <summary>
    /// Maps each top-level title to an ArrayList giving display order: a plain node holds just its
    /// own title, while a main topic holds its sub-topic titles without its own.
    /// </summary>
    private Hashtable m_OrderedSubTopics;
    private string m_channelName;

    // the most user freindly location
    private string m_epMessage = Resource.Instance.GetResource().GetString("EPHeader", Resource.Instance.CurrentCulture);
    /// <summary>
    /// Starts as the random marker, so IsEPRandom is true unless browseUI.xml supplies another
    /// order attribute.
    /// </summary>
    private string m_epOrder = MagicTxt.epRandStr;
    /// <summary>
    /// Stays empty when the handler is built from no packages.
    /// </summary>
    private string latestPath = string.Empty;
    // the latest RooPack's Path
    public string LatestPath
    {
      get { return latestPath; }
    }
    // editor pick message
    public string EPMsg
    {
      get { return m_epMessage; }
    }

    // Editor pick random?
    public bool IsEPRandom ()
    {
      return m_epOrder == MagicTxt.epRandStr;
    }

    #endregion

    #region Constructors
    // Cosntructor
    public RooPackUIHandler (Melsatia.Store.Package[] pkgs, string subsId)
    {
      m_subscriptionId = subsId;

      // get the topics
      m_Topics = new Hashtable();
      m_OrderedTopics = new ArrayList ();
      m_OrderedSubTopics = new Hashtable ();
      SubscriptionBUI cats = SubscriptionBUI.Instance;
      cats.FillCategoryInfo ();
      m_channelName = cats.GetChannelName (subsId);


      // With no packages the topic tables stay empty and LatestPath stays empty.
      if (pkgs.Length > 0) {
        // use the path of the most recent one
        Package newest = pkgs[0];
        // The strict comparison keeps the earlier package when two share a CreationTime.
        foreach (Package p in pkgs)
          if (p.CreationTime > newest.CreationTime)
            newest = p;

        latestPath = newest.DataPath;
        string buiPath = Path.Combine (newest.DataPath, "browseUI.xml");
        makeTopics (buiPath);
      }
    }
    #endregion

    // make topics from browseUI.xml
    void makeTopics (string buiPath)
    {
      // A missing browseUI.xml leaves the default editor-pick values and no topics.
      if (!File.Exists (buiPath) ) {
        return;
      }

      // Create a new XmlDocument
      XmlDocument xmldoc_bui = new XmlDocument ();
      System.Xml.XmlTextReader reader = null;
      try {
        reader = new System.Xml.XmlTextReader (buiPath);
        reader.WhitespaceHandling = WhitespaceHandling.None;
        // Whitespace nodes are dropped, so ChildNodes below carries no whitespace-only text nodes.
        xmldoc_bui.Load (reader);
      } catch (Exception ex) {
        // A file that fails to parse is ignored the same way as a missing one.
        return;
      } finally {
        reader.Close ();
      }
      XmlElement rootDoc = xmldoc_bui.DocumentElement;
      string item1 = string.Empty;

      // Editor pick
      try {
        // Only the first channel element is read, and any error here just keeps the defaults for
        // the message and the order.
        XmlNodeList chList = rootDoc.GetElementsByTagName (MagicTxt.chTag);
        if (chList.Count > 0) {
          XmlNodeList epmsgElemList = ((XmlElement)chList[0]).GetElementsByTagName(MagicTxt.epmsgTag);
          if (epmsgElemList.Count > 0)
            m_epMessage = epmsgElemList[0].InnerText;

          XmlNodeList epOrderElemList = ((XmlElement)chList[0]).GetElementsByTagName(MagicTxt.epOrderTag);
          if (epOrderElemList.Count > 0)
            m_epOrder = ((XmlElement)epOrderElemList[0]).GetAttribute (MagicTxt.epOrderAttr);
        }
      } catch (Exception ex) {}

      XmlNodeList topicList = rootDoc.GetElementsByTagName(MagicTxt.topicTag);
      // Topics are read only when exactly one topic root exists; zero or several leave the tables
      // empty.
      if (topicList.Count != 1)
        return;
      XmlElement topicRoot = topicList[0] as XmlElement;
      // create topic
      foreach (XmlNode child in topicRoot.ChildNodes) {
        XmlElement c = child as XmlElement;
        // Children that are not elements with the node or main tag, such as comments, are skipped.
        if (c == null || (c.Name != MagicTxt.topicNodeTag && c.Name != MagicTxt.topicMainTag))
          continue;

        if (c != null) {
          // The title is the key everywhere, so a later topic whose title was already seen is
          // skipped whole and the first one wins.
          string key = c.Attributes[MagicTxt.topicTitleAttr].Value;

          // already registered? skip it
          if (m_Topics.ContainsKey (key))
            continue;

          // store the order
          m_OrderedTopics.Add (key);

          // storage for order of topics
          ArrayList topicSubs = new ArrayList ();
          // add the order of sub-topics
          m_OrderedSubTopics.Add (key, topicSubs);

          NameValueCollection topic;

          // A node topic has one entry, its own title mapped to its search string, so its
          // sub-topic count reported later is 0.
          if (c.Name == MagicTxt.topicNodeTag) {
            // if node
            topic = new NameValueCollection(1);
            // add as is
            topic.Add (key, c.Attributes[MagicTxt.topicSearchAttr].Value);
            m_Topics[key] = topic;
            // register order
            topicSubs.Add (key);
          } else if (c.Name == MagicTxt.topicMainTag) {
            topic = new NameValueCollection();
            // add main as well
            topic.Add (key, c.Attributes[MagicTxt.topicSearchAttr].Value);

            // foreach sub topic
            foreach (XmlNode subTopicNode in c) {
              XmlElement subTopic = subTopicNode as XmlElement;
              if (subTopic == null)
                continue;
              string subKey = subTopic.Attributes[MagicTxt.topicTitleAttr].Value;
              // A sub-topic that repeats a title already in this topic, including the main title,
              // is skipped and the first search string is kept.
              if (topic.Get (subKey) == null) {
                topic.Add (subKey, subTopic.Attributes[MagicTxt.topicSearchAttr].Value );
                // register order
                topicSubs.Add (subKey);
              }

            }
            m_Topics[key] = topic;
          }

        }
      }

    }

    private Resource rm = Resource.Instance.GetResource();

    #region IUIHandler Members

    /// <summary>
    /// Provides an interface to access
    ///    the different roopackUI data, i.e Topics, Filters, etc..
    /// </summary>
    /// <param name="qs">QueryString</param>
    /// <returns>Xml Packaged with UI data</returns>
    public SearchResult GetUIData (Melsatia.Utilities.QueryString qs, string path)
    {
      string searcher = null;
      string searcherId = null;
      SearchResult result = new SearchResult ();

      // An unknown path, or a request without searcherid, returns the empty SearchResult created
      // above.
      switch (path) {
        case "/topics":
          searcher = qs["searcherid"];
          if (searcher == null)
            break;
          searcherId = UrlUtility.DoubleDecode(searcher);

          // Without flt the top-level list is built; with it, the list holds the sub-topics of the
          // topic whose title hash equals flt.
          string flt = qs["flt"];
          if (flt == null)
            result = GetTopicListXml (searcherId);
          else
            result = GetSubTopicListXml (searcherId, flt);
        break;

        case "/topicqr":
        case "/topicresult":
          searcher = qs["searcherid"];
          if (searcher == null)
            break;
          searcherId = UrlUtility.DoubleDecode(searcher);

          string firstLevelTopic = null;
          string secondLevelTopic = null;
          int offset = 1, length = 10;
          bool top = false;

          if (qs["flt"] != null)
            firstLevelTopic = qs["flt"];

          if (qs["slt"] != null)
            secondLevelTopic = qs["slt"];

          if (qs["offset"] != null)
            offset = Convert.ToInt32(qs["offset"]);

          if (qs["len"] != null)
            length = Convert.ToInt32(qs["len"]);

          // top wins over len: with len=20 and top=5 the length is 5, and top is passed to the XML
          // builder.
          if (qs["top"] != null) {
            top = true;
            length = Convert.ToInt32(qs["top"]);
          }

          // Both levels are needed, because the topic search string is found from the flt and slt
          // pair.
          if (searcherId == string.Empty || firstLevelTopic == null || secondLevelTopic == null) {
            MelsatiaErrorRH err = new MelsatiaErrorRH();
            result.HtmlResult = new StringBuilder(err.GetErrorPage (1, rm.GetString("noSearch", Resource.Instance.CurrentCulture)));
            break;
          }

          // Enabling Sessions for Paging
          string sid = qs["sid"];
          int sessId = 0;
          Melsatia.WebServer.SessionManager.Session theSession;
          // A given sid is parsed as it stands; without one a new session is created and its ID
          // used.
          if (sid != null)
          {
            sessId = Int32.Parse(sid);
          }
          else
          {
            theSession = Melsatia.WebServer.SessionManager.Instance.New();
            sessId = theSession.ID;
          }

          // The session is fetched by ID in both cases, and its own ID replaces sessId.
          theSession = Melsatia.WebServer.SessionManager.Instance.GetSession(sessId);
          sessId = theSession.ID;
          // The GenerateSearchResult is kept in the session under GSR, so later pages of the same
          // query reuse it.
          GenerateSearchResult gsr = theSession["GSR"] as GenerateSearchResult;
          result.sessionId = sessId;
          if (gsr == null)
          {
            gsr = new GenerateSearchResult();
            theSession["GSR"] = gsr;
          }

          // The search string is null and the display text empty when flt or slt matches no title
          // hash.
          string topic = GetTopicString (searcherId, firstLevelTopic,secondLevelTopic);
          string displayText = GetDisplayString(searcherId, firstLevelTopic, secondLevelTopic);

          // Get Full Topic Parsing
          int numhits = 0;
          // /topicqr returns the raw Lucene results and /topicresult the rendered XML; both fill
          // numhits through ref.
          if (path == "/topicqr")
            result.luceneResults = gsr.GetTopicResults (searcherId, topic, offset , length, ref numhits);
          else
            result.HtmlResult = new StringBuilder(gsr.GetTopicResultXml (searcherId, topic, displayText, offset, length, sessId, firstLevelTopic, secondLevelTopic, top, ref numhits));

          result.TotalResults = numhits;
        break;

        case "/editorpick":
          searcher = qs["searcherid"];
          if (searcher == null)
            break;
          searcherId = UrlUtility.DoubleDecode(searcher);
          // Editor picks use a new GenerateSearchResult each time, not the session one.
          GenerateSearchResult epGsr = new GenerateSearchResult();
          result.HtmlResult = new StringBuilder(epGsr.epGetSearchXML(searcherId, 1));
        break;

      }




      return result;
    }

    /// <summary>
    /// Writes xmldata with the subscription id, level "one", one topic element per title in file
    /// order, and a closing message.
    /// </summary>
    protected SearchResult GetTopicListXml (string subId)
    {
      Hashtable topics = m_Topics;
      // Create a new XmlDocument
      XmlDocument xmldoc = new XmlDocument();
      XmlElement rootDoc = xmldoc.CreateElement("xmldata");

      XmlElement subNode = xmldoc.CreateElement("subscriptionid");
      subNode.AppendChild(xmldoc.CreateTextNode(subId));
      rootDoc.AppendChild(subNode);

      XmlElement level = xmldoc.CreateElement ("level");
      level.AppendChild(xmldoc.CreateTextNode("one"));
      rootDoc.AppendChild(level);
      // each topics
      foreach (string topic in m_OrderedTopics)
      {
        XmlElement topNode    = xmldoc.CreateElement("topic");
          XmlElement discriptor = xmldoc.CreateElement ("display");
            discriptor.AppendChild(xmldoc.CreateTextNode(topic));
            topNode.AppendChild (discriptor);
          XmlElement filter = xmldoc.CreateElement ("flt");
            // The title's hash string is what clients send back as flt and what the lookup methods
            // below compare against.
            int val = topic.GetHashCode ();
            filter.AppendChild(xmldoc.CreateTextNode ( val.ToString () ) );
            topNode.AppendChild (filter);
          NameValueCollection subs = (NameValueCollection) (topics[topic]);
          XmlElement count = xmldoc.CreateElement ("subtopiccount");
          // The collection also holds the topic itself, so a main topic with three sub-topics
          // reports 3 and a node topic reports 0.
          count.AppendChild (xmldoc.CreateTextNode (Convert.ToString (subs.Count - 1)));
          topNode.AppendChild (count);

        rootDoc.AppendChild (topNode);
      }

      XmlElement message = xmldoc.CreateElement("message");
      message.AppendChild(xmldoc.CreateTextNode("Topic List"));
      rootDoc.AppendChild (message);

      xmldoc.AppendChild (rootDoc);

      SearchResult result = new SearchResult ();
      result.HtmlResult = new StringBuilder(xmldoc.OuterXml);

      return result;
    }

    /// <summary>
    /// Returns the handler's own table, not a copy, so callers see and share its contents.
    /// </summary>
    public Hashtable GetTopics (string subId)
    {
      return m_Topics;
    }

    public ArrayList GetOrderedTopics (string subId)
    {
      return m_OrderedTopics;
    }

    /// <summary>
    /// Finds the topic whose title hash equals flt. If none does, the list stays empty and parent
    /// stays null, so the XML has no topic elements.
    /// </summary>
    protected SearchResult GetSubTopicListXml (string subId, string flt)
    {
      Hashtable topics = m_Topics;
      ArrayList topicSub = new ArrayList ();
      string parent = null;
      // for each topic
      foreach (string key in topics.Keys)
        // if selected ?
        if (key.GetHashCode().ToString() == flt) {
          topicSub = m_OrderedSubTopics[key] as ArrayList;
          parent = key;
          break;
        }
      // at this poiint, topicSub is a list of sub topics

      // Create a new XmlDocument
      XmlDocument xmldoc = new XmlDocument();
      XmlElement rootDoc = xmldoc.CreateElement("xmldata");

        XmlElement subNode = xmldoc.CreateElement("subscriptionid");
        subNode.AppendChild(xmldoc.CreateTextNode(subId));
        rootDoc.AppendChild(subNode);

        XmlElement level = xmldoc.CreateElement ("level");
        level.AppendChild(xmldoc.CreateTextNode("two"));
        rootDoc.AppendChild(level);

        XmlElement parentNode = xmldoc.CreateElement("parent");
        parentNode.AppendChild(xmldoc.CreateTextNode(parent));
        rootDoc.AppendChild(parentNode);

        // for each node
        foreach (string subTopicFilter in topicSub) {
          // skip the parent
          if (subTopicFilter == parent)
            continue;

          // Each sub-topic echoes the parent's flt next to its own slt hash, the pair that
          // GetTopicString needs.
          XmlElement topNode    = xmldoc.CreateElement("topic");

            XmlElement discriptor = xmldoc.CreateElement ("display");
            discriptor.AppendChild(xmldoc.CreateTextNode(subTopicFilter));
            topNode.AppendChild (discriptor);

            XmlElement parentFilter = xmldoc.CreateElement ("flt");
            parentFilter.AppendChild(xmldoc.CreateTextNode (flt));
            topNode.AppendChild (parentFilter);

            XmlElement filter = xmldoc.CreateElement ("slt");
            int val = subTopicFilter.GetHashCode ();
            filter.AppendChild(xmldoc.CreateTextNode ( val.ToString () ) );
            topNode.AppendChild (filter);

          rootDoc.AppendChild (topNode);
        }

      XmlElement message = xmldoc.CreateElement("message");
      message.AppendChild(xmldoc.CreateTextNode("SubTopic List"));
      rootDoc.AppendChild (message);

      xmldoc.AppendChild (rootDoc);
      
      SearchResult result = new SearchResult ();
      result.HtmlResult = new StringBuilder(xmldoc.OuterXml);

      return result;
    }

    /// <summary>
    /// Unlike GetSubTopicListXml, returns null when no title hash matches flt, and the list it
    /// returns is the handler's own.
    /// </summary>
    public ArrayList GetSubTopicList (string subId, string flt)
    {
      Hashtable topics = m_Topics;
      ArrayList topicSub = null;
      // for each topic
      foreach (string key in topics.Keys)
        // if selected ?
        if (key.GetHashCode().ToString() == flt) {
          topicSub = m_OrderedSubTopics[key] as ArrayList;
          break;
        }
      
      return topicSub;
    }

    /// <summary>
    /// Returns the top-level title whose hash string equals flt, or null.
    /// </summary>
    public string GetParentTopicString (string subId, string flt)
    {
      Hashtable topics = m_Topics;
      // for each topic
      foreach (string key in topics.Keys)
      {
        if (key.GetHashCode ().ToString () == flt)
          return key;
      }

      return null;
    }
    /// <summary>
    /// Matches flt against the top-level titles, then slt against every entry of that topic, the
    /// topic itself included, so an slt equal to flt yields the main search string. Returns null
    /// when either match fails, and only the first flt match is searched.
    /// </summary>
    public string GetTopicString (string subId, string flt, string slt)
    {
      Hashtable topics = m_Topics;
      // for each topic
      string topic = null;
      foreach (string key in topics.Keys)
      {
        if (key.GetHashCode ().ToString () == flt)
        {
          NameValueCollection sub = topics[key] as NameValueCollection;
          foreach (string subTopic in sub.AllKeys)
            if (subTopic.GetHashCode ().ToString () == slt)
            {
              topic = sub[subTopic];
              break;

            }
          break;
        }
      }
      return topic;
    }

    /// <summary>
    /// Uses the same two-step match as GetTopicString but returns the matched title, or an empty
    /// string when nothing matches.
    /// </summary>
    public string GetDisplayString (string subId, string flt, string slt)
    {
      Hashtable topics = m_Topics;
      // for each topic
      foreach (string key in topics.Keys)
      {
        if (key.GetHashCode ().ToString () == flt) {
          NameValueCollection sub = topics[key] as NameValueCollection;
          foreach (string subTopic in sub.AllKeys) {
            if (subTopic.GetHashCode ().ToString () == slt)
            {
              return subTopic;
            }
          }
        }
      }
      return string.Empty;
    }
    #endregion

    /// <summary>
    /// Both this method and GetEditorPics return an empty string whatever the handler holds.
    /// </summary>
    protected string GetTopicResult ()
    {
      return string.Empty;
    }

    protected string GetEditorPics ()
    {
      return string.Empty;
    }

  }
}
