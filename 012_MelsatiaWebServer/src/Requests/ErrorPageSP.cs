/*
 * Fills error pages: a melsatiascript node named "addErrorDetails" is replaced by a text node that
 * holds that parameter's string.
 */
using System.Xml;

namespace Melsatia.WebServer.Requests
{
	/// <summary>
	/// Summary description for ErrorPageSP.
	/// </summary>
	public class ErrorPageSP : ScriptProcessor
	{
		private const string errorDetailsTag	= "addErrorDetails";

		public ErrorPageSP()
		{

		}

		protected override void ApplyScript(System.Xml.XmlNode node)
		{
			base.ApplyScript (node);
			
			string attrVal = node.Attributes["name"].Value;

			switch(attrVal)
			{ 
				case errorDetailsTag:
					string obj = _scriptParameters[errorDetailsTag] as string;
					
					// If the parameter is missing or not a string, the script node is left in
					// place.
					if ( obj != null )
					{
						XmlText cdata = _xhtmlDocument.CreateTextNode(obj);
						XmlNode nprnt = node.ParentNode;
						nprnt.ReplaceChild(cdata, node);
					}
					break;
				default:
					break;
			}
		}
	}
}
