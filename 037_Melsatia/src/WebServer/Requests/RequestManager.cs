/*
 * Routes a URL action string, such as "/home", to the handler object that serves it. The static
 * constructor runs once. It builds one shared RequestType per handler index, maps each action
 * string to one of them and creates five rows of handler instances. GetHandler looks up the
 * action's index and picks the row named by the calling thread's "id" data slot. Each such thread
 * therefore uses its own handler objects, except for the language resource handler.
 */
using System;
using System.Collections;
using Melsatia.WebServer.Requests.Handler;
using WHUM = Melsatia.HelperTools.Handlers;

namespace Melsatia.WebServer.Requests
{
	/// <summary>
	/// RequestManager dispatches specific type requests
	/// to other more specialized servers or handlers.
	/// </summary>
	public class RequestManager
	{
		#region Request Type Constants
		/// <summary>
		/// Size of each handler row and of RequestTypes; it must stay larger than every index
		/// constant below.
		/// </summary>
		private const int NUM_REQUEST_TYPES = 14;  // Total number of requests handlers
		private const int STATICPAGE_RH = 0;	   // Represents StaticPageRequestHandler
		private const int SEARCHRESULT_RH = 1;	   // Represents SearchResultRequestHandler
		private const int HOMEPAGE_RH = 2;		   // Represents HomePageRequestHandler
		private const int SAVEMYSUBSCRIPTIONS_RH = 3; // Represents SaveMySubscriptionRequestHandler
		private const int MYPLACES_RH = 4;			// Represents MyPlacesRequestHandler
		private const int PREFERENCES_RH = 5;			// Represents Preferences/settings Handler
		private const int MYSITES_RH = 6;				// Represents MySiteRequestHandler
		private const int CLIENTMENU_RH = 7;			// Represents ClientMenuRequestHandler
		private const int UPDATESYNC_RH = 8;			// Represents UpdateSyncRequestHandler
		private const int UTILITYFUNCTIONS_RH = 9;	// Represents UtilityFunctionsRequestHandler
		private const int WHTOOLS_RH = 10;			// Represents WHToolsRH
		private const int NVPAGE_RH = 11;			// Represents NVPageRequestHandler - New View Architecture Version 
		private const int LANGRESMGR_RH = 12;		// Represents LanguageResourceManager for handling language resource related requests
		private const int ERRORPAGE_RH = 13;		// Represents ErrorPageRH.
		#endregion

		/// <summary>
		/// Keys are exact, case-sensitive action strings; each value is the RequestType whose Type
		/// picks a column in Requests.
		/// </summary>
		private static Hashtable RequestsMapping; // For mapping url actions to Request Handlers
		/// <summary>
		/// Indexed first by thread id (0 to 4) and then by handler index.
		/// </summary>
		private static IRequestHandler[][] Requests; // For storing all IRequestHandlers

		/// <summary>
		/// One instance per handler index, shared by every mapping that routes to that handler.
		/// </summary>
		private static RequestType[] RequestTypes;

		static RequestManager()
		{
			// Initialize items
			RequestsMapping = new Hashtable(100);
			// Only five rows are created, so the thread ids used with GetHandler must lie between
			// 0 and 4.
			Requests = (IRequestHandler[][])System.Array.CreateInstance(typeof(IRequestHandler[]), 5);
			RequestTypes = new RequestType[NUM_REQUEST_TYPES];
			RequestTypes[STATICPAGE_RH] = new RequestType(STATICPAGE_RH);
			RequestTypes[SEARCHRESULT_RH] = new RequestType(SEARCHRESULT_RH);
			RequestTypes[HOMEPAGE_RH] = new RequestType(HOMEPAGE_RH);
			RequestTypes[SAVEMYSUBSCRIPTIONS_RH] = new RequestType(SAVEMYSUBSCRIPTIONS_RH);
			RequestTypes[MYPLACES_RH] = new RequestType(MYPLACES_RH);
			RequestTypes[MYSITES_RH] = new RequestType(MYSITES_RH);
			RequestTypes[PREFERENCES_RH] = new RequestType(PREFERENCES_RH);
			RequestTypes[CLIENTMENU_RH] = new RequestType(CLIENTMENU_RH);
			RequestTypes[UPDATESYNC_RH] = new RequestType(UPDATESYNC_RH);
			RequestTypes[UTILITYFUNCTIONS_RH] = new RequestType(UTILITYFUNCTIONS_RH);
			RequestTypes[WHTOOLS_RH] = new RequestType(WHTOOLS_RH);
			RequestTypes[NVPAGE_RH] = new RequestType(NVPAGE_RH);
			RequestTypes[LANGRESMGR_RH] = new RequestType(LANGRESMGR_RH);
			RequestTypes[ERRORPAGE_RH] = new RequestType(ERRORPAGE_RH);

			// Hashtable.Add throws on a duplicate key, so adding an action string twice here makes
			// type initialization fail.
			RequestsMapping = new Hashtable(70);

			// Add moved from HomePageRequestHandler.cs
			RequestsMapping.Add("/search", RequestTypes[STATICPAGE_RH]);
			RequestsMapping.Add("/js", RequestTypes[STATICPAGE_RH]);
			RequestsMapping.Add("/css", RequestTypes[STATICPAGE_RH]);
			RequestsMapping.Add("/page", RequestTypes[STATICPAGE_RH]);
			RequestsMapping.Add("/updatedsubs", RequestTypes[STATICPAGE_RH]);
			RequestsMapping.Add("/packimg", RequestTypes[STATICPAGE_RH]);
			RequestsMapping.Add("/images", RequestTypes[STATICPAGE_RH]);
			RequestsMapping.Add("/rewrite", RequestTypes[STATICPAGE_RH]);
			RequestsMapping.Add("/proxy", RequestTypes[STATICPAGE_RH]);
			RequestsMapping.Add("/help", RequestTypes[STATICPAGE_RH]);
			RequestsMapping.Add("/installmelsatia", RequestTypes[STATICPAGE_RH]);
			RequestsMapping.Add("/favicon.ico", RequestTypes[STATICPAGE_RH]);
			RequestsMapping.Add("/cleanup", RequestTypes[STATICPAGE_RH]);


			// Add moved from SearchResultRequestHandler.cs
			RequestsMapping.Add("/browseui", RequestTypes[SEARCHRESULT_RH]);
			RequestsMapping.Add("/editorpick", RequestTypes[SEARCHRESULT_RH]);

			// Add moved from HomePageRequestHandler.cs
			RequestsMapping.Add("/about", RequestTypes[STATICPAGE_RH]);
			RequestsMapping.Add("/sysreq", RequestTypes[STATICPAGE_RH]);
			RequestsMapping.Add("/home", RequestTypes[HOMEPAGE_RH]);
			RequestsMapping.Add("/nomelsatiastore", RequestTypes[STATICPAGE_RH]);
			RequestsMapping.Add("/nocard", RequestTypes[STATICPAGE_RH]);
			RequestsMapping.Add("/nocontent", RequestTypes[STATICPAGE_RH]);
			RequestsMapping.Add("/demo", RequestTypes[HOMEPAGE_RH]);
			RequestsMapping.Add("/shutdown", RequestTypes[STATICPAGE_RH]);

			RequestsMapping.Add("/citylist", RequestTypes[SEARCHRESULT_RH]);
			RequestsMapping.Add("/getpackinfo", RequestTypes[SEARCHRESULT_RH]);
			RequestsMapping.Add("/topics", RequestTypes[SEARCHRESULT_RH]);

			RequestsMapping.Add("/blank", RequestTypes[STATICPAGE_RH]);
			RequestsMapping.Add("/channellist", RequestTypes[SEARCHRESULT_RH]);
			RequestsMapping.Add("/resources", RequestTypes[STATICPAGE_RH]);

			RequestsMapping.Add("/html", RequestTypes[STATICPAGE_RH]);

			RequestsMapping.Add("/faqs", RequestTypes[STATICPAGE_RH]);

			// All requests with prefix /langpackstatus will be handled by LanguageResourceManager
			RequestsMapping.Add("/langpackstatus", RequestTypes[LANGRESMGR_RH]);

			RequestsMapping.Add("/topicresult", RequestTypes[SEARCHRESULT_RH]);
			// all requests with  prefix "/topicqr/" will be handled by NVPageRequestHandler
			RequestsMapping.Add("/topicqr", RequestTypes[NVPAGE_RH]);
			RequestsMapping.Add("/searchhome", RequestTypes[NVPAGE_RH]);
			RequestsMapping.Add("/allwebpacks", RequestTypes[NVPAGE_RH]);
			RequestsMapping.Add("/allwebsites", RequestTypes[NVPAGE_RH]);

			// all requests with prefix "/content/" are handled by NVPageRequestHandler
			RequestsMapping.Add("/content", RequestTypes[NVPAGE_RH]);
			// all requests with prefix "/searchresult/" are handled by NVPageRequestHandler
			RequestsMapping.Add("/searchresult", RequestTypes[NVPAGE_RH]);
			RequestsMapping.Add("/settings", RequestTypes[PREFERENCES_RH]);
			RequestsMapping.Add("/myplaces", RequestTypes[MYPLACES_RH]);
			RequestsMapping.Add("/savemysubs", RequestTypes[SAVEMYSUBSCRIPTIONS_RH]);
			RequestsMapping.Add("/xml", RequestTypes[CLIENTMENU_RH]);
			RequestsMapping.Add("/sync", RequestTypes[UPDATESYNC_RH]);
			RequestsMapping.Add("/update", RequestTypes[UPDATESYNC_RH]);
			RequestsMapping.Add("/welcome", RequestTypes[NVPAGE_RH]);
			RequestsMapping.Add("/preferences", RequestTypes[NVPAGE_RH]);
			RequestsMapping.Add("/getstarted", RequestTypes[STATICPAGE_RH]);
			RequestsMapping.Add("/policy", RequestTypes[NVPAGE_RH]);
			RequestsMapping.Add("/siteowners", RequestTypes[NVPAGE_RH]);
			RequestsMapping.Add("/credits", RequestTypes[NVPAGE_RH]);
			RequestsMapping.Add("/showstatus", RequestTypes[STATICPAGE_RH]);
			RequestsMapping.Add("/license", RequestTypes[STATICPAGE_RH]);
			RequestsMapping.Add("/isbehindproxy", RequestTypes[UTILITYFUNCTIONS_RH]);
			RequestsMapping.Add("/searchit", RequestTypes[UTILITYFUNCTIONS_RH]);
			RequestsMapping.Add("/status", RequestTypes[UPDATESYNC_RH]);
			// for the same status request
			RequestsMapping.Add("/nvstatus", RequestTypes[UPDATESYNC_RH]);
			RequestsMapping.Add("/capture_page", RequestTypes[UTILITYFUNCTIONS_RH]);
			RequestsMapping.Add("/jsping", RequestTypes[UTILITYFUNCTIONS_RH]);
			RequestsMapping.Add("/activex", RequestTypes[STATICPAGE_RH]);
			RequestsMapping.Add("/contentbrowsepopup", RequestTypes[UTILITYFUNCTIONS_RH]);
			RequestsMapping.Add("/browserbuttonhelppopup", RequestTypes[UTILITYFUNCTIONS_RH]);
			RequestsMapping.Add("/showbrowsefolder", RequestTypes[UTILITYFUNCTIONS_RH]);
			RequestsMapping.Add("/tools", RequestTypes[WHTOOLS_RH]);
			RequestsMapping.Add("/tool", RequestTypes[WHTOOLS_RH]);
			RequestsMapping.Add("/news", RequestTypes[UTILITYFUNCTIONS_RH]);
			RequestsMapping.Add("/get_popup_preference_and_url_uniqueness", RequestTypes[UTILITYFUNCTIONS_RH]);
			RequestsMapping.Add("/location", RequestTypes[UTILITYFUNCTIONS_RH]);
			RequestsMapping.Add("/add_tasks", RequestTypes[UTILITYFUNCTIONS_RH]);

			RequestsMapping.Add("/mysites", RequestTypes[MYSITES_RH]);
			RequestsMapping.Add("/isconnected", RequestTypes[UTILITYFUNCTIONS_RH]);

			RequestsMapping.Add("/mobile", RequestTypes[NVPAGE_RH]);
			// all requests with prefix "/gettags/" are handled by StaticPageRequestHandler
			RequestsMapping.Add("/gettags", RequestTypes[STATICPAGE_RH]);
			RequestsMapping.Add("/addwebpackurl", RequestTypes[UTILITYFUNCTIONS_RH]);

			// all requests with prefix "/tour/" will be handled by ErrorPageRH
			RequestsMapping.Add("/tour", RequestTypes[ERRORPAGE_RH]);
			RequestsMapping.Add("/flash", RequestTypes[STATICPAGE_RH]);

			RequestsMapping.Add("/licensehtml", RequestTypes[ERRORPAGE_RH]);
			RequestsMapping.Add("/eula", RequestTypes[ERRORPAGE_RH]);


			// Each row gets fresh instances of every handler, so two threads never share one of
			// these handler objects.
			for (int i = 0; i < 5; i++)
			{
				Requests[i] = (IRequestHandler[])System.Array.CreateInstance(typeof(IRequestHandler), NUM_REQUEST_TYPES);
				Requests[i][STATICPAGE_RH] = new StaticPageRH();
				Requests[i][SEARCHRESULT_RH] = new SearchResultRH();
				Requests[i][HOMEPAGE_RH] = new HomePageRH();
				// The same Instance is stored in all five rows, so that handler is shared across
				// threads.
				Requests[i][LANGRESMGR_RH] = LanguageResourceManagerRH.Instance;
				Requests[i][MYPLACES_RH] = new MyPlacesRH();
				Requests[i][SAVEMYSUBSCRIPTIONS_RH] = new SaveMySubscriptionsRH();
				Requests[i][PREFERENCES_RH] = new PreferencesRH();
				Requests[i][MYSITES_RH] = new MySitesRH();
				Requests[i][CLIENTMENU_RH] = new ClientMenuRH();
				Requests[i][UPDATESYNC_RH] = new UpdateSyncRH();
				Requests[i][UTILITYFUNCTIONS_RH] = new UtilityFunctionsRH();
				Requests[i][WHTOOLS_RH] = new WHUM.WHToolsRH();
				Requests[i][NVPAGE_RH] = new NVPageRH();
				Requests[i][ERRORPAGE_RH] = new ErrorPageRH();
			}
		}

		#region Static Member Fuctions

		/// <summary>
		/// Gets the handler.
		/// </summary>
		/// <param name="_requestType">Type of the _request.</param>
		/// <returns></returns>
		internal static IRequestHandler GetHandler(string _requestType)
		{
			IRequestHandler result = null;
			// An action string that is not mapped yields null; callers must handle that.
			if (RequestsMapping.Contains(_requestType))
			{
				// The calling thread must have set the "id" named slot to a ThreadId. If it is
				// unset, GetData returns null and reading .id throws NullReferenceException.
				result = (Requests[((ThreadId)System.Threading.Thread.GetData(System.Threading.Thread.GetNamedDataSlot("id"))).id][((RequestType)RequestsMapping[_requestType]).Type]);
			}
			return result;
		}
		#endregion

		#region Subclass
		/// <summary>
		/// Boxes a handler index so the Hashtable can store it as a reference value.
		/// </summary>
		internal class RequestType
		{
			public int Type;
			/// <summary>
			/// Constructor
			/// </summary>
			/// <param name="Type"></param>
			public RequestType(int Type)
			{
				this.Type = Type;
			}
		}
		#endregion
	}
}
