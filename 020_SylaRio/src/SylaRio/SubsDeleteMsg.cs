/*
 * Carries the deletion of a subscription and writes it as a '#'-separated text record. Only the
 * six-argument constructor fills the payload and the key; the other constructors set just the
 * type, the description and, optionally, the originator. ToString picks the record name and the
 * identifier by SubsType, and the second field by the client-or-card string. Insert is empty, so
 * unlike the settings and status messages this one never gathers times from other messages.
 */
using System;

namespace SylaRio
{
    [Serializable]
    public class SubsDeleteMsg : MelsaTia.Services.IMessage
    {
        private MessageType id;
        private string description;
        private string originator;
        private string info;

        private string time;
        private string subsId;
        private string subsName;
        private SubsType type;
        /// <summary>
        /// Compared with "Client" in ToString; any other value is written as Device.
        /// </summary>
        private string clientorcard;
        private bool successdel;

        private string key;

        public SubsDeleteMsg()
        {
            id = MessageType.SubsDeleteMsg;
            description = "Subscription Delete";
        }

        public SubsDeleteMsg(string originator)
        {
            id = MessageType.SubsDeleteMsg;
            description = "Subscription Delete";
            this.originator = originator;
        }

        public SubsDeleteMsg(string subsId, string subsName, string time, SubsType type,string clientorcard, bool success)
        {
            id = MessageType.SubsDeleteMsg;
            description = "Subscription Delete";
            this.subsId = subsId;
            this.subsName = subsName;
            this.time = time;
            this.type = type;
            this.clientorcard = clientorcard;
            this.successdel = success;
            // For example, subsId 42 and time t give the key "Subscription Delete42t".
            this.key = description + this.subsId + this.time;
        }
        #region IMessage Members


        /// <summary>
        /// Does nothing, so other messages are never merged into a deletion.
        /// </summary>
        public void Insert(object obj)
        {
          
        }

        /// <summary>
        /// True only against itself, so a deletion never matches another message.
        /// </summary>
        public override bool Equals(object obj)
        {
            return ReferenceEquals(this, obj);
        }

        public override string ToString()
        {
            char blobSepChar = '#';
            string msg = "";
            // Pack is written as SubsDelete, and every other SubsType as SiteDelete.
            if (type == SubsType.Pack)
            {
                msg = "SubsDelete" + blobSepChar;
            }
            else
            {
                msg = "SiteDelete" + blobSepChar;
            }
            // Throws when clientorcard is null, as it is for instances built by the shorter
            // constructors.
            if (clientorcard.Equals("Client"))
            {
                msg = msg + "Client"+blobSepChar;
            }
            else
            {
                msg = msg + "Device" + blobSepChar;
            }

            if (type == SubsType.Pack)
            {
                // For example, Pack, Client, id 42, time t and a successful deletion give
                // SubsDelete#Client#42#t#1.
                msg = msg + this.subsId + blobSepChar + this.time + blobSepChar + (this.successdel ? "1" : "0"); ;
            }
            else
            {
                // Non-Pack records carry the name instead of the id; a failed deletion with any
                // value other than Client gives SiteDelete#Device#name#t#0.
                msg = msg + this.subsName + blobSepChar + this.time + blobSepChar + (this.successdel ? "1" : "0");
            }

            

            return msg;
        }





        public MessageType Id
        {
            get
            {
                return id;
            }
            set
            {
                id = value;
            }
        }

        public string Description
        {
            get
            {
                return description;
            }
            set
            {
                description = value;
            }
        }

        public string Originator
        {
            get
            {
                return originator;
            }
            set
            {
                originator = value;
            }
        }

        public string Info
        {
            get
            {
                return info;
            }
            set
            {
                info = value;
            }
        }

        /// <summary>
        /// This is a single string, not a list as in the settings and status messages.
        /// </summary>
        public string Time
        {
            get
            {
                return this.time;
            }
        }

         

       

        public string Key
        {
            get
            {
                return this.key;
            }
        }

        
        #endregion
    }
}
