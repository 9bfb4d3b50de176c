/*
 * Mutable holder of a channel's numeric ID and name; the channel database builds one per distinct
 * ID and shares it.
 */
using Melsatia.XMLStore;

namespace Melsatia.Store
{
	/// <summary>
	/// Channel.
	/// </summary>
	public class Channel
	{
		protected long _id;
		protected string _name;

		public Channel()
		{
		}

		#region - Methods -

		public long ID		
		{
			get {return _id;}
			set {_id =value;}
		}

		public string Name
		{
			get {return _name;}
			set {_name = value;}
        }
		#endregion
	}
}
