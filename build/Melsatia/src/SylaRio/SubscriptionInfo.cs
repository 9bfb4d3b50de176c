namespace SylaRio
{
	/// <summary>
	/// What the update server tells of one pack subscription (GETSUBSCRIPTIONINFO, the "metadata"
	/// of an update reply): plain fields in the server's names.
	/// </summary>
	public class SubscriptionInfo
	{
		public string title;
		public string description;
		public string application;
		public string authorinfo;
		public string categories;
		public string homepage;
		public string imageurl;
		public string smallimageurl;
		public string language;
		public string updateserveruri;
		public long maxsize;
		public long currentsize;
		public int updatefreq;
	}
}
