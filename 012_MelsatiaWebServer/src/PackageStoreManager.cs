using System;
using System.Collections;
using Melsatia.Store;
using Melsatia.PackageStore;
using MelsatiaData;


namespace Melsatia.WebServer
{
	using PackageStore = Melsatia.PackageStore.PackageStore;
	/// <summary>
	/// Summary description for PackageStoreManager.
	/// </summary>
	public class PackageStoreManager
	{
		/// <summary>
		/// Guards creation of the single instance; separate from _mutexPackages, which guards the
		/// first build of the package table.
		/// </summary>
		static private object _syncRoot = new Object();
		/// <summary>
		/// Static, so it outlives an instance dropped by Clean; a later instance sees it non-null
		/// and does not reload any package.
		/// </summary>
		static private Hashtable _packages = null;//Hashtable containing all PackageStore (indexed by packageid)
		/// <summary>
		/// Instance field keyed like _packages by the plain package number only; the "_image" and
		/// "_text" entries get no flag here.
		/// </summary>
		Hashtable _deletable = new Hashtable();//Hashtable containing wether a package is delatable or not
		static private object _mutexPackages = new Object();

		private static readonly log4net.ILog LOG =
            log4net.LogManager.GetLogger(typeof(PackageStoreManager));


		private static PackageStoreManager _self;
		/// <summary>
		/// Gets the only instance of the PackageStoreManager
		/// </summary>
		public static PackageStoreManager Instance
		{
			get
			{
				lock( _syncRoot)
				{
			
					if( _self == null)
					{
						_self = new PackageStoreManager();
					}

					return _self;
				}
			}
		}


		/// <summary>
		/// Constructor (intialise the PackageStore for each local package)
		/// </summary>
		private PackageStoreManager()
		{
			lock(_mutexPackages)
			{
				// Only the first instance loads packages. After Clean the table is already empty
				// and non-null, so a new instance starts with no packages until Refresh runs.
				if(_packages==null)
				{
					_packages = new Hashtable();
					_deletable = new Hashtable();
					// Each package yields up to three entries: its number for the main store, plus
					// number+"_image" and number+"_text".
					Package[] pkgA = DeviceStoreManager.Instance.Packages;
					foreach( Package p in pkgA)
					{
						Load(p);
					}
				}
			}
		}

		/// <summary>
		/// Load all PackageStores from all packages
		/// </summary>
		public void Refresh()
		{
			// Every store is closed before the table is replaced, so no open store is left
			// unreachable.
			CloseAll();
			lock(_mutexPackages)
			{
				_packages = new Hashtable();
				Package[] pkgA = DeviceStoreManager.Instance.Packages;
				foreach( Package p in pkgA)
				{
					Load(p);
				}
			}
		}


		/// <summary>
		/// Closes all packages and removes all in-memory copies
		/// </summary>
		public void Clean()
		{
			CloseAll();
			// Dropping the instance makes the next Instance call build a new one, which keeps the
			// emptied static table rather than reloading it.
			_self=null;
		}



		/// <summary>
		/// Retruns the PackageStoreContent from a given packageId
		/// </summary>
		/// <param name="packageName">PackageId</param>
		/// <param name="chunkid">chunk Id</param>
		/// <returns>The packageStoreContent of a chunk from a packages</returns>
		public PackageStoreContent GetFileData( string packageName, string chunkid)
		{
			PackageStoreContent psc;
			try
			{
				// The store itself is the lock, so readers of different packages do not block each
				// other. An unknown package gives a null lock target, which throws and ends as a
				// null result.
				lock(_packages[packageName])
				{
					psc = ((PackageStore)_packages[packageName]).getContent(chunkid);
				}
			}
			catch( Exception e)
			{
				LOG.Error("Error retriving data from PackageStore ",e);
				psc=null;
			}
			return psc;
		}

		/// <summary>
		/// Returns a part of the of a PackageStoreContent
		/// </summary>
		/// <param name="packageName">
		/// The Id of the Package
		/// </param>
		/// <param name="chunkid">
		/// The Id of the chunk
		/// </param>
		/// <param name="offset">
		/// Start offset
		/// </param>
		/// <param name="length">
		/// Lenght to get
		/// </param>
		/// <returns>PackageStoreContent object contains required data</returns>
		public PackageStoreContent GetFileData( string packageName, string chunkid, long offset, long length)
		{
			
			PackageStoreContent psc;
			try
			{
				// Same locking and unknown-package behaviour as the whole-chunk overload, but any
				// failure returns null without logging.
				lock(_packages[packageName])
				{
					psc = ((PackageStore)_packages[packageName]).getContent(chunkid, offset, length);
				}
			}
			catch
			{
				psc=null;
			}
			return psc;
		}

	


		/// <summary>
		/// Locks a package store for privileges
		/// </summary>
		/// <param name="packageName">The unique package Id</param>
		public void LockPackage( string packageName)
		{
			lock(_packages)
			{
				if(!_packages.Contains(packageName))
					return;
				// Only packages that are currently loaded get a flag; an unknown number is
				// ignored.
				_deletable[packageName]=false;
			}
		}

		/// <summary>
		/// Unlocks a package store
		/// </summary>
		/// <param name="packageName">The unique pacakge Id</param>
		public void UnlockPackage( string packageName)
		{
			lock(_packages)
			{
				if(!_packages.Contains(packageName))
					return;
				_deletable[packageName]=true;
			}
		}

		

		#region Private methods


		/// <summary>
		/// Closes the package stores (main, image and text) of a package
		/// </summary>
		/// <param name="p">Package Object</param>
		/// <returns>Return wether the closing is successful</returns>
		private bool Close(Package p)
		{
			try
			{
				// The image and text stores are found by suffixing the package number, matching
				// the keys built in Load.
				string packageId = string.Empty;
				packageId=p.Number;
				if(_packages.Contains(packageId))
				{
					lock(_packages[packageId])
					{
						((PackageStore)_packages[packageId]).close();
						_packages.Remove(packageId);
						_deletable.Remove(packageId);
					}
				}
				if(_packages.Contains(packageId+"_image"))
				{
					lock(_packages[packageId+"_image"])
					{
						((PackageStore)_packages[packageId+"_image"]).close();
						_packages.Remove(packageId + "_image");
					}
				}
				// A failure while closing the text store is logged on its own, so the call still
				// reports success.
				try
				{
					if(_packages.Contains(packageId+"_text"))
					{
						lock(_packages[packageId+"_text"])
						{
							((PackageStore)_packages[packageId+"_text"]).close();
							_packages.Remove(packageId + "_text");
						}
					}
				}
				catch(Exception e)
				{
					LOG.Error("Error closing PackageStore ",e);
				}
				return true;
			}
			catch(Exception e)
			{
				LOG.Error("Closing PackageStore ",e);
				return false;
			}
		}

		/// <summary>
		/// Closes all non-system packages stores
		/// </summary>
		/// <returns>True if successfull</returns>
		private bool CloseAll()
		{
			// Closes every entry, including the image and text stores, then empties both tables.
			lock(_packages)
			{
				IDictionaryEnumerator ide = _packages.GetEnumerator();
				while(ide.MoveNext())
				{
					((PackageStore)ide.Value).close();
				}
				_packages.Clear();
				_deletable.Clear();
			}
			return true;
		}

		/// <summary>
		/// Load a package based on a Package Object
		/// </summary>
		/// <param name="p">Package Object</param>
		/// <returns>True if successfull</returns>
		protected bool Load( Package p)
		{
			string packageId = string.Empty;
			packageId=p.Number;

			lock(_packages)
			{
				try
				{
					// Reloading a package that is already present closes all three of its stores
					// first, so Add below does not fail on a duplicate key.
					if(_packages.ContainsKey(packageId))
					{
						Close(p);
					}

					PackageStore ps = PackageStore.CreatePackageStore(p.DataPath, PackageStore.TYPE.HTML, PackageStore.ACCESS.READ);
					_packages.Add(packageId,ps);
					// A freshly loaded package starts out deletable until LockPackage clears the
					// flag.
					_deletable[packageId]=true;

					// The image and text stores are optional: if either cannot be created it is
					// only logged, and the main store stays loaded.
					try
					{
						PackageStore psImage = PackageStore.CreatePackageStore(p.DataPath, PackageStore.TYPE.IMAGES, PackageStore.ACCESS.READ);
						_packages.Add(packageId + "_image",psImage);
					}
					catch(Exception e)
					{
						LOG.Error("Error Adding packagestore_image ",e);
					}
					try
					{
						PackageStore pst = PackageStore.CreatePackageStore(p.DataPath, PackageStore.TYPE.TEXT, PackageStore.ACCESS.READ);
						_packages.Add(packageId + "_text",pst);
					}
					catch(Exception e)
					{
						LOG.Error("Error adding packagestore_text ",e);
					}

					return true;
				}
				catch (Exception e)
				{
					LOG.Error("Error Loading packages ",e);
					return false;
				}
			}
		}

		#endregion

		public bool Init(){
			return true;
		}

		
		
	}
}
