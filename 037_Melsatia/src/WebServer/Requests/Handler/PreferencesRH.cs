/*
 * Serves and saves the preferences screen over local HTTP. In Process, the request parameter get
 * returns the current settings as XML, sometimes filling the proxy fields from the system browser
 * settings, and starts a background fetch of the language list. The request parameter set lays the
 * posted XML over the stored settings, saves them if anything changed and applies the new proxy.
 * Process only records its results in _pageBytes and in the deny and redirect flags. SendResponse,
 * which must follow it, turns these into a blank page, a redirect or an XML body and resets the
 * flag it used.
 */
using System;
using System.Text;
using System.Xml;
using System.Web;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Collections.Specialized;

using log4net;
using Melsatia.Utilities;
using Melsatia.Update;
using SylaRio;
using Melsatia.Settings;
using Melsatia.XMLStore;
using Melsatia.Installer;

using Melsatia.Globalization;

namespace Melsatia.WebServer.Requests.Handler
{
	public class PreferencesRH: HtmlTemplateReader
	{
		private static readonly log4net.ILog LOG = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		protected Resource rm = Resource.Instance.GetResource();
		/// <summary>
		/// These flags are set by Process and read once by SendResponse, which clears whichever one
		/// it acts on.
		/// </summary>
		bool denyRequest = false;
        bool redirectToPreferences=false;
        bool redirectToHomepage = false;
        string currentTab = "1"; // Start as one as there is one static tab - General settings

		public override void Clear()
		{
			base.Clear ();
			denyRequest = false;
            currentTab = "1";
			redirectToPreferences = false;
		}

		public override bool Process (QueryString qs, HttpHeaders hh, string url, string path, string reqType)
		{
			_requestType = reqType.ToLower();
			_pageBytes = null;
			string request = qs["request"];						
			denyRequest = false;
			redirectToPreferences = false;//indicates if 'Saved' must be displayed in preferneces
			// The referer decides whether set is allowed and where it redirects; a missing header
			// becomes empty, which matches none of the allowed prefixes.
			string ReferPath = hh.GetValue("Referer");
			if (ReferPath != null)
				ReferPath = ReferPath.ToLower();
			else
				ReferPath = string.Empty;
			try
			{	//If the referer is not not home or saved
				// The allowed referers are this server's own pages under MELSATIA_TOKEN, matched
				// as prefixes of the lower-cased referer.
				string localhost = "http" + "://" + Utils.GetLocalhost() + ":" + MelsatiaSettings.Instance.Port + Utils.MELSATIA_TOKEN;
				string referPathAllowed = localhost + "/preferences";
				string referAllWeb = localhost + "/searchhome";
				string referShowBrowseFolderPath = localhost + "/showbrowsefolder";
				switch(request)
				{
					case "get":
						// Only when the request comes from searchhome and the current proxy has no
						// address are the browser's proxy settings copied into the stored settings
						// object for display; nothing is saved here.
						if ((ReferPath.StartsWith(referAllWeb)) && MelsatiaAppSettings.Instance.Proxy.Address == null)
						{
							MelsatiaAppSettingArgs wsArgDb = MetaDataStore.Instance.GetMelsatiaAppSettings();
							WebProxy proxysettings = InternetBrowser.GetProxySettings();
							if (proxysettings.Address != null && proxysettings.Address.AbsoluteUri != null && proxysettings.Address.AbsoluteUri != string.Empty)
							{
								string address = proxysettings.Address.AbsoluteUri;
								int index = address.LastIndexOf(':');

								if (index > address.IndexOf("://"))
								{
									wsArgDb.ProxyHost = address.Substring(0, index);
									try
									{
										wsArgDb.ProxyPort = Int32.Parse(address.Substring(index + 1));
									}
									catch
									{
										wsArgDb.ProxyPort = proxysettings.Address.Port;
									}
								}
								else
								{
									wsArgDb.ProxyHost = proxysettings.Address.Host;
									wsArgDb.ProxyPort = proxysettings.Address.Port;
								}

								int indx = 0;
								// Joins the bypass entries with commas onto whatever NoProxyList
								// already holds: a, b and c give a,b,c. An empty list adds
								// nothing.
								while (indx < proxysettings.BypassList.Length - 1)
								{
									wsArgDb.NoProxyList = wsArgDb.NoProxyList + proxysettings.BypassList[indx] + ",";
									indx++;
								}
								if (proxysettings.BypassList.Length > 0)
									wsArgDb.NoProxyList += proxysettings.BypassList[indx];
							}
							_pageBytes = FormCurrentPrefsXml(wsArgDb);
						}
						else
						{
							_pageBytes = FormCurrentPrefsXml(MelsatiaAppSettings.Instance.Args);
						}

						try
						{
							// The language file is fetched on a background thread using the
							// current proxy, so the response does not wait for it; failures to
							// start the thread are ignored.
							UpgradeManager updateMgr = new UpgradeManager();
							if (MelsatiaLocation.Instance.LocationForMelsatia == Location.U3)
							{
								updateMgr.setU3Flag(true);
							}
							//Get latest Languages.txt file
							SafeThread updateManagerWorker = new SafeThread("GetLangThread", new ParameterizedThreadStart(updateMgr.GetLanguagesFile));
							Thread aThread = new Thread(new ParameterizedThreadStart(updateManagerWorker.WrapParamThread));
							aThread.IsBackground = true;
							aThread.Name = "GetLangThread";
							aThread.Start(MelsatiaAppSettings.Instance.Proxy);
						}
						catch (Exception)
						{
						}
						break;
					case "set":
						// set is refused unless the referer is one of the three allowed pages, and
						// SendResponse then writes a blank page.
						if (!ReferPath.StartsWith(referPathAllowed) && !ReferPath.StartsWith(referAllWeb) && !ReferPath.StartsWith(referShowBrowseFolderPath))
						{
							denyRequest = true;
							break;
						}
						//to indicate if 'Saved' must be displayed in preferneces
						if (ReferPath.StartsWith(referAllWeb))
						{
							// A request from searchhome is redirected there with saved=True, and
							// the other allowed pages go back to preferences at the current tab.
							// Either way SendResponse redirects, so the XML result built below is
							// not what it writes.
							redirectToHomepage = true;
						}
						else
						{
							redirectToPreferences = true;
						}

						//if login details have been given data stored in MemoryStream
						string prefxmldata = qs["XMLData"];
						prefxmldata = HttpUtility.UrlDecode(prefxmldata);
						XmlDataDocument xmldata = new XmlDataDocument();
						// With XmlResolver null, no external resources named in the posted XML are
						// fetched while it loads.
						xmldata.XmlResolver = null;
						xmldata.LoadXml(prefxmldata);

						// The page's values are laid over the stored settings, so any field the
						// XML omits keeps its saved value.
						MelsatiaAppSettingArgs melsatiaSettingFrmPage = SetSettingsFromXML(xmldata);
						MelsatiaAppSettingArgs melsatiaSettingFrmDB = MetaDataStore.Instance.GetMelsatiaAppSettings();

						string sSetSettings = null;
						{	//If any setting has been changed
							if (!melsatiaSettingFrmPage.Equals(melsatiaSettingFrmDB))
							{
								// A change in either auto-update flag is sent as a tracker message
								// stamped with the current UTC ticks.
								if (melsatiaSettingFrmPage.AutoUpdates != melsatiaSettingFrmDB.AutoUpdates ||
									melsatiaSettingFrmPage.MySitesAutoUpdates != melsatiaSettingFrmDB.MySitesAutoUpdates
									)
								{
									MessageImpl msgUpdateMetrics = new MessageImpl("Melsatia.MiscTrackerEvent", Convert.ToInt32(MiscMessageType.UpdateSettingsMsg));
									msgUpdateMetrics.Description = "Update settings message";
									msgUpdateMetrics.State = new UpdateSettingsMsgState(DateTime.UtcNow.Ticks.ToString(), melsatiaSettingFrmPage.AutoUpdates,
										melsatiaSettingFrmPage.MySitesAutoUpdates);
                                    ((MessageServiceImpl)MiscTrackerEventService.Instance).Send(msgUpdateMetrics);
								}

								if (melsatiaSettingFrmPage.DataPath.ToLower() != melsatiaSettingFrmDB.DataPath.ToLower())
								{
									// A new data path switches on the content browse folder flag
									// before the settings are saved.
									melsatiaSettingFrmPage.ShowMelsatiaContentBrowseFolder = true;									
								}
								string cultureInfo = melsatiaSettingFrmPage.LanguageCultureInfo;
								melsatiaSettingFrmPage.LanguageCultureInfo = melsatiaSettingFrmDB.LanguageCultureInfo;  //passing for comparison only here actual MelsatiaAppSettings(Arguments Set) will have new Culture Info
								bool b = MetaDataStore.Instance.SetMelsatiaAppSettings(melsatiaSettingFrmPage);

								//Reset resource manager
								if(!cultureInfo.Equals(melsatiaSettingFrmDB.LanguageCultureInfo))
								{
									LanguageResourceManagerRH.Instance.AddNewLanguageRequest(cultureInfo);
								}
								// The key names a localized message, which is looked up below and
								// wrapped as an XML response.
								sSetSettings = b ? "PassSettings" : "FailSettings";
								if (b)
								{
									// After a successful save the W2G service is given the proxy
									// now held by MelsatiaAppSettings.Instance, the old and new
									// proxies are logged, and the scheduler is reset.
									IWebProxy currentWYProxy = ((MelsatiaYmlService)ServiceManager.W2G).Proxy;
									IWebProxy newWYProxy = MelsatiaAppSettings.Instance.Proxy;
									try
									{
										LOG.Info("OLD PROXY: " + (currentWYProxy != null ? currentWYProxy.GetProxy(new Uri(((MelsatiaYmlService)ServiceManager.W2G).Url)).ToString() : "None"));
									}
									catch (Exception)
									{
                                        // Ignore
									}
									LOG.Info("NEW PROXY: " + (newWYProxy != null ? melsatiaSettingFrmPage.ProxyHost : "None"));
									try
									{
										((MelsatiaYmlService)ServiceManager.W2G).Proxy = newWYProxy;
									}
									catch (Exception)
									{
										LOG.Error("Failed to set new proxy for Melsatia2Go service");
									}
									ServiceManager.Scheduler.Reset();
								}
							}
							else
								sSetSettings = "NoChangeInPreferenceSettings";
							string resultString = rm.GetString(sSetSettings, Resource.Instance.CurrentCulture);
							_pageBytes = Utils.SendResponseXMLFile(resultString);
						}
						break;
					case "type":
						break;
				}
			}
			catch (Exception ex)
			{
				// Any failure, malformed XMLData included, is logged and Process still returns
				// true. Flags set before the failure stay set, so a failed set still redirects.
				LOG.Error("Failed to process preferences request", ex);
			}

			return true;
		}

		public override bool SendResponse(Melsatia.WebServer.Connection conn)
		{
			// Order matters here: a denial wins over both redirects, and an XML body is sent only
			// when no flag is set.
			if (denyRequest)
			{
				conn.WriteBlankPage();
				denyRequest = false;
				return true;
			}
            else if (redirectToHomepage)
            {
                conn.WriteRedirect(Utils.MELSATIA_TOKEN + "/searchhome?saved=True");
                redirectToHomepage = false;
                return true;
            }

            // User preferences screen
            else if (redirectToPreferences)
            {
                conn.WriteRedirect(Utils.MELSATIA_TOKEN + "/preferences?currentTab="+currentTab);
                redirectToPreferences = false;
                return true;
            }
			if (_pageBytes == null)
			{
                // When nothing was built, as for request=type or an unknown request, an empty
                // Response element is sent.
                conn.WriteEntireResponseFromBytes(200, Connection.XMLCONTENTTYPE, UTF8Encoding.UTF8.GetBytes("<Response></Response>"), false);
			}
			else
			{
                conn.WriteEntireResponseFromBytes(200, Connection.XMLCONTENTTYPE, _pageBytes, false);
			}
			return true;
		}
		/// <summary>
		/// Writes a single Response element with one child per field; the defaults below stand when
		/// ws is null.
		/// </summary>
		private byte[] FormCurrentPrefsXml(MelsatiaAppSettingArgs ws)
		{	//Forms an xml file containing current setting
			MemoryStream myMemoryStream = new MemoryStream(400);
			XmlTextWriter xmlWriter = new XmlTextWriter(myMemoryStream, System.Text.Encoding.UTF8);

			string sProxyHost = "";
			string sProxyPort = "";
			string sNoProxyList = "";

			string sProxyUser = "";
			string sProxypass = "";

			string sLaunchMelsatia = "true";
			string sStartMelsatia = "false";
			string sAutoUpdates = "true";
			string sMySitesAutoUpdates = "true";
			string sshowPopupOnToolbarClick = "true";

			string sLanguageCultureInfo = String.Empty;

			string[] sLocationName = MetaDataStore.Instance.GetAllLocations();

			// Each content location gets its Packages folder size appended after a question mark,
			// and the list is joined with semicolons below, so two locations give
			// path1?size1;path2?size2.
			for (int i = 0; i < sLocationName.Length; i++ )
			{
				long lFolderSize = Utils.GetFolderSize(System.IO.Path.Combine(sLocationName[i], "Packages"));
				sLocationName[i] = sLocationName[i] + "?" + CalroNix.LibraryUtilities.AdjustStorageSize(Convert.ToUInt64(lFolderSize));
			}

			if (ws != null)
			{
				sProxyHost = ws.ProxyHost;
				// A port of -1 means none and is written as an empty element.
				if (ws.ProxyPort.ToString() != "-1")
					sProxyPort = ws.ProxyPort.ToString();
				sNoProxyList = ws.NoProxyList;
				sProxyUser = ws.ProxyUserName;
				sProxypass = ws.ProxyPassword;
				// Booleans are written in lower case, which matches the true test in
				// SetSettingsFromXML.
				sLaunchMelsatia = ws.LaunchMelsatia.ToString().ToLower();
				sStartMelsatia = ws.StartMelsatia.ToString().ToLower();
				sAutoUpdates = ws.AutoUpdates.ToString().ToLower();
				sMySitesAutoUpdates = ws.MySitesAutoUpdates.ToString().ToLower();
				sshowPopupOnToolbarClick = ws.ShowPopupForCapturePage.ToString().ToLower();
				sLanguageCultureInfo = ws.LanguageCultureInfo;
			}
			xmlWriter.WriteStartDocument(true);		// 'true' specifies stand-alone document.
			xmlWriter.WriteStartElement("Response");

			xmlWriter.WriteElementString("ProxyName", sProxyHost);	// Write the text of each element
			xmlWriter.WriteElementString("ProxyPort", sProxyPort);
			xmlWriter.WriteElementString("NoProxyList", sNoProxyList);
			xmlWriter.WriteElementString("ProxyUser", sProxyUser);
			xmlWriter.WriteElementString("ProxyPassword", sProxypass);

			xmlWriter.WriteElementString("LaunchMelsatia", sLaunchMelsatia);
			xmlWriter.WriteElementString("StartMelsatia", sStartMelsatia);
			xmlWriter.WriteElementString("AutoUpdate", sAutoUpdates);
			xmlWriter.WriteElementString("MySitesAutoUpdate", sMySitesAutoUpdates);
			xmlWriter.WriteElementString("ContentLocations", String.Join(";", sLocationName));
			xmlWriter.WriteElementString("CurrentContentLocation", MelsatiaAppSettings.Instance.DataPath);

			xmlWriter.WriteElementString("ShowPopupForCapturePage", sshowPopupOnToolbarClick);
			xmlWriter.WriteElementString("CurrentLanguage", LanguageList.getNameFromCultureInfo(sLanguageCultureInfo));
			xmlWriter.WriteElementString("LanguageList", LanguageList.getLanguageList());
			xmlWriter.WriteElementString("P2PState", ((int)ws.P2PState).ToString());
            xmlWriter.WriteElementString("CurrentTab", this.currentTab);

			xmlWriter.WriteEndElement();
			xmlWriter.WriteEndDocument();
			xmlWriter.Close();
			return myMemoryStream.ToArray();
		}

		MelsatiaAppSettingArgs SetSettingsFromXML(XmlDataDocument xmldoc)
		{
			// Starts from the stored settings. Only the children of a response element under the
			// document root change them, and unrecognised names are ignored.
			MelsatiaAppSettingArgs melsatiaSettings = MetaDataStore.Instance.GetMelsatiaAppSettings();
			XmlNode xmlTop = xmldoc.DocumentElement;

			foreach (XmlNode xn in xmlTop.ChildNodes)
			{
				string txtName = xn.Name.ToLower();
				switch (txtName)
				{
					case "response":	//New prefs from user
						XmlNode xmlResponse = xn;
						foreach (XmlNode xml in xmlResponse.ChildNodes)// WARNING-NOT VALIDATED against incorrect form access
						{
							string tagName = xml.Name.ToLower();
							switch (tagName)
							{
								case "proxyname":
									{
										if (xml.InnerText == null || xml.InnerText == string.Empty ||  xml.InnerText == "")
										{
											melsatiaSettings.ProxyHost =  string.Empty;
											
										}
										else
										{
											String address = UrlUtility.Decode(xml.InnerText).Replace(":\\\\","://");											
											melsatiaSettings.ProxyHost = address.IndexOf("://")>0 ? address  : "http://" + address;
										}										
										break;
									}
								case "proxyport":
									{
										try
										{
											melsatiaSettings.ProxyPort = Int32.Parse(xml.InnerText);
										}
										catch (FormatException)
										{
											// A non-numeric port becomes -1, the no-port value
											// that FormCurrentPrefsXml writes as empty.
											melsatiaSettings.ProxyPort = -1;
										}
										break;
									}
								case "noproxylist":
									{
										melsatiaSettings.NoProxyList = UrlUtility.Decode(xml.InnerText);
										break;
									}
								case "proxyuser":
									{
										melsatiaSettings.ProxyUserName = UrlUtility.Decode(xml.InnerText);
										break;
									}
								case "proxypassword":
									{
										melsatiaSettings.ProxyPassword = UrlUtility.Decode(xml.InnerText);
										break;
									}

								case "launchmelsatia":
									{
										// Any text other than true, in any case, sets the flag to
										// false.
										melsatiaSettings.LaunchMelsatia = xml.InnerText.ToLower() == "true";
										break;
									}
								case "startmelsatia":
									{
										melsatiaSettings.StartMelsatia = xml.InnerText.ToLower() == "true";
										break;
									}

								case "autoupdate":
									{
										//recd always in UI but U3 
										melsatiaSettings.AutoUpdates = xml.InnerText.ToLower()=="true"  ;
										break;
									}

								case "mysitesautoupdate":
									{
										melsatiaSettings.MySitesAutoUpdates = xml.InnerText.ToLower() == "true";
										break;
									}

								case "contentlocation":
									{
										// The content location changes only when running from a
										// fixed location. A path with invalid characters, or one
										// whose folder cannot be created, leaves DataPath
										// unchanged.
										if (MelsatiaLocation.Instance.LocationForMelsatia != Location.FIXED)
											break;

										string sNewContentLocation = xml.InnerText;
										if (sNewContentLocation.IndexOfAny(Path.InvalidPathChars) != -1)
										{
											break;
										}

										try
										{
											if (!Directory.Exists(sNewContentLocation))
											Directory.CreateDirectory(sNewContentLocation);
											melsatiaSettings.DataPath = sNewContentLocation;
										}
										catch
										{
											break;
										}
										break;
									}
								case "showpopupforcapturepage":
									{
										melsatiaSettings.ShowPopupForCapturePage = xml.InnerText.ToLower() == "true";
										break;
									}
								case "currentlanguage":
									{
										// The page sends the language name, which is mapped back
										// to a culture name here.
										melsatiaSettings.LanguageCultureInfo = LanguageList.getCultureInfoFromName(UrlUtility.Decode(xml.InnerText));
										break;
									}
								case "p2pstate":
									try
									{
										P2PStateEnum p2pstate = (P2PStateEnum)Enum.Parse(typeof(P2PStateEnum), xml.InnerText);
										melsatiaSettings.P2PState = p2pstate;
									}
									catch
									{
										// An unrecognised P2P state keeps the value currently in
										// effect.
										melsatiaSettings.P2PState = MelsatiaAppSettings.Instance.P2PState;
									}
									break;

                                // Start new stuff added for tab-persisence on settings screen

                                case "currenttab":
                                    // An empty tab falls back to 1; the value is used in the
                                    // preferences redirect after a save.
                                    if (xml.InnerText == null || xml.InnerText == string.Empty || xml.InnerText == "")
                                    {
                                        this.currentTab = "1";
                                    }
                                    else
                                    {
                                        this.currentTab = xml.InnerText;
                                    }
                                break;         

                                // End new stuff added for tab-persisence on settings screen
							}
						}
						break;
													 
				}				

			}
			return melsatiaSettings;
		}
	}
}
