using System;
using System.Net;
using System.Collections;
using log4net;
using System.Reflection;

using SylaRio;
using Melsatia.XMLStore;
using Melsatia.Logging;
using Melsatia.UAM;
using Melsatia.Subscriptions;
using Melsatia.HelpAbout;
using Melsatia.Config;
using Melsatia.Utilities;
using Melsatia.Exceptions;
using Melsatia.LanguageSetting;
using WrapperServices;

namespace SylaRio
{
	/// <summary>
	///	The implementation of YmlServiceWrapper which puts data into HTTP requests to facilitate Melsatia2Go application functions.
	///	Includes functionality to handle deleting content and downloads/updates.
	///	</summary>
	public class Melsatia2GoServiceWrapper : YmlServiceWrapper
	{
		#region Attributes

		/// <summary>
		/// Provides logging support 
		/// </summary>
		private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		/// <summary>
		///	Logs the Web exception and rethrows it, or throws a ProxyException if the configured proxy failed.
		///	</summary>
		///	@exception	WebException	... If no proxy is configured or the proxy did not fail
		///	@exception	ProxyException	... If the configured proxy failed
		///	@param	objWebException	The WebException object
		private void do_handle_exception( WebException objWebException )
		{
			// Every path through this method ends in a throw. Callers' trailing returns after
			// their catch blocks are there only because the compiler cannot see that.
			log.Error( "Could not contact Melsatia update server: ", objWebException );
			
			// An empty or all-blank ProxyHost means no proxy is configured. The original
			// WebException is then passed on unchanged and ProxyFailed is never consulted.
			if (MetaDataStore.Instance.GetMelsatiaAppSettings().ProxyHost.Trim() == "")
			{
				throw objWebException;
			}
			else if ( DetectProxy.ProxyFailed() == true )
			{
				// The WebException is replaced here, so callers see a ProxyException instead of
				// the network error.
				throw new ProxyException( "Please check your proxy settings and try again." );
			}

			throw objWebException;
		}

		#endregion

		/// <summary>
		///	Provides the default behaviour for this component.
		///	</summary>
		public Melsatia2GoServiceWrapper() : base()
		{}

		#region DoX (eXtensions)

		/// <summary>
		///	Requests the server to register the user with the specified username and language.
		///	</summary>
		///	@return		bool	The success flag returned by the server, else False.
		///	@param		username		Username to register.
		///	@param		language		Language of the user interface. (eg. en=English, fr=French, de=German, zh-TW=Chinese Traditional)
		public bool doRegisterClient( string username, string language )
		{
			Hashtable hshParams = new Hashtable();
			
			try 
			{
				hshParams.Add( "username", username );
				hshParams.Add( "language", language );
				hshParams.Add("tracker_id", Utils.GetTrackerID());

				// The request table is reused to hold the response. From here on, hshParams holds
				// the server's keys, not the ones added above.
				hshParams = Send( YmlServiceWrapper.Function.REGISTERCLIENT, hshParams );

				// Unboxing throws if "success" is missing or not a bool. That exception is not a
				// WebException, so it leaves this method uncaught.
				return (bool)hshParams[ "success" ];
			}
			catch(WebException wex)
			{
				do_handle_exception(wex);
			}
			
			return false;
		}

		/// <summary>
		///	Returns a random string which is used to login. The string would be different for each username.
		///	</summary>
		///	@return		string	A random string which will be unique for each user.
		public string doGetRandomString(string username)
		{
			Hashtable hshParams =  new Hashtable();
			try 
			{
				hshParams.Add( "username", username );

				hshParams = Send( YmlServiceWrapper.Function.GETRANDOMSTRING, hshParams );

				return hshParams[ "randomstring" ] as string;
			}
			catch(WebException wex)
			{
				do_handle_exception(wex);
			}
			return null;
		}

		/// <summary>
		///	Sends a request to the server to get session cookie. Session cookie would vary for each session.
		///	</summary>
		///	@return		string	The session cookie.
		///	@param		username		User which needs to get the cookie.
		///	@param		encString		The encoded string which is derived by encoding the password using the unique random string received from the doGetRandomString function.
		///	@param		language		Language of the user interface. (eg. en=English, fr=French, de=German, zh-TW=Chinese Traditional)
		public string doGetSessionCookie(string username, string encString, string language)
		{
			Hashtable hshParams =  new Hashtable();
			try 
			{
				hshParams.Add( "username", username );
                hshParams.Add( "hash", encString );
				hshParams.Add( "language", language );
				hshParams.Add("tracker_id", Utils.GetTrackerID());

				hshParams = Send( YmlServiceWrapper.Function.GETSESSIONCOOKIE, hshParams );

				return hshParams[ "cookie" ] as string;
			}
			catch(WebException wex)
			{
				do_handle_exception(wex);
			}
			return null;
		}

		/// <summary>
		///	Gets the update, content or any new subscription pack or logfile for the user.
		///	</summary>
		///	@return		Hashtable	The server response.
		///	@param		cookie		The cookie returned from doGetSessionCookie
		///	@param		subs		An array of subscriptions whose updates are to be received.
		public Hashtable doGetUpdate( string cookie, Subscription[] subs )
		{
			Hashtable hshReturn = new Hashtable();

			try
			{
				for (int i=0; i<subs.Length; i++)
				{
					// Null entries and non-PACK subscriptions are skipped and sent as they are.
					if ((subs[i] != null) && (subs[i].Type == Subscription.SubscriptionType.Subscription))
					{
						// Only ids containing '^' or ':' are rewritten. The new id is stored back
						// into the caller's array, so the caller sees the change after this
						// returns.
						if ((subs[i].Id.IndexOf("^") >= 0) || (subs[i].Id.IndexOf(":") >= 0))
						{
							// UpgradeSubId needs a ref flag, but its result is not used here.
							bool downloadlink = false;
							subs[i].Id = Utils.UpgradeSubId(subs[i].Id, ref downloadlink);
						}
					}
				}
				
				hshReturn.Add( "subs", subs );
				hshReturn.Add( "cookie", cookie );
				
				// The returned table is the server response, not the one built above.
				hshReturn = Send( YmlServiceWrapper.Function.GETUPDATE, hshReturn );
				return hshReturn;
			}
			catch(WebException wex)
			{
				do_handle_exception(wex);
			}
			return null;
		}

		/// <summary>
		/// gets info for the available pack subscriptions and calls getupdate
		/// </summary>
		/// <param name="cookie">the cookie</param>
		/// <param name="subscriptions">an array of the pack subscriptions</param>
		/// <returns></returns>
		public Hashtable GetPackUpdateInfo(string cookie, Subscription[] subscriptions)
		{
			for (int i=0; i<subscriptions.Length; i++)
			{
				// Any entry that is null or not a PACK is set to null in the caller's array and
				// logged. doGetUpdate then passes over it.
				if ((subscriptions[i] != null) && (subscriptions[i].Type == Subscription.SubscriptionType.Subscription))
				{
					// Subscription info is fetched only when no update server URL is known. Packs
					// that already have one are sent as they are.
					if ((subscriptions[i].UpdateserverUrl == null)
						||(subscriptions[i].UpdateserverUrl.Trim() == string.Empty))
					{
						// get subscription info to put this pack into a proper download list
						SubscriptionInfo[] info = doGetSubscriptionInfo( cookie, new string[] { subscriptions[i].Id }, new string[] { subscriptions[i].RegistryUrl });
						// Only the first element of the reply is read, matching the single id and
						// registry URL sent. All of these fields are overwritten on the caller's
						// Subscription.
						subscriptions[i].Application = info[0].application;
						subscriptions[i].Author = info[0].authorinfo;
						subscriptions[i].Categories = info[0].categories;
						subscriptions[i].Maxsize = info[0].maxsize;
						subscriptions[i].Imageurl = info[0].imageurl;
						subscriptions[i].Language = info[0].language;
						subscriptions[i].Smallimageurl = info[0].smallimageurl;
						subscriptions[i].UpdateserverUrl = info[0].updateserveruri;
						subscriptions[i].Homepage = info[0].homepage;
						subscriptions[i].Name = info[0].title;
						subscriptions[i].Description = info[0].description;
						subscriptions[i].Size = info[0].currentsize;
						subscriptions[i].AutoUpdateFrequency = info[0].updatefreq;
					}
				}
				else
				{
					subscriptions[i] = null;
					log.Error("Invalid pack in GetPackUpdateInfo");
				}
			}
			// The fields filled in above must be in place before this call, because doGetUpdate
			// sends the same array.
			return doGetUpdate( cookie, subscriptions );
		}
		
		/// <summary>
		///	Gets the subscription info for each specified subscription.
		///	Subscription info includes imageUrl, maximum size, title and more information.
		///	</summary>
		///	@return		SubscriptionInfo[]	The array of Subscription Info.
		///	@param		authcookie		The cookie returned from doGetSessionCookie()
		///	@param		subId[]			The subscription id of subscriptions.
		///	@param		url[]			The url of registry or updateserver where the subscription is registered.
		public SubscriptionInfo[] doGetSubscriptionInfo( string authcookie, string[] subId, string[] url)
		{
			Hashtable hshParams = new Hashtable();
			try
			{
				// subId and url are parallel arrays. Entry n of each describes the same
				// subscription.
				hshParams.Add("subId", subId);
				hshParams.Add("url", url);
				hshParams.Add("cookie", authcookie);

				hshParams = Send( YmlServiceWrapper.Function.GETSUBSCRIPTIONINFO, hshParams );
				return (SubscriptionInfo[]) hshParams["subInfo"];
			}
			catch(WebException wex)
			{
				do_handle_exception(wex);
			}
			return null;
		}

		/// <summary>
		///	Checks the latest client version available for the user.
		///	</summary>
		///	@return		int		The version Id of the latest available client, or -1 on failure.
		///	@exception  WebException if there is been a network problem
		///	@param		authcookie		The cookie returned from doGetSessionCookie()
		///	@param		critical		true if the update is critical
		public int doGetLatestClientVersion(int p, string authcookie, out String strServerVersion, out bool critical, out String message, out String url, out String exe)
		{
			Hashtable hshParams = new Hashtable();
			// C# requires every out parameter to be set on every normal return path, so they get
			// defaults before the try.
			strServerVersion = "";
			critical = false;
			message = "";
			url = "";
			exe = "";
			
			try
			{
				// p is sent under the key "productID".
				hshParams.Add("productID", p);
				hshParams.Add("cookie", authcookie);
				hshParams.Add("tracker_id", Utils.GetTrackerID());
				hshParams.Add("languageCulture",
				              MetaDataStore.Instance.GetMelsatiaAppSettings().LanguageCultureInfo);

				hshParams = Send( YmlServiceWrapper.Function.GETLATESTCLIENTVERSION, hshParams );
				strServerVersion = hshParams["versionText"] as string;
				// Unboxing throws if "critical" or "versionid" is missing from the reply. Those
				// exceptions are not caught here.
				critical = (bool) hshParams["critical"];
				message = hshParams["message"] as string;
				url = hshParams["url"] as string;
				exe = hshParams["exe"] as string;

				return (int) hshParams["versionid"];
			}
			catch(WebException wex)
			{
				do_handle_exception(wex);
			}

			// The -1 is reached only if do_handle_exception returns, and it never does. The out
			// parameters then keep the defaults set above.
			return -1; // failed
		}

		/// <summary>
		///	Sends data to server and updates the changes made by user locally.
		///	</summary>
		///	@return		string	The status returned by the server.
		///	@param		authcookie		The auth cookie returned from doGetSessionCookie()
		///	@param		logstring		The string containg the logs which needs to be sent to the server.
		///	                            This include any IGNORE msg, removing subscription etc.
		public string doUAMUpdate( string authcookie, string logstring )
		{
			Hashtable hshParams = new Hashtable();

			try
			{
				hshParams.Add("cookie", authcookie);
				hshParams.Add("log", logstring);

				hshParams = Send( YmlServiceWrapper.Function.UAMUPDATE, hshParams );

				// Returns null if the reply has no string under "status".
				return hshParams[ "status" ] as string;
			}
			catch(WebException wex)
			{
				do_handle_exception(wex);
			}
			return null;
		}

		/// <summary>
		///	Gets the list of Docs which needs to be deleted.
		///	</summary>
		///	@return		DeleteDocList[]		The array of DeleteDocList
		///	@param		authcookie		The cookie returned from doGetSessionCookie()
		///	@param		packagelist		The list of packages for which the delete list is required.
		///	@see		DeleteDocList
		public DeleteDocList[] doGetDeleteList( string authcookie, string packagelist )
		{
			Hashtable hshParams = new Hashtable();
			try
			{
				hshParams.Add("cookie", authcookie);
				hshParams.Add("packagelist", packagelist);

				hshParams = Send( YmlServiceWrapper.Function.GETDELETELIST, hshParams );
				// The cast throws if "docs" holds something other than a DeleteDocList array. A
				// missing key gives null.
				return (DeleteDocList[]) hshParams[ "docs" ];
			}
			catch(WebException wex)
			{
				do_handle_exception(wex);
			}
			return null;
		}

		/// <summary>
		///	Notify the server that download for some update for some package has started. This should be done for EVERY update download.
		///	</summary>
		///	@return		string	The status returned by the server.
		///	@param		authcookie		The cookie returned from doGetSessionCookie()
		///	@param		id		        The shortened version of the subscription id.
		///	                            Only the first 10 characters of the subscription must be passed.
		public string doNotifyDownloadStarted( string authcookie, string id, string extra_params )
		{
			Hashtable hshParams = new Hashtable();
			try 
			{
				hshParams.Add("cookie", authcookie);
				hshParams.Add("id", id);
				hshParams.Add("extra_params", extra_params);

				hshParams = Send( YmlServiceWrapper.Function.NOTIFYDOWNLOADSTARTED, hshParams );
				return hshParams[ "status" ] as string;
			}
			catch(WebException wex)
			{
				do_handle_exception(wex);
			}
			return null;
		}

		/// <summary>
		///	Notify the server that the download has finished for some update.
		///	</summary>
		///	@return		string	The status returned by the server.
		///	@param		cookie		The cookie returned from doGetSessionCookie()
		///	@param		id		        The shortened version of the subscription id.
		///	                            Only the first 10 characters of the subscription must be passed.
		public string doNotifyDownloadFinished( string cookie, string id, string extra_params, bool success, string errmsg, string download_info, long time_taken, long bytes_downloaded )
		{
			Hashtable hshParams = new Hashtable();
			// return_value is never assigned after this, so the final return gives null.
			string return_value = null;

			try 
			{
				hshParams.Add("cookie", cookie);
				hshParams.Add("id", id);
				hshParams.Add("extra_params", extra_params);
				// success, time_taken and bytes_downloaded are sent as boxed bool and long values.
				hshParams.Add("success", success);
				hshParams.Add("errmsg", errmsg);
				hshParams.Add("download_info", download_info);
				hshParams.Add("time_taken", time_taken);
				hshParams.Add("bytes_downloaded", bytes_downloaded);

				hshParams = Send( YmlServiceWrapper.Function.NOTIFYDOWNLOADFINISHED, hshParams );
				return hshParams[ "status" ] as string;

			}
			catch(WebException wex)
			{
				do_handle_exception(wex);
			}
			return return_value;
		}

		/// <summary>
		/// Getting Server Message from Update server
		///	</summary>
		///	@return		ServerMsg[]
		///	@param		versionId		client versionId
		/// <param name="lastMsgId">last msgId</param>
		public ServerMsg[] doGetServerMsg( string authcookie, string versionId, long lastMsgId, string languageCulture )
		{
			Hashtable hshParams = new Hashtable();

			try
			{
				hshParams.Add("cookie", authcookie);
				// versionId is sent under the lower-case key "versionid", which differs from the
				// parameter name.
				hshParams.Add("versionid", versionId);
				hshParams.Add("lastMsgId", lastMsgId);
				hshParams.Add("languageCulture", languageCulture);

				hshParams = Send( YmlServiceWrapper.Function.GETSERVERMSG, hshParams );
				return (ServerMsg[]) hshParams[ "servermsg" ];
			}
			catch(WebException wex)
			{
				do_handle_exception(wex);
			}
			return null;
		}

		/// <summary>
		///	Gets the channel catalogue (the channelInfo.xml document) from the update server
		///	</summary>
		///	@return		string
		///	@param		cookie			The cookie returned from doGetSessionCookie()
		///	@param		oldVersion		version of the catalogue the client holds
		public string doGetChannels( string cookie, string oldVersion )
		{
			Hashtable hshParams = new Hashtable();
			try
			{
				hshParams.Add("cookie", cookie);
				hshParams.Add("oldVersion", oldVersion);
				hshParams = Send( YmlServiceWrapper.Function.GETCHANNELS, hshParams );
				return hshParams[ "xmldata" ] as string;
			}
			catch(WebException wex)
			{
				do_handle_exception(wex);
			}
			return null;
		}

		/// <summary>
		///	Gets task from update server, use when retrieving window position
		///	</summary>
		///	@return		string
		///	@param		authcookie		The cookie returned from doGetSessionCookie()
		///	@param		task_id			task id
        /// <param name="usurl">The URL of updateserver.</param>
		public string doGetTask( string authcookie, string task_id, string usurl )
		{
			Hashtable hshParams = new Hashtable();
			try
			{
				hshParams.Add("task_id", task_id);
				hshParams.Add("cookie", authcookie);
				hshParams.Add("usurl", usurl);
				// The update server URL is sent as a request parameter under "usurl".
				hshParams = Send( YmlServiceWrapper.Function.GETTASK, hshParams );
				// The reply is the raw string under "xmldata". It is returned without parsing.
				return hshParams[ "xmldata" ] as string;
			}
			catch(WebException wex)
			{
				do_handle_exception(wex);
			}
			return null;
		}

		/// <summary>
		///	Gets list of supported languages
		///	</summary>
		///	@return		languages[]
		///	@param		authcookie		The cookie returned from doGetSessionCookie()
		public Language[] doGetSupportedLanguages( string authcookie )
		{
			Hashtable hshParams = new Hashtable();			
			try
			{
				hshParams.Add("cookie", authcookie);
				hshParams = Send( YmlServiceWrapper.Function.GETSUPPORTEDLANGUAGES, hshParams );
				return (Language[]) hshParams[ "languages" ];
			}
			catch(WebException wex)
			{
				do_handle_exception(wex);
			}
			return null;
		}

		/// <summary>
		///	Gets list of available categories
		///	</summary>
		///	@return		categories[]
		///	@param		languageID		The language identifier
		///	@param		authcookie		The cookie returned from doGetSessionCookie()
		public string[] doGetAvailableCategories( string authcookie, string languageID )
		{
			Hashtable hshParams = new Hashtable();			
			try
			{
				// The language id is sent under "languageID".
				hshParams.Add("languageID", languageID);
				hshParams.Add("cookie", authcookie);
				hshParams = Send( YmlServiceWrapper.Function.GETAVAILABLECATEGORIES, hshParams );
				return (string[]) hshParams[ "categories" ];
			}
			catch(WebException wex)
			{
				do_handle_exception(wex);
			}
			return null;
		}
		
		/// <summary>
		/// Get up to date installer bootstrapper and new version
		///	</summary>
		///	@return			fullname(file path) of installer bootstrapper and version
		///	@param			tracker id, platform, language
		/// <returns></returns>
		public Hashtable doGetLatestInstallerBootStrapper( int tracker_id, string platform, string language)
		{
			Hashtable hshParams = new Hashtable();	
			try
			{
				hshParams.Add("tracker_id", tracker_id);
				hshParams.Add("platform", platform);
				hshParams.Add("language", language);		
				// The full server response is returned as is. Callers read the bootstrapper path
				// and version keys from it themselves.
				return Send(YmlServiceWrapper.Function.GETLATESTINSTALLERBOOTSTRAPPER, hshParams);
			}
			catch(WebException wex)
			{
				do_handle_exception(wex);
			}
			return null;
		}
		
		/// <summary>
		/// Get up to date installer file
		/// </summary>
		/// <param name="filepath"></param>
		/// <param name="tracker_id"></param>
		/// <param name="version"></param>
		/// <param name="language"></param>
		/// <param name="platform"></param>
		/// <returns>hashtable containing up to date getinstaller file</returns>
		public Hashtable doGetInstallerFile(string filepath, int tracker_id, string version, string language, string platform)
		{
			Hashtable hshParams = new Hashtable();
			try
			{
				hshParams.Add("filepath", filepath);
				hshParams.Add("tracker_id", tracker_id);
				hshParams.Add("version", version);
				hshParams.Add("language", language);
				hshParams.Add("platform", platform);
				// The full server response is returned as is.
				return Send(YmlServiceWrapper.Function.GETINSTALLERFILE, hshParams);
			}
			catch(WebException wex)
			{
				do_handle_exception(wex);
			}
			return null;
		}
		
		/// <summary>
		/// Report Installer message to the update server
		/// </summary>
		/// <param name="tracker_id"></param>
		/// <param name="version"></param>
		/// <param name="success"></param>
		/// <param name="platform"></param>
		/// <param name="xmlstring"></param>
		/// <returns></returns>
		public bool doReportInstallerMessage(int tracker_id, string version, bool success, string platform, string xmlstring)
		{
			Hashtable hshParams = new Hashtable();
			try
			{
				hshParams.Add("tracker_id", tracker_id);
				hshParams.Add("version", version);
				hshParams.Add("success", success);
				hshParams.Add("xmlstring", xmlstring);
				hshParams.Add("platform", platform);
				hshParams = Send(YmlServiceWrapper.Function.REPORTINSTALLERMESSAGE, hshParams);
				// Unboxing throws if "success" is missing or not a bool. That exception is not a
				// WebException.
				return (bool)hshParams["success"];
			}
			catch(WebException wex)
			{
				do_handle_exception(wex);
			}
			return false;
		}

		/// <summary>
		/// Notify the update server that a Melsatia client has started.
		/// </summary>
		/// <param name="cookie"></param>
		/// <param name="userid"></param>
		/// <param name="port"></param>
		/// <returns></returns>
		public bool doNotifyMelsatiaStarted(string cookie, string userid, string port)
		{
			Hashtable hshParams = new Hashtable();
			try
			{
				hshParams.Add("userid", userid);
				hshParams.Add("port", port);
				// The session cookie goes under the key "auth" here, while every other call sends
				// it as "cookie".
				hshParams.Add("auth", cookie);
				hshParams = Send(YmlServiceWrapper.Function.NOTIFYMELSATIASTARTED, hshParams);
				// A missing or non-bool "status" is caught by the general handler below, which
				// logs it and returns false.
				return (bool)hshParams["status"];
			}
			catch (WebException wex)
			{
				// An exception thrown inside this catch block is not caught by the sibling catch
				// below. Network and proxy failures still reach the caller.
				do_handle_exception(wex);
			}
			catch (Exception ex)
			{
				// Any failure other than a WebException only logs and returns false, so a failed
				// start notice does not stop the caller.
				log.Error("Could not notify Melsatia Start to Update Server: ", ex);
			}
			return false;
		}
		
		/// <summary>
		/// Notify the update server that the Melsatia client has exited.
		/// </summary>
		/// <param name="userid"></param>
		/// <returns></returns>
		public bool doNotifyMelsatiaExited(string userid)
		{
			Hashtable hshParams = new Hashtable();
			try
			{
				hshParams.Add("userid", userid);
				// Only the user id is sent. This call carries no cookie.
				hshParams = Send(YmlServiceWrapper.Function.NOTIFYMELSATIAEXITED, hshParams);
				return (bool)hshParams["status"];
			}
			catch (WebException wex)
			{
				// An exception thrown here still reaches the caller. The catch below does not
				// handle it.
				do_handle_exception(wex);
			}
			catch (Exception ex)
			{
				// Failures other than WebException are logged and reported as false.
				log.Error("Could not notify Melsatia Exit to Update Server: ", ex);
			}
			return false;
		}

		#endregion
	}
}
