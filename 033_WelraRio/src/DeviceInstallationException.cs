using System;


namespace WelraRio
{
	#region Exceptions
	/// <summary>
	/// Exception for device installation.
	/// </summary>
	public class DeviceInstallationException : Exception
	{
		/// <summary>
		/// Carries no message or inner exception; callers can tell it apart only by its type.
		/// </summary>
		public DeviceInstallationException()
		{
		
		}
	}

	#endregion
}
