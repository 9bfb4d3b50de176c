/*
 * Describes a search or topic query together with its hit count and every time it was seen. The
 * four-argument constructor decodes a whole query string and keys the record on its search text
 * and searcher id. The seven-argument constructor, which TopicResultMsg uses, takes the topic
 * filters directly and keys on them. Records with equal key and Id match under Equals, and Insert
 * collects the other record's time. ToString writes a '#'-separated line whose layout follows the
 * query type and which fields are set.
 */
using System;
using System.Collections;
using Melsatia.Utilities;

namespace SylaRio
{
	// QueryMsg holder
	public class QueryMsg:IMessage
	{
		private MessageType id;
		private string description;
		private string originator;
		/// <summary>
		/// Chooses the ToString layout: Querytype.Topic gives a topic line and any other value a
		/// search line.
		/// </summary>
		private Querytype type;
		private string info;
		private string hits;
		private ArrayList time; 
        private string key;
        private string flt;
        private string slt;
        private string subId;
        private string txtSearch;
        private string searcherId;
		
        public QueryMsg()
		{
            id = MessageType.QueryMsg;
			description = "Query";
		}

		public QueryMsg(string originator)
		{
            id = MessageType.QueryMsg;
			description = "Query";
			this.originator = originator;
		}

		public QueryMsg(string time, Querytype type, string info, int hits)
		{
            id = MessageType.QueryMsg;
            description = "Query";
            this.time = new ArrayList();
            this.time.Add(time);
            this.type = type;
            this.hits = hits.ToString();
            // Decoded twice, the second time as UTF-8, before the search text and searcher id are
            // read from it.
            this.info = UrlUtility.UrlDecode(UrlUtility.UrlDecode(info), System.Text.Encoding.UTF8);
            QueryString q = QueryString.Create(Info);
            this.txtSearch = (q["txtSearch"]);
            if(txtSearch != null)
            {
                txtSearch = txtSearch.Trim();
            }
            this.searcherId = (q["searcherId"]);
            searcherId = UrlUtility.UrlDecode(UrlUtility.UrlDecode(searcherId), System.Text.Encoding.UTF8);
            if(searcherId != null)
            {
                searcherId = searcherId.Trim();
            }
            // Example: search text " abc " and searcher id "5" are trimmed, giving
            // "QuerySearchabc5". This has the same shape as PageMsg's search key, but Equals also
            // needs a QueryMsg with the same Id.
            this.key = Description + "Search" + txtSearch + searcherId;
            
		}

        public QueryMsg(string time,Querytype type
            ,string flt,string slt,string subId,string query,string hits)
        {
            id = MessageType.QueryMsg;
            description = "Query";
            this.time = new ArrayList();
            this.time.Add(time);
            this.type = type;
            this.flt = flt;
            this.slt = slt;
            this.hits = hits;
             // Decoded twice, like info in the other constructor; the search text below is decoded
             // and trimmed the same way.
             this.subId = UrlUtility.UrlDecode(UrlUtility.UrlDecode(subId),System.Text.Encoding.UTF8);
            this.txtSearch = UrlUtility.UrlDecode(UrlUtility.UrlDecode(query), System.Text.Encoding.UTF8);
            if (txtSearch != null)
            {
                txtSearch = txtSearch.Trim();
            }
            // Uses the subId argument as passed, not the decoded field. Example: subId "5", flt
            // "a" and slt "b" give "QueryTopic5ab", the same shape as PageMsg's topic key.
            this.key = "QueryTopic" + subId + flt + slt;
        }




		public override bool Equals(object obj)
		{
			if(this == obj)
				return true;
			if(obj==null)
				return false;
			QueryMsg t = obj as QueryMsg;
            if (t != null && t.Key == this.Key && t.Id == this.Id)
			{
            return true;
			}
			return false;
		}

        public void Insert(object obj)
        {
            IMessage iMsg = obj as IMessage;
            // Appends only the other record's first time; obj must be an IMessage.
            time.Add(iMsg.Time);

        }

        public override string ToString()
        {
            string msg = "Device";
            char c = '#';
            char t = '*';
            // Topic lines include the filters when flt is set; otherwise they carry the searcher
            // id and search text.
            if (type == Querytype.Topic)
            {
                if (this.flt != null)
                {
                    msg = "Query:Topic" + c + msg + c + subId + c + flt + c + slt + c + txtSearch + c + hits + c;

                }
                else
                {
                    msg = "Query:Topic" + c + msg + searcherId + c + txtSearch + c + hits + c;
                
                }
                
            }
            else
            {
                msg = "Query:Search" + c + msg + c + txtSearch + c;
                // A null searcher id is written as All, "0" as Pack and "-1" as Site; any other id
                // is written as it is.
                switch (searcherId)
                {
                    case null:
                        msg += "All" + c;
                        break;
                    case "0":
                        msg += "Pack" + c;
                        break;
                    case "-1":
                        msg += "Site" + c;
                        break;
                    default:
                        msg += searcherId + c;
                        break;
                }
                msg += hits + c;
            
            }

            // The times are joined with '*' and the line ends with '#'. Example: search text
            // "abc", searcher id "0", hits "7" and times "10" and "20" give
            // "Query:Search#Device#abc#Pack#7#10*20#".
            for (int i = 0; i < time.Count; i++)
            {
                msg += time[i] as string;
                if (i < time.Count - 1)
                {
                    msg += t;
                }
            }
            msg += c;
            return msg;

        }

        

		#region Public Properties

		public MessageType Id
		{
            get { return this.id; }
            set { this.id = value; }
		}

        public string Description
        {
            get { return this.description; }
            set { this.description = value; }
		}

		public string Originator
		{
            get { return this.originator; }
            set { this.originator = value; }
		}

        public Querytype Type
        {
            get { return this.type; }
        }

        public string Info
        {
            get { return this.info; }
            set { this.info = value; }
        }
       


        public string Time
        {
            get 
            {
                // Reads the first entry; only the two data constructors create the list.
                string a = time[0] as string;
                return a; 
            }
        }

        public ArrayList TimeArray
        {
            get { return this.time; }
        }
        public string Hits
        {
            get { return this.hits; }
        }
        

        public string Flt
        {
            get { return this.flt; }
        }

        public string Slt
        {
            get { return this.slt; }
        }

        public string SubId
        {
            get { return this.subId; }
        }

        public string Key
        {
            get { return this.key; }
        }
        #endregion
    }

}
