/*
 * Base class for rewriting an XHTML page. LoadPage parses the bytes into _xhtmlDocument.
 * ProcessPage then walks every node depth-first, hands each melsatiascript element to ApplyScript,
 * and serializes the document back to bytes. Subclasses override ApplyScript for their own script
 * names, reading values that callers stored with AddParameter. A second processor set through Next
 * runs its node walk over the same document. LoadPage must succeed before ProcessPage is called,
 * because ProcessPage uses _xhtmlDocument directly.
 */
using System;
using System.Xml;
using System.IO;
using System.Text;
using System.Collections;
using System.Security;

using Melsatia.Utilities;
using Melsatia.Users;
using Melsatia.Logging;

namespace Melsatia.WebServer.Requests
{
	public abstract class ScriptProcessor
	{
		#region constants
		protected const string MELSATIA_SCRIPT_NODE = "melsatiascript";
		private const string welcomeUser = "WelcomeUser";
		#endregion

		#region members
		protected Hashtable _scriptParameters;
		protected XmlDocument _xhtmlDocument;
		private ScriptProcessor _next;
		#endregion

		public ScriptProcessor()
		{
			_scriptParameters = new Hashtable(10);
		}


		#region properties
		public ScriptProcessor Next
		{
			set
			{
				_next = value;
			}
		}
		#endregion

		#region public methods
		public void AddParameter(string paramName, object paramValue)
		{
			_scriptParameters[paramName] = paramValue;
		}

		/// <summary>
		/// Loads the page.
		/// </summary>
		/// <param name="page">The page to parse.</param>
		/// <returns>Returns true if load and parse was succesfull, else false.</returns>
		public bool LoadPage(byte[] page)
		{
			try
			{
				Encoding utf8 = Encoding.UTF8;

				// The bytes are read as UTF-8 and re-encoded as UTF-8 before
				// parsing.
				page = Encoding.Convert(utf8, utf8, page);

				_xhtmlDocument = new XmlDocument();
				
				XmlTextReader reader = new XmlTextReader(new MemoryStream(page));
				// With both resolvers set to null, external DTDs and entities referenced by the
				// page are not fetched.
				reader.XmlResolver = null;
				_xhtmlDocument.XmlResolver = null;

				_xhtmlDocument.Load(reader);



				return true;
			}
			catch(Exception)
			{
				//Badly formatted XHTML
				return false;
			}
		}

		public virtual byte[] ProcessPage()
		{
			ProcessNode(_xhtmlDocument);

			if(_next != null)
			{
				// Only the chained processor's ProcessNode runs, so a processor chained after
				// _next is not reached.
				_next.ProcessNode(_xhtmlDocument);
			}
			
			MemoryStream ms = new MemoryStream();

			_xhtmlDocument.Save(ms);

			
			long size = ms.Length;

			byte[] bytes;

			bytes = new byte[size];

			ms.Seek(0, SeekOrigin.Begin);

			// The whole saved document is copied into an array sized to the stream's length.
			ms.Read(bytes, 0, (int)size); 

			return bytes;
		}

		protected virtual void ProcessNode(XmlNode node)
		{
			//Search through the Nodes
			//for each melsatiascript node found, call ApplyScript
			if(IsMelsatiaNode(node))
			{
				ApplyScript(node);
			}

			if(node.HasChildNodes)
			{
				XmlNodeList nodes = node.ChildNodes;

				//for each modeList Node
				foreach(XmlNode childNode in nodes)
				{
					ProcessNode(childNode);
				}
			}
		}

		protected bool IsMelsatiaNode(XmlNode node)
		{

			// Element names are compared case-insensitively.
			if(node.Name.ToLower().Equals(MELSATIA_SCRIPT_NODE))
			{
				return true;
			}
			return false;
		}

		protected virtual void ApplyScript(XmlNode node)
		{
			try
			{
				// A node without a name attribute throws here; the catch below ignores it and
				// leaves the node unchanged.
				string methodName = node.Attributes["name"].Value;

				switch(methodName)
				{
					case welcomeUser:
						Melsatia.Users.User user = Melsatia.Users.UserProfileManager.Instance.ActiveUser; 
						// The user name is escaped because InnerXml parses its text as markup.
						string userName = SecurityElement.Escape(user.Name);                 
						string replText = @"Welcome <strong>"+userName+"</strong>";                 
						node.InnerXml = replText;                 
						break;
				}
			}
			catch(Exception)
			{
			}
		}
		#endregion
	}
}
