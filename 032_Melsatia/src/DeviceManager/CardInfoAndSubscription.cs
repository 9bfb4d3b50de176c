/*
 * Plain data types for a storage card, device install settings and card log buffers, plus the
 * Subscription class that carries a feed's metadata. CardInfo reports card sizes either as stored
 * or scaled down by integer division. Subscription deep-copies itself through Clone, turns its
 * comma-separated Categories string into id and name arrays, and reads parameters from its
 * Application query string. GetPackageInfo refreshes a subscription's own metadata from the result
 * table passed in. Equality and ordering of subscriptions rest only on Id.
 */
using System;
using System.Collections;
using System.IO;
using System.Security.Cryptography;
using System.Xml.Serialization;
using log4net;
using System.Net.NetworkInformation ; 
using SylaRio;
using Melsatia.Settings;
using Melsatia.Utilities; 
using Melsatia.Subscriptions;
using Melsatia.Store; 



namespace DeviceManager
{
	/// <summary>
	/// Public fields with no validation; the scaled getters divide by 1024000, while the InBytes
	/// getters return the stored values unchanged.
	/// </summary>
	public class CardInfo
	{	
		public StoreType storeType = StoreType.StorageCard;
		public Subscription[] subs;
		public string cardname;
		public string fullPath ;
		public long freeSpace;
		public long totalSpace;
		public long librarysize;
		public DateTime lastUpdateTime = DateTime.MinValue;
		public string storeid;
		public string userid;
		public long allocatedSpace;
		public Cards card;

		/// <summary>
		/// Integer division truncates: 5120000 gives 5 and 1023999 gives 0. A zero total takes the
		/// else branch and returns zero, the same result the division would give.
		/// </summary>
		public long getTotalSpaceOnStorage()
		{
			if(totalSpace != 0)
				return totalSpace/1024000;
			else
				return totalSpace;
		}

		/// <summary>
		/// Same scaling as getTotalSpaceOnStorage, applied to freeSpace.
		/// </summary>
		public long getFreeSpaceOnStorage()
		{
			if(freeSpace != 0)
				return freeSpace/1024000;
			else
				return freeSpace;
		}

		public long getFreeSpaceOnStorageInBytes()
		{
			return freeSpace;
		}

		public long getTotalSpaceOnStorageInBytes()
		{
			return totalSpace;
		}

		public long getLibrarySizeInBytes()
		{
			return librarysize;
		}
	}
	
	/// <summary>
	/// Abstract contract for per-device install settings; each implementation decides where the
	/// install status, install path and tracking key are kept.
	/// </summary>
	public abstract class IDeviceSetting
	{
		/// <summary>
		/// The numeric values are NOTINSTALLED 0, INSTALLED 1, NEVERINSTALL 2, OUTDATED 1 and
		/// CURRENT 3, so a comparison cannot tell OUTDATED from INSTALLED.
		/// </summary>
		public enum INSTALLSTATUS
		{
			NOTINSTALLED, 
			INSTALLED,
			NEVERINSTALL,
			/// <summary>
			/// MelsatiaRegistry reads a stored 1 as OUTDATED: installed, maybe older than the
			/// bundled build, so it is the same state as INSTALLED. A stored 2 reads as CURRENT.
			/// </summary>
			OUTDATED = INSTALLED,
			CURRENT = 3
		};
		
		public abstract IDeviceSetting.INSTALLSTATUS readDeviceInstallKey();
		
		public abstract bool setDeviceInstallKey(IDeviceSetting.INSTALLSTATUS installStatus);

		public abstract void clearSettings(bool isUpgrading);

		public abstract string getInstallPath ();
		public abstract void setInstallPath(string path);

		public abstract void setTrackingKey();
	}
	

	#region [ CardStore]
	public class CardLogs
	{
		public byte[] buffer; 
		public int start ; 
		public int length ;
		public string id;
	}
	#endregion

}
namespace Melsatia.Subscriptions
	{
		/// <summary>
		/// Subscriptions Listing this is  a
		/// Basic building block for Store
		/// </summary>
		public  class Subscription : IComparable, ICloneable
		{
			public enum SubscriptionType
			{
				Subscription,
				MySites, 
				Any,
				EditorPicks
			}; 

			/// <summary>
			/// Fields are protected so subclasses can read them. When a field is added here, the
			/// copy constructor must copy it too, or Clone will leave it out.
			/// </summary>
			protected bool _imagecopyflag = true ;
			protected string _description ;
			protected string _name ;
			protected long _size ;
			protected ArrayList _subscribedStore = new ArrayList();
			protected SubscriptionType _type;
			protected string _id ;
			protected string _dataPath;
			protected int _updateTime = -1;
			protected string _categories = string.Empty;
			protected string _updateserverUrl = string.Empty;
			protected string _registryUrl = string.Empty;
			protected string _language = string.Empty;
			protected string _homepage = string.Empty;
			protected string _imageurl = string.Empty;
			protected string _smallimageurl = string.Empty;
			protected string _authorinfo = string.Empty;
			protected string _application = string.Empty;
			protected long _maxsize = 0;
			public int AutoUpdateFrequency = 24;
			public DateTime NextUpdateDueTime;
			public DateTime LastUpdatedTime = DateTime.MinValue;
			public DateTime CreatedOn = DateTime.MinValue;
			// The server channel and sub-channel of the subscription (ChannelDB matches channelInfo.xml on them)
			public long ChannelID;
			public long SubChannelID;

			public Subscription()
			{
			}
		
			/// <summary>
			/// Builds the copy behind Clone. Value fields are assigned directly. The store list is
			/// cloned, so adding to one list leaves the other unchanged. Each string is duplicated
			/// with string.Copy, and null stays null. Id is read through the virtual property, so a
			/// subclass override decides what goes into _id.
			/// </summary>
			protected Subscription(Subscription sub)
			{
				_imagecopyflag = sub._imagecopyflag;
				_size = sub._size;
				_updateTime = sub._updateTime;
				_type = sub._type;
				_subscribedStore = sub._subscribedStore != null ? sub._subscribedStore.Clone() as ArrayList : null;
				_id =  sub.Id != null ? string.Copy(sub.Id) : null;
				_dataPath =  sub._dataPath != null ? string.Copy(sub._dataPath) : null;
				_description =  sub._description != null ? string.Copy(sub._description) : null;
				_name =  sub._name != null ? string.Copy(sub._name) : null;
				AutoUpdateFrequency = sub.AutoUpdateFrequency;
				NextUpdateDueTime = sub.NextUpdateDueTime;
				LastUpdatedTime = sub.LastUpdatedTime;
				CreatedOn = sub.CreatedOn;
				ChannelID = sub.ChannelID;
				SubChannelID = sub.SubChannelID;
				_categories = sub._categories != null ? string.Copy(sub._categories) : null ;
				_updateserverUrl = sub._updateserverUrl != null ? string.Copy(sub._updateserverUrl) : null ;
				_registryUrl = sub._registryUrl != null ? string.Copy(sub._registryUrl) : null;
				_language = sub._language != null ? string.Copy(sub._language) : null ;
				_homepage = sub._homepage != null ? string.Copy(sub._homepage) : null;
				_imageurl = sub._imageurl != null ? string.Copy(sub._imageurl) : null;
				_smallimageurl = sub._smallimageurl != null ? string.Copy(sub._smallimageurl) : null;
				_maxsize = sub._maxsize;
				_authorinfo = sub._authorinfo != null ? string.Copy(sub._authorinfo) : null;
				_application = sub._application  != null ? string.Copy(sub._application) : null;
			}

			public string Name 
			{
				get
				{
					return _name ; 
				}
				set
				{
					_name = value ;
				}
			}
			
			public string Description
			{
				get
				{
					return _description ;
				}
				set
				{
					_description = value ;
				}
			}
			public bool ImageCopyFlag
			{
				get
				{
					return _imagecopyflag;
				}
				set
				{
					_imagecopyflag = value ;
				}
			}

			public virtual long Size
			{
				get
				{
					return _size ;
				}
				set
				{
					_size= value ;
				}
			}

			public SubscriptionType Type
			{
				get
				{
					return _type ;
				}
				set
				{
					_type = value ;
				}
			}

			/// <summary>
			/// The getter builds a new Guid array on each call, so changing that array does not
			/// change the subscription. The setter copies the given array into a new list; a null
			/// value makes the ArrayList constructor throw.
			/// </summary>
			public Guid[] SubscribedStore
			{
				get
				{
					return (Guid[])_subscribedStore.ToArray(typeof(Guid)) ;
				}
				set
				{
					_subscribedStore = new ArrayList(value) ;
				}
			}

			public virtual string Id
			{
				get
				{
					return _id;
				}
				set
				{
					_id = value ;
				}
			}
		
			/// <summary>
			/// Orders by Id with string.Compare, which sorts a null Id before any string and treats
			/// two null Ids as equal.
			/// </summary>
			public  int CompareTo(Object input)
			{
				Subscription sub = input as Subscription ;
				
				return string.Compare(this.Id, sub.Id) ;
			}

			/// <summary>
			/// While empty, the first read falls back to the application's absolute data path and
			/// stores it. A later change to that setting does not reach a subscription that has
			/// already been read.
			/// </summary>
			public string DataPath
			{
				get
				{
					if(_dataPath == null || _dataPath == string.Empty)
						_dataPath = MelsatiaAppSettings.Instance.AbsDataPath;

					return _dataPath;
				}
				set 
				{
					_dataPath = value ;
				}
			}

			public int UpdateTime
			{
				get
				{
					return _updateTime;
				}
				set
				{
					_updateTime = value;
				}

			}

			/// <summary>
			/// A null, empty or whitespace-only value reads as Utils.DefaultCategory, so
			/// CategoryIds and CategoryNames parse that default instead.
			/// </summary>
			public string Categories
			{
				get
				{
					if(_categories == null || _categories.Trim() == string.Empty)
						return Utils.DefaultCategory ;
					else
						return _categories;
				}
				set
				{
					_categories = value ;
				}
			}

			/// <summary>
			/// Splits on commas and keeps the part before each colon; an entry that int.Parse
			/// rejects is skipped silently. For "3:News,7:Sports" this gives [3, 7], and for
			/// "x:Foo,5" it gives [5].
			/// </summary>
			public int[] CategoryIds
			{
				get
				{
					ArrayList list = new ArrayList() ;

					string[] arrCategory = this.Categories.Split(',');
					if(arrCategory != null && arrCategory.Length > 0)
					{
						for(int i = 0 ; i < arrCategory.Length ; ++i)
						{
							try
							{
								string[] arrCategoryPair = arrCategory[i].Split(':');
								list.Add(int.Parse(arrCategoryPair[0])); 
							}
							catch
							{}
						}	
					}

					return (int[])list.ToArray(typeof(int)); 
				}
			}

			/// <summary>
			/// Keeps the part after each colon and skips entries with no colon. For "x:Foo,5" this
			/// gives ["Foo"] while CategoryIds gives [5], so with malformed entries the two arrays
			/// do not line up by index.
			/// </summary>
			public string[] CategoryNames
			{
				get
				{
					ArrayList list = new ArrayList() ;

					string[] arrCategory = this.Categories.Split(',');
					if(arrCategory != null && arrCategory.Length > 0)
					{
						for(int i = 0 ; i < arrCategory.Length ; ++i)
						{
							try
							{
								string[] arrCategoryPair = arrCategory[i].Split(':');
								list.Add(arrCategoryPair[1]) ; 
							}
							catch
							{}
						}	
					}

					return (string[])list.ToArray(typeof(string)); 
				}
			}

			public string RegistryUrl
			{
				get
				{
					return _registryUrl ;
				}
				set 
				{
					_registryUrl = value ;
				}
			}

			public string Author
			{
				get
				{
					return _authorinfo;
				}
				set
				{
					_authorinfo = value ;
				}
			}

			public string Application
			{
				get
				{
					return _application ;
				}
				set
				{
					_application = value ; 
				}
			}

			public string Language
			{
				get
				{
					return _language ;
				}
				set 
				{
					_language = value ;
				}
			}

			public string Homepage
			{
				get
				{
					return _homepage ;
				}
				set
				{
					_homepage = value ; 

				}
			}

			public string Imageurl
			{
				get
				{
					return _imageurl;
				}
				set
				{
					_imageurl = value ; 

				}
			}

			public string Smallimageurl
			{
				get
				{
					return _smallimageurl;
				}
				set
				{
					_smallimageurl = value ; 

				}
			}

			public string UpdateserverUrl
			{
				get
				{
					return _updateserverUrl ;
				}
				set 
				{
					_updateserverUrl = value ;
				}
			}

			public long Maxsize
			{
				get 
				{
					return _maxsize; 
				}
				set 
				{
					_maxsize = value ;
				}
			}

			public virtual object Clone()
			{
				return new Subscription(this);
			}

			/// <summary>
			/// Reference equality first, then equal Ids through CompareTo; no other field is
			/// compared.
			/// </summary>
			public override bool Equals(object obj) 
			{
				if (this == obj) return true; 
				Subscription input = obj as Subscription;
				return (input != null) && (CompareTo(input) == 0) ;
			}

			/// <summary>
			/// Treats the Application string as a query string and returns the value for key. A
			/// null key, a blank Application, or any exception while parsing or reading gives an
			/// empty string.
			/// </summary>
			public string GetAppParameter(string key)
			{
				if(key == null || _application == null || _application.Trim() == string.Empty)
					return string.Empty ;

				try 
				{
					QueryString qs = QueryString.Create(_application) ; 
					return qs[key] ;
				}
				catch 
				{}
				return string.Empty ;
			}

			/// <summary>
			/// Expects ArrayLists under "failures", "metadata" and "packages", with at least one
			/// metadata entry. If the failures list holds exactly this Id and nothing else, the
			/// subscription is left unchanged and null is returned. Otherwise every listed property
			/// is overwritten from the first metadata entry, and the packages are wrapped in a new
			/// UpdateInfo. A failures list of two entries that includes this Id does not stop the
			/// update.
			/// </summary>
			public WrapperServices.UpdateInfo GetPackageInfo(Hashtable htable)
			{
				ArrayList results = htable["failures"] as ArrayList  ;
			
				string[] strFailures = (string[])results.ToArray(typeof(string)) ;
	
				if(strFailures.Length == 1 && strFailures[0] == Id)
					return null ;
		
				results = htable["metadata"] as ArrayList  ;
				SubscriptionInfo[] infos = (SubscriptionInfo[])results.ToArray(typeof(SubscriptionInfo)) ;

				this.Application = infos[0].application ;
				this.Author = infos[0].authorinfo ;
				this.Categories = infos[0].categories ;
				this.Homepage = infos[0].homepage ;			 
				this.Imageurl = infos[0].imageurl;
				this.Smallimageurl =infos[0].smallimageurl; 
				this.Language = infos[0].language ;
				this.Maxsize = infos[0].maxsize; 
				this.UpdateserverUrl = infos[0].updateserveruri; 
				this.Name = infos[0].title; 
				this.Description = infos[0].description; 
				this.Size = infos[0].currentsize ;
				this.AutoUpdateFrequency = infos[0].updatefreq ;
  
				results = htable["packages"] as ArrayList  ;
				return new WrapperServices.UpdateInfo((WrapperServices.Package[])results.ToArray(typeof(WrapperServices.Package))) ;
			}
		}
	}
