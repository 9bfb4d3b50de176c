/*
 * Reports the device platform from Utils.GetPlatformType, either in an XML reply or in a delimited
 * reply.
 */
using System;
using System.Text;
using Melsatia.Utilities;
using WrapperServices;

namespace QuaraNix
{
    public class PlatformDetection
    {
        /// <summary>
        /// XML form; requestStr is never read, and the platform name goes inside the Sucess
        /// element.
        /// </summary>
        public static string ProcessRequest(string requestStr)
        {
            Utils.DevicePlatform deviceType = Utils.GetPlatformType();
            string response = "<?xml version=\"1.0\" standalone=\"yes\"?><RequestResponse><Type>PlatformDetection</Type><Sucess>" + deviceType.ToString() + "</Sucess></RequestResponse>";
            return response;
        }

        /// <summary>
        /// Delimited form: the action code and then the platform name, each followed by the
        /// delimiter.
        /// </summary>
        public static string ProcessRequest()
        {
            Utils.DevicePlatform deviceType = Utils.GetPlatformType();

            StringBuilder sb = new StringBuilder();
            sb.Append((int)ActionType.WRAPPER_DetectDevicePlatform);
            sb.Append(OwnMarshaller.DELIMITER);

            sb.Append(deviceType.ToString());
            sb.Append(OwnMarshaller.DELIMITER);

            return sb.ToString();
        }
    }
}
