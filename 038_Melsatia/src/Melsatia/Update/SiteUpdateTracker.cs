/*
 * Collects the facts of one site update: SiteUpdateStarted stamps the start in UTC ticks,
 * SiteUpdateDone stamps the end and the outcome, and GetSiteUpdateMsg packs them into a LogAction
 * message of "Melsatia.SiteUpdateManager". Reset clears every field so one tracker can serve the
 * next update.
 */
using System;
using Melsatia.MySites;
using SylaRio;

namespace Melsatia.Update
{
	/// <summary>
	/// Records one site update (start, end, outcome, pages and bytes) for the usage log.
	/// </summary>
	internal class SiteUpdateTracker
	{
		private string siteId;
		private string siteName;
		/// <summary>
		/// UTC ticks of the start; zero means no start was recorded, which GetSiteUpdateMsg checks.
		/// </summary>
		private long starttime;
		private long endtime;
		private bool success;
		private string message;
		private int pages;
		private long totalbytes;

		internal SiteUpdateTracker()
		{
			Reset();
		}

		public void Reset()
		{
			this.siteId = string.Empty;
			this.siteName = string.Empty;
			this.starttime = 0;
			this.endtime = 0;
			this.success = false;
			this.message = string.Empty;
			this.pages = 0;
			this.totalbytes = 0;
		}

		public void SiteUpdateStarted(Site site)
		{
			this.siteId = site.Id;
			this.siteName = site.Name;
			this.starttime = DateTime.UtcNow.Ticks;
		}

		public void SiteUpdateDone(Site site, bool success, string message, int pages, long totalbytes)
		{
			// Id and name are set here too, so a tracker that skipped SiteUpdateStarted still
			// names the site.
			this.siteId = site.Id;
			this.siteName = site.Name;
			this.endtime = DateTime.UtcNow.Ticks;
			this.success = success;
			this.message = message;
			this.pages = pages;
			this.totalbytes = totalbytes;
		}

		/// <summary>
		/// The tracking message of the last update; an update that never started has no time.
		/// </summary>
		public MessageImpl GetSiteUpdateMsg()
		{
			// Duration in ticks of 100 ns: start 1,000,000 and end 31,000,000 give 30,000,000,
			// which is three seconds.
			long time = (this.starttime == 0) ? 0 : (this.endtime - this.starttime);
			SiteUpdateMessageState state = new SiteUpdateMessageState(this.siteId, this.siteName, time.ToString(),
				this.starttime.ToString(), this.success, this.message, this.pages, this.totalbytes);
			MessageImpl msgImpl = new MessageImpl("Melsatia.SiteUpdateManager", Convert.ToInt32(PredefinedMessages.LogAction));
			msgImpl.Description = "Tracking site update message";
			msgImpl.State = state;
			return msgImpl;
		}
	}
}
