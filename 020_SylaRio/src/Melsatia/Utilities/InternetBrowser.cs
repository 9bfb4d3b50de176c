/*
 * Works out the current user's proxy settings and keeps them as a WebProxy in the static Proxy
 * field, which each call to isBehindProxy resets and fills again. Settings are looked up only when
 * the default HTTP command found by getDefaultBrowser ends in iexplore.exe. The lookup first uses
 * the WMI MicrosoftIE_LanSettings class and, if that throws, falls back to
 * WinHttpGetIEProxyConfigForCurrentUser. GetProxyAddress reduces the WMI ProxyServer string to a
 * single HTTP host:port. When no proxy address is found, Proxy holds a WebProxy with no address.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Net;
using System.Management;
using Microsoft.Win32;
using log4net;

namespace Melsatia.Utilities
{
    public class InternetBrowser
    {
        /// <summary>
        /// Managed layout of the structure that WinHttpGetIEProxyConfigForCurrentUser fills; its
        /// strings are marshalled as wide-character pointers.
        /// </summary>
        private struct WINHTTP_CURRENT_USER_IE_PROXY_CONFIG
        {
            public bool fAutoDetect;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string lpszAutoConfigUrl;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string lpszProxy;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string lpszProxyBypass;
        }; // WINHTTP_CURRENT_USER_IE_PROXY_CONFIG

        [DllImport("Winhttp.dll", CharSet = CharSet.Auto)]
        private static extern bool WinHttpGetIEProxyConfigForCurrentUser(
                ref WINHTTP_CURRENT_USER_IE_PROXY_CONFIG pProxyConfig
        );

        private static WebProxy Proxy = null;
        private static readonly ILog LOG = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Proxy is set only as a side effect of isBehindProxy, so that call must come first for
        /// the returned value to reflect the current settings.
        /// </summary>
        public static WebProxy GetProxySettings()
        {
            // We check isBehindProxy to update WebProxy - dont' remove this
            isBehindProxy();
            return Proxy;
        }


        /// <summary>
        /// Method to get proxy settings based on Auto config. Tries both registry and winhttp dll.
        /// It first tries registry, if not found or err, then tries winhttp.
        /// </summary>
        /// <returns></returns>
		public static bool isBehindProxy()
		{
            // Cleared first so that a value from an earlier call cannot carry over; the end of the
            // method replaces any null left here.
            Proxy = null;

            // getDefaultBrowser returns an empty string when it fails, which fails the test below
            // and leaves the empty default proxy.
            string defaultBrowser = getDefaultBrowser().ToLower();

            if (defaultBrowser.EndsWith("iexplore.exe"))
            {
                //Get the IE Proxy Settings from Registry
                try
                {
                    // Create the query
                    ManagementObjectSearcher managementObjectSearcher =
                       new ManagementObjectSearcher(@"root\CIMV2\Applications\MicrosoftIE",
                       "SELECT * FROM MicrosoftIE_LanSettings");

                    // The first settings object that reaches a return decides the result; objects
                    // with the proxy disabled and an empty auto-config URL are passed over.
                    foreach (ManagementObject managementObject in managementObjectSearcher.Get())
                    {
                        String proxyEnable = (string)managementObject["Proxy"];
                        String autoConfig = (string)managementObject["AutoConfigURL"];

                        // Any exception inside this block, such as one from a missing property,
                        // leads to the WinHTTP fallback below rather than out of the method.
                        if (proxyEnable.ToLower().Equals("enabled"))
                        {
                            string proxyAddress = GetProxyAddress(managementObject["ProxyServer"].ToString());
                            string proxyOverride = (string)managementObject["ProxyOverride"];
                            string[] overrideList = proxyOverride.Split(';');

                            if (proxyAddress != null && proxyAddress != string.Empty)
                            {
                                LOG.Info("PROXY address: " + proxyAddress);
                                LOG.Info("Override list: " + proxyOverride);
                                // The true argument bypasses the proxy for local addresses, and
                                // the ProxyOverride entries, split on ';', form the bypass list.
                                Proxy = new WebProxy(proxyAddress, true, overrideList);
                                return true;
                            }
                            else
                            {
                                Proxy = new WebProxy();
                                return false;
                            }
                        }
                        else if (autoConfig != String.Empty)
                        {
                            // An auto-configuration URL is reported as being behind a proxy, but
                            // the WebProxy carries no address of its own.
                            Proxy = new WebProxy();
                            return true;
                        }
                    }
                }
                catch (Exception except)
                {
                    // Registry did not contain proxy settings. Try winhttp instead
                    try
                    {
                        WINHTTP_CURRENT_USER_IE_PROXY_CONFIG iEProxyConfig = new WINHTTP_CURRENT_USER_IE_PROXY_CONFIG();
                        // The boolean result is not checked; if the call fills nothing, every
                        // string stays null and the checks below fall through to the default.
                        WinHttpGetIEProxyConfigForCurrentUser(ref iEProxyConfig);
                        Proxy = null;

                        bool autoDetect = iEProxyConfig.fAutoDetect;
                        string autoConfigUrl = iEProxyConfig.lpszAutoConfigUrl;
                        string proxyServers = iEProxyConfig.lpszProxy;
                        string bypassList = iEProxyConfig.lpszProxyBypass;
                        string[] overrideList = null;
                        if (bypassList != null)
                        {
                            overrideList = bypassList.Split(';');
                        }

                        if (proxyServers != null && proxyServers.Trim() != string.Empty)
                        {
                            LOG.Info("PROXY address: " + proxyServers);
                            LOG.Info("Override list: " + bypassList);
                            Proxy = new WebProxy(proxyServers, true, overrideList);
                            return true;
                        }
                        else if (autoDetect && autoConfigUrl != String.Empty)
                        {
                            // Auto-detection counts as a proxy only together with an auto-config
                            // URL, and again the WebProxy has no address.
                            Proxy = new WebProxy();
                            return true;
                        }
                    }
                    catch (Exception)
                    {
                        LOG.Error("Exception in Getting IE Proxy Settings", except);
                    }
                }
            }
            // Reached when the default browser does not match, when no settings object matched, or
            // when both lookups failed.
            if (Proxy == null)
            {
                Proxy = new WebProxy();
            }
            return false;
        }


        /// <summary>
        /// Reduces a ProxyServer value to one address. For example, "http= host :
        /// 8080;https=other:443" picks the first entry with the http= prefix, strips that prefix,
        /// and then trims around the last colon to give "host:8080". A single entry is used whole,
        /// with http= removed if present; several entries with no http= entry give an empty string.
        /// </summary>
        private static string GetProxyAddress(String proxyDetails)
        {
            string proxyAddress = string.Empty;
            String[] proxyEntries = proxyDetails.Split(';');
            if (proxyEntries == null || proxyEntries.Length < 1)
            {
                return proxyAddress;
            }
            if (proxyEntries.Length == 1)
            {
                if (proxyEntries[0] != null)
                {
                    if (proxyEntries[0].ToLower().StartsWith("http="))
                    {
                        proxyEntries[0] = proxyEntries[0].Length > 5 ? proxyEntries[0].Substring(5) : string.Empty;
                    }
                    proxyAddress = proxyEntries[0];
                }
            }
            else
            {
                for (int entry = 0; entry < proxyEntries.Length; entry++)
                {
                    if (proxyEntries[entry] != null && proxyEntries[entry].ToLower().StartsWith("http="))
                    {
                        proxyAddress = proxyEntries[entry].Length > 5 ? proxyEntries[entry].Substring(5) : string.Empty;
                        break;
                    }
                }
            }

            // Turns a colon followed by two backslashes into "://".
            proxyAddress = proxyAddress.Replace(":\\\\", "://");

            /*
             * Trim whitespace around the host and the port parts of the address
             */
            int curPos = proxyAddress.LastIndexOf(':');
            if (curPos >= 0)
            {
                String port = proxyAddress.Substring(curPos + 1);
                String ip = proxyAddress.Substring(0, curPos);
                proxyAddress = ip.Trim() + ":" + port.Trim();
            }
            return proxyAddress;
        }

        /// <summary>
        /// Get the default browser configured for HTTP.
        /// return the name of the program file (exe)
        /// </summary>
        /// <returns></returns>
		public static string getDefaultBrowser()
		{
			string execPath = string.Empty;
			RegistryKey regkey = null;

			try
			{
				//Get the code to associate with HTTP protocol
				string regKeyPath = "HTTP\\shell";
				regkey = Registry.ClassesRoot.OpenSubKey(regKeyPath, false);
				// The default value of HTTP\shell names the verb to use; when it is missing or
				// empty, the open verb is assumed.
				string keyvalue = (string)regkey.GetValue(null);

				//Get Key to open as registry--> Default browser
				//(from "hkey_classes_root\http\shell" default key's value)
				if (keyvalue == null || keyvalue == string.Empty)
				{
					regKeyPath = regKeyPath + "\\open\\command";
				}
				else
				{

					regKeyPath = regKeyPath + "\\" + keyvalue + "\\command";
				}

				// Closed here because regkey is reused for the second key, which the finally block
				// closes.
				regkey.Close();

				//Lets open the registry key to read its value for absolute path
				regkey = Registry.ClassesRoot.OpenSubKey(regKeyPath, false);
				// Quotes are removed and the text is cut just after the first ".exe", dropping any
				// arguments, so a command of "C:\Apps\Web.exe" %1 becomes c:\apps\web.exe. A
				// command without .exe is returned whole, in lower case.
				execPath = regkey.GetValue(null).ToString().ToLower().Replace("\"", string.Empty);
				if (execPath.IndexOf(".exe") != -1)
				{
					execPath = execPath.Substring(0, execPath.IndexOf(".exe") + 4);
				}
			}
			catch (Exception ex)
			{
				// Any failure, including a missing key that leaves regkey null, yields an empty
				// string instead of an exception.
				execPath = string.Empty;
				LOG.Error("Exception in finding Default Browser", ex);
			}
			finally
			{
				if (regkey != null)
				{
					regkey.Close();
				}
			}
			return execPath;
		}
    }
}
