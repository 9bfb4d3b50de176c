/*
 * Plain data holders that describe a request: an id, description, path, origin path, HTML page and
 * an Action that names a handler class. The properties only store and return values, with no
 * checks, and the constructors set nothing.
 */
using System;
using System.Resources;
using System.IO;
using System.Runtime.Remoting;
using Melsatia.WebServer;
using Melsatia.WebServer.Logger;
using Melsatia.Globalization;





namespace Melsatia.WebServer.Requests
{
	public class Request
	{
		string _requestID;
		string _desc;
		string _path;
		string _fromPath;
		Melsatia.WebServer.Requests.Action _action;
		string _page;

		public Request()
		{
		}

		public string RequestID 
		{
			get
			{
				return(_requestID);
			}
			set
			{
				_requestID = value;
			}
		}

		public string Description
		{
			get
			{
				return(_desc);
			}
			set
			{
				_desc = value;
			}
		}

		
		public string Path
		{
			get
			{
				return(_path);
			}
			set
			{
				_path = value;
			}
		}

		public string FromPath
		{
			get
			{
				return(_fromPath);
			}
			set
			{
				_fromPath = value;
			}
		}

		/// <summary>
		/// Null until assigned, since the constructor creates no Action.
		/// </summary>
		public Melsatia.WebServer.Requests.Action Action
		{
			get
			{
				return(_action);
			}
			set
			{
				_action = value;
			}
		}

		public string HtmlPage
		{
			get
			{
				return(_page);
			}
			set
			{
				_page = value;
			}
		}	
	}

	public class Action
	{

		string _requestHandlerClass;
		
		public Action()
		{		
		}


		/// <summary>
		/// Held only as a string; nothing here resolves it or checks that the class exists.
		/// </summary>
		public string RequestHandlerClass
		{
			get
			{
				return(_requestHandlerClass);
			}
			set
			{
				_requestHandlerClass = value;
			}
		}
	}
}
