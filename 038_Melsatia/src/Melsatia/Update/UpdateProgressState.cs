/*
 * Carries one progress snapshot of an update as readonly fields: the size downloaded so far, the
 * total size, the subscription count and the name of the subscription being updated.
 */
using SylaRio;

namespace Melsatia.Update
{
	/// <summary>
	/// Summary description for UpdateProgressState.
	/// </summary>
	public class UpdateProgressState : MessageStateImpl
	{
		public readonly long DownloadedSize;
		public readonly long TotalSize;
		public readonly int TotalSubscriptions;
		public readonly string SubscriptionName;

		/// <summary>
		/// The fields are readonly, so each progress report needs a new instance.
		/// </summary>
		public UpdateProgressState(long downloadedSize,
			long totalSize,
			int totalSubscriptions,
			string subscriptionName)
		{
			this.TotalSubscriptions=totalSubscriptions;
			this.TotalSize = totalSize;
			this.DownloadedSize = downloadedSize;
			this.SubscriptionName=subscriptionName;
		}
	}
}
