/*
 * Carries a change to the two auto-update settings and writes it as a '#'-separated text record.
 * The three-argument constructor stores both flags, starts the time list and builds the key.
 * Insert appends another message's time, so repeated changes to the same settings can be gathered
 * into one record. Equals compares Key and Id, so messages with the same flag pair match
 * regardless of time. Instances from the shorter constructors have no time list or key, so Time,
 * Insert and ToString need the three-argument form.
 */
using System;
using System.Collections;

namespace SylaRio
{
    [Serializable]
    public class UpdateSettingsMsg : MelsaTia.Services.IMessage
    {
        private MessageType id;
        private string description;
        private string originator;
        private string info;

        private bool mySiteAutoUpdate;
        private bool webPackAutoUpdate;
        private System.Collections.ArrayList time;        

        private string key;

        public UpdateSettingsMsg()
        {
            id = MessageType.UpdateSettingsMsg;
            description = "Update Settings";
        }

        public UpdateSettingsMsg(string originator)
        {
            id = MessageType.UpdateSettingsMsg;
            description = "Update Settings";
            this.originator = originator;
        }

        /// <summary>
        /// The webPack argument comes before mySite here; swapping them at a call site swaps the
        /// flags without any error.
        /// </summary>
        public UpdateSettingsMsg(string time, bool webPack, bool mySite)
        {
            id = MessageType.UpdateSettingsMsg;
            description = "Update Settings";
            this.mySiteAutoUpdate = mySite;
            this.webPackAutoUpdate = webPack;

            this.time = new System.Collections.ArrayList();
            this.time.Add(time);

            // The flags are appended as True or False, so webPack true and mySite false give
            // "Update SettingsTrueFalse".
            this.key = description + this.webPackAutoUpdate.ToString() + this.mySiteAutoUpdate.ToString();
        }


        #region IMessage Members


        public void Insert(object obj)
        {
            MelsaTia.Services.IMessage message = obj as MelsaTia.Services.IMessage;
            // obj must be an IMessage; otherwise message is null and this line throws.
            this.time.Add(message.Time);
        }

        public override bool Equals(object obj)
        {
            // This is a reference comparison, since no == operator is defined for this class.
            if (this == obj)
                return true;


            if (obj == null)
                return false;


            MelsaTia.Services.IMessage messageobj = obj as MelsaTia.Services.IMessage;
            // Only the key and the type are compared; originator and times are ignored.
            if (messageobj != null && messageobj.Key == this.Key && messageobj.Id == this.Id)
                return true;
            else
                return false;

        }

        /// <summary>
        /// This overrides object.ToString, so a call through an object or IMessage reference
        /// reaches it.
        /// </summary>
        public override string ToString()
        {
           

            char blobSepChar ='#';
            char timeSepchar ='*';

            // The web pack flag comes before the my site flag. For example, true and false with
            // times t1 and t2 give UpdateSettings#Client#1#0#t1*t2.
            string msg = "UpdateSettings" + blobSepChar + "Client" + blobSepChar + (this.webPackAutoUpdate ? "1" : "0") + blobSepChar + (this.mySiteAutoUpdate ? "1" : "0") + blobSepChar;

            for (int i = 0; i < this.time.Count; i++)
            {
                // A non-string entry adds nothing, since "as string" yields null and null
                // concatenates as empty.
                msg += this.time[i] as string;
                if (i < this.time.Count - 1)
                {

                    msg = msg + timeSepchar; 
                }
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

        public bool MySiteAutoUpdate
        {
            get
            {
                return this.mySiteAutoUpdate;
            }

        }

        public bool WebPackAutoUpdate
        {
            get
            {
                return this.webPackAutoUpdate;
            }

        }

        public string Time
        {
            get
            {
                // Throws when the list is null or empty; otherwise returns the earliest time.
                string timee = this.time[0] as string;
                return timee;
            }
        }

         /// <summary>
         /// Returns the live list, so a caller's changes show up in later ToString output.
         /// </summary>
         public System.Collections.ArrayList TimeArray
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
