using System;
using System.Runtime.CompilerServices;

namespace SylaRio
{
    /// <summary>
    /// Error type for drive-volume monitoring that carries only a message and no inner exception.
    /// </summary>
    public class DeviceVolumeMonitorException : System.ApplicationException
    {
        /// <summary>
        /// Constructor for DeviceVolumeMonitorException
        /// </summary>
        /// <param name="aMessage">string : Exception Message</param>
        public DeviceVolumeMonitorException(string aMessage) : base(aMessage) { }
    }
}
