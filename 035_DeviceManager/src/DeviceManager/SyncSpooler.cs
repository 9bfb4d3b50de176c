/*
 * Runs subscription downloads and removals one at a time on a single background thread and reports
 * their progress as messages. Enqueue builds a SyncJob and filters it, rejecting never-synced
 * subscriptions, duplicates and removals of the job in progress. It then puts the job on spoolQ,
 * waking the worker through jobAvailable when the queue was empty. The worker in Start dequeues a
 * job and calls the device; for an accepted add it waits on waitTillJobCompletes until the
 * device's SyncEnd callback sets it. The SyncStart, SyncProgress and SyncEnd callbacks turn device
 * events into status-window messages, while the pack and site counters track what is still queued.
 */
using System;
using System.Threading;
using System.Collections;


using log4net;
using Utilities;
using Melsatia.Utilities;
using SylaRio;
using Melsatia.Sync;
using Melsatia.Update;
using Melsatia.Store;
using Melsatia.Subscriptions;
using Melsatia.Communicator;
using Melsatia.Core.Client;
using Melsatia.Core.Client.Store;
using Melsatia.Core.Client.Subscriptions;
using Melsatia.Core.UI.Browser;

namespace DeviceManager
{
	public class SyncSpooler : MessageServiceImpl
	{
		/// <summary>
		/// Single instance, created on first use inside Instance.
		/// </summary>
		private static SyncSpooler self;
		private Thread spoolerThread;
		private Queue spoolQ;
		/// <summary>
		/// Mirrors spoolQ in the same order so isDuplicatePresent can scan it by index. Enqueue,
		/// dequeue and removeFromSpooler keep it in step with spoolQ.
		/// </summary>
		private ArrayList spoolQArray;
		private bool stopOperation;
		/// <summary>
		/// Set by enqueueJob when the queue goes from empty to one job; the worker resets it after
		/// waking.
		/// </summary>
		private ManualResetEvent jobAvailable;
		/// <summary>
		/// Reset before each job and set by SyncEnd, so it holds the worker until the device
		/// reports the end of an add.
		/// </summary>
		private ManualResetEvent waitTillJobCompletes;
		/// <summary>
		/// The job the worker is running. isSubscriptionBusy compares remove requests against it.
		/// </summary>
		private SyncJob currentSyncJob;
		/// <summary>
		/// True between downloadStarted and downloadComplete, so the completion knows whether a
		/// status message was already sent.
		/// </summary>
		private bool syncStarted;
		/// <summary>
		/// Counts of queued pack and site jobs. sendQueueSize reports them, and they are reset to
		/// zero when the queue empties.
		/// </summary>
		private int packsInQ;
		private int sitesInQ;

		private static object lockObject = new object();
		
		public static SyncSpooler Instance
		{
			get
			{
				SyncSpooler toReturn;

				// Creation and read both happen under lockObject, so concurrent first calls build
				// only one instance.
				lock (lockObject)
				{
					if (self == null)
						self = new SyncSpooler();
						
					toReturn = self;
				}
				
				return toReturn;
			}
		}
		
		static readonly log4net.ILog LOG = log4net.LogManager.GetLogger(typeof(SyncSpooler));
		
		/// <summary>
		/// The service name includes the current tick count. Messaging setup failures are only
		/// logged, and the worker thread is started regardless.
		/// </summary>
		private SyncSpooler(): 
			 base(  "Melsatia.Sync"+Environment.TickCount.ToString()+"sp",
			 	    MessageServiceType.Publisher)
		{
			spoolQ		= new Queue();	
			spoolQArray = new ArrayList();
			jobAvailable = new ManualResetEvent(false);
			waitTillJobCompletes = new ManualResetEvent(false);
			
			try
			{
				this.InitializeMessagingSystem();
				RegisterService();
				
				IMessageService statWindow = MessageController.Instance.GetMessageService("Melsatia.StatusWindow");
				
				if (statWindow != null)
					MessageController.Instance.Subscribe(statWindow, this, MessageCategory.Synchronization);
			}
			catch
			{
				LOG.Error("Could not init Messaging Subsystem in SyncSpooler");
			}
			
			currentSyncJob = null;
		
			// SafeThread wraps Start, and IsBackground lets the process exit without stopping this
			// thread.
			SafeThread safeThread = new SafeThread("SyncSpoolerThread", new ThreadStart(this.Start));
			spoolerThread = new Thread(new ThreadStart(safeThread.WrapThread));
			spoolerThread.Name = "SyncSpoolerThread";
			spoolerThread.IsBackground = true;
			spoolerThread.Start();
		}
		
		private void	Start()
		{
			try
			{
				bool	subscriptionDeleted;
				// same is set only when an add was handed to a Device, and it decides whether the
				// worker waits for SyncEnd.
				bool	same = true;
				
				syncStart	startEvent  = new syncStart(SyncStart);
				syncEnd		endEvent = new syncEnd(SyncEnd);
				syncProgress progEvent = new syncProgress(SyncProgress);
				
				while (!stopOperation)
				{
					 same = false;
					
				  try
				  {
					// Runs before each wait, so an empty queue clears the status window and zeroes
					// the counters.
					shouldClearStatusWindow();
					
					// Wait for something to be thrown into the Q if its empty
					if (spoolQ.Count == 0)
					{
						// jobAvailable is a manual reset event, so it must be reset after waking.
						// The count is checked again under the lock because the wake-up may find
						// nothing queued.
						jobAvailable.WaitOne();
						jobAvailable.Reset();
					}
					
					lock(spoolQ)
					{
						// continue goes back to the stopOperation test without running a job.
						if (spoolQ.Count == 0)
							continue;
							
						currentSyncJob = spoolQ.Dequeue()  as SyncJob;
						spoolQArray.Remove(currentSyncJob);
						if (currentSyncJob.isAPack)
							packsInQ--;
				  		else
				  			sitesInQ--;
					}
					
					// Reset before the device call so that a SyncEnd for this job is what releases
					// the wait below.
					waitTillJobCompletes.Reset();
					
					IDevice device = RemoteDeviceManager.Instance.getDevice(currentSyncJob.storeId);
					LOG.Info(string.Format("Really starting sync of {0} to {1}", currentSyncJob.subscriptionId, currentSyncJob.storeId));
					
					// We need to update the subscription icon status for detail page
				  	sendQueueSize();
				  	
					// For a missing or disconnected device the job is dropped and the loop moves
					// on.
					if (device != null && device.isConnected)
					{
						if (currentSyncJob.add)
						{
							// The worker waits only when SyncSubscription returns true for an
							// instance of Device; any other outcome goes straight to the next job.
							if (device.SyncSubscription(new string[] {currentSyncJob.subscriptionId}, currentSyncJob.storeId, startEvent, progEvent, endEvent))
								if (device as Device != null)
									same = true;
						}
						else
						{
							// Removals never set same, so the worker does not wait for their
							// SyncEnd.
							device.removeAndDeleteSubscription(currentSyncJob.subscriptionId, currentSyncJob.storeId, out subscriptionDeleted, startEvent, progEvent, endEvent);
						}		
					}
					
					if (same)
						waitTillJobCompletes.WaitOne();
				  }
				  catch (System.Exception stillSafe)
				  {
				  	// Exceptions from one job are logged, and the loop continues with the next
				  	// job.
				  	LOG.Error("Error in SyncSpooler.EnqueueJob", stillSafe);
				  }
				 	currentSyncJob = null;
				}
			}
			catch (System.Exception ex)
			{
				LOG.Error("Fatal exception in SyncSpooler.Start, are we exiting now?", ex);
			}
		}

	  // Make sure only one new sub is added at any time
	  private bool isSubscriptionBusy(string storeId, string subId)
	  {
	  	// Only the job in progress is compared; queued jobs are not considered.
	  	if (currentSyncJob != null)
	  		if ((subId == currentSyncJob.subscriptionId) &&
	  		   (storeId == currentSyncJob.storeId))
		  		   return true;
		return false;
	  }
	  
	  private void removeFromSpooler(string storeId, string subId)
	  {
    	// Called with the spoolQ lock already held by Enqueue. Monitor locks are reentrant, so the
    	// nested lock succeeds.
    	lock(spoolQ)
    	{
    		// Rebuilds the queue from a snapshot, keeping order and dropping every job for the
    		// store and subscription pair, add or remove. Example: [A add, B add, A remove] on one
    		// store with subId A leaves [B add], and the counters are decremented twice.
    		SyncJob[] squeue = new SyncJob[spoolQ.Count]; 
	    	spoolQ.CopyTo(squeue, 0);
	    	spoolQArray.Clear();
	    	if (squeue != null && squeue.Length > 0)
	    	{
	    		spoolQ.Clear();
    			// Put back everything except the one that we have to remove
    			for (int index = 0; index < squeue.Length; ++index)
    			{
    				if (squeue[index].subscriptionId != subId ||
    					squeue[index].storeId != storeId)
    				{
    					spoolQ.Enqueue(squeue[index]);
    					spoolQArray.Add(squeue[index]);		
    				}
    				else
    				{
    					// We have actually removed this element
    					if (squeue[index].isAPack)
    						packsInQ--;
    					else
    						sitesInQ--;
    				}
    			}
    		}
    	}
	  }

	  private bool isDuplicatePresent(SyncJob sJob)
	  {
	  	for (int i = 0; i < spoolQArray.Count; i++)
	  	{
	  		SyncJob job = spoolQArray[i] as SyncJob;
	  		// Jobs match only when store, subscription and add flag are all equal, so an add and a
	  		// remove for the same pair can both be queued.
	  		if (sJob.add == job.add &&
	  			sJob.subscriptionId == job.subscriptionId &&
	  			sJob.storeId == job.storeId)
	  			return true;
	  	}
	  	return false;
	  }
	  
	  private bool enqueueJob(bool success, SyncJob sJob, ref bool subscriptionBusy)
	  {
		// Returns the incoming success unless a job is queued, in which case it returns true.
		// Enqueue passes true, so the result is true on every path.
		Subscription sub = StoreManager.Instance.GetSubscription(sJob.subscriptionId);	  		 
	  	// Don't allow downloading of a non synced sub
	  	if (sJob.add && sub != null && sub.LastUpdatedTime == DateTime.MinValue)
	  	{
	  		// A subscription whose LastUpdatedTime is still DateTime.MinValue has never been
	  		// synced, so the add is refused and reported through subscriptionBusy.
	  		subscriptionBusy = true;
	  		return success;
	  	}	  	
		if (!isDuplicatePresent(sJob))
    	{
    		// Set the global variable so that the
    		// user interface knows how this store is doing
    		if (sub != null)
    		{
    			// MySites subscriptions count as sites; every other type counts as a pack.
    			if (sub.Type == Subscription.SubscriptionType.MySites)
    			{
					sJob.isAPack = false;
					sitesInQ++;
				}
				else
				{
					sJob.isAPack = true;
					packsInQ++;
				}
					
    			// The size message goes out after the counter change, so it already includes this
    			// job.
    			sendQueueSize();
    			spoolQ.Enqueue(sJob);
    			spoolQArray.Add(sJob);
	    		// Signal the job job
		    	if (spoolQ.Count == 1)
		    		jobAvailable.Set();
		    
				// Mark success
				success = true;
			}
		}
		return success;
	  }

	  public void Init()
	  {
	  	
	  }

	  /* Adding an entry to the spooler queue to keep it sequential */
	  public bool Enqueue(string subscriptionId, string storeId, bool addSubscription, bool autoSync,
					      ref bool subscriptionBusy)
	  {
		// Callers learn that a job was refused only through subscriptionBusy, not through the
		// return value.
		bool success = true;
		
		SyncJob sJob  = new SyncJob();
		sJob.subscriptionId = subscriptionId;
		sJob.storeId  = storeId;
		sJob.add = addSubscription;
		sJob.syncStatus = SyncStatus.InQueue;
		sJob.autoSync = autoSync;
		
		lock (spoolQ)
		{
			if (addSubscription)
			{
				success = enqueueJob(success, sJob, ref subscriptionBusy);
			}
			else
			{
				// A remove for the job being run is refused. Otherwise pending jobs for the pair
				// are purged, so an earlier queued add does not run before the remove.
				if (!isSubscriptionBusy(sJob.storeId, sJob.subscriptionId))
				{
					// Only remove if either pack or site is present
					// in the queue
					removeFromSpooler(sJob.storeId, sJob.subscriptionId);
					success = enqueueJob(success, sJob, ref subscriptionBusy);
				}
				else
				{
					subscriptionBusy = true;
				}
			}
		}
		LOG.Info(string.Format("Adding subscription {0} to {1}, operation addSubscription is {2}",
						       subscriptionId, storeId, addSubscription));
						       
		return success;
	  }
	  
	  #region MESSAGE RELATED

	  private void Stop()
	  {
		// The flag is set before waking the worker. The thread is then aborted and the service
		// unregistered.
		stopOperation = true;
	  	lock(spoolQ)
	  		spoolQ.Clear();
	  	if (jobAvailable != null) jobAvailable.Set();
	  	if (spoolerThread != null) spoolerThread.Abort();
	  	UnregisterService();
	  }
	  
	  private void	InitializeMessagingSystem()
	  {
	  	// The same message ids are registered under both the Synchronization and Common
	  	// categories. They are stored as boxed ints so ToArray(typeof(int)) can produce an int[].
	  	ArrayList	statusTypes= new ArrayList();
	  	statusTypes.Add((int)PredefinedMessages.ActionStarted);
	  	statusTypes.Add((int)PredefinedMessages.ActionCompleted);
	  	statusTypes.Add((int)PredefinedMessages.ActionException);
	  	statusTypes.Add((int)SyncMessageType.SYNC_OUT_OF_SPACE);
	  	statusTypes.Add((int)PredefinedMessages.ActionStatus);
	  	statusTypes.Add((int)SyncMessageType.SYNC_SIZE_INFORMATION);
	  	statusTypes.Add((int)PredefinedMessages.ActionProgress);
	  	statusTypes.Add((int)SyncMessageType.SYNC_STORE_DISAPPEAR);
	  	statusTypes.Add((int)SyncMessageType.SYNC_DELETE_COMPLETED);
	  	statusTypes.Add((int)SyncMessageType.SYNC_DELETE_STARTED);
	  	statusTypes.Add((int)SyncMessageType.SYNC_CONTENT_COULD_NOT_BE_COPIED);
	  	
	  	AddMessageMapping(MessageCategory.Synchronization,
	  							 (int[]) statusTypes.ToArray(typeof(int)));
	  	
	  	AddMessageMapping(MessageCategory.Common,
 							 (int[]) statusTypes.ToArray(typeof(int)));
	  }
	  
	  private void  downloadStarted(string driveName, string nameOfSubscription, long totalSize, CardType cardType)
	  {
		try
		{
			// Tells downloadComplete that the status message for this download has been sent.
			syncStarted = true;
			LOG.Info(string.Format("starting Sync of {0} to {1}, totalSize {2}.", nameOfSubscription, driveName, totalSize));

			SyncStatusMessageState msgState = new SyncStatusMessageState();
			
			// Three messages go out in turn: status with the current queue size, ActionStarted,
			// and size information, each with its own state object.
			MessageImpl syncInfoMsg = generateSyncInfoMessage (driveName, nameOfSubscription, totalSize, cardType, msgState) ; 
			Send(syncInfoMsg);
			
			SyncStatusMessageState msgstate = new  SyncStatusMessageState();
			msgstate.cardType = cardType;
			msgstate.size = totalSize;
			msgstate.store = driveName;
			msgstate.subscriptionName = nameOfSubscription;
								
			MessageImpl	msgStart = new  MessageImpl(_serviceId, (int)PredefinedMessages.ActionStarted); 
			msgStart.Description = "Sync started message";			
			msgStart.State = msgstate;
			Send(msgStart);
			
			SyncStatusMessageState msgState1 = new  SyncStatusMessageState();
			msgState1.cardType = cardType;
			msgState1.size = totalSize;
			msgState1.store = driveName;
			msgState1.subscriptionName = nameOfSubscription;
			
			MessageImpl syncInformationMsg = new  MessageImpl(_serviceId, (int)SyncMessageType.SYNC_SIZE_INFORMATION); 
			syncInformationMsg.Description = "Sync size info message";
			syncInformationMsg.State = msgState1;
			Send(syncInformationMsg);			
		}
		catch
		{
		}
	  }
	  
	 /// <summary>
	 /// Fills the caller's state object and reads the queue length under the spoolQ lock.
	 /// </summary>
	 private MessageImpl generateSyncInfoMessage (string driveName, string nameOfSubscription, long totalSize, CardType cardType, SyncStatusMessageState msgState) 
	 {
	 	msgState.cardType = cardType;
		msgState.size = totalSize;
		msgState.store = driveName;
		msgState.subscriptionName = nameOfSubscription;
		lock(spoolQ)
		{
			msgState.queueSize = spoolQ.Count;
		}
		MessageImpl syncInfoMsg = new  MessageImpl(_serviceId, (int)PredefinedMessages.ActionStatus); 
		syncInfoMsg.Description = "Sync info message";			
		syncInfoMsg.State = msgState;
		
		return syncInfoMsg;			
	 }
	  
	  private void downloadProgress (long completed, CardType cardType)
	  {
	  	try
		{
			// Carries only the bytes written and the card type, with no subscription name.
			SyncStatusMessageState msgState =  new  SyncStatusMessageState();

			msgState.cardType = cardType;
			msgState.bytesWritten = completed;				
			
			MessageImpl msgProg = new  MessageImpl(_serviceId, (int)PredefinedMessages.ActionProgress); 
			msgProg.Description = "Sync progress message";
			msgProg.State = msgState;
			Send(msgProg);
		}
		catch
		{
		}
	  	
	  }
	  
	  // Makes no sense to send copy completed message for delete
	  private void downloadComplete(string nameOfSubscription, string storeName, bool success, 
	  								bool outOfSpace, bool exception, CardType cardType)
	  {	
	  	try
	  	{
		  	// An empty subscription name sends nothing, but the status-window check and the
		  	// syncStarted reset below still run.
		  	if (nameOfSubscription != string.Empty)
		  	{
				LOG.Info(string.Format("Sync Complete {0} to {1} with success {2}, outOfSpace {3}, exception {4}",
									nameOfSubscription, storeName, success, outOfSpace, exception));
						
				MessageImpl	msgEnd;
				
			    // notify that sync has been completed if the store was sent message to start sync
	            // of this store 
				if (!syncStarted)
				{
					SyncStatusMessageState msgState = new SyncStatusMessageState();
					MessageImpl syncInfoMsg = generateSyncInfoMessage (storeName, nameOfSubscription, 0, cardType, msgState) ; 
				    Send(syncInfoMsg);	
				}			
				
				// Branch order matters: success wins over both flags, and outOfSpace is reported
				// only together with exception. Example: success false, outOfSpace true, exception
				// false reaches the last branch and reports content not copied.
				if (success)
				{
					SyncStatusMessageState	msgState = new  SyncStatusMessageState();
					msgState.subscriptionName = nameOfSubscription;
					lock(lockObject)
					{
						msgState.queueSize = spoolQ.Count;
					}
					msgEnd = new MessageImpl(_serviceId, (int)PredefinedMessages.ActionCompleted);
					msgEnd.Description = "Sync completed message";
					msgEnd.State = msgState;
				}
				else if (outOfSpace && exception)//out of space is shown
				{
					SyncStatusMessageState msgState = formSyncExceptionMessage(nameOfSubscription);
					msgEnd	= new MessageImpl(_serviceId, (int)SyncMessageType.SYNC_OUT_OF_SPACE);
					msgEnd.Description = "Sync out of space message";
					msgEnd.State = msgState;
				}
				else if (exception) 
				{
					SyncStatusMessageState msgState =  new  SyncStatusMessageState();
					msgState.cardType = cardType;	
					msgState.subscriptionName = nameOfSubscription;
					msgEnd	= new MessageImpl(_serviceId, (int)PredefinedMessages.ActionException);
					msgEnd.Description = "Sync exception message";
					msgEnd.State = msgState;
				}
				else
				{
					SyncStatusMessageState msgState = new  SyncStatusMessageState();
					// This branch and the out-of-space one put the name in subscriptionId; the
					// others use subscriptionName.
					msgState.subscriptionId = nameOfSubscription;
					msgEnd	= new MessageImpl(_serviceId, (int)SyncMessageType.SYNC_CONTENT_COULD_NOT_BE_COPIED);
					msgEnd.Description = "Content Could Not Be Copied";
					msgEnd.State = msgState;
				}
				
				Send(msgEnd);
			}
		}
		catch
		{
		}
		
		shouldClearStatusWindow();
		syncStarted = false;	
	  }
	  
	  private void shouldClearStatusWindow()
	  {
	  	lock(spoolQ)
	  	{
	  		// An empty queue clears the status window and zeroes both counters.
	  		if (spoolQ.Count == 0)
	  		{
	  			clearStatusWindow(true);
	  			packsInQ = sitesInQ = 0;
	  		}
	  	}
	  }

	  private void sendQueueSize ()
	  {
	  	try
	  	{
	  		// Carries only the pack and site counts.
	  		SyncStatusMessageState	msgEnd = new SyncStatusMessageState();
	  		msgEnd.packsInQ = packsInQ;
	  		msgEnd.sitesInQ = sitesInQ;
	  		MessageImpl	myMessage = new  MessageImpl(_serviceId, (int)SyncMessageType.SYNC_CONTENT_COULD_NOT_BE_COPIED); 
	  		myMessage.Description = "Sync Item Details";
	  		myMessage.State = msgEnd;
	  		this.Send(myMessage);
	  	}
	  	catch
	  	{
	  	}
	  }
	  
	  private void clearStatusWindow(bool status)
	  {
		try
		{
			// success carries the passed status; shouldClearStatusWindow always passes true.
			MessageImpl myMessage = new MessageImpl(_serviceId, (int)SyncMessageType.SYNC_STORE_DISAPPEAR); 
			myMessage.Description = "Sync store disappear message";
			SyncStatusMessageState	msgEnd = new SyncStatusMessageState();
			msgEnd.success = status;
			myMessage.State = msgEnd;	
			Send(myMessage);
		}
		catch
		{
		}						
	  }
	  	  
	  private void  deleteStarted(string driveName, string subscriptionName)
	  {
		try
		{
			LOG.Info(string.Format("Starting delete of {0} on {1}", subscriptionName, driveName));
			
			SyncStatusMessageState	msgState = new SyncStatusMessageState();
			msgState.store = driveName;
			msgState.subscriptionName = subscriptionName;
			
			MessageImpl myMessage;	
			myMessage = new  MessageImpl(_serviceId, (int)SyncMessageType.SYNC_DELETE_STARTED); 
			myMessage.Description = "Sync delete started message";			
			myMessage.State = msgState;
			Send(myMessage);						
		}
		catch
		{
		}	  	
	  }
	  
	  private void  deleteCompleted(string driveName, bool success, CardType cardType)
	  {
		try
		{
			// This early return leaves the method before the shouldClearStatusWindow call at the
			// end.
			if (driveName == string.Empty)
				return;
				
			LOG.Info(string.Format("Deleted from {0} with success {1}", driveName, success));
			
			SyncStatusMessageState	msgState = formDeleteCompletedMessage(driveName, success, cardType);
			
			MessageImpl myMessage;
			myMessage = new  MessageImpl(_serviceId, (int)SyncMessageType.SYNC_DELETE_COMPLETED); 
			myMessage.Description = "Sync delete completed message";
			myMessage.State = msgState;
			Send(myMessage);						
		}
		catch
		{
		}	
		shouldClearStatusWindow();	
	  }
	  
	  private SyncStatusMessageState formDeleteCompletedMessage (string store, bool success, 
	  															CardType cardType)
	  {
	  	SyncStatusMessageState	msgState = new SyncStatusMessageState();
	  	msgState.store = store;
	  	// queueSize is fixed at 0 in delete-completed messages.
	  	msgState.queueSize = 0;
	  	msgState.success = success;
	  	msgState.cardType = cardType;
	  	return msgState;
	  }
	  
	  private SyncStatusMessageState formSyncExceptionMessage (string nameOfSubscription)
	  {
		SyncStatusMessageState	msgState = new SyncStatusMessageState();
		msgState.subscriptionId = nameOfSubscription;
		return msgState;
	  }	  
	  #endregion
	  
	  #region Callbacks
	  
	  /// <summary>
	  /// Passed to the device as the start delegate; add selects download or delete reporting. Its
	  /// name and drive parameters come in the opposite order from SyncEnd.
	  /// </summary>
	  public void SyncStart(bool add, string nameOfSubscription, string driveName, long totalSize,
			                 CardType cardType)
	  {
		if (add)
			downloadStarted(driveName, nameOfSubscription, totalSize, cardType);
		else
			deleteStarted(driveName, nameOfSubscription);
	  }
	  
	  public void SyncEnd (bool add, string driveName, string nameOfSubscription, bool success, bool outOfSpace,
	  				  bool someException, CardType cardType)
	  {
	  	if (add)
			downloadComplete(nameOfSubscription, driveName, success, outOfSpace, someException, cardType);
		else
			deleteCompleted(driveName, success, cardType);
		// Set after every end, add or remove, releasing the worker if it is waiting on this job.
		waitTillJobCompletes.Set();
				  	
	  }
	  
	  /// <summary>
	  /// The add flag is ignored, so delete progress is also sent as ActionProgress.
	  /// </summary>
	  public void SyncProgress (bool add, long completed, CardType cardType)
	  {
	  	downloadProgress(completed, cardType);	  	
	  }
	  
	  #endregion
	}
	
	/// <summary>
	/// Plain data for one queued operation. add selects download or removal, and enqueueJob sets
	/// isAPack from the subscription type.
	/// </summary>
	class SyncJob
	{
		public string  subscriptionId;
		public string  storeId;
		public bool	  add;
		public SyncStatus syncStatus;
		public bool	isAPack;
		public bool autoSync;
	}
	
	public class syncHistoryTable
	{
		public Hashtable syncHistory;
		public object lockObject = new object();
	}
}
