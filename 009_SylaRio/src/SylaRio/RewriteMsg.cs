/*
 * Records a url rewrite click and sorts it, by its query string, into a my-site click or an
 * internal click-through. The (time, info) constructor stores the first time, and MakeKey derives
 * the key and kind from the chunkid and url parameters. Equals matches records on key and Id, and
 * Insert collects further times. ToString writes the kind, all times, the url and the found flag.
 */
using System.Collections;
using Melsatia.Utilities;

namespace SylaRio
{
	public class RewriteMsg:IMessage
	{
        private MessageType id;
        private string description;
        private string originator;
        private string info;
        private ArrayList time;
        private string url;
		private enum Pagetype
		{
			MYSITE=0,
			INTERNALCLICK=1
		};
        private Pagetype type;
        private bool found;
        private string key;

        public RewriteMsg()
		{
			id = MessageType.RewriteMsg;
			description = "Rewrite";
		}

        public RewriteMsg(string originator)
		{
			id = MessageType.RewriteMsg;
			description = "Rewrite";
			this.originator = originator;
        }

        public RewriteMsg(string time,string info)
        {
            id = MessageType.RewriteMsg;
            description = "Rewrite";
            this.info = info;
            this.time = new ArrayList();
            this.time.Add(time);
            MakeKey();

        }
        private void MakeKey()
        {
            QueryString q = QueryString.Create(this.info);
            string chunkId = q["chunkid"];
            url = q["url"];
            // Any non-null chunkid makes this a my-site click; only whether it is present matters,
            // not its value. Example: url "u" gives "MySiteu" here and "InternalClickthroughu"
            // otherwise.
            if (chunkId != null)
            {
                key = "MySite" + url;
                type = Pagetype.MYSITE;

            }
            else
            {

                key = "InternalClickthrough" + url;
                type = Pagetype.INTERNALCLICK;
            }
        }


		public override bool Equals(object obj)
		{
			if(this == obj)
				return true;
			if(obj==null)
				return false;
			RewriteMsg t = obj as RewriteMsg;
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
            if (this.type == Pagetype.MYSITE)
            {
                msg = "MySiteClick" + c + msg + c;
            }
            else 
            {
                msg = "InternalClickThrough" + c + msg + c;
            }

            for (int i = 0; i < time.Count; i++)
            {
                msg += time[i] as string ;
                if (i < time.Count - 1)
                {
                    msg += t;
                }
            }

            // Example: a my-site click with times "10" and "20", url "u" and Found false gives
            // "MySiteClick#Device#10*20#u#0".
            msg += c + this.url + c + (found ? "1" : "0");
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


        

        public string Time
        {
            get 
            {
                // Reads the first entry; only the (time, info) constructor creates the list.
                string a = time[0] as string;
                return a; 
            }
        }

        public ArrayList TimeArray
        {
            get { return this.time; }
        }
        public string Key
        {
            get { return this.key; }
        }

        /// <summary>
        /// False until set; ToString writes it as "1" or "0".
        /// </summary>
        public bool Found
        {
            get { return this.found; }
            set { this.found = value; }

        }
        #endregion
    }

}
