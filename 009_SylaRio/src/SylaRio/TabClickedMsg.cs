/*
 * Counts clicks on a tab: records with the same tab type match under Equals, and Insert gathers
 * their times into one list. The key is built once from the description text and the tab name.
 * ToString writes the tab name followed by all times.
 */
using System.Collections;

namespace SylaRio
{
	public class TabClickedMsg:IMessage
	{
        private MessageType id;
        private string description;
        private string originator;
        private string info;
        private Tabtype tabName;
        private ArrayList time;
        /// <summary>
        /// Public field as well as the Key property; Equals reads it through Key, so assigning it
        /// changes which records match.
        /// </summary>
        public string key;
		
		#region CTORs
        public TabClickedMsg()
		{
			id = MessageType.TabClickedMsg;
			description = "Tab Clicked";
		}

        public TabClickedMsg(string originator)
		{
			id = MessageType.TabClickedMsg;
			description = "Tab Clicked";
			this.originator = originator;
        }

        public TabClickedMsg(string time, Tabtype tabName)
        {
			id = MessageType.TabClickedMsg;
			description = "Tab Clicked";            
            this.tabName = tabName;
            this.time = new ArrayList();
            this.time.Add(time);
            // Example: a tab value named X gives "Tab ClickedX", keeping the space from
            // description.
            this.key = description + tabName;

        }

		#endregion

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
			TabClickedMsg t = obj as TabClickedMsg;
            if (t != null && t.Key == this.Key && t.Id == this.Id)
			{
            return true;
			}
			return false;
		}

        public override string ToString()
        {
            char c = '#';
            char t = '*';
            // Labelled Client rather than Device. Example: tab X with times "10" and "20" gives
            // "TabClicked#Client#X#10*20", with no trailing separator.
            string msg = "TabClicked" + c + "Client" + c + this.tabName.ToString() + c;
            for (int i = 0; i < time.Count; i++)
            {
                msg += time[i] as string;
                if (i < time.Count - 1)
                {
                    msg += t;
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

        public Tabtype TabName
        {
            get { return this.tabName; }
        }


        public string Time
        {
            // Reads the first entry; only the (time, tabName) constructor creates the list.
            get { string a = time[0] as string; return a; }
        }

        public ArrayList TimeArray
        {
            get { return this.time; }
        }

        public string Key
        {
            get { return this.key; }
        }
        #endregion
    }

}
