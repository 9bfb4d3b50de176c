using System;
using log4net;

namespace WelraRio
{
	/// <summary>
	/// This class encapsulates device related information like device type, OS, processor,
	/// Vendor and other device related details
	/// </summary>
	public class DeviceInfo
	{
		#region DeviceVariables
		private string deviceID;
		private Guid deviceGuid;
		#endregion
		#region DeviceHardwareVariables
		private string processorArchirecture;
		private int numberOfProcessors;
		private string processorType;
		private string osVersion;
		private Int64 totalRAM;
		#endregion

		#region DeviceIdentificationalVariables
		private string brandName;
		private string modelName;
		#endregion
		/// <summary>
		/// No member assigns these fields, so every instance keeps the default values: null strings
		/// and zero numbers.
		/// </summary>
		public DeviceInfo()
		{
		}
	}
}
