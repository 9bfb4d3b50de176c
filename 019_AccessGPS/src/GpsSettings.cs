using System;
using OpenNETCF.IO.Serial;

namespace AccessGPS
{
	/// <summary>
	/// GpsSettings is a public class that implements a settings holding class for the GPS Interface.
	/// When constructed, it takes in the Device arguments of the class (required to construct a GPS Interface).
	/// The GpsSettings object is passed to a CurrentLocation Object and a Locator Object.
	/// </summary>
	public class GpsSettings
	{

		#region Public Readonly Variables and Methods

		public string ComPort;
		public BaudRates BaudRate;
		public int Minutes;

		public GpsSettings(object[] args)
		{
			//should be 3 elements: COM Port, Baud Rate, Minutes
			if(args.Length != 3)
				throw new ApplicationException("Bad values for GPS constructor");

			try
			{
				ComPort = args[0] as string;
				// The unboxing casts need a boxed BaudRates and a boxed int; any other type throws
				// and becomes an ArgumentException.
				BaudRate = (BaudRates) args[1];
				Minutes = (int) args[2];
			}
			catch(Exception e)
			{
				throw new ArgumentException("Bad values for GPS constructor : " + e.Message);
			}
		}

		#endregion Public Readonly Variables and Methods

	}
}
