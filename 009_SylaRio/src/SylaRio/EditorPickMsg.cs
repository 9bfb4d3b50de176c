/*
 * Holds one editor-pick event, keyed by the searcher id it was built with. Instances from the
 * (time, subId) constructor carry a one-entry time list and the key "EditorPick" + subId. Equals
 * matches two such records by key and Id, and ToString writes the id between '#' separators
 * without any times. PageMsg builds the same key string for an editor-pick page, but Equals also
 * needs an EditorPickMsg with the same Id, so the two never match.
 */
using System.Collections;

namespace SylaRio
{
	public class EditorPickMsg:IMessage
	{

        private MessageType id;
        private string description;
        private string originator;
        private string info;
        private string subId;
        /// <summary>
        /// Only the (time, subId) constructor creates this list; Time reads its first entry.
        /// </summary>
        private ArrayList time;
        private string key;
        
        public EditorPickMsg()
        {
			id = MessageType.EditorPickMsg;
			description = "EditorPick";
        }

        public EditorPickMsg(string originator)
        {
			id = MessageType.EditorPickMsg;
			description = "EditorPick";
            this.originator = originator;
        }

        public EditorPickMsg(string time, string subId)
        {
			id = MessageType.EditorPickMsg;
			description = "EditorPick";            
            this.subId = subId;            
            this.time = new ArrayList();
            this.time.Add(time);
            // Built once from description, so later changes to Description leave the key as it
            // was. Example: subId "42" gives "EditorPick42".
            key = description + subId;

        }
        /// <summary>
        /// Leaves the time list unchanged, so a record keeps only the time it was created with.
        /// </summary>
        public void Insert(object obj)
        {
        }
		public override bool Equals(object obj)
		{
			if(this == obj)
				return true;
			if(obj==null)
				return false;
			EditorPickMsg t = obj as EditorPickMsg;
            if (t != null && t.Key == this.Key && t.Id == this.Id)
			{
            return true;
			}
			return false;
		}

        public override string ToString()
        {
            // Example: subId "42" gives "EditorPick#Device#42#"; no times are written.
            char c = '#';            
            string msg = "Device";
            msg = "EditorPick"+c+msg+c+subId+c;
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
        #endregion
    }

}
