using System;

namespace SylaRio
{
    #region interfaces
    /// <summary>
    /// Abstract Service Interface
    /// </summary>
    public interface IService
    {
        /// <summary>
        /// Start the ServiceType
        /// </summary>
        /// <returns></returns>
        bool Start();
        /// <summary>
        /// Stop the ServiceType
        /// </summary>
        /// <returns></returns>
        bool Stop();

        /// <summary>
        /// Identify the ServiceType
        /// </summary>
        string Id
        {
            get;
        }
    }
    #endregion interfaces

    /// <summary>
	/// The status of the device
	/// </summary>
	public enum Devicestatus 
	{
		/// <summary>
		/// Implicit values: Connected is 0 and Disconnected is 1.
		/// </summary>
		Connected,
		Disconnected
	}
    /// <summary>
	/// Service Type
	/// </summary>
	public enum MessageServiceType
	{
		/// <summary>
		/// Both publisher and subscriber
		/// </summary>
		Both=0,
		/// <summary>
		/// Publisher
		/// </summary>
		Publisher = 1,
		/// <summary>
		/// Subscriber
		/// </summary>
		Subscriber = 2
	}
}
