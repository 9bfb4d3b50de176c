/*
 * Carries one status change of a subscription update as readonly fields: the state reached, an
 * exception, the subscription count, the subscription's name and id, the channel id and the update
 * type.
 */
using System;
using SylaRio;

namespace Melsatia.Update
{
	/// <summary>
	/// Summary description for UpdateStatusMsgState.
	/// </summary>
	public class UpdateStatusMsgState  : MessageStateImpl 
	{
		public readonly StateEnum State;
		
		public readonly Exception Exception;
		public readonly int TotalSubscriptions;
		public readonly string SubscriptionName;
		public readonly string SubscriptionID;
		public readonly string ChannelID;
		public readonly UpdateType Type;

		public UpdateStatusMsgState(StateEnum state, Exception exception, 
		int totalSubscriptions,string subscriptionName,string subscriptionID, string channelID, 
		UpdateType type)
		{
			this.State = state;
			this.Exception = exception;
			this.TotalSubscriptions=totalSubscriptions;
			this.SubscriptionName=subscriptionName;
			this.SubscriptionID = subscriptionID;
			this.ChannelID = channelID;
			this.Type = type;
		}
		/// <summary>
		/// The states cover queueing, downloading, extracting, cancelling and completion, plus
		/// error cases for connection, proxy, storage, update server and timeout. Their numeric
		/// values follow this declaration order, so reordering them changes those values.
		/// </summary>
		public enum StateEnum{INQUEUE, AVAILABLE,DOWNLOADING,COMPLETED,ERRORCOMPLETED, 
								 NOINTERNETCONNECTION,PROXYSERVERERROR,LOWSTORAGEERROR,
								 NOUPDATESERVER, NOUPDATESAVAILABLE, CANCELLING, CANCELLED, 
								 EXTRACTING, EXTRACTED, DONE, STARTED, TIMEOUT};
	}
}
