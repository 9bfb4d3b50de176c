/*
 * Holds the figures of one site update and turns them into a control-A separated usage-log record.
 * Its Key joins the site id and timestamp with no separator. Process accepts any other message and
 * always returns true.
 */
namespace Melsatia.Update
{
	using System;
	using Melsatia.Utilities;
	using SylaRio;

	/// <summary>
	/// One site update for the usage log, written like a pack update (PackUpdateMessageState).
	/// </summary>
	[Serializable]
	public class SiteUpdateMessageState : IMessageState
	{
		private string siteId;
		private string siteName;
		private string timetaken;
		private string timestamp;
		private bool success;
		private string message;
		private int pages;
		private long totalbytes;

		public SiteUpdateMessageState(string siteId, string siteName, string time, string timestamp, bool success,
			string message, int pages, long totalbytes)
		{
			this.siteId = siteId;
			this.siteName = siteName;
			this.timetaken = time;
			this.timestamp = timestamp;
			this.success = success;
			this.message = message;
			this.pages = pages;
			this.totalbytes = totalbytes;
			// The literal is followed directly by siteId and then timestamp, for example "Site
			// Update" + "42" + "1700" gives "Site Update421700".
			this.key = "Site Update" + siteId + timestamp;
		}

		public override string ToString()
		{
			// Because of the ternary's grouping, a failed update writes "0", a separator and its
			// message, while a successful one writes only "1". A success record therefore has one
			// field fewer before pages, totalbytes and timetaken.
			return "SiteUpdate" + Utils.controla + "Client" + Utils.controla + this.siteId + Utils.controla
				+ this.siteName + Utils.controla + this.timestamp + Utils.controla
				+ (this.success ? "1" : "0" + Utils.controla + this.message) + Utils.controla
				+ this.pages + Utils.controla + this.totalbytes + Utils.controla + this.timetaken;
		}

		#region IMessageState Members

		private string key;
		public string Key
		{
			get { return key; }
		}

		public bool Process(IMessageState msgState)
		{
			return true;
		}

		#endregion
	}
}
