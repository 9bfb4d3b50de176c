/*
 * Handles two request types. "/home" turns off the welcome and new-feature popups, makes sure the
 * "showtour" and "eulasigned" disk values exist, then redirects to the tour, the EULA page or the
 * search page. "/demo" renders demo.html through the template page handler. Process stores the
 * lowered request type that SendResponse switches on, and Clear resets it. Any other type makes
 * SendResponse return false.
 */
using System;
using Melsatia.Globalization;   // for AppConfiguration & related
using Melsatia.NVTemplate;      // for NVTemplate rendering    
using Melsatia.Utilities;       // for various helpers
using log4net;


namespace Melsatia.WebServer.Requests.Handler
{
    public class HomePageRH : IRequestHandler
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(HomePageRH));

        private const string DEVICE_HOMEPAGE_TEMPLATE = "homepage_mobile.html";
        private QueryString _qs;
        private string _requestType;
        private readonly string MELSATIA_TOKEN = Utils.MELSATIA_TOKEN;

        private Melsatia.Globalization.Resource rm = Melsatia.Globalization.Resource.Instance.GetResource();
        private const string HOME = "/home";
        private const string DEMO = "/demo";
        private const string MAINPAGE = "/searchhome";

        #region IRequestHandler Members

        /// <summary>
        /// Drops the state stored by Process.
        /// </summary>
        public void Clear()
        {
            _qs = null;
            _requestType = null;
        }

        /// <summary>
        /// Only records the query and lowercased type, so "/Home" still matches HOME; always
        /// returns true.
        /// </summary>
        public bool Process(QueryString qs, HttpHeaders hh, string url, string path, string requestType)
        {
            _qs = qs;
            _requestType = requestType.ToLower();
            return true;
        }

        public bool SendResponse(Connection conn)
        {
            INVTemplate nvt = null;
            INVContextState nvCtx = null;
            Settings.MelsatiaAppSettingArgs args;
           
            switch (_requestType)
            {
                case HOME:
                    // The settings are loaded only in this case; the other cases return from the
                    // switch, so the code after it runs only for "/home".
                    args = XMLStore.MetaDataStore.Instance.GetMelsatiaAppSettings();
                    try
                    {
                        // A failed write is ignored so the redirect below still happens.
                        DiskConfigurationManager.Instance.SetCUValue("ShowWelcomePage", "0");
                    }
                    catch
                    {
                    }
                    
                    break;
                
                case DEMO:
                    nvt = new NVTemplateImpl("demo.html");
                    nvCtx = NVTemplateMessagesContext.Instance;
                    nvCtx.Context.Put("CurrentHeaderMenu", rm.GetString("NVMenu_Home", Resource.Instance.CurrentCulture));
                    nvCtx.Context.Put("ShowBreadCrumb", false);

                    // Returns the template handler's result directly and skips the settings
                    // updates below.
                    bool result = new NVPageRH().SendMergedResponse(nvt, nvCtx, conn);
                    return result;

                default:
                    return false;
            }

            try
            {
                DiskConfigurationManager.Instance.SetCUValue("ShowNewFeatures", "0");
            }
            catch
            {
            }
            // Both popups are switched off in the stored settings, not just for this response.
            args.ShowWelcomePopup = false;
            args.ShowNewFeaturePopup = false;
            XMLStore.MetaDataStore.Instance.SetMelsatiaAppSettings(args);
            
            int showTourValue = 0;
            string eulaSigned = string.Empty;
            try
            {
                // A missing or non-numeric value lands in the catch, which stores "1" and enables
                // the tour.
                showTourValue = int.Parse(DiskConfigurationManager.Instance.getCUValue("showtour"));
            }
            catch (Exception)
            {
                DiskConfigurationManager.Instance.SetCUValue("showtour", "1");
                showTourValue = 1;
            }

            try
            {
                eulaSigned = DiskConfigurationManager.Instance.getCUValue("eulasigned");
                // An empty or null value is treated as missing and thrown so the catch stores "0".
                if (eulaSigned == string.Empty || eulaSigned == null)
                    throw new Exception("Value does not exist");
            }
            catch (Exception)
            {
                DiskConfigurationManager.Instance.SetCUValue("eulasigned", "0");
            }

            // The tour is checked first. With showtour 1 and no signed EULA the user goes to
            // /tour. With any other showtour value, an unsigned EULA goes to /eula, and a signed
            // one goes to /searchhome. Every branch returns true.
            if (showTourValue == 1 && !Utils.IsEulaSigned())
            {
                conn.WriteRedirect(MELSATIA_TOKEN + "/tour");
                return true;
            }
            else
            {
                if (!Utils.IsEulaSigned())
                {
                    conn.WriteRedirect(MELSATIA_TOKEN + "/eula");
                    return true;
                }
                else
                {
                    conn.WriteRedirect(MELSATIA_TOKEN + MAINPAGE);

                    return true;
                }
            }
        }

        #endregion
    }
}
