/*
 * Serves the license agreement pages: a tour request redirects to the EULA page, the license
 * request returns license.html, and the EULA request either shows eulaPortable.html or, once
 * accepted, saves the user's choices. Process only records the query string and the lowercased
 * request type, and SendResponse acts on them afterwards. Acceptance, signalled by eulasigned=1 in
 * the query, stores the alert, startup and P2P options in the app settings. It also writes the
 * signed version and showtour to the configuration store, then redirects to /searchhome. Clear
 * resets the recorded state between requests.
 */
using System;
using System.IO;
using Melsatia.Settings;
using Melsatia.Globalization;
using Melsatia.Library;
using log4net;
using Melsatia.XMLStore;
using Melsatia.Utilities;
using Melsatia.Instrumentation;

namespace Melsatia.WebServer.Requests.Handler
{
    /// <summary>
    /// Process the Eula request
    /// </summary>
    public class ErrorPageRH : IRequestHandler
    {
        /// <summary>
        /// class constructor
        /// </summary>
        public ErrorPageRH()
        {
        }
        #region Constants

        /// <summary>
        /// Compared against the lowercased request type, so "/EULA" also matches.
        /// </summary>
        private const string EULA = "/eula";
        private const string TOUR = "/tour";
        private const string LICENSE = "/licensehtml";
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(ErrorPageRH));
        private static readonly string MELSATIA_TOKEN = WebServer.MELSATIA_TOKEN;
        #endregion

        #region IRequestHandler Members

        private Resource rm = Resource.Instance.GetResource();
        private QueryString _qs = null;

        private string _requestType = null;

        /// <summary>
        /// Process the eula request.
        /// </summary>
        public bool Process(QueryString qs, HttpHeaders hh, string url, string path, string requestType)
        {
            _qs = qs;
            // Only stores state; all output happens in SendResponse.
            _requestType = requestType.ToLower();
            return true;
        }

        public bool SendResponse(Connection conn)
        {

            string showalert = string.Empty;
            string startmelsatia = string.Empty;
            string status = string.Empty;
            string eulasigned = string.Empty;
            string PTSSharing = string.Empty;

            switch (_requestType)
            {

                case TOUR:
                    conn.WriteRedirect(MELSATIA_TOKEN + EULA);
                    return true;
                case EULA:
                    try
                    {
                           // The tour flag is reset to "0" on every EULA request, before
                           // acceptance is checked.
                           DiskConfigurationManager.Instance.SetCUValue("showtour", "0");
                           eulasigned = DiskConfigurationManager.Instance.getCUValue("eulasigned");
                           // Only the value "1" counts as acceptance.
                           status = _qs["eulasigned"];
                    }
                    catch (Exception ex)
                    {
                        log.Error("Error getting registry values : " , ex);
                        // Whatever step fails, status ends up other than "1", so the agreement
                        // page is served again.
                        if (eulasigned == string.Empty)
                        {
                            status = "0";
                        }
                    }
                    break;
                case LICENSE:
                    conn.WriteEntireResponseFromFile(Path.Combine(MelsatiaSettings.Instance.WebRoot, "license.html"), false);
                    return true;
                default:
                    // Other request types return true without writing any response.
                    return true;
            }
            if (status == "1")
            {
                showalert = _qs["showalert"];
                startmelsatia = _qs["showmelsatiaatstartup"];
                PTSSharing = _qs["enableP2Psharing"];

                
                try
                {
                    MelsatiaAppSettingArgs appSettingargs = MetaDataStore.Instance.GetMelsatiaAppSettings();
                    if (showalert != null && showalert.Trim() != string.Empty)
                    {
                        // Checkbox values are trimmed, lowercased and tested with Contains. For
                        // example, "ON " becomes "on" and gives true, while a missing or blank
                        // value gives false.
                        if (showalert.ToLower().Trim().Contains("on"))
                        {
                            appSettingargs.ShowMelsatiaAlert = true;
                        }
                        else
                        {
                            appSettingargs.ShowMelsatiaAlert = false;
                        }
                    }
                    else
                    {
                        appSettingargs.ShowMelsatiaAlert = false;
                    }

                    if (startmelsatia != null && startmelsatia.Trim() != string.Empty)
                    {
                        if (startmelsatia.ToLower().Trim().Contains("on"))
                        {
                            appSettingargs.StartMelsatia = true;
                        }
                        else
                        {
                            appSettingargs.StartMelsatia = false;
                        }
                    }
                    else
                    {
                        appSettingargs.StartMelsatia = false;
                    }
                    // P2P sharing becomes ON only for a checked box. Anything else gives
                    // ASK_NEXT_TIME, never a hard off.
                    if ((PTSSharing != null) && (PTSSharing.Trim() != string.Empty))
                    {
                        if (PTSSharing.ToLower().Trim().Contains("on"))
                        {
                            appSettingargs.P2PState = P2PStateEnum.ON;
                        }
                        else
                        {
                            appSettingargs.P2PState = P2PStateEnum.ASK_NEXT_TIME;
                        }
                    }
                    else
                    {
                        appSettingargs.P2PState = P2PStateEnum.ASK_NEXT_TIME;
                    }
                    MetaDataStore.Instance.SetMelsatiaAppSettings(appSettingargs);
                    // Signals that the app settings changed once they have been saved.
                    conn.WebServer.WebStatus.SetWebStatus(WebStatusEnum.WS_UPDATEAPPSETTING, string.Empty);
                }
                catch (Exception ex)
                {
                    log.Error("Error configuration settings : ", ex);
                }

                    // Runs even if saving the settings failed, so acceptance is still recorded and
                    // the redirect still happens.
                    try
                    {
                        // A FIXED location records the installed version as signed, and any other
                        // location records the disc version.
                        if (MelsatiaLocation.Instance.LocationForMelsatia == Location.FIXED)
                        {
                        DiskConfigurationManager.Instance.SetCUValue("eulasigned", Utils.GetInstalledVersion());
                    }
                    else
                    {
                        DiskConfigurationManager.Instance.SetCUValue("eulasigned", Utils.GetDiscVersion());
                    }
            // Set only after acceptance, reversing the "0" written earlier in this request.
            DiskConfigurationManager.Instance.SetCUValue("showtour", "1");
                    }
                    catch (Exception ex)
                    {
                        log.Error("Error Setting Registry Value : " , ex);
                    }
                    conn.WriteRedirect(MELSATIA_TOKEN + "/searchhome");
                    return true;
                }
            else
            {
                // Shown when the agreement has not been accepted in this request.
                conn.WriteEntireResponseFromFile(Path.Combine(MelsatiaSettings.Instance.WebRoot,"eulaPortable.html"), false);
                return true;
            }


        }

        /// <summary>
        /// Drops the request state so the handler can take another request.
        /// </summary>
        public void Clear()
        {
            _qs = null;
            _requestType = null;
        }
        #endregion
    }


}
