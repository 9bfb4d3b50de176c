/*
 * Holds four string labels for a package (channel, sub-channel, region, topic), each behind a
 * plain property with no validation.
 */
namespace Melsatia.Store
{
    public class PackageHeader
    {
        /// <summary>
        /// Fields are protected, so subclasses can bypass the properties.
        /// </summary>
        protected string channel;
        protected string subChannel;
        protected string region;
        protected string topic;

        public string Channel { get{return channel;} set{channel = value;} }
        public string SubChannel { get{return subChannel;} set{subChannel = value;} }
        public string Region { get{return region;} set{region = value;} }
        public string Topic { get{return topic;} set{topic = value;} }

        /// <summary>
        /// Leaves every field null until set.
        /// </summary>
        public PackageHeader()
        {
        }
    }
}
