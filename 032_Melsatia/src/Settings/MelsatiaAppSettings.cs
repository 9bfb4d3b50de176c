using System;
using System.Diagnostics;
using System.Collections;
using Melsatia.Utilities;
using Melsatia.XMLStore;
using System.Net;
using System.IO;


using log4net;

namespace Melsatia.Settings
{
	/// <summary>
	/// Process-wide, lock-guarded view of the app settings loaded from MetaDataStore, with a lazily
	/// built proxy.
	/// </summary>
	public class MelsatiaAppSettings
	{

        private static readonly ILog LOG = 
            LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

		public static readonly MelsatiaAppSettings Instance = new MelsatiaAppSettings();
		
		public static readonly string DEFUALT_LANGUAGE = "en";
		public static readonly string DEFUALT_LANGUAGE_CULTUREINFO = "en-GB";
		public static readonly string DEFUALT_ENCODING = "windows-1252";

		private MelsatiaAppSettingArgs data;
		private static object objLock;

        private System.Net.WebProxy proxy;


        protected MelsatiaAppSettings()
		{
			data = MetaDataStore.Instance.GetMelsatiaAppSettings();
			// The lock object is static but assigned in the instance constructor, which runs once
			// for the single Instance.
			objLock = new object();
            proxy = null;
		}


        /// <summary>
        /// Set whether to launch melsatia
        /// </summary>
		public bool LaunchMelsatia
		{
			get
			{
				lock(objLock)
				{
					return data.LaunchMelsatia;
				}
			}
		}

	    /// <summary>
	    /// Automatic update the content subscriptions 
	    /// </summary>
		public bool AutoUpdates
		{
			get
			{
				lock(objLock)
				{
					return data.AutoUpdates;
				}
			}
		}

        /// <summary>
        /// Make melsatia to auto start when machine is restarted.
        /// </summary>
		public bool StartMelsatia
		{
			get
			{
				lock(objLock)
				{
					return data.StartMelsatia;
				}
			}
		}

        /// <summary>
        /// Update frequency for automatic updates
        /// </summary>
		public int UpdateGranularity
		{
			get
			{
				lock(objLock)
				{
					return data.UpdateGranularity;
				}
			}
		}

        /// <summary>
        /// Automatic updates for the my sites
        /// </summary>
		public bool MySitesAutoUpdates
		{
			get
			{
				lock(objLock)
				{
					return data.MySitesAutoUpdates;
				}
			}
		}

        /// <summary>
        /// Update frequency for the my sites automatic updates
        /// </summary>
		public int MySitesUpdateGranularity
		{
			get
			{
				lock(objLock)
				{
					return data.MySitesUpdateGranularity;
				}
			}
		}

		
        /// <summary>
        /// Folder where the content is stored.
        /// </summary>
		public string DataPath
		{
			get
			{
				lock(objLock)
				{
					return data.DataPath;
				}
			}
		}
		
		/// <summary>
        /// Gets the selected language
        /// </summary>
		public string Language
		{
			get
			{
				lock(objLock)
				{
					return data.Language;
				}
			}
		}

        /// <summary>
        /// Gets the selected language info used in Browser
        /// </summary>
		public string LanguageCultureInfo
		{
			get
			{
				lock(objLock)
				{
					return data.LanguageCultureInfo;
				}
			}
		}

        /// <summary>
        /// Gets the default encoding for selected language.
        /// </summary>
		public string LanguageDefualtEncoding
		{
			get
			{
				lock(objLock)
				{
					return data.LanguageDefualtEncoding;
				}
			}
		}

        /// <summary>
        /// Get the absolute dataPath(fully qualified path for laptop users)
        /// </summary>
		public string AbsDataPath
		{
			get
			{							
				// Only for laptop locations is the configured data path taken as relative to the
				// system data path.
				if(MelsatiaLocation.Instance.LocationForMelsatia == Location.LaptopLocalMachine || MelsatiaLocation.Instance.LocationForMelsatia == Location.LaptopMyDeviceNetwork)
					return Path.Combine(Melsatia.Utilities.DataPath.Instance.GetDataPath(), DataPath);
				else
					return DataPath;
			}
		}

		/// <summary>
		/// Obtains the location of the HTM Page that allows a user to view where content is stored
		/// </summary>
		public string ShowContentLocationPage
		{
			get
			{
				//No page is offered to laptop users
				if(MelsatiaLocation.Instance.LocationForMelsatia == Location.LaptopLocalMachine || MelsatiaLocation.Instance.LocationForMelsatia == Location.LaptopMyDeviceNetwork)
				{
					return string.Empty;
				}
				else
				{
					return "http://" + Melsatia.Utilities.Utils.GetLocalhost() + ":" + MelsatiaSettings.Instance.Port + "/melsatia/e29f1fe6/preferences#PrefIndex_3";
				}
			}
		}

		public bool ShowStatusWindowOnManualAction
		{
			get
			{
				lock(objLock)
				{
					return data.ShowStatusWindowOnManualAction;
				}
			}
		}

		public bool ShowMelsatiaContentBrowseFolder
		{
			get
			{
				lock(objLock)
				{
					return data.ShowMelsatiaContentBrowseFolder;
				}
			}
		}

		public bool ShowMelsatiaAlert
		{
			get
			{
				lock(objLock)
				{
					return data.ShowMelsatiaAlert;
				}
			}
		}

        public System.Net.WebProxy Proxy
        {
            get
            {
                lock (objLock)
                {
  
                    //If proxy is null, aka not set, lets make sure and set it
                    if(proxy == null)
                    {
                        try
                        {
                            // With no proxy host, nothing is built and the getter returns an empty
                            // WebProxy.
                            if (data.ProxyHost == null || data.ProxyHost.Equals(string.Empty))
                            {
                                LOG.Debug("[Proxy] No Proxy");
                            }
                            else
                            {
                                // Create the proxy credentials.
                                // Include the handling for Windows domain accounts
                                System.Net.NetworkCredential credentials;
                                int domainSeparator = data.ProxyUserName == null ? -1 : data.ProxyUserName.IndexOf("\\");
                                if (domainSeparator > 0)
                                {
                                    credentials = new System.Net.NetworkCredential(data.ProxyUserName.Substring(domainSeparator + 1), data.ProxyPassword, data.ProxyUserName.Substring(0, domainSeparator));
                                }
                                else
                                {
                                    credentials = new System.Net.NetworkCredential(data.ProxyUserName, data.ProxyPassword);
                                }

                                // Create a processed list of sites bypasing the proxy server
                                ArrayList bypassListConstructor;
                                if (data.NoProxyList == "" || data.NoProxyList == String.Empty || data.NoProxyList == null)
                                {
                                    bypassListConstructor = new ArrayList();
                                }
                                else
                                {
                                    // Entries may be split by commas or semicolons; entries are
                                    // trimmed, then empty ones dropped, so "a.com; ;b.com" gives
                                    // "a.com" and "b.com".
                                    bypassListConstructor = new ArrayList(data.NoProxyList.Split(new char[] { ',', ';' }));
                                    int intI;
                                    for (int i = 0; i < bypassListConstructor.Count; i++)
                                    {
                                        bypassListConstructor[i] = ((string)bypassListConstructor[i]).Trim();
                                    }
                                    while ((intI = bypassListConstructor.IndexOf("")) != -1)
                                    {
                                        bypassListConstructor.RemoveAt(intI);
                                    }
                                }

                                // Loopback addresses always bypass the proxy.
                                bypassListConstructor.Add("127.0.0.1");
                                bypassListConstructor.Add("localhost");

                                string fullProxyString;
                                // A port that is not positive, such as the default -1, leaves
                                // the host alone.
                                if (data.ProxyPort > 0)
                                {
                                    fullProxyString = data.ProxyHost + ":" + data.ProxyPort;
                                }
                                else
                                {
                                    fullProxyString = data.ProxyHost;
                                }

                                try
                                {
                                    // Create the web proxy.
                                    this.proxy = new System.Net.WebProxy(new Uri(fullProxyString), false);

                                    // Set the user credential.
                                    this.proxy.Credentials = credentials;

                                    // Set the site's bypassing the proxy server.
                                    this.proxy.BypassList = bypassListConstructor.ToArray(typeof(string)) as string[];

                                    LOG.Debug("[Proxy] Created: " + fullProxyString);
                                }
                                catch (Exception)
                                {
                                    //For some reason we failed to set it this way, lets try with host and port
                                    proxy = data.ProxyPort > 0 ? new System.Net.WebProxy(data.ProxyHost, data.ProxyPort) : new System.Net.WebProxy(data.ProxyHost);
                                    proxy.Credentials = credentials;
                                    proxy.BypassList = bypassListConstructor.ToArray(typeof(string)) as string[];
                                    LOG.Debug("[Proxy] Created with Host: " + data.ProxyHost + ":" + data.ProxyPort + " Username: " + data.ProxyUserName);
                                }

                            }
                        }
                        catch (Exception ex) 
                        {
                            //Best to just make it null!
                            this.proxy = null;
                            LOG.Error("[Proxy] Creation FAILED! Using no proxy", ex);
                        }
                    }

                    //either we fail, or we were never able to make the proxy ...
                    if (this.proxy == null)
                    {
                        // Callers always get a non-null proxy; an empty one sends requests
                        // directly.
                        proxy = new System.Net.WebProxy();
                    }

                    return proxy;
                }
            }
        }

		public long LastMessageId
		{
			get
			{
				lock(objLock)
				{
					return data.LastMessageId;
				}
			}
			set
			{
				lock(objLock)
				{
					data.LastMessageId = value;
				}
			}
		}

        public P2PStateEnum P2PState
        {
            get
            {
                lock (objLock)
                {
                    return data.P2PState;
                }
            }
            set
            {
                lock (objLock)
                {
                    data.P2PState = value;
                }
            }
        }

		public MelsatiaAppSettingArgs Args
		{
			get
			{
				lock(objLock)
				{
					return data;
				}
			}
		}

		internal void Set(MelsatiaAppSettingArgs newdata)
		{
			lock(objLock)
			{
				// Clearing the cached proxy makes the next Proxy read rebuild it from the new
				// settings.
				data = newdata;
                proxy = null;
			}
		}
	}

    /// <summary>
    /// Melsatia App Settings
    /// </summary>
	public class MelsatiaAppSettingArgs
	{
		public string ProxyHost = string.Empty;
		public int ProxyPort = -1;
		public string NoProxyList;
		public string ProxyUserName;
		public string ProxyPassword;
		public bool LaunchMelsatia = true;
		public bool StartMelsatia;
		public bool ShowPopupForCapturePage = true;
		public bool ShowMelsatiaBrowserButtonHelp = true;
		public bool AutoUpdates = true;
		/// <summary>
		/// Milliseconds: 3 * 3600 * 1000 = 10,800,000, or three hours.
		/// </summary>
		public int UpdateGranularity = 3 * 3600 * 1000;
        public bool ShowMelsatiaAlert = true;
        public bool ShowMelsatiaContentBrowseFolder = true;
		public bool MySitesAutoUpdates;
		public int MySitesUpdateGranularity;
		public bool ShowStatusWindowOnManualAction;
		public string DataPath = System.IO.Path.Combine(Melsatia.Utilities.DataPath.Instance.GetDataPath(), "Melsatia");
		public long LastMessageId;

		public string Language;
		public string LanguageCultureInfo;
		public string LanguageDefualtEncoding;


        public P2PStateEnum P2PState;
        public bool ShowManageContentBalloonPopups = true;
        public bool ShowDeviceConnectBalloonPopup = true;
        public bool ShowNewFeaturePopup = true;
        public bool ShowWelcomePopup = true;
        public bool FirefoxExtension;

        public MelsatiaAppSettingArgs()
		{
		}
        /// <summary>
        /// UpdateGranularity, MySitesUpdateGranularity, LastMessageId and several popup flags are
        /// not compared, so settings differing only in those count as equal; GetHashCode is not
        /// overridden.
        /// </summary>
        public override bool Equals(object obj)
        {
            // If parameter is null return false.
            if (obj == null || !Equals(this.GetType(), obj.GetType()))
            {
                return false;
            }

            MelsatiaAppSettingArgs wasa = (MelsatiaAppSettingArgs)obj;

            // Return true if the fields match:
            return (this.LaunchMelsatia == wasa.LaunchMelsatia) &&
                (this.ProxyHost == wasa.ProxyHost) &&
                (this.NoProxyList == wasa.NoProxyList) &&
                (this.ProxyPassword == wasa.ProxyPassword) &&
                (this.ProxyPort == wasa.ProxyPort) &&
                (this.ProxyUserName == wasa.ProxyUserName) &&
                (this.StartMelsatia == wasa.StartMelsatia) &&
                (this.AutoUpdates == wasa.AutoUpdates) &&
                (this.MySitesAutoUpdates == wasa.MySitesAutoUpdates) &&
                (this.DataPath == wasa.DataPath) &&
                (this.Language == wasa.Language) &&
                (this.LanguageCultureInfo == wasa.LanguageCultureInfo) &&
                (this.LanguageDefualtEncoding == wasa.LanguageDefualtEncoding) &&
                (this.P2PState == wasa.P2PState) &&
                (this.ShowManageContentBalloonPopups == wasa.ShowManageContentBalloonPopups) &&
                (this.ShowDeviceConnectBalloonPopup == wasa.ShowDeviceConnectBalloonPopup) &&
                (this.ShowNewFeaturePopup == wasa.ShowNewFeaturePopup) &&
                (this.ShowWelcomePopup == wasa.ShowWelcomePopup) &&
                (this.FirefoxExtension == wasa.FirefoxExtension);
        }
    } //end class
}// end namespace
