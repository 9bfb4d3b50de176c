/*
 * A plain property bag that passes one fetch request through IFetchInfo. It carries the URL, the
 * update service, fetch data and type, the subscription id, size limits, the file-type string,
 * fallback URLs and the current depth. No property validates or derives anything, so every value
 * comes straight from the caller.
 */
using System;
using Melsatia.Update;

namespace Melsatia.MySites {
  public class MySitesFetchInfo : IFetchInfo {
    private Uri m_url;
    private IUpdateService _updateService;
    private IFetchData _fetchData;
    private IFetchType _fetchType;
    private string _subscriptionId;
    private int _fileSizeLimit;
    /// <summary>
    /// Backs the TotalSizeLimit property.
    /// </summary>
    private long _siteSizeLimit;
    private string _fileType;
    private string[] _fallbackUrls;
    private int _currentDepth;

    public Uri Url {
      get {
        return (m_url);
      }
      set {
        m_url = value;
      }
    }

    public IUpdateService UpdateService {
      get {
        return (_updateService);
      }
      set {
        _updateService = value;
      }
    }

    public IFetchData FetchData {
      get {
        return (_fetchData);
      }
      set {
        _fetchData = value;
      }
    }

    public IFetchType FetchType {
      get {
        return (_fetchType);
      }
      set {
        _fetchType = value;
      }
    }

    public string SubscriptionId {
      get {
        return (_subscriptionId);
      }
      set {
        _subscriptionId = value;
      }
    }

    public int FileSizeLimit {
      get {
        return (_fileSizeLimit);
      }
      set {
        _fileSizeLimit = value;
      }
    }

    public long TotalSizeLimit {
      get {
        return (_siteSizeLimit);
      }
      set {
        _siteSizeLimit = value;
      }
    }

    public string FileType {
      get {
        return (_fileType);
      }
      set {
        _fileType = value;
      }
    }

    public string[] FallbackUrls {
      get {
        return (_fallbackUrls);
      }
      set {
        _fallbackUrls = value;
      }
    }

    public int CurrentDepth {
      get {
        return (_currentDepth);
      }
      set {
        _currentDepth = value;
      }
    }

    /// <summary>
    /// Leaves every field at its default value (null or zero) until the caller sets the properties.
    /// </summary>
    public MySitesFetchInfo() {}
  }
}
