/*
 * Calls the SylaRio.Melsatia2GoService web-service client and decides how a failed call's
 * WebException reaches the caller. The exception is replaced by a ProxyException only when a proxy
 * host is configured and a proxy check reports failure. Each wrapper method calls the base client
 * inside a try and passes any WebException to do_handle_exception, which never returns normally.
 * doRegisterUser also reads an install id from the current user's registry before it registers.
 * Each result starts at a default only so that the compiler sees it assigned; a WebException never
 * lets that default be returned.
 */
using System;

using Melsatia.Exceptions;
using Utilities;
using Globalization;
using System.Reflection;

namespace Melsatia.Service
{
    /// <summary>
    /// Each member calls the same-named service call on the base and routes only WebException
    /// through do_handle_exception. Other exceptions reach the caller unchanged. The members are
    /// declared without override, so they hide the base ones. Calls made through a
    /// SylaRio.Melsatia2GoService reference skip this handling.
    /// </summary>
    public class Melsatia2GoServiceWrapper : SylaRio.Melsatia2GoService
    {
        /// <summary>
        /// Always ends by throwing. A ProxyHost setting that is blank after trimming means no
        /// proxy, so the WebException is rethrown. With a proxy host set, a ProxyException replaces
        /// it only when SylaRio.DetectProxy.ProxyFailed returns true.
        /// </summary>
        private void do_handle_exception(System.Net.WebException objWebException)
        {
            // check whether we are configured to have a proxy.
            if (Melsatia.XMLStore.MetaDataStore.Instance.GetMelsatiaAppSettings().ProxyHost.Trim() == "")
            {
                throw objWebException;
            }
            else
            {
                // if so then check for proxy failed
                if (SylaRio.DetectProxy.ProxyFailed())
                {
                    throw new ProxyException("Please check your proxy settings and try again.");
                }
                else
                {
                    throw objWebException;
                }
            }
        }

        /// <summary>
        /// One logger is shared by all instances and named after this class, through the declaring
        /// type of the static initializer.
        /// </summary>
        private static readonly log4net.ILog log = 
                log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public bool doRegisterUser(string username, string password,
                                 string email, string location, string language, string zipcode)
        {
            bool result = false;
            try
            {
                // The install id comes from HKCU Software\MelsatiaInstall, value BuildTracker, and
                // is passed to doRegisterUser2; registration is not attempted without it.
                int installId = 0;
                try
                {
                    Microsoft.Win32.RegistryKey regkey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("Software\\MelsatiaInstall");
                    // A missing key leaves regkey null, and a missing or non-integer value fails
                    // the unboxing cast. Either exception lands in the catch below, which logs it
                    // and returns false instead of throwing.
                    installId = (int) regkey.GetValue("BuildTracker");
                    regkey.Close();

                }
                catch (Exception e)
                {
                    log.Error("Tracker ID Missing. Aborting Registration.", e);
                    return false;
                }
                // Only a WebException from this call reaches the outer handler, since a registry
                // failure has already returned false.
                result = doRegisterUser2(username, password,
                                 email, location, language, zipcode, installId);
            }
            catch (System.Net.WebException webex)
            {
                // do_handle_exception throws, so the return below runs only after doRegisterUser2
                // has completed.
                this.do_handle_exception(webex);
            }
            return result;
        }

        public string doGetRandomString(string username)
        {
            string result = "";
            try
            {
                // Worked case of the shared pattern: if this throws a WebException while ProxyHost
                // is "proxy" and ProxyFailed returns true, the caller gets a ProxyException rather
                // than the empty string.
                result = base.doGetRandomString(username);
            }
            catch (System.Net.WebException webex)
            {
                do_handle_exception(webex);
            }
            return result;
        }

        public string doGetSessionCookie(string username, string encString)
        {
            string result  = "";
            try
            {
                result = base.doGetSessionCookie(username, encString);
            }
            catch (System.Net.WebException webex)
            {
                do_handle_exception(webex);
            }
            return result;
        }

        public string doGetChannels(string cookie, string oldVersion)
        {
            string result = "";
            try
            {
                result = base.doGetChannels(cookie, oldVersion);
            }
            catch (System.Net.WebException webex)
            {
                do_handle_exception(webex);
            }
            return result;
        }

        public SylaRio.UpdateInfo  doGetUpdate(string cookie, SylaRio.UpdateRequestItem[] uris)
        {
            SylaRio.UpdateInfo  result = null;
            try
            {
                result = base.doGetUpdate(cookie, uris);
            }
            catch (System.Net.WebException webex)
            {
                do_handle_exception(webex);
            }
            return result;
        }

        public void doGetLatestClientVersion(int p, out string strServerVersion, 
                                                          out bool critical, 
                                                          out string message, 
                                                          out string url, 
                                                          out string exe)
        {
            // Out parameters must be definitely assigned on every path the compiler sees,
            // including the catch that it cannot tell always throws, so each gets a default first.
            strServerVersion = "";
            critical = false;
            message = "";
            url = "";
            exe = "";
            try
            {
                base.doGetLatestClientVersion(p, out   strServerVersion, 
                                                out   critical, 
                                                out   message, 
                                                out  url, 
                                                out   exe);
            }
            catch (System.Net.WebException webex)
            {
                // If the base call throws partway, the out values hold whatever was assigned
                // before the failure, but the caller receives an exception either way.
                do_handle_exception(webex);
            }
        }
        
        public string doUAMUpdate(string authcookie, SylaRio.QueryLogItem[] querylog, 
                                    SylaRio.AccessLogItem[] accesslog)
        {
            string result = "";
            try
            {
                result = base.doUAMUpdate(authcookie, querylog, accesslog);
            }
            catch (System.Net.WebException webex)
            {
                do_handle_exception(webex);
            }
            return result;
        }

        public string doUAMUpdate2(string authcookie, string logstring)
        {
            string result = "";
            try
            {
                result = base.doUAMUpdate2(authcookie, logstring);
            }
            catch (System.Net.WebException webex)
            {
                do_handle_exception(webex);
            }
            return result;

        }

        public SylaRio.DeleteDocList[] doGetDeleteList(string packagelist)
        {
            SylaRio.DeleteDocList[] result = null;
            try
            {
                result = base.doGetDeleteList(packagelist);
            }
            catch (System.Net.WebException webex)
            {
                do_handle_exception(webex);
            }
            return result;
        }

        public string doNotifyDownloadStarted(string authcookie, string id, string extra_params)
        {
            // These two start at null rather than the empty string used by the members above; only
            // a successful base call replaces the value.
            string result = null;
            try
            {
                result = base.doNotifyDownloadStarted(authcookie, id, extra_params);
            }
            catch (System.Net.WebException webex)
            {
                do_handle_exception(webex);
            }
            return result;
        }

        public string doNotifyDownloadFinished(string cookie, string id, string extra_params, bool success, string errmsg, 
                           string download_info,  long time_taken, long bytes_downloaded)
        {
            string result = null;
            try
            {
                // time_taken and bytes_downloaded are forwarded unchanged, with no unit conversion
                // or range check here.
                result = base.doNotifyDownloadFinished(cookie, id, extra_params, success, errmsg,
                                    download_info, time_taken, bytes_downloaded);
            }
            catch (System.Net.WebException webex)
            {
                do_handle_exception(webex);
            }
            return result;
        }

        public SylaRio.ServerMsg[] doGetServerMsg(string authcookie, string versionId, long lastMsgId)
        {
            SylaRio.ServerMsg[] result = null;
            try
            {
                // lastMsgId is forwarded as given, and the returned messages are passed back
                // without filtering.
                result = base.doGetServerMsg(authcookie, versionId, lastMsgId);
            }
            catch (System.Net.WebException webex)
            {
                do_handle_exception(webex);
            }
            return result;
        }
    }
}
