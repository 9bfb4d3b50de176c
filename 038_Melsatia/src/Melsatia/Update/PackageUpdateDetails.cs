using System;

namespace Melsatia.Update
{
	/// <summary>
	/// Summary description for PackUpdateDetails.
	/// </summary>
	[Serializable]
	internal class PackageUpdateDetails
	{
		internal string url;
		internal string number;
		internal string downloadType;
		internal long startTime;
		internal long endTime;
		internal bool success;
		internal string message;
		internal long bytesRead;

		internal PackageUpdateDetails()
		{
		}

		//For package started fills only the starttime, url number
		internal PackageUpdateDetails(long startTime, string number, string url)
		{
			this.startTime = startTime;
			this.number = number;
			this.url = url;
		}

		//For package done fills only the total bytes, message, success/failure and endtime
		internal PackageUpdateDetails(long endTime, string number, string url, 
										bool success, string message, string downloadType, long totalbytes)
		{
			this.endTime = endTime;
			this.number = number;
			this.url = url;
			this.success = success;
			this.message = message;
			this.downloadType = downloadType;
			this.bytesRead = totalbytes;
		}

		/// <summary>
		/// Overriding equals operator to allow for Remove in collection based on pkg number and url fields
		/// </summary>
		/// <param name="obj"></param>
		/// <returns></returns>
		public override bool Equals(object obj)
		{
			if (this == obj) 
				return true;
			PackageUpdateDetails pkt = obj as PackageUpdateDetails;
			if (pkt == null) 
				return false;
			return ((this.number == pkt.number) && (this.url == pkt.url));
		}

		/// <summary>
		/// The hash stays per instance although equality uses number and url, so hashed collections
		/// will not find equal details.
		/// </summary>
		public override int GetHashCode()
		{
			return base.GetHashCode ();
		}
	}
}
