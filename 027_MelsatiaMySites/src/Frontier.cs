/*
 * Seeds the persistent fetch queue with one FetchObject per site and then hands out batches.
 * Dependency objects come first, and HTML objects only when no dependency is accepted. Each
 * dequeued candidate goes through FilterSuccess, which checks depth, the seen-set m_HBV,
 * unsupported URLs, the file-type mask and the site's domain rule. Accepted URLs are recorded in
 * m_HBV, which GetHBV exposes. Byte and page limits stop a batch early or clear the queue.
 */
using System;
using System.Collections;
using Melsatia.Utilities;
using HTMLParser = _HTMLParser;
using log4net;

namespace Melsatia.MySites
{
  /// <summary>
  /// Summary description for Frontier.
  /// </summary>
  public class Frontier
  {
    /// <summary>
    /// Seen-set. Keys are the Uri of each accepted object and values are always false; only the
    /// keys are consulted.
    /// </summary>
    private Hashtable m_HBV;
    private int m_maxPages;
    private Uri m_siteUrl;
    private QueueManager queueManager;
    private ConfigurationManager configurationManager;
    private static readonly ILog LOG = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

    /// <summary>
    /// When sites is null the constructor returns before any field is set, so queueManager and
    /// m_HBV stay null.
    /// </summary>
    public Frontier(Site[] sites, int maxPages, QueueManager queueManager, ConfigurationManager configurationManager)
    {
      if (sites == null) return;
      this.queueManager = queueManager;
      this.configurationManager = configurationManager;
      m_maxPages = maxPages;
      m_HBV = new Hashtable();
      FetchObject fObj;
      foreach (Site site in sites)
      {
        fObj = new FetchObject();

        fObj.OutlinkObj = new HTMLParser.OutlinkObject();
        fObj.OutlinkObj.FullUrl = site.SiteURL;
        fObj.OutlinkObj.BaseUrl = site.SiteURL;
        fObj.OutlinkObj.PartialUrl = site.SiteURL;
        try
        {
          // A seed with a malformed URL is logged and skipped, so it is never enqueued.
          fObj.Url = new Uri(site.SiteURL);
        }
        catch (UriFormatException e)
        {
          LOG.Error(e);
          continue;
        }
        // When there are several sites, the last valid one wins. SUB_DOMAIN compares every
        // URL against this host.
        m_siteUrl = fObj.Url;
        fObj.CurDepth = 0;
        // Adding one lets a level of 0 still fetch the seed itself: depth 0 >= 1 is false.
        fObj.MaxDepth = site.SiteLinkLevel + 1;
        fObj.FilterType = site.SiteFilterType;
        fObj.OutlinkObj.Type = HTMLParser.OutlinkType.HTML;
        fObj.GetImages = ((Melsatia.Subscriptions.Subscription)site).ImageCopyFlag;
        fObj.SizeLimit = site.SiteSizeLimit;
        fObj.FileType = site.FileTypes;
        fObj.PageLimit = site.SitePageLimit;
        fObj.FileSizeLimit = site.FileSize;
        fObj.DisplayUrl = site.DisplayUrl;
        this.queueManager.FetchObjectQ.Enqueue(fObj);
      }
    }
    /// <summary>
    /// Runs its checks in order and returns false at the first failure. Both callers catch any
    /// exception thrown here and then accept the object.
    /// </summary>
    private bool FilterSuccess(FetchObject fo)
    {
      if (fo.CurDepth >= fo.MaxDepth || m_HBV.ContainsKey(fo.Url))
      {
        return false;
      }

      if (Utils.UrlNotSupported(fo.Url.AbsoluteUri))
      {
        return false;
      }

      // The decimal string acts as a bitmask. For example, "11" gives 11 & 1 = 1 (documents kept),
      // 11 & 10 = 10 (audio/video kept) and 11 & 100 = 0 (other files rejected). Convert.ToInt32
      // of a null string yields 0.
      int doctypes = Convert.ToInt32(fo.FileType);
      bool typeMatch = true;

      if (doctypes == 0) // do not download any docs or audio videos
      {
        // These checks also change the outlink type to UNKNOWN, so the Indexer later skips these
        // URLs.
        if (IsDoc(fo.Url.AbsoluteUri, fo.OutlinkObj))
        {
          typeMatch = false;
        }
        else if (IsAudioVideo(fo.Url.AbsoluteUri, fo.OutlinkObj))
        {
          typeMatch = false;
        }
        else if (IsAnyOther(fo.Url.AbsoluteUri, fo.OutlinkObj))
        {
          typeMatch = false;
        }
      }
      else
      {
        // Classification stops at the first match, in the order document, audio/video, other. A
        // URL matching none keeps type 0 and passes the mask check.
        int type = 0;
        if (IsDoc(fo.Url.AbsoluteUri, fo.OutlinkObj))
        {
          type = 1;
        }
        else if (IsAudioVideo(fo.Url.AbsoluteUri, fo.OutlinkObj))
        {
          type = 10;
        }
        else if (IsAnyOther(fo.Url.AbsoluteUri, fo.OutlinkObj))
        {
          type = 100;
        }
        if (type != 0 && ((doctypes & type) == 0))
        {
          typeMatch = false;
        }
      }

      if (!typeMatch)
      {
        return typeMatch;
      }

      bool isWithinBounds = true;

      string parentDomainName = new Uri(fo.OutlinkObj.BaseUrl).GetLeftPart(UriPartial.Authority);
      string childDomainName = fo.Url.GetLeftPart(UriPartial.Authority);

      string[] parentDomains = parentDomainName.Split('.');
      string[] childDomains = childDomainName.Split('.');

      switch (fo.FilterType)
      {
        case FILTER_TYPE.TOP_LEVEL_DOMAIN:
        {
          // The URL is rejected when either the second-level or the top-level label differs.
          if (!parentDomains[parentDomains.Length - 2].Equals(childDomains[childDomains.Length - 2]) ||
            !parentDomains[parentDomains.Length - 1].Equals(childDomains[childDomains.Length - 1]))
          {
            isWithinBounds = false;
          }
          break;
        }
        case FILTER_TYPE.NEG_TOP_LEVEL_DOMAIN:
        {
          // Rejects the URL when both of the last two labels match the parent's, which keeps the
          // crawl off the parent's own domain.
          if (parentDomains[parentDomains.Length - 2].Equals(childDomains[childDomains.Length - 2]) &&
            parentDomains[parentDomains.Length - 1].Equals(childDomains[childDomains.Length - 1]))
          {
            isWithinBounds = false;
          }
          break;
        }
        case FILTER_TYPE.SUB_DOMAIN:
        {
          string domain = m_siteUrl.Host;
          string server = fo.Url.Host;
          if (domain.IndexOf("www.") == 0)
            domain = domain.Substring(4);
          if (server.IndexOf("www.") == 0)
            server = server.Substring(4);

          if (!domain.Equals(server))
          {
            // Compares labels from the right. With domain example.com, news.example.com matches
            // com and example and is accepted, while example.org fails on the last label. A server
            // with fewer labels than the domain is rejected.
            string[] domain_entities = domain.Split('.');
            string[] server_entities = server.Split('.');
            if (domain_entities.Length > server_entities.Length)
            {
              isWithinBounds = false;
            }
            else
            {
              int j = server_entities.Length - 1;
              for (int i = domain_entities.Length - 1; i >= 0; --i)
              {
                if (!domain_entities[i].Equals(server_entities[j--]))
                {
                  isWithinBounds = false;
                  break;
                }
              }
            }
          }
          break;
        }
        case FILTER_TYPE.NEG_EXACT_DOMAIN:
        {
          if (parentDomainName.Equals(childDomainName))
          {
            isWithinBounds = false;
          }
          break;
        }
        case FILTER_TYPE.NO_FILTER:
        {
          break;
        }
        // NO_FILTER and EXACT_DOMAIN leave isWithinBounds true, so the domain step accepts every
        // URL.
        case FILTER_TYPE.EXACT_DOMAIN:
        {
          break;
        }
      }
      return isWithinBounds;
    }

    /// <summary>
    /// fetchType tells the caller which queue supplied the batch: DEP when any dependency was
    /// accepted, otherwise HTML.
    /// </summary>
    public ArrayList getNextFetchObjects(int count, long bytesCommited, int pagesDone, out FetchObjectReturnType fetchType)
    {
      // if none return dowload specific
      ArrayList arr = getNextDepsFetchObjects(count, bytesCommited);
      fetchType = FetchObjectReturnType.DEP;
      if (arr.Count == 0)
      {
        arr = getNextHTMLFetchObjects(count, bytesCommited, pagesDone);
        fetchType = FetchObjectReturnType.HTML;
      }
      return arr;
    }

    /// <summary>
    /// count falls only for accepted objects, so dropped objects do not use up the batch. The loop
    /// also ends when the queue is empty.
    /// </summary>
    private ArrayList getNextDepsFetchObjects(int count, long bytesCommited)
    {
      ArrayList arr = new ArrayList();

      Melsatia.Utilities.PersistentQ q = this.queueManager.FetchObjectDepsQ;
      FetchObject fObj;
      while (count != 0)
      {
        fObj = q.Dequeue() as FetchObject;
        if (fObj == null) break;

        // The object just dequeued is not returned, and the rest of the dependency queue is
        // discarded.
        if (bytesCommited > fObj.SizeLimit)
        {
          q.Clear();
          break;
        }

        bool cond = true;
        try
        {
          cond = FilterSuccess(fObj);
        }
        catch
        {
          cond = true;
        }

        if (cond)
        {
          // Url is replaced with the FullUrl form before it is recorded, so m_HBV holds that form.
          // This line is outside the try, so a UriFormatException from it reaches the caller.
          fObj.Url = new Uri(fObj.OutlinkObj.FullUrl);
          if (!m_HBV.ContainsKey(fObj.Url))
          {
            m_HBV.Add(fObj.Url, false);
          }

          arr.Add(fObj);
          count--;

          LOG.Debug("Frontier: Adding " + fObj.Url.AbsoluteUri);
        }
        else
        {
          LOG.Debug("Frontier: Dropping " + fObj.Url.AbsoluteUri);
        }
      }
      return arr;
    }

    private ArrayList getNextHTMLFetchObjects(int count, long bytesCommited, int pagesDone)
    {
      ArrayList arr = new ArrayList();

      Melsatia.Utilities.PersistentQ q = this.queueManager.FetchObjectQ;
      FetchObject fObj;
      // Counts the objects accepted into this batch.
      int i = 0;
      while (true)
      {
        if (i == count)
        {
          break;
        }

        fObj = q.Dequeue() as FetchObject;

        // Stops without clearing the queue. For example, with PageLimit 50, pagesDone 48 and count
        // 5, the batch ends after 2 accepts because 48 + 2 >= 50. The object just dequeued is not
        // returned.
        if (fObj == null || (fObj.PageLimit != -1 && (pagesDone + i) >= fObj.PageLimit))
        {
          break;
        }

        if (fObj.PageLimit != -1 && (pagesDone >= fObj.PageLimit))
        {
          q.Clear();
          break;
        }

        // Exceeding the size limit discards everything still queued.
        if (bytesCommited > fObj.SizeLimit)
        {
          q.Clear();
          break;
        }

        bool cond = true;
        try
        {
          cond = FilterSuccess(fObj);
        }
        catch
        {
          cond = true;
        }
        if (cond)
        {
          fObj.Url = new Uri(fObj.OutlinkObj.FullUrl);
          if (!m_HBV.ContainsKey(fObj.Url))
          {
            m_HBV.Add(fObj.Url, false);
          }

          arr.Add(fObj);
          i++;

          LOG.Debug("Frontier: Adding " + fObj.Url.AbsoluteUri);
        }
        else
        {
          LOG.Debug("Frontier: Dropping " + fObj.Url.AbsoluteUri);
        }
      }
      return arr;
    }

    /// <summary>
    /// On a match the outlink type is set to UNKNOWN whether or not the mask then accepts the URL.
    /// Indexer.processRewrittenObject returns early for UNKNOWN objects.
    /// </summary>
    private bool IsDoc(string url, HTMLParser.OutlinkObject obj)
    {
      bool isDoc = false;
      if (Utils.IsDoc(url))
      {
        obj.Type = HTMLParser.OutlinkType.UNKNOWN;
        isDoc = true;
      }
      return isDoc;
    }

    private bool IsAudioVideo(string url, HTMLParser.OutlinkObject obj)
    {
      bool isAVM = false;
      if (Utils.IsAudioVideo(url))
      {
        obj.Type = HTMLParser.OutlinkType.UNKNOWN;
        isAVM = true;
      }
      return isAVM;
    }

    private bool IsAnyOther(string url, HTMLParser.OutlinkObject obj)
    {
      bool isAny = false;
      if (Utils.IsAnyOther(url))
      {
        obj.Type = HTMLParser.OutlinkType.UNKNOWN;
        isAny = true;
      }
      return isAny;
    }

    /// <summary>
    /// Returns the live table, so callers see and share every later addition.
    /// </summary>
    public Hashtable GetHBV()
    {
      return m_HBV;
    }
  }
}
