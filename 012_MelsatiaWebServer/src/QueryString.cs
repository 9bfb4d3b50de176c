using System;
using System.Collections.Specialized;


namespace Melsatia.WebServer
{
    /// <summary>
    /// Summary description for QueryString.
    /// </summary>
    public class QueryString :  System.Collections.Specialized.NameValueCollection
    {
      private string _queryString; 
      
      /// <summary>
      /// Constructor
      /// </summary>
      private QueryString(string queryString)
      {
        _queryString = queryString; 
        ParseVars();
      }

      /// <summary>
      /// Create method
      /// </summary>
      public static QueryString Create(string queryString)
      {        
        return new QueryString(queryString); 
      }  

      /// <summary>
      /// Create method
      /// </summary>
      public static QueryString Create()
      {
          // An empty string splits into one empty piece, which has no '=' and adds nothing.
          return new QueryString(string.Empty);
      }

      /// <summary>
      /// This method is used to parse variables from query string
      /// </summary>
      private void ParseVars()
      {
        // Pairs without exactly one '=' are skipped, so "a", "a=" with no value kept only if split
        // gives two parts ("a=" gives two, value empty), and "a=b=c" is dropped. A repeated name
        // overwrites the earlier value.
        foreach(string s in _queryString.Split('&'))
        {
            String[] keyValuePair = s.Split('=');
            if(keyValuePair.Length == 2)
                base[keyValuePair[0]] = keyValuePair[1];
        }
      }
    }
}
