/*
 * Holds a topic's name and numeric id as a plain mutable pair, with no checks on either value.
 */
using Melsatia.Store;

namespace Melsatia.Store
{
	public class ContentDiscriptor
	{
		protected string _topic;
		protected int _topicId;
		
		public string TopicName
		{
			get
			{
				return _topic;
			}
			
			set
			{
				_topic = value;
			}
		}
		
		public int TopicID
		{
			get
			{
				return _topicId;
			}
			
			set
			{
				_topicId = value;
			}
		}
		
		public ContentDiscriptor()
		{			
		}
	}
}
