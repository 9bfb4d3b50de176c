/*
 * Splits a raw query string on '&' and '=' into this name/value collection when Create builds it.
 */
using System;
using System.Collections.Specialized;

namespace Melsatia.WebServer {
    public class QueryString : NameValueCollection {
        private string _queryString;

        private QueryString(string queryString) {
            _queryString = queryString;
            ParseVars();
        }

        public static QueryString Create (string queryString) {
            return new QueryString(queryString);
        }

        public static QueryString Create() {
            return new QueryString(String.Empty); ;
        }

        private void ParseVars() {
            string[] nameValue;
            string[] nameValues = _queryString.Split('&');
            foreach (string item in nameValues) {
                nameValue = item.Split('=');
                // Only items with exactly one '=' are kept, so 'a' and 'a=b=c' drop out; assigning
                // by indexer makes a repeated name keep its last value.
                if (nameValue.Length == 2) this[nameValue[0]] = nameValue[1];
            }
        }
    }
}
