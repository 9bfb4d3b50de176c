/*
 * Carries the result of one site update as a SITE_UPDATE message and flattens it into a
 * '#'-separated record. Only the full constructor sets the site fields and Key; it stores the URI
 * double-encoded while Key uses the raw argument, so Key and Uri can differ. Equals compares
 * references only.
 */
using System;
using Melsatia.Utilities;
using SylaRio;

namespace Melsatia.Update
{
    [Serializable]
    public class SiteUpdateMsg : IMessage
    {
        private MessageType id;
        private string description;
        private string originator;
        private string info;
        private string uri;
        private bool success;
        private string message;
        private long totalbytes;
        private string timestamp;
        private string time;
        private string linkLevel;
        private bool siteAdded;
        private string filterType;
        private int pagesDone;
        private string key;


        public SiteUpdateMsg()
        {
            id = MessageType.SITE_UPDATE;
            description = "Site Update";
        }

        public SiteUpdateMsg(string originator)
        {
            id = MessageType.SITE_UPDATE;
            description = "Site Update";
            this.originator = originator;
        }


        public SiteUpdateMsg(string time, string timestamp, string uri,
        bool success, string message, long totalBytes, int pagesDone, int linkLevel, bool siteAdded, string filterType)
        {
            id = MessageType.SITE_UPDATE;
            description = "Site Update";
            // The Uri getter and ToString both expose this encoded form rather than the argument
            // as passed.
            this.uri = UrlUtility.DoubleEncode(uri);
            this.success = success;
            this.message = message;
            this.totalbytes = totalBytes;
            this.timestamp = timestamp;
            this.time = time;
            this.siteAdded = siteAdded;
            this.filterType = filterType;
            this.pagesDone = pagesDone;
            // Link level is kept as its decimal text, e.g. 3 becomes "3", and written as such into
            // the record.
            this.linkLevel = linkLevel.ToString();
            // Bool and long render through their ToString, e.g. uri "u", success true, message "",
            // totalBytes 10, timestamp "t" give "Site UpdateuTrue10t".
            key = description + uri + success + message + totalBytes + timestamp;
        }

        public void Insert(object obj)
        {
        }

        public override bool Equals(object obj)
        {
            // Reference equality, consistent with the inherited GetHashCode.
            return ReferenceEquals(this, obj);
        }

        public override string ToString()
        {
            char recSep = '#';

            // For a successful update this overwrites the stored message, so Message reads empty
            // after the first ToString call.
            if (this.success == true)
            {
                message = String.Empty;
            }

            // Trace for timestamp "t", uri "u", time "5", success false, message "m":
            // "MySiteUpdate#Client#t#u#5#0#m#"; success gives "...#5#1##".
            string str2 = "MySiteUpdate" + recSep + "Client" + recSep + timestamp +
                recSep + uri + recSep + time + recSep + (success ? "1" + recSep : "0" + recSep + message) + recSep;
            // Totals, pages, link level, filter type and site-added flag follow, with no trailing
            // '#', e.g. "...#100#4#2#f#1".
            str2 = str2 + totalbytes + recSep + pagesDone + recSep + linkLevel + recSep + filterType +
                recSep + (siteAdded ? "1" : "0");
            return str2;
        }

        public MessageType Id
        {
            get { return id; }
            set { id = value; }
        }

        public string Description
        {
            get { return description; }
            set { description = value; }
        }

        public string Originator
        {
            get { return originator; }
            set { originator = value; }
        }

        public string Info
        {
            get { return info; }
            set { info = value; }
        }

        public string Uri
        {
            get { return uri; }
        }


        public bool Success
        {
            get { return success; }
        }

        public string Message
        {
            get { return message; }
        }

        public long Totalbytes
        {
            get { return totalbytes; }
        }

        public string Time
        {
            get { return time; }
        }

        public string Key
        {
            get { return key; }
        }
    }
}
