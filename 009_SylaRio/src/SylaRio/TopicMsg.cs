/*
 * Records a click on a pack, or on a topic inside it, identified by a searcher id that the data
 * constructors decode and trim. MakeKey sets a pack key when no topic is given and a topic key
 * otherwise. Equals matches on key and Id, so Insert can gather the times of repeated clicks into
 * one list. The six-argument constructor also stores a parent topic, which is left out of the key
 * but changes what ToString writes. Channel and pack names are stored for readers and appear in
 * neither the key nor the output.
 */
using System;
using System.Collections;
using Melsatia.Utilities;

namespace SylaRio
{
	public class TopicMsg:IMessage
	{

        private MessageType id;
        private string description;
        private string originator;
        private string subId;
        private string packName;
        private string info;
        private string channelName;
        private ArrayList time;
        private string topic;
        private string key;
        private string parenttopic;

        public TopicMsg()
        {
			id = MessageType.TopicMsg;
			description = "Topic";
        }

        public TopicMsg(string originator)
        {
			id = MessageType.TopicMsg;
			description = "Topic";
            this.originator = originator;
        }

        public TopicMsg(string time, string subId, string packName,string topic, string channelName)
        {
			id = MessageType.TopicMsg;
			description = "Topic";            
            // Decoded twice, the second time as UTF-8, then trimmed; topic is only trimmed.
            this.subId = UrlUtility.UrlDecode(UrlUtility.UrlDecode(subId), System.Text.Encoding.UTF8).Trim();
            if(topic!=null)
            {
                this.topic = topic.Trim();
            }
            this.channelName = channelName;
            this.packName = packName;            
            this.time = new ArrayList();
            this.time.Add(time);
            MakeKey();

        }

        public TopicMsg(string time, string subId, string packName,string topic, string channelName, string parenttopic)
        {
			id = MessageType.TopicMsg;
			description = "Topic";            
            this.subId = UrlUtility.UrlDecode(UrlUtility.UrlDecode(subId), System.Text.Encoding.UTF8).Trim();
            if(topic!=null)
            {
                this.topic = topic.Trim();
            }
            this.channelName = channelName;
            this.packName = packName;            
            this.time = new ArrayList();
            this.time.Add(time);
            // Assigned first and trimmed only when present, so a null parent topic stays null, and
            // ToString checks for null to choose the topic line.
            this.parenttopic = parenttopic;
            if(parenttopic!=null)
            {
                this.parenttopic = this.parenttopic.Trim();
            }
            MakeKey();
        }


        private void MakeKey()
        {
            // An empty or null topic means a pack click. Example: subId "5" gives "Pack5"; with
            // topic "A" it gives "Topic5A".
            if(topic == null || topic == String.Empty)
            {
                key = "Pack" + subId;
            }
            else
            {
                key = "Topic" + subId + topic;
            }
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
			TopicMsg t = obj as TopicMsg;
            // The parent topic is not compared, so clicks that differ only in parent topic match.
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

            // Example: subId "5", no topic and times "10" and "20" give
            // "PackClicked#Device#5#10*20".
            if (topic == null || topic == String.Empty)
            {
                msg = "PackClicked" + c + msg + c + subId + c;
                for (int i = 0; i < time.Count; i++)
                {
                    msg += time[i] as string;
                    if (i < time.Count - 1)
                    {
                        msg += t;
                    }
                }
            }
            else if(parenttopic == null)
            {
                // Example: subId "5", topic "A" and time "10" give "TopicClicked#Device#5#A#10".
                msg = "TopicClicked" + c + msg + c + subId + c + topic + c;
                for (int i = 0; i < time.Count; i++)
                {
                    msg += time[i] as string;
                    if (i < time.Count - 1)
                    {
                        msg += t;
                    }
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

        public string ChannelName
        {
            get { return this.channelName; }
        }


        

        public string Time
        {
            get 
            {
                // Reads the first entry; only the data constructors create the list.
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

        public string PackName
        {
            get { return this.packName; }
        }
        public string Key
        {
            get { return this.key; }
        }

        public string Parenttopic
        {
            get { return this.parenttopic; }
        }

        #endregion
    }

}
