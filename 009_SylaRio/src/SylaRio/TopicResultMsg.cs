/*
 * Records a click on a topic result together with the filters and search that produced it. The
 * data constructor trims its inputs, reads the search text from the query string and calls
 * MakeKey. MakeKey keys the record on searcher id, topic and, when it differs, subtopic, then
 * sends a matching topic QueryMsg through MiscEventTracker. Equals matches on key and Id, and
 * Insert gathers further times. ToString writes the ids, topics and all times.
 */
using System;
using System.Collections;
using Melsatia.Utilities;

namespace SylaRio
{
	public class TopicResultMsg:IMessage
	{

        private MessageType id;
        private string description;
        private string originator;
        private string subId;
        private string info;
        private string topic;
        private ArrayList time;
        private string subTopic;
        private string query;
        private string hits;
        private string packName;
        private string flt;
        private string slt;
        private string key;

        public TopicResultMsg()
        {
			id = MessageType.TopicResultMsg;
			description = "TopicResult";
        }

        public TopicResultMsg(string originator)
        {
			id = MessageType.TopicResultMsg;
			description = "TopicResult";
            this.originator = originator;

        }

        public TopicResultMsg(string time, string subId, string packName, string subTopic, string hits,
            string flt, string slt, string topic, string query)
        {
			id = MessageType.TopicResultMsg;
			description = "TopicResult";            
            // Decoded twice, the second time as UTF-8, then trimmed; the other text fields below
            // are only trimmed, and only when not null.
            this.subId = UrlUtility.UrlDecode(UrlUtility.UrlDecode(subId), System.Text.Encoding.UTF8).Trim();
            this.time = new ArrayList();
            this.time.Add(time);
            if(topic!=null)
            {
                this.topic = topic.Trim();
            }
            if(packName!=null)
            {
                this.packName = packName.Trim();
            }
            if(flt!=null)
            {
                this.flt = flt.Trim();
            }
            if(slt!=null)
            {
                this.slt = slt.Trim();
            }
            this.subTopic = subTopic;            
            if(subTopic!=null)
            {
                this.subTopic = subTopic.Trim();
            }
            this.hits = hits;
            // Only the txtSearch parameter of the query string is kept.
            QueryString q = QueryString.Create(query);
            this.query = q["txtSearch"];
            // Must run after the time list is filled, because MakeKey reads its first entry for
            // the QueryMsg it sends.
            MakeKey();

        }
        private void MakeKey()
        {
            // Strings compare by value here. Example: subId "5", topic "A" and subtopic "B" give
            // "Topic5AB"; subtopic "A" gives "Topic5A".
            if (topic != SubTopic)
            {
                key = "Topic" + subId + topic + this.SubTopic;
            }
            else
            {
                key = "Topic" + subId + topic;
            }
            // Each construction through the data constructor sends one Topic QueryMsg. It is built
            // from this click's first time, filters, decoded searcher id, search text and hits,
            // and its key is "QueryTopic" + subId + flt + slt.
            QueryMsg query = new QueryMsg(time[0] as string, Querytype.Topic, flt, slt, subId, this.query, hits);
            MiscEventTracker.Instance.Send(query);
                
        }



        public void Insert(object obj)
        {
            IMessage iMsg = obj as IMessage;
            // Appends only the other record's first time; obj must be an IMessage.
            time.Add(iMsg.Time);

        }


		public override bool Equals(object obj)
		{
			if(this == obj)
				return true;
			if(obj==null)
				return false;
			TopicResultMsg t = obj as TopicResultMsg;
            if (t != null && t.Key == this.Key && t.Id == this.Id)
			{
            return true;
			}
			return false;
		}



		public override string ToString()
        {
            string msg;
            char c = '#';
            char t = '*';
            msg = "Device";
            // The subtopic follows the topic after '*', the same separator used between times.
            // Example: subId "5", topic "A", subtopic "B" and times "10" and "20" give
            // "TopicClicked#Device#5#A*B#10*20".
            if (topic != this.SubTopic)
            {
                msg = "TopicClicked" + c + msg + c + subId + c + topic + t + this.SubTopic + c;
                
            }
            else
            {
                msg = "TopicClicked" + c + msg + c + subId + c + topic + c;
                
            }
            for(int i = 0; i<time.Count;i++)
            {
                msg+=time[i] as string;
                if(i<time.Count-1)
                {
                    msg+=t;
                }
            }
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

        public string Info
        {
            get { return this.info; }
            set { this.info = value; }
        }

        public string SubId
        {
            get { return this.subId; }
        }


        

        public string Time
        {
            get 
            {
                // Reads the first entry; only the data constructor creates the list.
                string a = time[0] as string;
                return a; 
            }
        }

        public ArrayList TimeArray
        {
            get { return this.time; }
        }

        public string Topic
        {
            get { return this.topic; }
        }

        public string SubTopic
        {
            get { return this.subTopic; }
        }
        public string Query
        {
            get { return this.query; }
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
        
        public string PackName
        {
            get { return this.packName; }
        }

        public string Key
        {
            get { return this.key; }
        }
        #endregion
    }

}
