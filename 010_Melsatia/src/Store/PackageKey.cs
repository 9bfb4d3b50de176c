/*
 * Key that pairs a package number with a creation time. Ordering compares creation times only,
 * while the hash comes from the number. The array constructor takes the number from element 0 and
 * the time from element 1, which must be a boxed long; fewer than two elements throw
 * InvalidCastException.
 */
using System;

namespace Melsatia.Store
{
	/// <summary>
	/// Summary description for PackageKey.
	/// </summary>
	public class PackageKey
	{
		public string number;
		public long creationtime;

		public PackageKey(object[] x)
		{
			if(x.Length >= 2)
			{
				this.number = x[0].ToString();
				this.creationtime = (long)x[1];
			}
			else
			{
				throw new InvalidCastException();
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
		
		public int CompareTo(PackageKey y)
		{
			// Only the sign of the difference is kept and mapped to 1, -1 or 0.
			long retValue = creationtime - y.creationtime;
			int retInt = 0;
			if (retValue > 0)
			{
                retInt = 1;
			}
            else if (retValue < 0)
			{
				retInt = -1;
			}
			return retInt;
		}

		public override int GetHashCode() 
		{
			return GetHashString().GetHashCode();
		}
		
		public string GetHashString()
		{
			return number;
		}
	}
}
