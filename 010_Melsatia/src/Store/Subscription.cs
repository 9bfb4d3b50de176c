/*
 * Model for a subscription read from store data and the base class for Site. Identity, equality
 * and ordering use Id only. A protected copy constructor copies the strings and the store list for
 * Clone. Categories is a comma-separated list of id:name pairs, from which CategoryIds and
 * CategoryNames are parsed separately. Application holds a query string that GetAppParameter
 * reads.
 */
using System;
using Melsatia.Utilities;
using System.Collections;
using Melsatia.Globalization;

namespace  Melsatia.Store
{
	/// <summary>
	/// An object that is the model for subscription information retrieved from the file
	/// </summary>
	public class Subscription: IComparable, ICloneable
	{
		public enum SubscriptionType
		{
			Subscription = 0,
			MySites = 1,
		}
		
		protected string _name;
		protected bool _imagecopyflag;
		protected long _size;
		protected SubscriptionType _type;
		protected string _id;
		/// <summary>
		/// Holds the Guids of the stores this subscription belongs to; the SubscribedStore getter
		/// converts it to a new Guid array on each read.
		/// </summary>
		protected ArrayList _subscribedStore = new ArrayList();
		protected string _description;
		protected string _categories;
		protected string _updateserverUrl;
		protected string _registryUrl;
		protected string _language;
		protected string _homepage;
		protected string _imageurl;
		protected string _smallimageurl;
		protected long _maxsize;
		protected string _authorinfo;
		protected string _application;
		/// <summary>
		/// The store manager compares this value to choose the newest copy across stores. An unset
		/// value equals DateTime.MinValue, which HasContentPacks treats as never updated.
		/// </summary>
		public DateTime LastUpdatedTime;
		
		public Subscription()
		{
		}

		protected Subscription(Subscription sub)
		{
			_name = sub._name != null ? string.Copy(sub._name) : null;
			_imagecopyflag = sub._imagecopyflag;
			_size = sub._size;
			_type = sub._type;
			// The list is copied, so adding stores to the clone does not change the original.
			_subscribedStore = (sub._subscribedStore != null) ? sub._subscribedStore.Clone() as ArrayList : null;
			// Reads through the virtual Id property, so for a Site an unset id is generated from
			// the URL before it is copied.
			_id = (sub.Id != null) ? string.Copy(sub.Id) : null;
			_description = (sub._description != null) ? string.Copy(sub._description) : null;
			_categories = (sub._categories != null) ? string.Copy(sub._categories) : null;
			_updateserverUrl = (sub._updateserverUrl != null) ? string.Copy(sub._updateserverUrl) : null;
			_registryUrl = (sub._registryUrl != null) ? string.Copy(sub._registryUrl) : null;
			_language = (sub._language != null) ? string.Copy(sub._language) : null;
			_homepage = (sub._homepage != null) ? string.Copy(sub._homepage) : null;
			_imageurl = (sub._imageurl != null) ? string.Copy(sub._imageurl) : null;
			_smallimageurl = (sub._smallimageurl != null) ? string.Copy(sub._smallimageurl) : null;
			_maxsize = sub._maxsize;
			_authorinfo = (sub._authorinfo != null) ? string.Copy(sub._authorinfo) : null;
			_application = (sub._application != null) ? string.Copy(sub._application) : null;
			LastUpdatedTime = sub.LastUpdatedTime;
		}

		public string Name
		{
			get
			{
				return _name;
			}
			set
			{
				this._name = value;
			}
		}
		public bool ImageCopyFlag
		{
			get
			{
				return this._imagecopyflag;
			}
			set
			{
				this._imagecopyflag = value;
			}
		}
		public long Size
		{
			get
			{
				return this._size;
			}
			set
			{
				this._size = value;
			}
		}
		public SubscriptionType Type
		{
			get
			{
				return this._type;
			}
			set
			{
				this._type = value;
			}
		}

		public Guid[] SubscribedStore
		{
			get
			{
				return (Guid[])_subscribedStore.ToArray(typeof(Guid));
			}
			set
			{
				_subscribedStore = new ArrayList(value);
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
				this._id = value;
			}
		}

		/// <summary>
		/// Orders by Id with string.Compare; Equals reuses this, so two subscriptions are equal
		/// when their Ids compare as zero.
		/// </summary>
		public int CompareTo(object input)
		{
			Subscription compareSubscription = input as Subscription;
			return string.Compare(this.Id, compareSubscription.Id);
		}

		public virtual object Clone()
		{
			Subscription newSubscription = new Subscription(this);
			return newSubscription;
		}
		
		public override bool Equals(object obj)
		{
            if (this == obj)
			{
				return true; // same object
			}

			Subscription oth = obj as Subscription;
			if (oth == null)
			{
				return false; // not a Subscription object
			}

			return (CompareTo(oth) == 0);
		}
		//Client Site Properties
		public string Description
		{
			get 
			{
				return _description;
			}
			set
			{
				_description = value;
			}
		}
		
		public string Categories
		{
			get
			{
				if(_categories == null || _categories.Trim() == string.Empty)
				{
					// An empty or whitespace value falls back to the default category id followed
					// by the localized "Unknown" name for the current culture.
					return Utils.DefaultCategoryId.ToString() + ":" + Resource.Instance.GetResource().GetString("Unknown",Resource.Instance.CurrentCulture);
				}
				return _categories;
			}
			set
			{
				this._categories = value;
			}
		}
		
		/// <summary>
		/// Entries whose id part fails to parse are skipped silently. For example,
		/// "3:Sports,x:Bad,7:Tech" gives ids [3,7] but names ["Sports","Bad","Tech"], which is why
		/// GetCategory checks that the two counts match.
		/// </summary>
		public int[] CategoryIds
		{
			get
			{
				ArrayList idList = new ArrayList();
				string[] categoryStr = Categories.Split(new char[]{','});
				if (categoryStr != null && categoryStr.Length > 0)
				{
					for (int i =0 ;i < categoryStr.Length; i++)
					{
					 	try
						{
							string[] categoryPair = categoryStr[i].Split(new char[]{':'});
							idList.Add(Int32.Parse(categoryPair[0]));
						}
						catch
						{ 	
						}
					}
				}
				return (int[])idList.ToArray(typeof(int));
			}
		}

		/// <summary>
		/// An entry with no colon throws on index 1 and is skipped, so it drops out of the names
		/// while its id may still be kept.
		/// </summary>
		public string[] CategoryNames
		{
			get
			{
				ArrayList nameList = new ArrayList();
				string[] categoryStr = Categories.Split(new char[]{','});
				if (categoryStr != null && categoryStr.Length > 0)
				{
					for (int i =0 ;i < categoryStr.Length; i++)
					{
						try
						{
							string[] categoryPair = categoryStr[i].Split(new char[]{':'});
							nameList.Add(categoryPair[1]); 
						}
						catch
						{ 	
						}
					}
				}
				return (string[])nameList.ToArray(typeof(string));
			}
		}
		public string RegistryUrl
		{
			get
			{
				return _registryUrl;
			}
			set
			{
				_registryUrl = value;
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
				_authorinfo = value;
			}
		}
		public string Application
		{
			get
			{
				return _application;
			}
			set
			{
				_application = value;
			}
		}
		public string Language
		{
			get
			{
				return _language;
			}
			set
			{
				_language = value;
			}
		}

		public string Homepage
		{
			get
			{
				return _homepage;
			}
			set
			{
				_homepage = value;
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
				_imageurl = value;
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
				_smallimageurl = value;
			}
		}
		public string UpdateserverUrl
		{
			get
			{
				return _updateserverUrl;
			}
			set
			{
				_updateserverUrl = value;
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
				_maxsize = value;
			}
		}

		/// <summary>
		/// Returns an empty string when the key is null, Application is blank, or parsing throws;
		/// otherwise it returns whatever the QueryString indexer gives for the key.
		/// </summary>
		public string GetAppParameter(string key)
		{
			if(key == null || _application == null || _application.Trim() == string.Empty)
			{
				return string.Empty;
			}
			try
			{	
				QueryString qs = QueryString.Create(_application);
				return qs[key];
			}
			catch
			{
			}
			return string.Empty;
		}

	}
}
