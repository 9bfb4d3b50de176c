/*
 * Describes a stored package by its number, creation time, size, namespace and the paths of its
 * data, dependency, index and metadata parts. Equality and ordering of Package go by Number only,
 * while PackageKey pairs the number with the creation time so that keys with different numbers are
 * ordered by time. Clone goes through the protected copy constructor, which copies every field.
 */
using System;

using Melsatia.Cache;
using Melsatia.Database;
using Melsatia.Common;
using Melsatia.Utilities;
using Melsatia.Logging;
using Melsatia.ErrorCodes;


namespace Melsatia.Store
{
	[Serializable()]
	public class Package : IComparable, ICloneable
	{	
		#region Members
		protected string _number;		
		protected string dataPath;
		protected string dependenciesPath;
		protected string indexPath;
		protected string metadataPath;
		protected string _packagesubscription;
		protected long _size;
		protected long _creationTime;
		protected PackageNameSpace _nameSpace;
		#endregion

		#region Constructors
		public Package(){}
		#endregion


		protected Package(Package pkg)
		{
			_creationTime = pkg._creationTime;
			_size = pkg._size;
			_nameSpace = pkg._nameSpace;
			_number = pkg._number != null ? String.Copy(pkg._number) : null;
			_packagesubscription = pkg._packagesubscription != null ? String.Copy(pkg._packagesubscription) : null;
			
			dataPath = pkg.dataPath != null ? String.Copy(pkg.dataPath) : null;
			indexPath = pkg.indexPath != null ? String.Copy(pkg.indexPath) : null;
			dependenciesPath = pkg.dependenciesPath != null ? String.Copy(pkg.dependenciesPath) : null;
			metadataPath = pkg.metadataPath != null ? String.Copy(pkg.metadataPath) : null;			
		}

		#region Public Properties

		public string Number{
			get{return _number;}
			set{_number = value;}
		}
		
		public string DataPath{
			get{return dataPath;}
			set{dataPath=value;}
		}
		
		public string DependenciesPath{
			get{return dependenciesPath;}
			set{dependenciesPath=value;}
		}
		
		public string IndexPath{
			get{return indexPath;}
			set{indexPath=value;}
		}
		
		public string MetadataPath{
			get{return metadataPath;}
			set{metadataPath=value;}
		}	
		
		public string PackageSubscription{
			get{return _packagesubscription;}
			set{_packagesubscription=value;}
		}
		
		public long Size{
			get{return _size;}
			set{_size=value;}
		}
		
		public long CreationTime{
			get{return _creationTime;}
			set{_creationTime=value;}
		}

		/// <summary>
		/// A new PackageKey is built on every read, so a key taken before Number or CreationTime
		/// changes keeps the old values.
		/// </summary>
		public PackageKey Key{
			get{return new PackageKey(_number, _creationTime);}
		}

		public PackageNameSpace NameSpace{
			get{return _nameSpace;}
			set{_nameSpace=value;}
		}
		
		#endregion
		#region Public Methods
		
		
		public void updateCheckSum(string checkSum)
		{
		}

		public bool isCheckSumMatch(string checkSum)
		{
			return true;
		}

		public override string ToString()
		{
			// The text omits the metadata path, subscription and namespace.
			string ret = string.Format(
				"<package {0} datapath={1} depspath={2} indexpath={3} size={4} creationtime={5}>",
				_number,
				dataPath,
				dependenciesPath,
				indexPath,
				_size,
				_creationTime);
			
			return ret;
		}
		
		public override bool Equals(object obj)
		{
			// Reference equality returns true at once; otherwise two packages are equal when
			// string.Compare of their numbers is 0, so packages with the same number but different
			// paths or times are equal, as are two with null numbers.
			if(this == obj)
			{
				return true;
			}
			
			Package other = obj as Package;
			
			return other != null && CompareTo(other) == 0;
		}
		
		public int CompareTo(object input)
		{
			Package pkg = input as Package;
			return string.Compare(this.Number, pkg.Number);
		}
		#endregion

		#region ICloneable Members

		public object Clone()
		{
			return new Package(this);

		}

		#endregion
	}
	
	public class PackageKey
	{
		public string number;
		public long creationtime;

		/// <summary>
		/// Expects the number at index 0 and a boxed long at index 1; fewer than two elements
		/// throws InvalidCastException, as does unboxing any other type at index 1.
		/// </summary>
		public PackageKey(object[] x)
		{
			if(x.Length >= 2){
				number = x[0].ToString();
				creationtime = (long)x[1];
			}
			else{
				throw new System.InvalidCastException();
			}
		}
		
		public PackageKey(string number, long creationtime)
		{
			this.number = number;
			this.creationtime = creationtime;
		}

		public PackageKey(PackageKey x)
		{
			this.number = x.number;
			this.creationtime = x.creationtime;
		}
				
		// a.CompareTo(b) returns a value that is less than 0 if a < b, 0 if a == b, and a value greater than 0 if a > b
		public int CompareTo(PackageKey y)
		{
			// Equal numbers always mean equal keys, whatever the creation times.
			if(number.CompareTo(y.number) == 0)
			{
				return 0;
			}

			// the next version will be created in the future
			// so we have to give a higher ranking to packages using the delta
			// however, it's a completely different version if the numbers don't match
			// so it's inaccurate to use the order of the version number to sort
			long delta = creationtime - y.creationtime;
			// Example: key "7" at time 100 against key "3" at time 200 gives delta -100 and so -1,
			// even though "7" sorts after "3" as a string.
			int compareValue = 0;
			if(delta > 0)
			{
				compareValue = 1;
			}
			else if(delta < 0)
			{
				compareValue = -1;
			}
			
			if(compareValue == 0)
			{
				// if no difference in times, just do a string compare of version#
				compareValue = number.CompareTo(y.number);
			}
			return compareValue;
		}
	
		

		/// <summary>
		/// Hashes the number only, matching CompareTo, where equal numbers compare as 0.
		/// </summary>
		public override int GetHashCode()
		{
			return this.GetHashString().GetHashCode();
		}
		
		public string GetHashString()
		{
			return this.number;
		}
	}
}
