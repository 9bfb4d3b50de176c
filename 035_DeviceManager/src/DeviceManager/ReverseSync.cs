/*
 * Reconciles stores and subscriptions with what a connecting device reports. RegisterEvents hooks
 * onDeviceConnect to the device manager's connect event. On each connect, every card with a store
 * id is added to StoreManager or updated there, and FetchLogs pulls device logs into the store's
 * profile folder. Subscriptions held only on the store side are then unsubscribed, unknown device
 * subscriptions are created, and all of the device's subscriptions are subscribed to the store.
 * Subscriptions that were already known are finally queued on SyncSpooler for download.
 */
using System;
using WelraRioClientCommunicator.dsDeviceClient;
using System.IO;
using System.Collections;

using Melsatia.Utilities;
using Melsatia.Communicator;
using Melsatia.Store;
using Melsatia.Subscriptions;
using Melsatia.Core.Client;

namespace DeviceManager
{
	public class ReverseSync
	{
		public ReverseSync()
		{
		}
		
		/// <summary>
		/// Each call adds another handler, so calling this twice makes onDeviceConnect run twice
		/// per connection.
		/// </summary>
		public void	RegisterEvents()
		{
			RemoteDeviceManager.Instance.onConnected += new ConnectedDelegate(onDeviceConnect);
		}
		
		public void onDeviceConnect(IDevice device)
		{
			// Devices without Melsatia installed, or that return no card list, are ignored.
			if (device == null || !device.isMelsatiaInstalled)
				return;
			
			CardInfo[] cards = device.getStorageCardsInfo();
			
			if (cards == null)
				return;
			
								
			foreach (CardInfo card in cards)
			{
				// Cards whose store id is empty have no store to reconcile and are skipped.
				if (card != null && card.storeid.Length != 0)
				{	
					IStore cStore;
					// The Guid constructor throws on a store id that is not a GUID string. The
					// catch then skips the card, so neither its logs nor its subscriptions are
					// touched.
					try
					{
						cStore = StoreManager.Instance.GetStore(new Guid(card.storeid));
						if (cStore == null)
							StoreManager.Instance.AddStore(card);
						else 
							StoreManager.Instance.UpdateStore(card);	
					}
					catch
					{
						continue;	
					}
					// FetchLogs walks every card of the device itself, so with several cards it
					// runs once for each qualifying card.
					FetchLogs.getLogs (device) ;
					//Populate subs from Device
					Subscription[] subs = device.populateSubscriptions(card.storeid);
					
					// A null list from the device skips all subscription reconciliation, including
					// unsubscribes. An empty array instead unsubscribes every subscription the
					// store holds.
					if (subs != null)
					{
						//Unsubscribe all the subs that are in asp.net but not in Device
						Subscription[] unsubs = StoreManager.Instance.GetSubscriptions(new Guid(card.storeid));
						if (unsubs != null)
						{
							foreach (Subscription unsub in unsubs)
							{
								if (! presentIn(unsub, subs))
								{
									StoreManager.Instance.UnsubscribeStore(new Guid(card.storeid), unsub.Id);
								}
							}
						}
						//Add the subs from device if not present in asp.net
						//else subscribe
						ArrayList autoSyncSubs = new ArrayList();
						foreach(Subscription sub in subs)
						{
							// Each subscription is handled in its own try, so one failure does not
							// stop the rest.
							try
							{
								Subscription foundSub = StoreManager.Instance.GetSubscription(sub.Id);
								if (foundSub == null)
								{
									//Need to add a conversion for site
									if (sub.Type == Subscription.SubscriptionType.Subscription)
									{
										// Ids containing ^ or : are converted by
										// Utils.UpgradeSubId before being stored. isLocal is
										// filled by the call but not read here.
										if (sub.Id.IndexOf("^") >= 0 ||
											sub.Id.IndexOf(":") >= 0)
										{
											bool isLocal = false;
											sub.Id = Utils.UpgradeSubId(sub.Id, ref isLocal);
										}
									}
									
									// A LastUpdatedTime of DateTime.MinValue marks the
									// subscription as never synced. SyncSpooler.enqueueJob refuses
									// add jobs for such subscriptions, so only subscriptions that
									// were already known are worth queuing below.
									sub.LastUpdatedTime = DateTime.MinValue;
									sub.CreatedOn = DateTime.Now;
									
									StoreManager.Instance.AddSubscription(sub);
								}
								else
								{
									// Capturing the autosync ones only because we
									// only want to reestablish these onslaught subs
									autoSyncSubs.Add(sub.Id);
								}
								
								// Actually subscribe it
								StoreManager.Instance.SubscribeStore(new Guid(card.storeid), sub.Id);
							}
							catch
							{						
							}
						}
						
						// The same busy flag is passed to every Enqueue call and is not read
						// afterwards.
						bool subscriptionBusy = false;
						try
						{
							// ToArray(typeof(string)) gives a typed string[]. Each id is queued as
							// an add job with autoSync set.
							string[] autoSyncSubIds = (string[]) autoSyncSubs.ToArray(typeof(string));
							if (autoSyncSubIds != null)
							{
								for (int index = 0; index < autoSyncSubIds.Length; ++index)
								{
									SyncSpooler.Instance.Enqueue(autoSyncSubIds[index], card.storeid, true, true, 
																 ref subscriptionBusy);
								}
							}
						}
						catch
						{
						}
					}
				}
			}
		}
		
		/// <summary>
		/// Linear match by Id. The caller has already checked that subscriptions is not null.
		/// </summary>
		private bool presentIn (Subscription s, Subscription[] subscriptions)
		{
			for (int i = 0; i < subscriptions.Length; i++)
			{
				if (s.Id == subscriptions[i].Id)
					return true;
			}
			return false;
		}
	}
	
	/// <summary>
	/// Copies each card's log from the device into the matching store's profile folder. The log is
	/// staged in a temp file and appended to DeviceLog.txt once the device has deleted its copy.
	/// </summary>
	class FetchLogs
	{
		static string DEVICE_LOGS = "DeviceLog.txt";
		static string DEVICE_LOGS_TEMP = "DeviceLogs_temp.txt";
		
		public static void getLogs (IDevice device) 
		{
			CardInfo[] allCards = device.getCardInfo;
			IStore[] stores = StoreManager.Instance.GetAllStores();
						
			IStore thisStore ; 
			bool success = false;
			if (allCards != null && allCards.Length > 0)
			{
				long start = 0;
				// end is the chunk length passed to getLogFile, not an end offset, so requests go
				// to offsets 0, 10000, 20000 and so on.
				int end = 10000;
				for (int i = 0; i < allCards.Length; ++i)
				{
					start = 0;
					thisStore = getCorrectStore(stores , allCards[i].storeid);
					if (thisStore != null)
					{
						FileStream fs = new FileStream(Path.Combine(thisStore.ProfilePath, DEVICE_LOGS_TEMP),FileMode.Create, FileAccess.Write);
						CardLogs cardlogs = device.getLogFile(start, end, allCards[i]);
						
						// A chunk's usable bytes run from cardlogs.start to cardlogs.length, and
						// reading stops when the device returns null or an empty range. Example: a
						// chunk with start 0 and length 10000 writes 10000 bytes, then the next
						// request is at offset 10000.
						while(cardlogs != null && (cardlogs.length - cardlogs.start) > 0)
						{
							try
							{
								// success is set when a chunk is written and cleared if a write or
								// the next request throws. It is declared outside the card loop,
								// so its value carries over into the next card.
								success = true;
								fs.Write(cardlogs.buffer,cardlogs.start ,cardlogs.length - cardlogs.start);
								start = start + end;
								cardlogs = device.getLogFile(start, end, allCards[i]);
							}
							catch
							{
								success = false;
								break;
							}
													
						}
						
						fs.Close();
						FileStream fileStream1 = null;
                        FileStream fileStreamResult = null;
                        fileStream1 = null;
						try
						{
							if (success)
							{
								// The staged log is appended to DeviceLog.txt only if the device
								// confirms deleting its copy.
								if (device.deleteLogFile(thisStore.Id.ToString()))
								{
									fileStream1 = new FileStream(Path.Combine(thisStore.ProfilePath, DEVICE_LOGS_TEMP),FileMode.Open);
									fileStreamResult = new FileStream(Path.Combine(thisStore.ProfilePath, DEVICE_LOGS),FileMode.Append);
									byte[] bytesArr = new byte[10000];
									
									int read = fileStream1.Read(bytesArr,0, bytesArr.Length);
									while (read > 0)
									{
										fileStreamResult.Write(bytesArr,0,read);
										read = fileStream1.Read(bytesArr,0, bytesArr.Length);
									}
									
									fileStream1.Close();
									fileStreamResult.Close();
								}
							}
							// The temp file is deleted whether or not it was appended.
							File.Delete(Path.Combine(thisStore.ProfilePath, DEVICE_LOGS_TEMP));
						}
						catch {}
						
						// These closes cover streams left open when the copy throws.
						if (fileStream1 != null)
							fileStream1.Close();
						if (fileStreamResult != null)
							fileStreamResult.Close();
						
					}
				}
			}
		}
		
		private static IStore getCorrectStore (IStore[] stores, string storeId)
		{
			if (stores != null)
			{
				for (int index = 0; index < stores.Length; ++index)
				{
					// Compares against Guid.ToString(), the lowercase hyphenated form, so the
					// card's store id must be in that form to match.
					if (stores[index].Id.ToString() == storeId)
						return stores[index];
				}
			}
			return null;
		}
	}
}
