/*
 * Carries a header, a title and a resource string as read-only fields. As a MessageStateImpl it
 * has no key, so its message is keyed by originator and id, and Process accepts any state.
 */
using Melsatia.Utilities;
using SylaRio;

namespace SylaRio
{
    /// <summary>
    /// The state of a TrayMsg Request
    /// </summary>
    [System.Serializable]
    public class TrayMsgState : MessageStateImpl
    {
        public readonly string header;
        public readonly string title;
        public readonly string ResourceString;

        public TrayMsgState(string header, string title,string resourceString)
        {
            this.header = header;
            this.title = title;
            this.ResourceString = resourceString;
        }
    }
}
