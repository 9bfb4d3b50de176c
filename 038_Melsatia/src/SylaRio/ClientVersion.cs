using System;

namespace SylaRio
{
	/// <summary>
	/// Parsed client version number.
	/// </summary>
	public class ClientVersion
	{
		private long _majorVersion = 0;
		private long _minorVersion = 0;
		private long _buildNumber = 0;
		private long _revision = 0;
		private string _platform = string.Empty;
		private int _length = 0;

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="version"></param>
		public ClientVersion(string version)
		{
			// An empty string counts as "0.0.0", giving Length 3 and all parts zero; a null string
			// throws here.
			if (version.Equals("")) version = "0.0.0";

			string[] versionparts = version.Split(new char[]{'.'});

			_length = versionparts.Length;
			// With no dot, Length is 1 and every number stays zero.
			if(_length <= 1) return;
			
			try
			{
				// Parts are read in order, and a part that fails to parse stops the rest. For
				// example, "2.x.5" gives Major 2, Minor 0, Build 0, Length 3. Parts after the
				// fourth only add to Length, and an out-of-range number throws OverflowException.
				_majorVersion = long.Parse(versionparts[0]);
				_minorVersion = long.Parse(versionparts[1]);
				if(_length > 2){
					_buildNumber = long.Parse(versionparts[2]);
				}
				if(_length > 3){
					_revision = long.Parse(versionparts[3]);
				}
			}
			catch (FormatException) {return;}
		}
       
		/// <summary>
		/// Major Version number of the client's version
		/// </summary>
		public long	MajorVersion
		{
			get {return _majorVersion;}
		}

		/// <summary>
		/// Minor Version number of the client's version
		/// </summary>
		public long MinorVersion
		{
			get {return _minorVersion;}
		}

		/// <summary>
		/// Build Number of the client's version
		/// </summary>
		public long	BuildNumber
		{
			get {return _buildNumber;}
		}

        /// <summary>
        /// Revision Number of the client's version
        /// </summary>
        public long Revision
        {
            get { return _revision; }
        }
        
		/// <summary>
		/// Length 
		/// </summary>
		public int Length
		{
			get { return _length; }
		}

		/// <summary>
		/// Operator overload for Greater Than operator
		/// </summary>
		/// <param name="x">Left Hand Parameter</param>
		/// <param name="y">Right Hand Parameter</param>
		/// <returns>True if the left hand side parameter is greater than the right
		/// hand side parameter</returns>
		public static bool operator>(ClientVersion x, ClientVersion y)
		{
		    //compare versions only when they have the same length
			if(x.Length != y.Length) return false;
			
			// Major and minor are always compared, build only when Length > 2, revision only when
			// Length > 3. 1.2.3 > 1.2.1 is true, but 1.2.3 > 1.2 is false because the lengths
			// differ.
			if(x.MajorVersion > y.MajorVersion ||
				(x.MajorVersion == y.MajorVersion && x.MinorVersion > y.MinorVersion) )
				return true;

			if(x.Length > 2){
				if(x.MajorVersion == y.MajorVersion && x.MinorVersion == y.MinorVersion){
					if(x.BuildNumber > y.BuildNumber)
						return true;
				}
			}

			if(x.Length > 3){
				if(x.MajorVersion == y.MajorVersion && x.MinorVersion == y.MinorVersion && x.BuildNumber == y.BuildNumber){
					if(x.Revision > y.Revision)
						return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Operator overload for Less Than operator
		/// </summary>
		/// <param name="x">Left Hand Parameter</param>
		/// <param name="y">Right Hand Parameter</param>
		/// <returns>True if the left hand side parameter is less than the right
		/// hand side parameter</returns>
		public static bool operator<(ClientVersion x, ClientVersion y)
		{
			//compare versions only when they have the same length
			if(x.Length != y.Length) return false;

			// Mirrors operator> with the operands swapped, so x < y gives the same result as y >
			// x.
			if(y.MajorVersion > x.MajorVersion ||
				(y.MajorVersion == x.MajorVersion && y.MinorVersion > x.MinorVersion) )
				return true;

			if(y.Length > 2){
				if(y.MajorVersion == x.MajorVersion && y.MinorVersion == x.MinorVersion){
					if(y.BuildNumber > x.BuildNumber)
						return true;
				}
			}

			if(y.Length > 3){
				if(y.MajorVersion == x.MajorVersion && y.MinorVersion == x.MinorVersion && y.BuildNumber == x.BuildNumber){
					if(y.Revision > x.Revision)
						return true;
				}
			}

			return false;
		}
	}
}
