namespace SylaRio
{
#if false // repeated: 009 Service.cs holds the MessageStateImpl that is built
    /// <summary>
    /// Base message state whose Process always reports success. _key is left for subclasses to set.
    /// </summary>
    public class MessageStateImpl :IMessageState
    {
        protected string _key;

        #region IMessageState Members

        public string Key
        {
            get { return _key;}
        }

        public virtual bool Process(IMessageState msgState)
        {
            return true;
        }

        #endregion
    }
#endif

    public class CancelUpdateMessageState : MessageStateImpl
    {
        /// <summary>
        /// Set by whoever sends the cancel request; it carries the choice of whether to save data.
        /// </summary>
        public bool saveData;
    }
}
