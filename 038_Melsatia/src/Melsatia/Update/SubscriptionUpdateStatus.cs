using System;

namespace Melsatia.Update
{
    /// <summary>
	/// event class for providing progress information for update subscription
	/// </summary>
	public class UpdateProgressEventArgs : EventArgs
	{
		/// <summary>
		/// All fields are readonly, so each progress report is fixed once built.
		/// </summary>
		public readonly long DownloadedSize;
		public readonly long TotalSize;
		public readonly int TotalSubscriptions;
		public readonly string SubscriptionName;
        
		public UpdateProgressEventArgs(long downloadedSize, long totalSize, int totalSubscriptions, string subscriptionName)
		{
			this.TotalSubscriptions=totalSubscriptions;
			this.TotalSize=totalSize;
			this.DownloadedSize=downloadedSize;
			this.SubscriptionName=subscriptionName;
		}
	}

	/// <summary>
	/// provide information about the subscription status
	/// </summary>
	public class UpdateStatusEventArgs : EventArgs
	{
		public enum StateEnum
		{
			/// <summary>
			/// Values count up from 0 in declaration order; inserting a member shifts every later
			/// number.
			/// </summary>
			INQUEUE = 0, //subscription queued for update
			AVAILABLE, //ready to go
			DOWNLOADING, //downloading subscription
			COMPLETED,  //completed successfully
			ERRORCOMPLETED, //completed with some error
			NOINTERNETCONNECTION, //error
			PROXYSERVERERROR, //error
			LOWSTORAGEERROR, //error
			NOUPDATESERVER,//error
			NOUPDATESAVAILABLE, //error
			CANCELLING, //cancelling the download
			CANCELLED, //download cancelled ready to go
			EXTRACTING, //extracting stream
			EXTRACTED, //extracted stream
			DONE
		}

		public readonly StateEnum State;
		public readonly Exception Exception;
		public readonly int TotalSubscriptions;
		public readonly string SubscriptionName;
		public readonly string SubscriptionID;
        /// <summary>
        /// IDs arrive as strings here, while ChannelDB keys channels by long.
        /// </summary>
        public readonly string ChannelID;
        public readonly UpdateType Type;

        public UpdateStatusEventArgs(StateEnum state, Exception exception, int totalSubscriptions, string subscriptionName, string subscriptionID, string channelID,UpdateType type)
		{
			this.State=state;
			this.Exception=exception;
			this.TotalSubscriptions=totalSubscriptions;
			this.SubscriptionName=subscriptionName;
			this.SubscriptionID=subscriptionID;
            this.ChannelID = channelID;
            this.Type = type;
		}
	}
}
