using System;
using System.Collections.Specialized;
using System.Runtime.InteropServices;
using System.Text;
using BaseServices.Queries.Clients.Archive;

using Melsatia.Update;

using Melsatia.Utilities;


namespace Melsatia.Update
{
	/// <summary>
	///		Log file url info.
	/// </summary>
	internal class QueryLogUrl : System.Collections.Specialized.NameValueCollection
	{
		#region -- Class Attributes -------------

		private string _url = null;
		private string _queryString = null;
		private RequestType _requestType = RequestType.Undefined;

		#endregion


		#region -- Constructor ------------------

		internal QueryLogUrl(string url)
		{
			_url = url;
			ParseVars();
		}

		#endregion


		#region -- Private functions ------------

		/// <summary>
		/// Request type is picked by the first marker found anywhere in the address, in this order,
		/// so an address holding both "/searchresult" and "/page" counts as a search.
		/// </summary>
		private void ParseVars()
		{
			// Determine request type
			if (_url.IndexOf("/searchresult") >= 0) {
				_requestType = RequestType.SearchResult;
			} else if (_url.IndexOf("/topicresult") >= 0) {
				_requestType = RequestType.TopicResult;
			} else if (_url.IndexOf("/browseui") >=0) {
				_requestType = RequestType.BrowseUI;
			} else if (_url.IndexOf("/page") >= 0 || _url.IndexOf("/rewrite") >= 0) {
				_requestType = RequestType.Resource;
			} else {
				_requestType = RequestType.Undefined;
			}
		
			// Extract query string
			int index = _url.IndexOf('?');
			// With no '?', the collection stays empty and Query and SearcherId return an empty
			// string.
			if (index < 0)
				return;

			_queryString = _url.Substring(index + 1);

			foreach (string variable in _queryString.Split('&')) {
				string[] variableParts = variable.Split('=');
				// Pairs without exactly one '=' are skipped, so "a" and "a=b=c" add nothing; a
				// repeated name keeps the last value.
				if (variableParts.Length == 2) {
					this[variableParts[0]] = variableParts[1];
				}
			}
		}

		#endregion


		#region -- Public functions -------------

		internal RequestType Request
		{
			get {
				return _requestType;
			}
		}

		internal string Query
		{
			get {
				string query = this["txtSearch"];
				// In some special cases, the query may be double encoded. e.g. http://www.google.co.uk
				query = (query != null 
							? UrlUtility.UrlDecode(UrlUtility.UrlDecode(query), System.Text.Encoding.UTF8) 
							: String.Empty);
				return query;
			}
		}

		internal string SearcherId
		{
			get {
				string query = this["searcherid"];
				// In some special cases, the query may be double encoded. e.g. http://www.google.co.uk
				query = (query != null 
							? UrlUtility.UrlDecode(UrlUtility.UrlDecode(query), System.Text.Encoding.UTF8) 
							: String.Empty);
				return query;
			}
		}

		/// <summary>
		/// Returns a hash code for this QueryLogUrl object.
		/// </summary>
		/// <returns>A hash code for this object, suitable for use in hashing algorithms and data structures like a hash table</returns>
		public override int GetHashCode() 
		{
			// The type name leads the key, so entries of different types with matching parameters
			// never share a key string.
			StringBuilder hashBuilder = new StringBuilder(_requestType.ToString(), 128);
			hashBuilder.Append("|--|");

			string query = Query;
			string searcherId = SearcherId;

			if (_requestType == RequestType.SearchResult) {
				hashBuilder.Append(query);
				hashBuilder.Append("|--|");
				hashBuilder.Append(searcherId);
			} else if (_requestType == RequestType.TopicResult || _requestType == RequestType.BrowseUI) {
				string ignore = this["flt"];
				string separator = this["slt"];

				// Missing "flt" or "slt" values hash the same as empty ones.
				hashBuilder.Append(ignore != null ? ignore : string.Empty);
				hashBuilder.Append("|--|");
				hashBuilder.Append(separator != null ? separator : string.Empty);
				hashBuilder.Append("|--|");
				hashBuilder.Append(searcherId);
			} else if (_requestType == RequestType.Resource) {
				// Page fetches compare on the whole raw address, parameter order included.
				hashBuilder.Append(_url);
			};

			// Equality rests on this value alone, so two entries whose key strings differ but
			// whose string hashes collide compare equal.
			return hashBuilder.ToString().GetHashCode();
		}

		/// <summary>
		/// Checks whether a QueryLogUrl object's hashcode and the given object's hash code are the same
		/// </summary>
		/// <param name="obj">Object whose hash code is compared</param>
		public override bool Equals(object obj) 
		{			
			// This is a reference check, since the == operator is not overloaded here.
			if (this == obj) 
				return true;

			QueryLogUrl logObj = obj as QueryLogUrl;
			if (logObj != null)
				return (GetHashCode() == logObj.GetHashCode());
			else
				return false;
		}
		#endregion

		#region Nested type: RequestType

		internal enum RequestType 
		{
			Undefined, SearchResult, TopicResult, BrowseUI, Resource
		}

		#endregion
	}
}
