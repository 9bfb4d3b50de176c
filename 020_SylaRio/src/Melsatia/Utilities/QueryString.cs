using System;
using System.Collections.Specialized;

namespace Melsatia.Utilities {
  /// <summary>
  /// A Class to handle submitted querystrings
  /// </summary>
  public class QueryString : NameValueCollection {
    #region Constructor and Destructor

    /// <summary>
    ///  A private constructor, called by the factory methods
    /// </summary>
    /// <param name="queryString"></param>
    private QueryString(string queryString) {
      _queryString = queryString;
      ParseVars();
    }

    #endregion
    #region Public Static Methods

    /// <summary>
    /// Default Factory - Builds the Querystring from the given string
    /// </summary>
    /// <returns>New QueryString</returns>
    public static QueryString Create(string queryString) {
      return new QueryString(queryString);
    }
    /// <summary>
    /// Override of default factory - Builds a blank Querystring
    /// </summary>
    /// <returns>New Blank QueryString</returns>
    public static QueryString Create() {
      return new QueryString(string.Empty);
    }

    #endregion
    #region Private/Protected Methods

    /// <summary>
    /// Parses the query string into name/value pairs.
    /// </summary>
    private void ParseVars() {
      // Only the text between the first '?' and the next one is parsed. For example, "p?x=1&y=2"
      // gives x=1 and y=2. Without a '?', the whole string is parsed.
      string[] urlBits = _queryString.Split(new char[] { '?' });
      if (urlBits.Length >= 2) {
        urlBits = urlBits[1].Split(new char[] { '&' });
      } else {
        urlBits = _queryString.Split(new char[] { '&' });
      }
      for (int i = 0; i < urlBits.Length; i++) {
        // Pieces without exactly one '=' are dropped, such as "flag" or "a=b=c". A repeated name
        // keeps its last value. Values are not URL-decoded.
        string[] pair = urlBits[i].Split(new char[] { '=' });
        if (pair.Length == 2) {
          this[pair[0]] = pair[1];
        }
      }
    }

    #endregion
    #region Public Properties

    /// <summary>
    /// The source of the Query string.
    /// </summary>
    public string OriginalQueryString {
      get {
        return this._queryString;
      }
    }
    #endregion
    #region Private Members

    private string _queryString = string.Empty;

    #endregion
  }
}
