/*
 * Serializable records that carry one URL through the crawl stages. FetchObject holds the URL with
 * its depth and per-site limits. DownloadedObject holds the response and keeps the FetchObject
 * that produced it. ExtractedObject holds the parsed text and keeps the DownloadedObject, so later
 * stages can walk back to the original fetch settings. GlobalHBVObject pairs a response URL and
 * chunk id with a content type and an expiry tick. LocalMySitesPackages records a site's name,
 * URL, link level and storage path.
 */
using System;
using System.Collections.Specialized;
using Melsatia.Update;
using HTMLParser = _HTMLParser;

namespace Melsatia.MySites
{
  [Serializable]
  public class FetchObject : IFetchData {
    public HTMLParser.OutlinkObject OutlinkObj;
    private Uri m_uriUrl;
    /// <summary>
    /// Frontier.FilterSuccess rejects an object once CurDepth reaches MaxDepth. Seeds start at 0
    /// with MaxDepth set to the site's link level plus one.
    /// </summary>
    public int CurDepth;
    public int MaxDepth;
    public bool GetImages;
    /// <summary>
    /// Picks the domain rule that Frontier.FilterSuccess applies to this URL.
    /// </summary>
    public FILTER_TYPE FilterType;
    public string PkgId;
    public string DisplayUrl;
    public int MySitesInstanceID;
    /// <summary>
    /// Frontier parses this with Convert.ToInt32 and tests it against 1 (documents), 10
    /// (audio/video) and 100 (other files). A value of 0 excludes all three kinds.
    /// </summary>
    public string FileType;
    /// <summary>
    /// Once the caller's committed byte count exceeds this, Frontier clears the remaining queue.
    /// </summary>
    public long SizeLimit;
    /// <summary>
    /// A value of -1 disables the page limit in Frontier.getNextHTMLFetchObjects.
    /// </summary>
    public int PageLimit;
    public int FileSizeLimit;

    private IDownloadInfo _downloadInfo;
    public Uri Url {
      get {
        return (m_uriUrl);
      }
      set {
        m_uriUrl = value;
      }
    }
    public IDownloadInfo DownloadInfo {
      get {
        return (_downloadInfo);
      }
      set {
        _downloadInfo = value;
      }
    }
  }

  [Serializable]
  public class DownloadedObject
  {
    private FetchObject m_fetchObj;
    public String ContentType;
    public string Encoding;
    public Uri ResponseUri;
    public NameValueCollection Headers;
    public byte[] PageData;
    public DateTime Timestamp;
    public string Language;
    public string Location;

    /// <summary>
    /// The instance passed in is stored, so FetchObj returns the same FetchObject the caller holds.
    /// </summary>
    public DownloadedObject(ref FetchObject fo)
    {
      m_fetchObj = fo;
    }

    public FetchObject FetchObj
    {
      get
      {
        return m_fetchObj;
      }
    }
  }

  [Serializable]
  public class ExtractedObject
  {
    private DownloadedObject m_downloadedObj;
    public String Title;
    public String ExtractedText;
    public System.Collections.ArrayList ExtractedTextNodes;
    public String EmphasisText;
    public System.Collections.Hashtable OutlinksHash;

    public ExtractedObject(ref DownloadedObject dObj)
    {
      m_downloadedObj = dObj;
    }


    public DownloadedObject DownloadedObj
    {
      get
      {
        return m_downloadedObj;
      }
    }
  }

  [Serializable]
  public class GlobalHBVObject
  {
    public short packageContentType;
    public string chunkId;
    public long expiryTick;
    public String responseUrl;

    public GlobalHBVObject(string responseurl, string chunkid, Melsatia.PackageStore.PackageStore.TYPE cType, TimeSpan eTime)
    {
      responseUrl = responseurl;
      chunkId = chunkid;
      // The expiry is computed from local time as now plus eTime, stored in ticks.
      expiryTick = DateTime.Now.Add(eTime).Ticks;
      // The enum is stored as a short.
      packageContentType = (short)cType;
    }

    public GlobalHBVObject(string responseurl, string chunkid, Melsatia.PackageStore.PackageStore.TYPE cType, long eTick)
    {
      responseUrl = responseurl;
      chunkId = chunkid;
      expiryTick = eTick;
      packageContentType = (short)cType;
    }

    public GlobalHBVObject(string responseurl, string chunkid, Melsatia.PackageStore.PackageStore.TYPE cType)
    {
      responseUrl = responseurl;
      chunkId = chunkid;
      // TimeSpan(0, 24, 0, 0) is 0 days and 24 hours, so the default expiry is one day from now.
      expiryTick = DateTime.Now.Add(new TimeSpan(0, 24, 0, 0)).Ticks;
      packageContentType = (short)cType;
    }
  }

  [Serializable]
  public class LocalMySitesPackages
  {
    public string siteName;
    public string url;
    public int level;
    public string path;
    public LocalMySitesPackages(string sitename, string urlString, int linkLevel, string pathString)
    {
      siteName = sitename;
      url = urlString;
      level = linkLevel;
      path = pathString;
    }
  }
}
