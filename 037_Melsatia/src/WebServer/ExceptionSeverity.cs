using System;
using Melsatia.Globalization;

namespace Melsatia.WebServer
{
    /// <summary>
    /// Defines the severity of the exception
    /// </summary>
    public enum ExceptionSeverity
    {
        ///<summary>
        /// Reserved for future - When severity is high, an Exception UI will be displayed seeking user's
        /// response 
        /// </summary>
        SEVERITY_HIGH = 0,
        /// <summary>
        /// Does not display any exception UI
        /// </summary>
        SEVERITY_LOW = 1
    }
}
