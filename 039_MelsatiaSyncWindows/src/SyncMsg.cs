/*
 * Defines a serializable sync message that records one card operation on a subscription and
 * renders it as a '#'-delimited text line. Every constructor sets the message type to Sync and the
 * description to "Sync". Only the eight-argument constructor fills the operation fields,
 * double-encodes the card and builds the key. ToString reads those fields, so it relies on that
 * constructor having been used. Time, SubId, Card and Key are read-only after construction.
 */
using System;
using SylaRio;
using Melsatia.Utilities;

namespace Melsatia.Sync.Windows
{
    [Serializable()]
    public class SyncMsg : IMessage
    {
        private MessageType id;
        private string description;
        private string originator;
        private string info;
        private string time;
        private string startTime;
        private string subId;
        private string subName;
        private string card;
        private string operation;
        private Boolean success;
        private string message;
        private string key;


        public SyncMsg()
        {

            this.id = MessageType.Sync;
            this.description = "Sync";

        }

        public SyncMsg(string originator)
        {

            this.id = MessageType.Sync;
            this.originator = originator;
            this.description = "Sync";
        }

        public SyncMsg(string time, string startTime, string subId, string subName, string card, string operation, Boolean success, string message)
        {
            this.id = MessageType.Sync;
            this.description = "Sync";
            this.time = time;
            this.subId = subId;
            this.card = UrlUtility.DoubleEncode(card);
            this.operation = operation;
            this.success = success;
            this.message = message;
            this.startTime = startTime;
            this.subName = subName;
            // The key joins the unencoded card parameter, not the encoded field stored above, so
            // messages with the same description, operation, subscription, card and start time
            // share one key.
            this.key = description + operation + subId + card + startTime;

        }

        public void Insert(object obj)
        {

        }


        /// <summary>
        /// Equality is by reference only, so two messages with identical fields still compare
        /// unequal.
        /// </summary>
        public override bool Equals(object obj)
        {
            bool b = ReferenceEquals(this, obj);


            return b;
        }

        public override string ToString()
        {
            char splitter = '#';
            String message = null;

            char[] charSeparators = new char[] { '^' };
            String[] tokens = null;
            // Only the first '^'-separated token of subId is read. subId must be non-null and that
            // token must parse as an integer, so on a message built by either shorter constructor
            // this method throws.
            tokens = subId.Split(charSeparators);
            // A positive leading number sends subId itself, while zero or a negative number sends
            // the double-encoded subscription name instead.
            if (int.Parse(tokens[0]) > 0)
            {
                // On success the line ends "#1##". On failure it ends "#0#" plus the message plus
                // "#", for example "...#0#timeout#".
                message = "Sync" + splitter + "Client" + splitter + this.operation + splitter + this.subId + splitter + this.card + splitter + this.startTime + splitter + this.time + splitter + (this.success ? "1" + splitter : "0" + splitter + this.message) + splitter;
            }
            else
            {
                message = "Sync" + splitter + "Client" + splitter + this.operation + splitter + UrlUtility.DoubleEncode(this.subName) + splitter + this.card + splitter + this.startTime + splitter + this.time + splitter + (this.success ? "1" + splitter : "0" + splitter + this.message) + splitter;
            }

            return message;
        }

        #region Properties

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
                return time;
            }

        }

        public string SubId
        {
            get
            {
                return subId;

            }

        }
        public string Card
        {
            get
            {
                return card;
            }

        }

        /// <summary>
        /// Only the eight-argument constructor sets the key; after either other constructor it
        /// stays null.
        /// </summary>
        public string Key
        {
            get
            {
                return key;
            }
        }
        #endregion
    }
}
