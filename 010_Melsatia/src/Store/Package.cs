/*
 * Model for a downloaded package: its number, data, dependency and index folder paths, owning
 * subscription id, creation time and size. Equality and ordering use Number alone. Setting
 * DataPath also refreshes EscapedDataPath. The static helpers add up folder sizes for a set of
 * packages, counting a shared per-subscription index folder once when indexes are merged, and each
 * package's own index folder otherwise.
 */
using System;
using System.IO;
using Melsatia.Utilities;

namespace Melsatia.Store
{
	/// <summary>
	/// Summary description for Package.
	/// </summary>
	public class Package: IComparable, ICloneable
	{
		protected string number;
		/// <summary>
		/// Kept in step by the DataPath setter, which replaces spaces with %20; for example "My
		/// Card\pages" becomes "My%20Card\pages".
		/// </summary>
		public string EscapedDataPath;
		protected string dataPath;
		protected string dependenciesPath;
		protected string indexPath;
		protected string _subID;
		protected long _creationTime;
		protected long size;
        private bool isInComplete = false;

		public Package()
		{
		}

		/// <summary>
		/// Copies every field except the half-downloaded flag, so a clone starts with
		/// IsHalfDownloadedPackage false.
		/// </summary>
		protected Package(Package pkg)
		{
			_creationTime = pkg._creationTime;
            size = pkg.size;
			number = (pkg.number!=null) ? string.Copy(pkg.number) : null;
			_subID =(pkg._subID!=null) ? string.Copy(pkg._subID): null;
			dataPath = (pkg.dataPath !=null) ? string.Copy(pkg.dataPath) : null;
			indexPath = (pkg.indexPath !=null) ? string.Copy(pkg.indexPath) : null;
			dependenciesPath = (pkg.dependenciesPath != null) ? string.Copy(pkg.dependenciesPath) : null;
			EscapedDataPath = (pkg.EscapedDataPath !=null) ? string.Copy(pkg.EscapedDataPath) : null;
		}


		public string Number
		{
			get
			{
				return number;
			}
			set
			{
				number = value;
			}
		}

		public string DataPath 
		{
			get
			{
				return dataPath;
			}
			set
			{
				dataPath = value;
				EscapedDataPath = dataPath.Replace(" ", "%20");
			}
		}

		public string DependenciesPath
		{
			get
			{
				return dependenciesPath;
			}
			set
			{
				dependenciesPath = value;
			}
		}

		public string IndexPath 
		{
			get
			{
				return indexPath;
			}
			set
			{
				indexPath = value;
			}
		} 

		public void updateCheckSum(string checkSum)
		{
		}
		public bool isCheckSumMatch(string checkSum)
		{
			return true;
		}

		public string PackageSubscription
		{
			get
			{
				return this._subID;
			}
			set
			{
				this._subID= value;
			}
		}
		
		public long CreationTime
		{
			get
			{
				return this._creationTime;
			}
			set
			{
				this._creationTime= value;
			}
		}


		/// <summary>
		/// Two packages are equal when string.Compare of their Numbers returns zero.
		/// </summary>
		public override bool Equals(object obj)
		{
            if (this == obj)
			{
				return true; // same object
			}

			Package oth = obj as Package;
			if (oth == null)
			{
				return false; // not a Package object
			}

			return (CompareTo(oth) == 0);
		}

		public int CompareTo(object input)
		{
			Package sourcePackage = input as Package;
			return string.Compare(this.Number, sourcePackage.Number);
			
		}

		public long Size
		{
			get
			{
				return this.size;
			}
			set
			{
				this.size = value;
			}
		}

		/// <summary>
		/// Merged when the last folder of IndexPath, with '_' turned into ':', equals the
		/// subscription id; for example "\Card\index\sub_1" gives "sub:1", which matches a
		/// PackageSubscription of "sub:1". The index must be above zero, so a path whose only
		/// backslash is the first character does not count.
		/// </summary>
		public bool HasMergedIndexes
		{
			get
			{
				if(indexPath != null && indexPath.Length >0)
				{
					int i = indexPath.LastIndexOf('\\');
					if(i >0)
					{
						string subFolder = indexPath.Substring(i+1);
						
						subFolder = subFolder.Replace('_',':');

						if(subFolder == PackageSubscription)
						{
							return true;
						}
					}
				}
				return false;
			}
		}


		public object Clone()
		{
			Package newpkg = new Package(this);
			return newpkg;
		}

		/// <summary>
		/// Only the first package decides whether indexes are merged. When they are, its index
		/// folder is counted once and then only each package's data folder is added. A null or
		/// empty array gives 0.
		/// </summary>
		public static long getPackageSize(Package[] pkgs)
		{
			long size = 0;
			if(pkgs != null && pkgs.Length > 0)
			{
				bool hasMergedIndexes = pkgs[0].HasMergedIndexes;

                if(hasMergedIndexes)
				{
					size += Utils.GetFolderSize(pkgs[0].IndexPath);
				}

				foreach(Package pkg in pkgs)
				{
					size += Utils.GetFolderSize(pkg.DataPath);

					if(!hasMergedIndexes)
					{
						size += Utils.GetFolderSize(pkg.IndexPath);
					}
				}
			}
			return size;
		}

		/// <summary>
		/// Builds folder paths from driveName and the device folder constants rather than the
		/// stored paths. Indexes count as merged if the first package says so or if the
		/// subscription's index folder exists on that drive.
		/// </summary>
		public static long getPackageSize(Package[] pkgs, string driveName)
		{
			long size = 0;
			if(pkgs != null && pkgs.Length > 0)
			{
				bool hasMergedIndexes = pkgs[0].HasMergedIndexes || Package.hasMergedIndexes(pkgs[0].PackageSubscription, driveName);

				if(hasMergedIndexes)
				{
					size += Utils.GetFolderSize(Path.Combine(driveName, Path.Combine(DeviceConstants.MELSATIA_INDEX_FOLDER, pkgs[0].PackageSubscription.Replace(':','_'))));
				}
				
				foreach(Package pkg in pkgs)
				{
					size += Utils.GetFolderSize(Path.Combine(driveName, Path.Combine(DeviceConstants.MELSATIA_PAGE_FOLDER, pkg.Number)));

					if(!hasMergedIndexes)
					{
						size += Utils.GetFolderSize(Path.Combine(driveName, Path.Combine(DeviceConstants.MELSATIA_INDEX_FOLDER, pkg.Number)));
					}
				}
			}
			return size;
		}


		public static bool hasMergedIndexes(string subscriptionId, string driveName)
		{
			// Colons in the subscription id become underscores to form the folder name, the
			// reverse of the mapping in HasMergedIndexes.
			string path = Path.Combine(driveName, Path.Combine(DeviceConstants.MELSATIA_INDEX_FOLDER, subscriptionId.Replace(':','_')));
			if(Directory.Exists(path))
			{
				return true;
			}
			return false;
		}

        /// <summary>
        /// used to identify.. if any folder exists for this package , but package
        /// metadata is not there... ! possibility is download interruption.
        /// </summary>
        public bool IsHalfDownloadedPackage
        {
            get
            {
                return isInComplete;
            }
            set
            {
                isInComplete = value;
            }
        }
	}
}
