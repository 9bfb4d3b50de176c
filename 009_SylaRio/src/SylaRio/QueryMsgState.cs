/*
 * Builds the state of a search or topic query from decoded request values, keyed by its search
 * text plus searcher or by topic parameters, with Process appending another state's times. The
 * first constructor parses a search from a query string and the second takes a topic query's
 * values one by one. ToString labels the record Query:Search or Query:Topic and ends with the
 * collected times joined by Utils.controlb.
 */
using System;
using System.Collections;
using Melsatia.Utilities;
using SylaRio;

namespace SylaRio
{
	/// <summary>
	/// The state of a QueryMs Request
	/// </summary>
	[System.Serializable]
	public class QueryMsgState : IMessageState
	{
		Querytype type;

		string hits;
		ArrayList time;

		string key;
		string flt;
		string slt;
		string subId;
		string txtSearch;
		string searcherId;

		public QueryMsgState(string time, Querytype type, string info, int hits)
		{
			this.time = new ArrayList();
			this.time.Add(time);

			this.type = type;
			this.hits = hits.ToString();

			QueryString q = QueryString.Create(UrlUtility.DoubleDecode(info));
			txtSearch = q["txtSearch"];
			if(txtSearch != null)
				txtSearch = txtSearch.Trim();
			searcherId = UrlUtility.DoubleDecode(q["searcherid"]);
			if(searcherId != null)
				searcherId = searcherId.Trim();

			// An All query drops the searcher, so every All search for the same text shares one
			// key; for example, text "x" gives "QuerySearchx". A null text concatenates as empty.
			if (this.type == Querytype.All )
				searcherId = string.Empty;


			key = "QuerySearch" + txtSearch + searcherId;
		}

		public QueryMsgState(string time, Querytype type, string flt, string slt, string subId, string query, string hits)
		{
			this.time = new ArrayList();
			this.time.Add(time);

			this.type = type;
			this.flt = flt;
			this.slt = slt;
			this.hits = hits;

			this.subId = UrlUtility.DoubleDecode(subId);
			txtSearch = UrlUtility.DoubleDecode(query);

			if(txtSearch != null)
				txtSearch = txtSearch.Trim();

			// The key is built from the subId parameter as it was passed, not from the decoded
			// field.
			key = "QueryTopic" + subId + flt + slt;
		}

		public override string ToString()
		{
			string info = "Device";

			if(type != Querytype.Topic)
			{
				if(type == Querytype.All)
					searcherId = String.Empty;


				info = "Query:Search" + Utils.controla + 
					info + Utils.controla + 
					txtSearch + Utils.controla;

				// Maps the empty id to All, "0" to Pack and "-1" to Site. A null searcherId
				// matches no case, so it falls to default and adds an empty field.
				switch (searcherId)
				{
					case "":
						info += "All" + Utils.controla;
						break;
					case "0":
						info += "Pack" + Utils.controla;
						break;
					case "-1":
						info += "Site" + Utils.controla;
						break;
					default:
						info += searcherId + Utils.controla;
						break;
				}
				
				info += hits + Utils.controla;
			}
			else
			{
				if(flt != null)
				{
					info = "Query:Topic" + Utils.controla + 
							info + Utils.controla + 
							subId + Utils.controla + 
							flt + Utils.controla + 
							slt + Utils.controla + 
							txtSearch + Utils.controla + 
							hits + Utils.controla;
				}
				else
				{
					// Without flt, searcherId is appended to Device inside the same field.
					info = "Query:Topic" + Utils.controla + 
							info + searcherId + 
							Utils.controla + txtSearch + 
							Utils.controla + hits + Utils.controla;
				}
			}

			
			for(int i = 0; i < this.time.Count; i++)
			{
				info += time[i] as String;
				if(i < time.Count - 1)
					info += Utils.controlb;
			}

			info += Utils.controla;

			return info;
		}

		#region IMessageState Members

		public string Key
		{
			get
			{
				return key;
			}
		}

		public bool Process(IMessageState msgState)
		{
			bool returnValue = false;

			QueryMsgState state = msgState as QueryMsgState;

			if(state != null)
			{
				time.AddRange(state.time);
				returnValue = true;
			}

			return returnValue;
		}

		#endregion
	}
}
