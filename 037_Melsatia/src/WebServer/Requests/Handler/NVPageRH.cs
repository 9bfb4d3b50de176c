/*
 * Renders the application's own HTML pages. Process only stores the query string, URL, path and a
 * lower-cased request type. SendResponse then picks a template and context for that type, and
 * SendMergedResponse merges them and writes the page, or an error page if nothing was produced.
 * The search, pack, site, content and preferences pages first make sure the "eulasigned" setting
 * exists, and redirect to the EULA page while it is not signed.
 */
using Melsatia.Globalization;
using Melsatia.NVTemplate;
using SylaRio;
using Melsatia.Utilities;
using Melsatia.Settings;
using Melsatia.XMLStore;
using System;
using System.Text;
using System.Diagnostics;
using System.Windows.Forms;

namespace Melsatia.WebServer.Requests.Handler
{
    public class NVPageRH : IRequestHandler
    {
		/// <summary>
		/// Path prefix used to build the EULA redirect target.
		/// </summary>
		private static readonly string
			MELSATIA_TOKEN = WebServer.MELSATIA_TOKEN;
		// Instantiating a instance of Resource for Culture related message retrieval
		Resource rm = Resource.Instance.GetResource();

		/// <summary>
		/// Request types matched in SendResponse. They are lower case because Process lower-cases
		/// the incoming type, so a constant with capitals could never match.
		/// </summary>
		const string SEARCHHOME = "/searchhome";
		const string SEARCHRESULTS = "/searchresult";
		const string ALLWEBPACKS = "/allwebpacks";
		const string ALLWEBSITES = "/allwebsites";
		const string CONTENT = "/content";
		const string POLICY = "/policy";
		const string SITEOWNERS = "/siteowners";
		const string CREDITS = "/credits";
		const string WELCOME = "/welcome";
		const string PREFERENCES = "/preferences";
		const string TOPICRESULT = "/topicqr";
		const string MOBILE = "/mobile";

        /// <summary>
        /// Request state set by Process and read by SendResponse, so Process must run first on an
        /// instance; Clear resets all four fields to null.
        /// </summary>
        private QueryString _qs;
        private string _requestType;
		private string _url;
        private string _path;

		public NVPageRH()
		{
		}

		public void Clear()
		{
			_qs = null;
			_requestType = null;
			_url = null;
            _path = null;
		}

		/// <summary>
		/// Saves the request for SendResponse and always returns true. requestType must not be null
		/// because it is lower-cased here, and hh is not kept.
		/// </summary>
		public bool Process (QueryString qs, HttpHeaders hh, string url, string path, string requestType)
		{
			_qs = qs;
			_requestType = requestType.ToLower();
            _url = url;
            _path = path;

            return true;
		}

        public bool SendResponse(Connection conn)
        {
            INVTemplate template = null;
            INVContextState context = null;
            string headers = string.Empty;

            // A request type with no case leaves template null, so SendMergedResponse writes the
            // invalid-request page.
            switch (_requestType)
            {
                case SEARCHRESULTS:
                    string temp = string.Empty;
                    // Makes sure a value exists. If the stored value is missing or empty, or
                    // reading it throws, "eulasigned" is written as "0" before the check below.
                    // The same block repeats for each page that needs a signed EULA.
                    try
                    {
                        temp = DiskConfigurationManager.Instance.getCUValue("eulasigned");
                        if (temp == string.Empty || temp == null)
                            throw new Exception("Bad format");
                    }
                    catch (Exception)
                    {
                        DiskConfigurationManager.Instance.SetCUValue("eulasigned", "0");
                    }
 
					// If the EULA is unsigned, redirect and return true without rendering
					// anything.
					if (! Utils.IsEulaSigned()) {
						conn.WriteRedirect(MELSATIA_TOKEN + "/eula");
						return true;
					}

					// Query fields go to the context as they are, so an absent field is passed as
					// null.
					string q = _qs["txtSearch"];
					string sPage = _qs["offset"];
                    string noResultRetry = _qs["nqr"];
					string sSitepackId = _qs["sid"];
					string searcherId = _qs["searcherid"];
					template = new NVTemplateImpl("searchResults.html");
					context = new SearchResultsContext(NVTemplateMessagesContext.Instance,
						_url, q, sPage, noResultRetry, sSitepackId, searcherId);
                    break;

				// TOPICRESULT has no EULA check and takes the whole query string together with the
				// path.
				case TOPICRESULT:
					template = new NVTemplateImpl("topicResults.html");
					context = new TopicResultsContext(NVTemplateMessagesContext.Instance, _qs, _path);
					break;

                case SEARCHHOME:
                    string tempTopicPackEula = string.Empty;
                    try
                    {
                        tempTopicPackEula = DiskConfigurationManager.Instance.getCUValue("eulasigned");
                        if (tempTopicPackEula == string.Empty || tempTopicPackEula == null)
                            throw new Exception("Bad format");
                    }
                    catch (Exception)
                    {
                        DiskConfigurationManager.Instance.SetCUValue("eulasigned", "0");
                    }

					if (! Utils.IsEulaSigned()) {
						conn.WriteRedirect(MELSATIA_TOKEN + "/eula");
						return true;
					}

					// The ALLWEBPACKS and ALLWEBSITES cases below read the same field names for
					// their own lists.
					string psi = _qs["psi"];
					string ptd = _qs["ptd"];
					string pcol = _qs["pcol"];
					string cat = _qs["cat"];
					string psrt = _qs["psrt"];
					string ssi = _qs["ssi"];
					string std = _qs["std"];
					string tag = _qs["tag"];
					string ssrt = _qs["ssrt"];
					template = new NVTemplateImpl("searchHome.html");
					context = new SearchHomeContext(NVTemplateMessagesContext.Instance, 
						psi, ptd, pcol, cat, psrt, ssi, std, tag, ssrt);
					// The search home, pack list, site list and content pages are sent with the
					// no-cache header.
					headers = Utils.GetNoCacheHeader();
                    break;

                case ALLWEBPACKS:
                    string temp1 = string.Empty;
                    try
                    {
                        temp1 = DiskConfigurationManager.Instance.getCUValue("eulasigned");
                        if (temp1 == string.Empty || temp1 == null)
                            throw new Exception("Bad format");
                    }
                    catch (Exception)
                    {
                        DiskConfigurationManager.Instance.SetCUValue("eulasigned", "0");
                    }
 
					if (! Utils.IsEulaSigned()) {
						conn.WriteRedirect(MELSATIA_TOKEN + "/eula");
						return true;
					}

					string ospi = _qs["psi"];
					string otd = _qs["ptd"];
					string opcol = _qs["pcol"];
					string ocat = _qs["cat"];
					string opsrt = _qs["psrt"];
					template = new NVTemplateImpl("allWebPacks.html");
					context = new AllWebPacksContext(NVTemplateMessagesContext.Instance, 
						ospi, otd, opcol, ocat, opsrt);
					headers = Utils.GetNoCacheHeader();
                    break;

                case ALLWEBSITES:
                    string temp2 = string.Empty;
                    try
                    { 
                        temp2 = DiskConfigurationManager.Instance.getCUValue("eulasigned");
                        if (temp2 == string.Empty || temp2 == null)
                            throw new Exception("Bad format");
                    }
                    catch (Exception)
                    {
                        DiskConfigurationManager.Instance.SetCUValue("eulasigned", "0");
                    }
 
					if (! Utils.IsEulaSigned()) {
						conn.WriteRedirect(MELSATIA_TOKEN + "/eula");
						return true;
					}

					string osi = _qs["ssi"];
					string std2 = _qs["std"];
					string tag2 = _qs["tag"];
					string ssrt2 = _qs["ssrt"];
					template = new NVTemplateImpl("allWebSites.html");
					context = new AllWebSitesContext(NVTemplateMessagesContext.Instance, 
						osi, std2, tag2, ssrt2);
					headers = Utils.GetNoCacheHeader();
                    break;

                case CONTENT:
                    string temp3 = string.Empty;
                    try
                    {
                        temp3 = DiskConfigurationManager.Instance.getCUValue("eulasigned");
                        if (temp3 == string.Empty || temp3 == null)
                            throw new Exception("Bad format");
                    }
                    catch (Exception)
                    {
                        DiskConfigurationManager.Instance.SetCUValue("eulasigned", "0");
                    }
 
					if (! Utils.IsEulaSigned()) {
						conn.WriteRedirect(MELSATIA_TOKEN + "/eula");
						return true;
					}

					// This tracker event marks the Content tab; its state carries the current UTC
					// time in ticks, as a string.
					MessageImpl msgContentClicked = new MessageImpl("Melsatia.MiscTrackerEvent", Convert.ToInt32(MiscMessageType.TabClickedMsg));
					msgContentClicked.Description = "Tab clicked message";
					msgContentClicked.State = new TabClickedMsgState(DateTime.UtcNow.Ticks.ToString(), Tabtype.Content);
					MiscTrackerEventService.Instance.Send(msgContentClicked);

					template = new NVTemplateImpl("library.html");
					// Content and the fixed pages below use the shared NVTemplateMessagesContext
					// instance and add their own keys to its Context.
					context = NVTemplateMessagesContext.Instance;
					context.Context.Put("CurrentHeaderMenu", rm.GetString("NVMenu_ManageContent", Resource.Instance.CurrentCulture));
					// Setting the variable to false, to avoid breadcrumb display
					context.Context.Put("ShowBreadCrumb", false);
					context.Context.Put("NVClickSort", rm.GetString("NVClickSort", Resource.Instance.CurrentCulture));
					context.Context.Put("NVSelectStorage", rm.GetString("NVSelectStorage", Resource.Instance.CurrentCulture));
					context.Context.Put("NVFilterSitePack", rm.GetString("NVFilterSitePack", Resource.Instance.CurrentCulture));
					// Displays the help text.

					MelsatiaAppSettingArgs melsatiaAppSettings 
						= MetaDataStore.Instance.GetMelsatiaAppSettings();

					context.Context.Put("ShowManageContentBalloonPopups", 
										melsatiaAppSettings.ShowManageContentBalloonPopups);

					// On the first visit the device-connect balloon is forced on and the
					// manage-content flag is saved as false. Later visits take the else branch and
					// use the stored ShowDeviceConnectBalloonPopup. Example: with the flag true,
					// the page shows both balloons and the setting becomes false; on the next
					// visit the device balloon follows the stored value.
					if (melsatiaAppSettings.ShowManageContentBalloonPopups == true) 
					{
						context.Context.Put("ShowDeviceConnectBalloonPopup", true);
						// Setting the value to false makes sure that, once the help balloon 
						// is clicked, it will be displayed only once.
						melsatiaAppSettings.ShowManageContentBalloonPopups = false;
						MetaDataStore.Instance.SetMelsatiaAppSettings(melsatiaAppSettings);
					}
					else
					{
						context.Context.Put("ShowDeviceConnectBalloonPopup", 
											melsatiaAppSettings.ShowDeviceConnectBalloonPopup);
					}
					headers = Utils.GetNoCacheHeader();
                    break;

                case PREFERENCES:
                    string temp4 = string.Empty;
                    try
                    {
                        temp4 = DiskConfigurationManager.Instance.getCUValue("eulasigned");
                        if (temp4 == string.Empty || temp4 == null)
                            throw new Exception("Bad format");
                    }
                    catch (Exception)
                    {
                        DiskConfigurationManager.Instance.SetCUValue("eulasigned", "0");
                    }
 
					if (! Utils.IsEulaSigned()) {
						conn.WriteRedirect(MELSATIA_TOKEN + "/eula");
						return true;
					}

					MessageImpl msgSettingClicked = new MessageImpl("Melsatia.MiscTrackerEvent", Convert.ToInt32(MiscMessageType.TabClickedMsg));
					msgSettingClicked.Description = "Tab clicked message";
					msgSettingClicked.State = new TabClickedMsgState(DateTime.UtcNow.Ticks.ToString(), Tabtype.Preferences);
					MiscTrackerEventService.Instance.Send(msgSettingClicked);

					template = new NVTemplateImpl("preferences.html");
					context = NVTemplateMessagesContext.Instance;
					context.Context.Put("CurrentHeaderMenu", rm.GetString("NVMenu_Preferences", Resource.Instance.CurrentCulture));
					// Setting the variable to false, to avoid breadcrumb display
					context.Context.Put("ShowBreadCrumb", false);
                    break;

                case POLICY:
                    // Policy, site owners, credits and mobile pass true as the second template
                    // argument, and welcome does not. None of these pages checks the EULA.
                    template = new NVTemplateImpl("policy.html", true);
					context = NVTemplateMessagesContext.Instance;
					context.Context.Put("CurrentHeaderMenu", rm.GetString("NVMenu_Home", Resource.Instance.CurrentCulture));
					// Setting the variable to false, to avoid breadcrumb display
					context.Context.Put("ShowBreadCrumb", false);
                    break;

                case SITEOWNERS:
                    template = new NVTemplateImpl("siteowners.html", true);
					context = NVTemplateMessagesContext.Instance;
					context.Context.Put("CurrentHeaderMenu", rm.GetString("NVMenu_Home", Resource.Instance.CurrentCulture));
					// Setting the variable to false, to avoid breadcrumb display
					context.Context.Put("ShowBreadCrumb", false);
                    break;

                case CREDITS:
                    template = new NVTemplateImpl("credits.html", true);
					context = NVTemplateMessagesContext.Instance;
					context.Context.Put("CurrentHeaderMenu", rm.GetString("NVMenu_Home", Resource.Instance.CurrentCulture));
					// Setting the variable to false, to avoid breadcrumb display
					context.Context.Put("ShowBreadCrumb", false);
                    break;

                case WELCOME:
                    template = new NVTemplateImpl("welcome.html");
					context = NVTemplateMessagesContext.Instance;
					context.Context.Put("CurrentHeaderMenu", rm.GetString("NVMenu_Home", Resource.Instance.CurrentCulture));
					// Setting the variable to false, to avoid breadcrumb display
					context.Context.Put("ShowBreadCrumb", false);
                    break;

                case MOBILE:
                    template = new NVTemplateImpl("mobile.html", true);
					context = NVTemplateMessagesContext.Instance;
					context.Context.Put("CurrentHeaderMenu", rm.GetString("NVMenu_Mobile", Resource.Instance.CurrentCulture));
					// Setting the variable to false, to avoid breadcrumb display
					context.Context.Put("ShowBreadCrumb", false);
                    break;
            }

            // Runs for every case that did not redirect, including an unknown type with a null
            // template.
            bool result = SendMergedResponse(template, context, conn, headers);

            // For Subscription and Notification
            if (_requestType == SEARCHHOME)
            {
                SubscriptionBUI.Instance.CreateSearchers(null, true);
            }

            return result;
        }
        
		/// <summary>
		/// Same as the four-argument overload, with no extra headers.
		/// </summary>
		public  bool SendMergedResponse(INVTemplate template, INVContextState ctxState, Connection conn)
		{
			return (SendMergedResponse(
				template, ctxState, conn, String.Empty/*no extra headers*/));
		}

		/// <summary>
		/// Returns true only when the template produced output and that output was written.
		/// Otherwise it writes an invalid-request page, also with status 200, and returns false.
		/// </summary>
		public bool SendMergedResponse(INVTemplate template, INVContextState ctxState, Connection conn,
			string extraHeaders)
		{
			bool emitted = false;

			// if a template was provided, use it to merge the supplied ctx
			// state
			if (template != null) {
				string output = template.MergeContextState(ctxState);

				if (output != null) {
					conn.WriteEntireResponseFromString(
						(int)HttpResponseCode.OK, Connection.HTMLCONTENTTYPE,
						extraHeaders, output, false);
					emitted = true;
				}
			}

			// if mergeage and/or sendage was not successful, then
			// show an error page
			if (!emitted) {
				MelsatiaErrorRH errorHandler = new MelsatiaErrorRH();
				// The error page goes through the four-argument WriteEntireResponseFromString, so
				// extraHeaders such as the no-cache header are not sent with it.
				string errorMessage = errorHandler.GetErrorPage(200, rm.GetString("InvalidRequestHeading", Resource.Instance.CurrentCulture), 
					string.Format(rm.GetString("InvalidRequest", Resource.Instance.CurrentCulture)));

				conn.WriteEntireResponseFromString(
					(int) HttpResponseCode.OK, Connection.HTMLCONTENTTYPE,
					errorMessage, false);
			}

			return emitted;
		}
	}
}
