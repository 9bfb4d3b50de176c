/*
 * Records one stop event with only its time, and writes it as a '#'-separated line. Only the time
 * constructor sets the time and the key. MiscEventTracker builds its exported instance with the
 * parameterless constructor and sets Originator afterwards.
 */
using Melsatia;
using SylaRio;

namespace SylaRio
{
    /// <summary>
    /// Like the start message, every stop is its own record: Equals holds only for the same
    /// instance and Insert does nothing.
    /// </summary>
    public class MelsatiaStopMsg : IMessage
    {
        private MessageType id;
        private string description;
        private string originator;
        private string info;
        private string time;
        private string key;

        public MelsatiaStopMsg()
        {
            id = MessageType.MelsatiaStopMsg;
            description = "MelsatiaStop";            
        }

        public MelsatiaStopMsg(string time)
        {
            id = MessageType.MelsatiaStopMsg;
            description = "MelsatiaStop";            
            this.time = time;
            // Gives every instance the same fixed key "MelsatiaStop", taken from description as it
            // is at construction.
            this.key = Description;

        }
        public void Insert(object obj)
        {

        }

        public override bool Equals(object obj)
        {
            return ReferenceEquals(this, obj);
        }

        public override string ToString()
        {
            string msg;
            char c = '#';
            // Example: time "10" gives "MelsatiaStop#Device#10".
            msg = "MelsatiaStop" + c + "Device" + c + time;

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
