/*
 * Applies install-time configuration by reading an optional proxy file from the user's
 * application-data folder, copying the proxy host, port, bypass list and credentials it contains
 * into the stored application settings, handing the resulting proxy to the service client, and
 * deleting the file. A new install then also runs the pack installer, and its outcome is combined
 * with the proxy outcome, while an upgrade applies only the proxy step. The file is parsed into a
 * dictionary held in a field, which the setting lookups read, so parsing must succeed before any
 * lookup runs. A separate static helper stores a language culture when resources for it exist.
 */
#region using
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.IO;
using Melsatia.Settings;
using Melsatia.XMLStore;
using Melsatia.Utilities;
using Melsatia.Update;
#endregion

namespace SylaRio
{
    public class MelsatiaConfiguration
    {

        #region Declaration
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Key/value pairs parsed from the proxy file; assigned in AddProxyInfo before
        /// GetProxySetting reads it.
        /// </summary>
        Dictionary<string, string> proxyvars;
        /// <summary>
        /// Result of the most recent public configuration call; each install method overwrites it.
        /// </summary>
        private bool status = false;

        #endregion

        #region PublicMethods
        public bool NewInstallConfiguration()
        {
            status = this.AddProxyInfo();        
            PackInstaller pinst = new PackInstaller();
            // The installer runs even if the proxy step failed; &= leaves true only when both
            // steps succeed.
            status &= pinst.Install();
            if (!status)
            {
                log.Error("Failed New Install configuration");
            }
            return status;
        }

        public bool UpgradeInstallConfiguration()
        {
            status = this.AddProxyInfo();                    
            if (!status)
            {
                log.Error("Failed Updrade Install configuration");
            }
            return status;
        }

        /// <summary>
        /// Method to add Proxy Information.
        /// This method activates a use specific Proxy when needed.
        /// Reads the user proxy settings from the proxy file and stores them in the application settings.
        /// </summary>
        public bool AddProxyInfo()
        {
            string strConfigPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
            strConfigPath = System.IO.Path.Combine(strConfigPath, "proxyinfo.proxy");
            try
            {
                if (File.Exists(strConfigPath))
                {
                    proxyvars = this.GetProxyDetails(strConfigPath);
                    if (proxyvars == null)
                    {
                        return false;
                    }
                }
                else
                {
                    // A missing proxy file means there is nothing to apply, which counts as
                    // success.
                    return true;
                }

                // Only settings whose keys appear in the file are changed on this object before it
                // is written back.
                MelsatiaAppSettingArgs melsatiasettings = MetaDataStore.Instance.GetMelsatiaAppSettings();

                string strValue = this.GetProxySetting("ProxyServer");
                string host;
                if (this.ToSetProxySetting(strValue))
                {
                    // For "proxyhost:8080", LastIndexOf finds the last ':' so host becomes
                    // "proxyhost". A value with no ':' gives -1, Substring throws, and the catch
                    // returns false.
                    host = strValue.Substring(0, strValue.LastIndexOf(':'));
                    if (host != string.Empty)
                    {
                        melsatiasettings.ProxyHost = host;
                    }

                    // Skips the host and its colon, leaving "8080"; a non-numeric port makes
                    // int.Parse throw, which the catch turns into false.
                    host = strValue.Substring(host.Length + 1);
                    if (host != string.Empty)
                    {
                        melsatiasettings.ProxyPort = int.Parse(host);
                    }
                }

                strValue = this.GetProxySetting("ByPass");
                if (this.ToSetProxySetting(strValue))
                {
                    melsatiasettings.NoProxyList = strValue;
                }

                strValue = this.GetProxySetting("UserName");
                if (this.ToSetProxySetting(strValue))
                {
                    melsatiasettings.ProxyUserName = strValue;
                }

                strValue = this.GetProxySetting("Password");
                if (this.ToSetProxySetting(strValue))
                {
                    melsatiasettings.ProxyPassword = strValue;
                }

                MetaDataStore.Instance.SetMelsatiaAppSettings(melsatiasettings);
                ServiceManager.W2G.Proxy = MelsatiaAppSettings.Instance.Proxy;

                // The file is removed only after every setting is applied; any earlier exception
                // leaves it in place.
                File.Delete(strConfigPath);
            }
            catch (Exception excp)
            {
                log.Error("Could not set Set proxy :", excp);
                return false;
            }
            return true;
        }

        private Dictionary<string, string> GetProxyDetails(string filename)
        {
            string fileContent = string.Empty;
            Dictionary<string, string> CVSettings = new Dictionary<string, string>();
            try
            {
                StreamReader sr = new StreamReader(filename);
                fileContent = sr.ReadToEnd();
                sr.Close();
            }
            catch (Exception)
            {
                return null;
            }

            // Entries are separated by the literal "|@|", and the pipes are escaped because |
            // means alternation in a regex; "A=1|@|B=2" splits into "A=1" and "B=2".
            Regex r = new Regex(@"\|@\|");
            string[] keyvalue = r.Split(fileContent);
            foreach (string s in keyvalue)
            {
                // Empty pieces, such as the one produced by a trailing delimiter, are skipped.
                if (s == "|@|" || s == string.Empty || s == null)
                    continue;
                string[] settings = { };
                if (s.IndexOf("=") != -1)
                {
                    try
                    {
                        settings = s.Split('=');
                        // "A=b=c" splits into three parts, and the throw sends it to the catch, so
                        // any entry with a second '=' makes the whole file yield null.
                        if (settings.Length > 2) //value populated with "="
                        {
                            throw new IndexOutOfRangeException();
                        }
                    }
                    catch (IndexOutOfRangeException)
                    {
                        return null;
                    }
                }
                else
                {
                    // An entry without '=' also rejects the whole file.
                    return null;
                }

                // When a key repeats, the first value is kept; "A=" stores an empty value.
                if (!CVSettings.ContainsKey(settings[0]))
                {
                    CVSettings.Add(settings[0], settings[1]);
                }
            }
            return CVSettings;

        }

        /// <summary>
        /// Retrieves the Proxy Setting.
        /// </summary>
        private string GetProxySetting(string name)
        {
            // if the specified key name exists
            if (proxyvars.ContainsKey(name))
            {
                return proxyvars[name];
            }

            // "NOKEY" is the sentinel that ToSetProxySetting checks for, so a key whose value is
            // literally "NOKEY" is treated as absent.
            return "NOKEY";
        }

        private bool ToSetProxySetting(string value)
        {
            // Only the exact sentinel is rejected, so empty values are still applied.
            if (!value.Equals("NOKEY"))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Sets the language based on the languagesetting argument
        /// </summary>
        /// <param name="languageSetting"></param>
        public static void SetLanguage(string languageSetting)
        {
            // When resources are unavailable, nothing is stored and only an error is logged.
            if (LanguageInformation.isLanguageResourcesAvailable(languageSetting))
            {
                // Reads the current settings, changes only the culture, and writes the same object
                // back.
                MelsatiaAppSettingArgs melsatiasettings = MetaDataStore.Instance.GetMelsatiaAppSettings();
                melsatiasettings.LanguageCultureInfo = languageSetting;
                MetaDataStore.Instance.SetMelsatiaAppSettings(melsatiasettings);
                if (!MetaDataStore.Instance.SetMelsatiaAppSettings(melsatiasettings))
                {
                    log.Error("Failed to set the language " + languageSetting + " in db.xml");
                }
            }
            else
            {
                log.Error("Could not find specified language :" + languageSetting);
            }
        }       
        
        #endregion
    }
}
