using core = Melsatia;
using Melsatia.Data;
using Melsatia.Database;
using Melsatia.Store;
using Melsatia.Update;

using System;
using SylaRio;
using Melsatia.Localize;

namespace Melsatia.Sync
{
	/// <summary>
	/// Store delete completed event is to inform the calling object that the deletion of a store has finished.
	/// </summary>
	public delegate void StoreSyncDeleteCompletedEvent(bool success,int queueSize,Cards card);
	
	/// <summary>
	/// Store delete event is to inform the calling object that the store is about to be deleted.
	/// As the result, the caller need to check should it stop or not. Otherwise it's may causing some problem later.
	/// </summary>
	public delegate void StoreSyncDeleteStartedEvent(string subscriptionName,Cards card);
	
	/// <summary>
	/// Delegate for notifying the disappearance/displacement of storage during a store synchronisation 
	/// When a storage has been disconnected, this event is triggered 
	/// Useful to stop sync, inform the user...
	/// </summary>
	public delegate void StoreSyncDisappearEvent();
	
	/// <summary>
	/// Delegate for notifying within a store sync process that the sync has 
	/// successfully ended
	/// </summary>
	public delegate void StoreSyncDoneEvent(int queueSize);
	
	/// <summary>
	/// Delegate for notifying within a store sync process that an error occurred for a card type
	/// </summary>
	public delegate void StoreSyncExceptionEvent(CardType type);
	
	/// <summary>
	/// Delegate for notifying within a store sync process that more bytes have been written
	/// </summary>
	public delegate void StoreSyncIncrEvent(long bytesWritten);

	/// <summary>
	/// Sync Abortion because of out of space
	/// </summary>
	public delegate void StoreSyncOutOfSpaceEvent(string subscriptionId);

	/// <summary>
	/// Delegate for notifying within a store sync process of the total size and the bytes written
	/// </summary>
	public delegate void StoreSyncSizeEvent(long size,long byteswritten);
	
	/// <summary>
	/// Delegate for notifying within a store sync process if a new file has been successfully copied
	/// </summary>
	public delegate void StoreSyncCopyEvent(string fileName);

	/// <summary>
	/// Delagate for notifying other objects that sync has started
	/// </summary>
	public delegate void StoreSyncStartedEvent(Cards card);
	
	/// <summary>
	/// Delagate for notifying other objects that sync of another subscription has started
	/// </summary>
	public delegate void StoreSyncSubscriptionEvent(string subscription, string store);
}
