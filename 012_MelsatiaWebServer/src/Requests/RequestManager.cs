/*
 * Maps request paths to handler objects. The static constructor fills a path-to-type table and a
 * grid of handler instances with one row per thread id. GetHandler looks up the path, reads the
 * calling thread's id from the named data slot "id", and returns the handler in that row for that
 * type. Each thread that sets that slot gets its own handler objects.
 */
using System;
using System.Collections;
using Melsatia.WebServer.Requests.Handler;
using System.Threading;



namespace Melsatia.WebServer.Requests
{
	/// <summary>
	/// Summary description for RequestManager.
	/// </summary>
	public class RequestManager
	{
		
		

	
		/// <summary>
		/// Wraps a handler-type index so each mapping entry holds a shared RequestType object
		/// rather than a plain int.
		/// </summary>
		internal class RequestType
		{
			public int Type;
			public RequestType(int Type)
			{
				this.Type = Type;
			}
		}
		
		/// <summary>
		/// Request Handlers type
		/// </summary>
		private const int NUM_REQUEST_TYPES					= 3 ;
		/// <summary>
		/// These values index both RequestTypes and each inner handler array, so they must stay
		/// below NUM_REQUEST_TYPES.
		/// </summary>
		private const int STATICPAGE_RH						= 0;
		private const int SEARCHRESULT_RH					= 1;
		private const int HOMEPAGE_RH						= 2;
		
		private static Hashtable RequestsMapping;
		private static IRequestHandler[][] Requests;
		private static RequestType[] RequestTypes;
		
		static RequestManager()
		{
			RequestsMapping = new Hashtable(100);
			Requests = (IRequestHandler[][]) Array.CreateInstance(typeof(IRequestHandler[]), NUM_REQUEST_TYPES);
			RequestTypes = new RequestType[NUM_REQUEST_TYPES];
			RequestTypes[STATICPAGE_RH] = new RequestType(STATICPAGE_RH);
			RequestTypes[SEARCHRESULT_RH] = new RequestType(SEARCHRESULT_RH);
			RequestTypes[HOMEPAGE_RH] = new RequestType(HOMEPAGE_RH);
			
			RequestsMapping = new Hashtable(70);
			// Hashtable.Add throws on a duplicate key, and an exception here makes the type fail
			// to initialise, so every path below must be unique.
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

			RequestsMapping.Add("/browseui", RequestTypes[SEARCHRESULT_RH]);
			RequestsMapping.Add("/editorpick", RequestTypes[SEARCHRESULT_RH]);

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

			RequestsMapping.Add("/searchresult", RequestTypes[SEARCHRESULT_RH]);

			RequestsMapping.Add("/allwebsites", RequestTypes[STATICPAGE_RH]);
			RequestsMapping.Add("/alltags", RequestTypes[STATICPAGE_RH]);
			RequestsMapping.Add("/allwebpacks", RequestTypes[STATICPAGE_RH]);

			RequestsMapping.Add("/mainpage", RequestTypes[STATICPAGE_RH]);

			RequestsMapping.Add("/cssfordevice", RequestTypes[STATICPAGE_RH]);




			// The outer index is the thread id, so ids 0 to 2 are served. Each row gets fresh
			// handler instances, so threads with different ids never share one.
			for(int l = 0; l < NUM_REQUEST_TYPES; l++)
			{
				Requests[l] = (IRequestHandler[])Array.CreateInstance(typeof(IRequestHandler), NUM_REQUEST_TYPES );
				Requests[l][STATICPAGE_RH] = new StaticPageRH();
				Requests[l][SEARCHRESULT_RH] = new SearchResultRH();
				Requests[l][HOMEPAGE_RH] = new HomePageRH();
			}

		}
		/// <summary>
		/// Needs the calling thread's "id" slot to hold a ThreadId before the call, or the cast
		/// fails. For example, "/home" maps to HOMEPAGE_RH (2); on thread id 1 this returns
		/// Requests[1][2], a HomePageRH.
		/// </summary>
		internal static IRequestHandler GetHandler(string _requestType)
		{
			IRequestHandler _requestHandler = null;
			// The match is exact and case-sensitive, so "/home/x" or "/Home" finds nothing and
			// null is returned.
			if(RequestsMapping.Contains(_requestType))
			{
				_requestHandler = Requests[((ThreadId)Thread.GetData(Thread.GetNamedDataSlot("id"))).id][((RequestType)RequestsMapping[_requestType]).Type];
			}
			return _requestHandler;
		}

	
	}

}
