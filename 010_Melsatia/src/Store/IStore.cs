using System;
using System.Xml;
using System.IO;

namespace Melsatia.Store
{
	/// <summary>
    /// The primary interface for Store. This is read only. for the Xml store, 
    /// there should be an application the updates the store which is locally 
    /// downloaded to the device only when someone requests to update. Stores 
    /// can also be managed using a separate utility.
    /// </summary>
	public abstract class IStore
	{
        // Protected Members
        protected String name;
        /// <summary>
        /// These paths are set by derived stores or callers through the properties below; only
        /// ProfilePath does any work on assignment.
        /// </summary>
        protected String rootpath;
        protected String homepath;
        protected String indexpath;
        protected String datapath;
        protected String profilepath;
        protected String gpsdatapath;
        protected String deviceLogPath;

        // Public Enum

        public enum StoreType
        {
            /// <summary>
            /// Local means the store sits on device memory; StorageCard means it sits on a
            /// removable card whose root may be missing.
            /// </summary>
            Local,
            StorageCard
        }

        /// <summary>
        /// The constructor of the base class which should be called
        /// by the constructor of the classes the inherit this interface
        /// </summary>
        protected IStore()
        {
        }

        /// <summary>
        /// Initializes the contents management engine with the store 
        /// located at the specified path.
        /// </summary>
        /// <param name="storePath"></param>
        public abstract bool initialize(String storePath);

        /// <summary>
        /// Returns the list of available packages in the local Xml Store
        /// </summary>
        /// <returns>an array of Package class objects</returns>
        public abstract Package[] getPackages();

        /// <summary>
        /// Returns a specifc package from the local Xml Store, where the 
        /// package number is the keyword used to locate the required package
        /// </summary>
        /// <param name="packagenumber"></param>
        /// <returns>a Package class object</returns>
        public abstract Package getPackage(String packagenumber);

        /// <summary>
        /// Returns the type of the currently loaded store
        /// </summary>
        /// <returns>the type of the current store as a StoreType enumuration</returns>
        public abstract StoreType getStoreType();

		/// <summary>
		/// Returns all published subscriptions in the local Xml Store
		/// </summary>
		/// <returns></returns>
		public abstract Subscription[] getSubscriptions();  
      
		/// <summary>
		/// Returns the published subscription for the specified subscription
		/// identifier
		/// </summary>
		/// <param name="subid"></param>
		/// <returns></returns>
		public abstract Subscription getSubscription(String subid);
      
		/// <summary>
		/// Returns all the published packages for the specified subscription.
		/// An empty array is returned if the subcription identifier is not 
		/// recognised.
		/// </summary>
		/// <returns></returns>
		public abstract Package[] getPackagesBySubscription(string subID);

        #region Properties
        /// <summary>
        /// The plain properties pass values through unchanged, with no checks for null or empty
        /// paths.
        /// </summary>
        public string Name
		{
			get{ return name; }
			set{ name = value; }
		}

		public string RootPath
		{
			get{ return rootpath; }
			set{ rootpath = value; }
		}

		public string HomePath
		{
			get{ return homepath; }
			set{ homepath = value; }
		}
        
		public string IndexPath
        {
            get{ return indexpath; }
            set{ indexpath = value; }
        }
        
		public string DataPath
        {
            get{ return datapath; }
            set{ datapath = value; }
        }
        
		public string ProfilePath
        {
            get{ return profilepath; }
            set
            { 
                // The field is stored before the folder check, so ProfilePath returns the given
                // value whether or not the folder exists afterwards.
                profilepath = value;
                // Any failure while checking or creating the folder is swallowed, so the new path
                // is kept even when the folder could not be made.
                try
                {
                    // is the path valid (not root going somewhere that is not available)
                    if(!Directory.Exists(profilepath))
                    {
                        // On a device path the root name has no leading separator, so one is added
                        // before testing whether that root folder exists.
                        DirectoryInfo info=new DirectoryInfo(profilepath);
                        // Only the root segment of the path is tested, so a path whose drive or
                        // storage card is absent is skipped rather than created; nested folders
                        // below an existing root are all created.
                        String root="\\" + info.Root.Name;
                        if(Directory.Exists(root))
                        {
                            // it is a valid path, just doesn't exist. We create it.
                            Directory.CreateDirectory(profilepath);
                        }
                    }
                }
                catch
                {
                }
            }
        }

		public string GPSDataPath
		{
			get{ return gpsdatapath; }
			set{ gpsdatapath = value; }
		}

        public string DeviceLogPath
        {
            get{ return deviceLogPath; }
            set{ deviceLogPath = value; }
        }
        #endregion
	}
}
