using System;
using System.Collections;
using AccessLucene;
using ArrayList=System.Collections.ArrayList;
using Melsatia.NVContextData;
using Melsatia.WebServer;
using Melsatia.Globalization;
using log4net;
namespace Melsatia.NVTemplate
{
	/// <summary>
	/// Converts search results into NVSearchResult objects.
	/// </summary>
	internal class NVQueryResultHelper
	{        
        static readonly ILog LOG = LogManager.GetLogger(typeof(NVQueryResultHelper));

		/// <summary>
		/// Represents the RM object to query resources.
		/// </summary>
		private Resource rm = Resource.Instance.GetResource();
        /// <summary>
        /// Represents the Search object
        /// </summary>
        private Search objSearch = new Search();

		/// <summary>
		/// Constructor
		/// </summary>
		public NVQueryResultHelper()
		{         
		}

		/// <summary>
		/// Gets the Search Result for a specific query
		/// </summary>
		/// <param name="query">The search query</param>
		/// <param name="searcherId">Search Engine Id</param>		
		/// <returns>Search Results in an ArrayList object</returns>
		internal ArrayList GetSearchResults (string query, string searcherId, int offset, 
                                             int results, ref int totalHits)
		{
			ArrayList resultCollection=new ArrayList();
			try
			{
				int offsetCollection=offset;
				// The search takes an end index, not a count: offset 20 with 10 results asks for
				// hits up to 30.
				int totalResults = offset + results;
                ArrayList colLuceneResults = objSearch.GetSearchResults(CheckQuery(query), offsetCollection, totalResults, 
                    ref totalHits, searcherId);

				if(totalHits>0){
					foreach(Result element in colLuceneResults){
						// offset++ gives each result its absolute position in the full hit list.
						resultCollection.Add(new NVSearchResult(element.Title,element.Url,
							element.Excerpt,element.SummaryName, element.Location,query,searcherId, offset++));
					}
				}
			}
			catch(Exception e)
			{
				LOG.Error("Could not get search results for: " + query, e);
				resultCollection.Clear(); // In case of exception, clear the results
			}
			return resultCollection;
		}

        /// <summary>
		/// Checks the given query for the balance of quotes and results
		/// </summary>
		/// <param name="query"></param>
		/// <returns></returns>
		private string CheckQuery(string query)
		{
			// An odd number of double quotes has its last quote removed so the phrase query stays
			// balanced, e.g. a "b"" becomes a "b". A null query throws here.
			string resultQuery=query;
			int quoteCount=0;
			int lastIndex=-1;
			while((lastIndex=query.IndexOf('"',lastIndex+1))!=-1){
				quoteCount++;
			}
			if(quoteCount%2!=0)
				resultQuery=query.Remove(query.LastIndexOf('"'),1);
			return resultQuery;
		}
	}
}
