/*
 * A lazily created singleton that scans the storage cards returned by CardUtils, builds one
 * DeviceStore per card, and caches those stores and their packages; Refresh rebuilds that cache.
 * The query methods merge subscriptions across stores, keeping for each Id the copy with the
 * newest LastUpdatedTime, and derive filtered lists, lookups and category names from that merge.
 * The transaction methods forward adds and removes to the individual stores. storeLock guards the
 * cached arrays, but the getters hold it only while returning the reference, so callers iterate a
 * snapshot array that Read replaces rather than mutates.
 */
using System;
using System.IO;
using Melsatia.Utilities;
using System.Collections;


namespace Melsatia.Store
{
	/// <summary>
	/// Manages all access to the stores. It provides the client an unified view of the subscriptions and packages residing on the various local stores 
	/// using the Facade pattern, but also can separate views for individual stores 
	/// </summary>
	public class DeviceStoreManager
	{
		/// <summary>
		/// Set on the first read of Instance; syncRoot guards that creation.
		/// </summary>
		private static DeviceStoreManager _self = null;
		private static object syncRoot = new object();
		private DeviceStore[] _stores;
		private Package[] _packages;
		/// <summary>
		/// Guards _stores and _packages; both the constructor and Refresh call Read while holding
		/// it.
		/// </summary>
		private object storeLock = new object();

		public DeviceStore[] Stores
		{
			get
			{
                lock (storeLock)
				{
					return this._stores;
				}
			}
		}
		public Package[] Packages
		{
			get
			{
                lock (storeLock)
				{
					return this._packages;
				}
			}
		}


		protected DeviceStoreManager()
		{
            lock (storeLock)
			{
				// Constructing the manager scans the cards immediately, so the first access to
				// Instance pays for the full read.
				Read();
			}
		}

		public static DeviceStoreManager Instance
		{
			get
			{
				// The outer test avoids taking the lock once the instance exists; the inner test
				// stops a second thread that also passed the outer test from building another
				// instance.
				if (_self == null)
				{	
					lock (syncRoot)
					{
						if (_self == null)
							_self = new DeviceStoreManager();
					}
				}
				return _self;
			}
		}

		public void Refresh()
		{
			lock(storeLock)
			{
				Read();
			}
		}

		#region assorted Getters

		/// <summary>
		/// Merges every store's subscriptions by Id, keeping the newest copy: if store A holds id X
		/// updated at 10:00 and store B holds X updated at 11:00, B's copy is kept. Null entries
		/// are skipped. Returns null when there are no stores, an empty array when no subscriptions
		/// exist, and otherwise follows hashtable order rather than store order.
		/// </summary>
		public Subscription[] GetAllSubscriptions()
		{
			Hashtable subTable = new Hashtable();
			ArrayList subArray;
			IStore[] stores = DeviceStoreManager.Instance.Stores;
			if(stores != null)
			{
				foreach(IStore store in stores)
				{
					Subscription[] subArr = store.getSubscriptions();
					foreach(Subscription sub in subArr)
					{
						if(sub != null)
						{
							if(!subTable.ContainsKey(sub.Id))
							{
								subTable.Add(sub.Id, sub);
							}
							else
							{
								if(((Subscription)subTable[sub.Id]).LastUpdatedTime < sub.LastUpdatedTime)
								{
									subTable[sub.Id] = sub;
								}
							}
						}
					}
				}
				if(subTable.Count > 0)
				{
					subArray = new ArrayList(subTable.Values);
				}
				else
				{
					subArray = new ArrayList();
				}
				return (Subscription[])subArray.ToArray(typeof(Subscription));
			}
			return null;
		}

		
		/// <summary>
		/// Filters the merged list by type and returns an empty array, not null, when nothing
		/// matches.
		/// </summary>
		public Subscription[] GetAllSubscriptions(Subscription.SubscriptionType subType)
		{
			ArrayList subList = new ArrayList();
			Subscription[] subList1 = GetAllSubscriptions();
			if(subList1 != null)
			{
				for(int i=0;i < subList1.Length;i++)
				{
					if(subList1[i].Type == subType)
					{
						subList.Add(subList1[i]);
					}
				}
			}
			return (Subscription[])subList.ToArray(typeof(Subscription));
		}
		/// <summary>
		/// Keys are subscription Ids and values are the merged, newest copies; returns null when
		/// there are no stores.
		/// </summary>
		public Hashtable GetAllSubscriptionsTable()
		{
			Hashtable subTable = new Hashtable();
			
			Subscription[] subList = GetAllSubscriptions();
			if(subList != null)
			{
				for(int i=0;i < subList.Length;i++)
				{
					if(!subTable.Contains(subList[i].Id))
					{
						subTable.Add(subList[i].Id, subList[i]);
					}
				}
				return subTable;
			}
			return null;
		}
		
		/// <summary>
		/// Linear search of the merged list; returns null when no Id matches.
		/// </summary>
		public Subscription GetSubscriptionById(string subId)
		{
			Subscription[] subs = GetAllSubscriptions();
			foreach (Subscription sub in subs)
			{
				if (sub != null && sub.Id == subId)
				{
					return sub;
				}
			}
			return null;
		}

		/// <summary>
		/// Walks the merged subscriptions and returns the name at the same index as the first
		/// matching id. For example, Categories "-1:Unknown,5:News" gives ids [-1,5] and names
		/// ["Unknown","News"], so GetCategory(5) returns "News". A subscription whose id and name
		/// counts differ is skipped because its pairs would not line up. Any exception is
		/// swallowed, and an empty string is returned when nothing matches.
		/// </summary>
		public string GetCategory(int id)
		{
			string catName =null;
			try
			{
				Subscription[] subs = GetAllSubscriptions();
				for(int i=0; i < subs.Length; i++)
				{
					ArrayList ids  = new ArrayList(subs[i].CategoryIds);
					ArrayList names = new ArrayList(subs[i].CategoryNames);

					if(ids.Count > 0 && ids.Count == names.Count)
					{
						int j = ids.IndexOf(id);
						if(j >=0)
						{
							catName = (string)names[j];
							break;
						}
					}

				}
			}
			catch
			{
			}
			if(catName == null)
			{
				catName = string.Empty;
			}
			return catName;
		}


		/// <summary>
		///	Determines if any pack exists on device
		///	</summary>
		/// <returns>true-if at least one pack exist on device,false-otherwise</returns>
		public bool HasContentPacks()
		{
			// Requires a Subscription-type entry that has been updated (LastUpdatedTime above
			// MinValue) and that has at least one package in the same store.
			lock(storeLock)
			{
				foreach(IStore store in Stores)
				{
					Subscription[] subs = store.getSubscriptions();
					foreach(Subscription sub in subs)
					{
						if( sub != null && sub.Type == Subscription.SubscriptionType.Subscription 
							&& sub.LastUpdatedTime > DateTime.MinValue
							&& store.getPackagesBySubscription(sub.Id).Length > 0) // package check added, some contentpacks have only subscription section.
						{
							return true;
						}
					}
				}
			}
			return false;
		}
				

		/// <summary>
		///	Determines if any subscription exists on device
		///	</summary>
		/// <returns>true-if at least one subscription exist on device,false-otherwise</returns>
		public bool HasSubscriptions()
		{
			lock(storeLock)
			{
				foreach(IStore store in Stores)
				{
					// The count includes any null entries a store returns.
					if( (store.getSubscriptions().Length) > 0 )
					{
						return true;
					}
				}
			}
			return false;
		}
		
		/// <summary>
		/// Takes the packages from the store whose copy of the subscription is newest. On equal
		/// times the earlier store wins, because the comparison is strict. Returns an empty array
		/// when no store holds the subscription.
		/// </summary>
		public Package[] GetPackagesBySubscription(string subId)
		{
			Package[] pkArray = null;
			Subscription subs = null;
			foreach(IStore store in Stores)
			{
				Subscription[] subArr = store.getSubscriptions();
				foreach(Subscription sub in subArr)
				{
					if(sub != null)
					{
						if(sub.Id == subId)
						{
							if(subs == null || subs.LastUpdatedTime < sub.LastUpdatedTime)
							{
								subs = sub;
								pkArray = store.getPackagesBySubscription(subId);
							}
						}
					}
				}
			}
			if(pkArray == null)
			{
				return new Package[]{};
			}
			return pkArray;
		}

		/// <summary>
		/// Concatenates every store's package list without removing duplicates.
		/// </summary>
		public Package[] GetIndexPaths()
		{
			ArrayList list = new ArrayList();
			foreach (IStore store in Stores)
			{
				Package[] subInx = store.getPackages();
				list.AddRange(subInx);
			}
			return (Package[])list.ToArray(typeof(Package ));
		}

		#endregion assorted Getters

		#region Transaction methods
		/// <summary>
		/// Every store is offered the package; the result is true if at least one store accepted
		/// it.
		/// </summary>
		public bool AddPackage(Package package)
		{
			bool result = false;
			if (package != null)
			{
				DeviceStore[] stores = DeviceStoreManager.Instance.Stores;
				if (stores != null)
				{
					foreach (DeviceStore store in stores)
					{
						if (store.AddPackage(package))
						{
							result = true;
						}
					}
				}
			}
			return result;
		}	

		/// <summary>
		/// Stops at the first store that reports a removal, so later stores are not tried.
		/// </summary>
		public bool RemovePackage(string packageNumber)
		{
			if (packageNumber != null && packageNumber != string.Empty)
			{
				DeviceStore[] stores = DeviceStoreManager.Instance.Stores;
				if (stores != null)
				{
					foreach (DeviceStore store in stores)
					{
						if (store.RemovePackage(packageNumber))
						{
							return true;
						}
					}
				}
			}
			return false;
		}	

		public bool AddUser()
		{
			return false;
		}	

		public bool GetUser()
		{
			return false;
		}	

		/// <summary>
		/// Adds the site only to stores whose StoreId string equals the ToString form of one of the
		/// site's SubscribedStore Guids; returns true if any of those stores accepted it.
		/// </summary>
		public bool AddSubscription(Site subscription)
		{
			bool result = false;
			if (subscription != null)
			{
				DeviceStore[] stores = DeviceStoreManager.Instance.Stores;
				if (stores != null)
				{
					foreach (DeviceStore store in stores)
					{
						foreach(Guid storeId in subscription.SubscribedStore )
						{
							if(storeId.ToString() == store.StoreId)
							{
								if (store.AddSubscription(subscription))
								{
									result = true;
								}
							}
						}
					}
				}
			}
			return result;
		}
		
		
		/// <summary>
		/// Removes from every store; the result is true if any store removed the subscription.
		/// </summary>
		public bool RemoveSubscription(string subId)
		{
			bool result = false;
			if (subId != null && subId != string.Empty)
			{
				DeviceStore[] stores = DeviceStoreManager.Instance.Stores;
				if (stores != null)
				{
					foreach (DeviceStore store in stores)
					{
						if (store.RemoveSubscription(subId))
						{
							result = true;
						}
					}
				}
			}
			return result;
		}	
		public bool RemoveSubscription(string subId,string  storeId)
		{
			// The id is first matched as a StoreId and then, if that fails, as a store Name (the
			// card directory name set in Read).
			DeviceStore store = getDeviceStore(storeId,true);
			if(store == null)
			{
				store = getDeviceStore(storeId,false);
			}
			if(store != null)
			{
				return store.RemoveSubscription(subId);
			}
			return false;
		}
		
		/// <summary>
		/// The flag selects matching on StoreId (true) or on Name (false); returns the first match,
		/// or null.
		/// </summary>
		public DeviceStore getDeviceStore(string id,bool storeId)
		{
			DeviceStore[] storeArr = Stores;
			DeviceStore desiredStore = null;
			if(storeArr != null && storeArr.Length >0)
			{
				for(int i =0 ; i < storeArr.Length; i++)
				{
					if(storeId && storeArr[i].StoreId == id)
					{
						desiredStore = storeArr[i];
						break;
					}
					else if(!storeId && storeArr[i].Name == id)
					{
						desiredStore = storeArr[i];
						break;
					}
				}
			}
			return desiredStore;
		}	
		#endregion

		public void removeOrphanPackages()
		{
			DeviceStore[] stores = Stores;
			for(int i =0 ; i < stores.Length; i++)
			{
				try
				{
					// Failures are swallowed per store, so one failing store does not stop the
					// others.
					stores[i].removeOrphans();
				}
				catch
				{
				}
			}
		}

		public void ClearCache()
		{
			lock(storeLock)
			{
				// Reads the field directly because storeLock is already held here.
				if(_stores == null)
				{
					return;
				}
				for(int i = 0; i < _stores.Length ; i++)
				{
					if(_stores[i] != null)
					{
						try
						{
							_stores[i].ClearCache();
						}
						catch
						{
						}
					}
				}
			}
		}

		/// <summary>
		/// Callers must hold storeLock, since this reassigns both cached arrays. A card whose store
		/// fails to initialize or list its packages is skipped entirely, and its packages are not
		/// counted.
		/// </summary>
		internal void Read()
		{
			// look for store properties file
			ArrayList tempPackages = new ArrayList();
			DirectoryInfo[] melsatiaPaths = CardUtils.GetMelsatiaStorageCards();
			ArrayList tempStore = new ArrayList();
			for (int i = 0 ; i < melsatiaPaths.Length; i++)
			{
				try
				{
					DeviceStore tempdevicestore = new DeviceStore();
					tempdevicestore.initialize(melsatiaPaths[i].FullName);
					// The card directory name becomes the store Name that getDeviceStore matches
					// when its flag is false.
					tempdevicestore.Name = melsatiaPaths[i].Name;
					tempPackages.AddRange(tempdevicestore.getPackages());
					tempStore.Add(tempdevicestore);
				}
				catch
				{
				}
			}
			_stores = (DeviceStore[])tempStore.ToArray(typeof(DeviceStore));
			_packages = (Package[])tempPackages.ToArray(typeof(Package));
            
		}
	}
}
