/*
 * Carries a device status change as a message and writes it as a '#'-separated text record. The
 * three-argument constructor fills the time list and the key. Insert appends another message's
 * time to that list, and ToString writes every collected time joined by '*'. Equals compares Key
 * and Id, so two messages with the same status and type count as equal whatever their times. The
 * other constructors leave the list and key null, so Time, Insert and ToString need an instance
 * built with a time.
 */
using System;
using System.Collections;

namespace SylaRio
{
    [Serializable]
    public class DeviceStatusMsg : MelsaTia.Services.IMessage
    {
        private MessageType id;
        private string description;
        private string originator;
        private string info;

        /// <summary>
        /// Holds time strings in arrival order; the first one is what Time returns.
        /// </summary>
        private System.Collections.ArrayList time;        
        private SylaRio.Devicestatus status;        

        private string key;

        public DeviceStatusMsg()
        {
            id = MessageType.DeviceStatusMsg;
            description = "Device Status";
        }

        public DeviceStatusMsg(string originator)
        {
            id = MessageType.DeviceStatusMsg;
            description = "Device Status";
            this.originator = originator;
        }

        public DeviceStatusMsg(string time, Devicestatus status)
        {
            id = MessageType.DeviceStatusMsg;
            description = "Device Status";
            
            this.time = new System.Collections.ArrayList();
            this.time.Add(time);
            this.status = status;
            // The key is the description followed by the enum member name, so PluggedIn gives
            // "Device StatusPluggedIn".
            this.key = description + this.status.ToString();
        }


        #region IMessage Members


        /// <summary>
        /// Reads Time from the given message; a non-IMessage argument leaves message null and the
        /// next line throws.
        /// </summary>
        public void Insert(object obj)
        {
            MelsaTia.Services.IMessage message = obj as MelsaTia.Services.IMessage;
            this.time.Add(message.Time);
        }

        public override bool Equals(object obj)
        {
            // This is a reference comparison, since the class defines no == operator.
            if (this == obj)
                return true;


            if (obj == null)
                return false;


            MelsaTia.Services.IMessage messageobj = obj as MelsaTia.Services.IMessage;
            // Messages built by the constructors without a time all have a null key, so two of
            // them with the same Id compare equal.
            if (messageobj != null && messageobj.Key == this.Key && messageobj.Id == this.Id)
                return true;
            else
                return false;

        }

        public override string ToString()
        {
         char blobSepChar ='#';
            char timeSepchar ='*';

            // Any status other than PluggedIn is written as 0. For example, PluggedIn with times
            // t1 and t2 gives DeviceEvent#Client#1#t1*t2.
            string msg = "DeviceEvent" + blobSepChar + "Client" + blobSepChar + (this.status == Devicestatus.PluggedIn ? "1" : "0") + blobSepChar;

            for (int i = 0; i < this.time.Count; i++)
            {
                msg += this.time[i] as string; 
                // The separator goes only between entries, never after the last one.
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

        public string Time
        {
            get
            {
                string timee = this.time[0] as string;
                return timee;
            }
        }

         /// <summary>
         /// Returns the live list, so a caller's changes show up in later ToString and Time
         /// results.
         /// </summary>
         public System.Collections.ArrayList TimeArray
        {
            get
            {
                return this.time;
            }
        }

        public SylaRio.Devicestatus Status
        {
            get
            {
                return this.status;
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
