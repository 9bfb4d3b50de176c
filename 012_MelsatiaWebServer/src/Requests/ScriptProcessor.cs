/*
 * Loads an XHTML page into an XmlDocument and walks every node, handing each "melsatiascript"
 * element to ApplyScript, which subclasses override to rewrite it. Parameters are added by name
 * beforehand. An optional Next processor makes a second pass over the same document, and the
 * result is serialized back to bytes.
 */
using System;
using System.IO;
using System.Xml;
using System.Collections;
using System.Text;

namespace Melsatia.WebServer.Requests
{
	/// <summary>
	/// Summary description for ScriptProcessor.
	/// </summary>
	public abstract class ScriptProcessor
	{
		protected const string MELSATIA_SCRIPT_NODE	= "melsatiascript";
		const string welcomeUser = "WelcomeUser"; 

		/// <summary>
		/// Set through Next; only this one link is followed, since ProcessPage calls
		/// _next.ProcessNode rather than _next.ProcessPage.
		/// </summary>
		private ScriptProcessor		_next			= null;
		
		protected Hashtable			_scriptParameters;
		protected XmlDocument		_xhtmlDocument;

		public ScriptProcessor()
		{
			_scriptParameters	= new Hashtable(10);
		}

		public ScriptProcessor Next
		{
			set { _next = value;}
		}

		public void AddParameter(string paramName, object paramValue)
		{
			_scriptParameters[paramName] = paramValue;
		}

		public bool LoadPage(byte[] page)
		{
			try
			{
				Encoding fromEncoding = Encoding.UTF8;
				Encoding toEncoding = Encoding.UTF8;
				// Converts UTF-8 to UTF-8, so the bytes pass through the encoder without a change
				// of encoding.
				page = Encoding.Convert(fromEncoding, toEncoding, page);

				_xhtmlDocument = new XmlDocument();
				XmlTextReader textReader = new XmlTextReader(new MemoryStream(page));
				// With both resolvers null, the loader does not fetch external DTDs or entities;
				// any parse failure makes LoadPage return false.
				textReader.XmlResolver = null;
				_xhtmlDocument.XmlResolver = null;
				_xhtmlDocument.Load(textReader);
				return true;
			}
			catch(Exception)
			{
				return false;
			}
		}

		public virtual byte[] ProcessPage()
		{
			ProcessNode(_xhtmlDocument);

			if ( _next != null )
			{			
				_next.ProcessNode(_xhtmlDocument); 
			}

			MemoryStream outStream = new MemoryStream();
			_xhtmlDocument.Save(outStream);

			long length = outStream.Length;
			byte[] retBuf = new byte[length];
			
			outStream.Seek(0, System.IO.SeekOrigin.Begin);
			outStream.Read(retBuf, 0, (int)length );

			return retBuf;
		}

		/// <summary>
		/// Depth-first: a script node is applied before its children are visited.
		/// </summary>
		protected virtual void ProcessNode(XmlNode node)
		{
			if ( IsMelsatiaNode(node) )
			{			
				ApplyScript(node);
			}
			
			if (node.HasChildNodes)
			{
				XmlNodeList nodeList = node.ChildNodes;
				foreach(XmlNode loopNode in nodeList)
				{
					ProcessNode(loopNode);
				}
			}
		}

		protected  bool IsMelsatiaNode(XmlNode node)
		{
			// The element name is matched without regard to case, so "MelsatiaScript" also
			// qualifies.
			if ( node.Name.ToLower().Equals(MELSATIA_SCRIPT_NODE) )
				return true;
			return false;
		}
		
		protected virtual void ApplyScript(XmlNode node)
		{
			try
			{
				string attrVal = node.Attributes["name"].Value;
			}
			catch(Exception)
			{
			}
		}

	}
}
