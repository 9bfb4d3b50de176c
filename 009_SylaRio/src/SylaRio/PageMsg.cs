/*
 * Captures a click on a result page and works out from its query string whether it came from a
 * search, a topic listing or an editor pick. The (time, subId, info) constructor stores the first
 * time. MakeKey then parses info and picks the key and page type, and for editor picks it also
 * sends an EditorPickMsg through MiscEventTracker. Records with equal key, Id and Info match under
 * Equals, and Insert appends another record's time to this one. ToString writes the url, rank,
 * found flag and all times in a layout that depends on the page type.
 */
using System;
using System.Collections;
using Melsatia.Utilities;


namespace SylaRio
{
    public class PageMsg : IMessage
    {
        private MessageType id;
        private string description;
        private string originator;
        private string info;
        private ArrayList time;
        private string subId;
        private string flt;
        private string slt;
        private string rank;
        private string url;
        private string subName;
        private string txtSearch;

        /// <summary>
        /// SEARCH is the default value, so type holds it whenever MakeKey picks no branch.
        /// </summary>
        internal enum Pagetype
        {
            SEARCH = 0,
            TOPIC = 1,
            EDITORPICK = 2
        };
        private Pagetype type;
        /// <summary>
        /// False until set through Found; ToString writes it as "1" or "0".
        /// </summary>
        private bool found;
        private string key;
		
        public PageMsg()
        {
            id = MessageType.PageMsg;
            description = "Page Click";
        }

        public PageMsg(string originator)
        {
            id = MessageType.PageMsg;
            description = "Page Click";            
            this.originator = originator;
        }

        public PageMsg(string time, string subId, string info)
        {
            id = MessageType.PageMsg;            
            this.time = new ArrayList();
            this.time.Add(time);
            description = "Page Click";
            this.info = info;
            // Values other than "0", "-1" and null are kept as subName. MakeKey then always
            // replaces subId with the searcherId parameter, so this branch only decides whether
            // subName is set.
            if (subId != "0" && subId != "-1" && subId != null)
            {
                this.subName = subId;
            }
            else
            {
                this.subId = subId;
            }           


            MakeKey();

        }
        private void MakeKey()
        {
            QueryString q = QueryString.Create(this.info);
            this.flt = (q["flt"]);
            this.slt = (q["slt"]);
            this.rank = (q["rank"]);
            this.subId = (q["searcherId"]);
            subId = UrlUtility.DoubleDecode(subId);
            this.txtSearch = q["txtSearch"];
            this.url = (q["url"]);

            // The order of the tests sets priority: non-empty search text wins over flt, and flt
            // wins over a searcher id alone. With none of them the key stays null and type keeps
            // SEARCH. Example: txtSearch "abc" with a searcherId decoding to "5" gives
            // "QuerySearchabc5".
            if (txtSearch != null && txtSearch != string.Empty)
            {
                key = "QuerySearch" + txtSearch + subId;
                type = Pagetype.SEARCH;

            }
            else if (flt != null)
            {
                // Example: searcher id "5", flt "a" and slt "b" give "QueryTopic5ab".
                key = "QueryTopic" + subId + flt + slt;
                type = Pagetype.TOPIC;

            }
            else if(subId != null)
            {
                key = "EditorPick"+subId;
                type = Pagetype.EDITORPICK;
                // As a side effect of construction, each editor-pick page click sends one
                // EditorPickMsg stamped with the current UTC tick count.
                EditorPickMsg em = new EditorPickMsg(DateTime.UtcNow.Ticks.ToString(), subId);
                MiscEventTracker.Instance.Send(em);              
            
            }
        }
        public void Insert(object obj)
        {
            IMessage iMsg = obj as IMessage;
            // Adds only the other record's first time; obj must be an IMessage or the call throws.
            time.Add(iMsg.Time);

        }


		public override bool Equals(object obj)
		{
			if(this == obj)
				return true;
			if(obj==null)
				return false;
			PageMsg t = obj as PageMsg;
            // Info is compared too, so two clicks with the same key but different query strings
            // stay separate.
            if (t != null && t.Key == this.Key && t.Id == this.Id && t.Info == this.Info)
			{
            return true;
			}
			return false;
		}


        public override string ToString()
        {
            string msg = "Device";
            char d = '*';
            char sTop = '@';
            char sBottom = '$';
            // Each of the three page types replaces the starting "Device" text.
            switch (type)
            {
                case Pagetype.SEARCH:
                case Pagetype.TOPIC:
                    // Example: url "u", rank "2", Found false and times "10" and "20" give
                    // "u@2@0@10$20*".
                    msg = this.url + sTop + this.rank + sTop + (found ? "1" : "0") + sTop;
                    for (int i = 0; i < time.Count; i++)
                    {
                        msg += time[i] as string;
                        if (i < time.Count - 1)
                        {
                            msg += sBottom;
                        }
                    }
                    msg += d;
                    break;
                case Pagetype.EDITORPICK:
                    // Editor picks swap the separators: '$' follows the url and '@' joins the
                    // times, so the same url and times give "u$10@20*".
                    msg = this.url + sBottom;
                    for (int i = 0; i < time.Count; i++)
                    {
                        msg += time[i] as string;
                        if (i < time.Count - 1)
                        {
                            msg += sTop;
                        }
                    }
                    msg += d;
                    break;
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


        

        public string Time
        {
            get 
            {
                // Reads the first entry; only the three-argument constructor creates the list.
                string a = time[0] as string;
                return a; 
            }
        }

        public ArrayList TimeArray
        {
            get { return this.time; }
        }
        public string SubId
        {
            get { return this.subId; }
        }

        public string Key
        {
            get { return this.key; }
        }
        public string Flt
        {
            get { return this.flt; }
        }

        public string Slt
        {
            get { return this.slt; }
        }

        public string Rank
        {
            get { return this.rank; }
        }

        public string Url
        {
            get { return this.url; }
        }

        public string SubName
        {
            get { return this.subName; }

        }

        public string TxtSearh
        {
            get { return this.txtSearch; }
        }

        public bool Found
        {
            get { return this.found; }
            set { this.found = value; }
        }
        #endregion
    }

}
