/*
 * Defines two plain data holders used in card syncing. SyncRequest names a subscription, a card
 * and a sync mode, and compares by value. SyncStatusMessageState extends MessageStateImpl with
 * counters for success, queue contents, sizes and bytes written, plus the subscription and store
 * names.
 */
using System;

using Melsatia.Subscriptions;

using SylaRio;

using Melsatia.Store;
using Melsatia.Utilities;
using Melsatia.Settings;
using Melsatia.Exceptions;

using MySites.Data;
using Melsatia.Update;

using Melsatia.Compression;

namespace Melsatia.Sync
{
	public class SyncRequest
	{
		public string subscriptionId;
		public string subscriptionName;
		public Cards card;
		public SyncOperation mode;
		public SyncRequest(string subscriptionId, string subscriptionName, Cards card, SyncOperation mode)
		{
			this.subscriptionId = subscriptionId;
			this.card = card;
			this.mode = mode;
			this.subscriptionName = subscriptionName;
		}

		/// <summary>
		/// Two requests are equal when the id, name and mode match and Cards.Equals accepts the
		/// other card. A null field only matches null, and an object that is not a SyncRequest
		/// never matches.
		/// </summary>
		public override bool Equals(Object obj)
		{
			if (this == obj)
				return true;

			SyncRequest request = obj as SyncRequest;
			if(request != null)
			{
				bool isEqual = (this.subscriptionId != null) ? (this.subscriptionId == request.subscriptionId) : (request.subscriptionId == null) ;
				isEqual = isEqual && ((this.subscriptionName != null) ? (this.subscriptionName == request.subscriptionName) : (request.subscriptionName == null));
				isEqual = isEqual && (this.mode == request.mode);
				isEqual = isEqual && ((this.card != null)? this.card.Equals(request.card) : (request.card == null));

				return isEqual;
			}
			return false;
		}
	};

	public class SyncStatusMessageState : MessageStateImpl
	{
		public Cards card;
		public CardType cardType;
		public bool success;
		public int queueSize;
		public long size;
		public long bytesWritten;
		public int packsInQ;
		public int sitesInQ;
		/// <summary>
		/// The string fields start empty rather than null, so readers can use them before a sender
		/// fills them in.
		/// </summary>
		public string subscriptionName = string.Empty;
		public string subscriptionId = string.Empty;
		public string store = string.Empty;

		public SyncStatusMessageState()
		{
		}
	};
}
