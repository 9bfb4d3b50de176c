/*
 * Mutable holder of a subchannel's ID, language and region; the channel database and meta-channel
 * store fill it through its setters.
 */
namespace Melsatia.Store
{
	/// <summary>
	/// SubChannel identified by language and region.
	/// </summary>
	public class SubChannel
	{
		protected long _id;
		protected string _lang;
		protected string _region;

		public long Id
		{
			get {return _id;}
			set {_id = value;}
		}

		public string Language
		{
			get {return _lang;}
			set {_lang = value;}
		}

		public string Region
		{
			get {return _region;}
			set {_region = value;}
		}

		public SubChannel()
		{
		}
	}
}
