/*
 * Records one start event with its time, operating-system version and total physical memory as
 * strings, and writes them as a '#'-separated line. Only the three-argument constructor fills
 * these fields and the key. The other constructors leave them null; MiscEventTracker uses the
 * originator-only constructor for the prototype in its exported list.
 */
using Melsatia;
using SylaRio;

namespace SylaRio
{
    /// <summary>
    /// Start records are never merged, because Equals holds only for the same instance and Insert
    /// does nothing.
    /// </summary>
    public class MelsatiaStartMsg : IMessage
    {
        private MessageType id;
        private string description;
        private string originator;
        private string info;

        private string time;
        private string osVersion;
        private string totalPhysicalMemory;

        private string key;

        public MelsatiaStartMsg()
        {
            id = MessageType.MelsatiaStartMsg;
            description = "MelsatiaStart";
        }

        public MelsatiaStartMsg(string originator)
        {
            id = MessageType.MelsatiaStartMsg;
            description = "MelsatiaStart";
            this.originator = originator;
        }

        public MelsatiaStartMsg(string time,string osversion,string totalPhysicalMemory)
        {
            id = MessageType.MelsatiaStartMsg;
            description = "MelsatiaStart";
            this.time = time;
            this.osVersion = osversion;
            this.totalPhysicalMemory = totalPhysicalMemory;
            this.time = time;
            // The key is the fixed text "MelsatiaStart" for every instance, and Equals does not
            // read it.
            this.key = Description;

        }



        public override bool Equals(object obj)
        {
            return ReferenceEquals(this, obj);
        }
        public void Insert(object obj)
        {

        }

        public override string ToString()
        {
            string msg;
            char c = '#';
            // Example: time "10", version "6.1" and memory "2048" give
            // "MelsatiaStart#Device#10#6.1#2048"; no separator follows the last field.
            msg = "MelsatiaStart" + c + "Device" + c + time + c + osVersion + c + totalPhysicalMemory ;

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




        /// <summary>
        /// Returns the single stored time; unlike the click messages, this type keeps no time list.
        /// </summary>
        public string Time
        {
            get
            {
                return time;
            }
        }

        public string Key
        {
            get { return this.key; }
        }
        #endregion
    }

}
