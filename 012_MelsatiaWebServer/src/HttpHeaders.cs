using System;
using System.Collections;
using System.Text;

namespace Melsatia.WebServer
{
    /// <summary>
    /// Headers object.
    /// </summary>
    public class HttpHeaders : HttpHeaderConstants
    {
        #region private members
        private ArrayList _headerByteStrings;
        private Hashtable _knownRequestHeaders;
        #endregion

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="headerByteStrings">The actual HTTP header buffer to parse</param>
        public HttpHeaders( ArrayList headerByteStrings )
        {
            _headerByteStrings = headerByteStrings;
        }

        /// <summary>
        /// Reads the headers and creates a table for easy access to the most common headers
        /// </summary>
        public void ParseHeaders()
        {
            // Only known headers are kept, indexed by GetKnownRequestHeaderIndex. Unknown headers
            // are dropped.
            _knownRequestHeaders = new Hashtable( 7 ); 
            // Starts at 1 because entry 0 is the request line, not a header.
            for ( int i = 1; i < _headerByteStrings.Count; i++ )
            {
                ByteString bs = (ByteString)_headerByteStrings[i];
                string s = bs.GetString();
                // The split is at the first colon only, so values that contain colons, such as
                // "Host: a:80", stay whole.
                int c = s.IndexOf(':');
                if (c >= 0)
                {
                    string name = s.Substring(0, c).Trim();
                    string val = s.Substring(c + 1).Trim();
                    int h = GetKnownRequestHeaderIndex(name); // maps a known header name to an index
                    if ( h >= 0 )
                    {
                        _knownRequestHeaders[h] = val;
                    }
                }
            }
        }

        /// <summary>
        /// Returns the value of a known header (null if it was not sent), or an empty string for an unknown header.
        /// </summary>
        /// <param name="header">The name of the header i.e. HttpHeaderConstants.Host</param>
        /// <returns>The value of the header, null or an empty string</returns>
        public string GetValue(string header)
        {
            // GetValue is only valid after ParseHeaders, which creates the table.
            int idx = GetKnownRequestHeaderIndex(header);
            if ( idx != -1 )
            {
                return _knownRequestHeaders[idx] as string;
            }
            return string.Empty;
        }
    }
}
