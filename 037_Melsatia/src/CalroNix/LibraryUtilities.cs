/*
 * Turns a byte count into a one-decimal figure plus a localized KB, MB or GB label, dividing by
 * 1024 at each step.
 */
using Melsatia.Globalization;

namespace Melsatia.CalroNix
{
	/// <summary>
	/// Formats byte sizes for display.
	/// </summary>
	public class LibraryUtilities
	{        
	
		public static string AdjustStorageSize(ulong sizeInBytes)
		{			
            // Integer division runs before the double conversion, so 1536 bytes becomes 1 and
            // prints as 1.0.
            double size = sizeInBytes / KB;
			string unit = (sizeInBytes > 0) ? "KB" : "MB";

			// For 5,242,880 bytes: 5120 KB, divided once gives 5.0 with MB.
			if(size >= KB)
			{
				size = size/KB;

				if(size >= KB)
				{
					size = size/KB;
					unit = "GB";
				}
				else
				{
					unit = "MB";
				}
			}

			return size.ToString("f1") + " " + rm.GetString(unit,Resource.Instance.CurrentCulture);
		}
		
		public static string AdjustSize(long sizeInBytes, out string sizeUnit)
		{
			// Clamping to zero keeps the ulong cast below from wrapping a negative value.
			if(sizeInBytes < 0)
				sizeInBytes = 0;
			
            double size = (ulong)(sizeInBytes) / KB;			
            string unit = (sizeInBytes > 0) ? "KB" : "MB";

            if (size >= KB)
			{
				size = size/KB;

				if(size >= KB)
				{
					size = size/KB;
					unit = "GB";
				}
				else
				{
					unit = "MB";
				}
			}

            sizeUnit = rm.GetString(unit, Resource.Instance.CurrentCulture);
			return size.ToString("f1");
		}
		
		
		private static Resource rm = Resource.Instance.GetResource();
		public static readonly ulong MB = 1024*1024;
		public static readonly ulong KB = 1024;
	}
}
