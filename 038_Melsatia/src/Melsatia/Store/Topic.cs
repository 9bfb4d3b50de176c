/*
 * Mutable holder of a topic's numeric ID and name, set after construction through the properties.
 */
namespace Melsatia.Store
{
	/// <summary>
	/// Topic.
	/// </summary>
	public class Topic
	{
		protected string _topicName;
		protected long _id;

		public string Name
		{
			get {return _topicName;}
			set {_topicName = value;}
		}

		public long ID
		{
			get {return _id;}
			set {_id =value;}
		}

		public Topic()
		{
		}

	}
}
