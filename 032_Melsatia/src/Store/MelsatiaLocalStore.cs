/*
 * Implements IStore for one store whose descriptive state (id, name, update times, storage
 * figures, paths) sits in plain settable properties, while package and subscription operations are
 * passed to the MetaDataStore singleton, keyed by this store's Id. The Id therefore has to be set
 * before those operations or ProfilePath are used. Library size is measured on disk rather than
 * read from the metadata.
 */
using System;
using System.IO;

using Melsatia.Subscriptions;
using Melsatia.XMLStore;
using Melsatia.Database;
using Melsatia.Update;
using Melsatia.Utilities;
using Melsatia.Settings;

namespace Melsatia.Store
{
public class MelsatiaLocalStore:IStore
	{
		protected Guid _id;
		protected string _name;
		protected DateTime _nextUpdateDueTime;
		protected long _autoUpdateFrequency;
		protected DateTime _lastUpdatedTime;
		protected string _rootPath;
		protected long _totalStorage;
		protected long _availableStorage;
		protected long _allocatedStorage;
		protected string _metaDataPath;
		protected string _userName;
		protected string _profilePath;

		/// <summary>
		/// Store type defaults to StorageCard until setStoreType changes it.
		/// </summary>
		StoreType _storeType = StoreType.StorageCard;

		public StoreType getStoreType()
		{
			return _storeType;
		}


		public void setStoreType(StoreType valtype)
		{
			_storeType = valtype;
		}

		public Guid Id
		{
			get{return _id;}
			set{_id=value;}
		}
		public string Name
		{
			get{return _name;}
			set{_name=value;}
		}
		public DateTime NextUpdateDueTime
		{
			get{return _nextUpdateDueTime;}
			set{_nextUpdateDueTime=value;}
		}
		public long AutoUpdateFrequency
		{
			get{return _autoUpdateFrequency;}
			set{_autoUpdateFrequency=value;}
		}
		public DateTime LastUpdateTime
		{
			get{return _lastUpdatedTime;}
			set{_lastUpdatedTime=value;}
		}
		public string RootPath
		{
			get{return _rootPath;}
			set{_rootPath=value;}
		}
		public long TotalStorage
		{
			get{return _totalStorage;}
			set{_totalStorage=value;}
		}
		public long AvailableStorage
		{
			get{return _availableStorage;}
			set{_availableStorage=value;}
		}
		public long AllocatedStorage
		{
			get{return _allocatedStorage;}
			set{_allocatedStorage=value;}
		}
		public string MetaDataPath
		{
			get{return _metaDataPath;}
			set{_metaDataPath=value;}
		}
		public string UserName
		{
			get{return _userName;}
			set{_userName=value;}
		}

		public string ProfilePath
		{
			get
			{
				// The path is rebuilt from the current Id on every read, as
				// MelsatiaFolder\Store\<Id>\Profile, and the folder is created on demand. Any
				// error from the check or the creation is swallowed, so the path is returned
				// whether or not the folder exists.
				_profilePath = Path.Combine(Path.Combine(Path.Combine(MelsatiaSettings.Instance.MelsatiaFolder, "Store"), _id.ToString()), "Profile");
				try
				{
					if(!Directory.Exists(_profilePath))
					{
						Directory.CreateDirectory(_profilePath);
					}
				}
				catch {}

				return _profilePath;
			}
		}
				
		public MelsatiaLocalStore()
		{
			
		}

		public bool create()
		{
			return true;
		}

		public bool isStoreOutDated()
		{
			return true;
		}

		public Package[] getPackages()
		{
			return MetaDataStore.Instance.GetPackages(this.Id);
		}

		public bool isMelsatiaStore()
		{
			return true;
		}

		public bool addPackage(Package package)
		{

			try
			{
				bool bResult = MetaDataStore.Instance.AddPackage(package);

				return bResult;
			}
			catch( Exception e )
			{
				// Any exception from the metadata store is rethrown as an ApplicationException
				// that carries only the original message.
				throw new ApplicationException( e.Message);
			}
		}

		public bool deletePackage(Package package)
		{

			// All the packages are created in subscriptionsfolder and not in store folders.

			bool bResult = MetaDataStore.Instance.DeletePackage( package.Number );
		
			return bResult;

		}

		public bool addSubscription(Subscription subscription)
		{
			// The three calls short-circuit: if adding the subscription fails, no store is
			// subscribed, and if linking this store fails, the local store is not linked. On
			// success the subscription is tied both to this store and to the store MetaDataStore
			// reports as local.
			return  MetaDataStore.Instance.AddSubscription( subscription ) && 
				MetaDataStore.Instance.SubscribeStore( this.Id, subscription.Id ) &&
				MetaDataStore.Instance.SubscribeStore(MetaDataStore.Instance.GetLocalStore().Id,subscription.Id);

		}

		public bool removeSubscription(Subscription subscription)
		{
			return MetaDataStore.Instance.UnsubscribeStore( this.Id, subscription.Id );
		}

		public Subscription[] getSubscriptions()
		{
			return  MetaDataStore.Instance.GetStoreSubscriptions( this.Id );
		}

		public void updateStore()
		{
		}

		/// <summary>
		/// Looks packages up by a subscription id string, whereas getPackages passes this store's
		/// Guid.
		/// </summary>
		public Package[] getPackagesBySubscription(string subId)
		{
			return MetaDataStore.Instance.GetPackages( subId );
		}

		public long getLibrarySize()
		{
			// Sums the Packages subfolder under every location MetaDataStore lists and skips
			// locations without one. For example, folders of 100 and 250 bytes plus a location
			// lacking the folder give 350.
			long FolderSize = 0;
			string[] subLoc = MetaDataStore.Instance.GetAllLocations();
			foreach (string strPath in subLoc )
			{
				string nPath = Path.Combine(strPath, "Packages");
				if (Directory.Exists(nPath))
					FolderSize = FolderSize + Utils.GetFolderSize(nPath); 
			}
			return FolderSize;
		}

		public bool UpdateSubscription(Subscription subcription)
		{
			return MetaDataStore.Instance.UpdateSubscription(subcription);
		}
		
	}
}
