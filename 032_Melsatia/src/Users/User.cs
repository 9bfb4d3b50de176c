/*
 * Holds a user's profile fields in plain properties. Stores and packages are not kept but are
 * looked up through MetaDataStore by the user's Name on each read.
 */
using System;
using System.Collections;
using Melsatia.Store;
using Melsatia.XMLStore;

namespace Melsatia.Users
{
	public class User
	{
		private bool _keepMeActiveUser;
		private string _name;
		private string _emailid;
		private string _zipcode;
		private string _country;
		private string _language;
		private Byte[] _password;
		private bool _registered;
		private IStore[] _userStores;

		public bool RememberMeAsActiveUser
		{
			get	{ return _keepMeActiveUser;	}
			set { _keepMeActiveUser = value; }
		}
		
		public User()
		{
		}

		public string Name
		{
			get{ return _name;}
			set{ _name = value;}
		}

		public string EmailID
		{
			get{return _emailid;}
			set{_emailid = value;}
		}

		public string ZipCode
		{
			get{return _zipcode;}
			set{_zipcode = value;}
		}

		public string Country
		{
			get{return _country;}
			set{_country = value;}
		}

		public string Language
		{
			get{return _language;}
			set{_language = value;}
		}

		public Byte[] Password
		{
			get{return _password;}
			set{_password = value;}
		}

		public bool Registered
		{
			get{return _registered;}
			set{_registered = value;}
		}

		public IStore[] Stores
		{
			get
			{
				// Queried afresh by Name on every read, so Name must be set first.
				return MetaDataStore.Instance.GetUserStores(this.Name);
			}
		}

		public Package[] Packages
		{
			get
			{
				// Concatenates the packages of every store in store order and skips a null store
				// list or null package arrays. Two stores holding 2 and 3 packages give 5, and no
				// stores give an empty array.
				ArrayList packages = new ArrayList();
				IStore[] userStores = this.Stores;
				if(userStores != null)
				{
					for(int i=0; i<userStores.Length; i++)
					{
						Package[] storePackages = userStores[i].getPackages();
						if(storePackages != null)
						{
							packages.AddRange(storePackages);
						}
					}
				}
				return (Package[])packages.ToArray(typeof(Package));
			}
		}
	}
}
