/*
 * Extends ScriptProcessor so that a page's addErrorDetails script node is swapped for the text
 * stored under that parameter name, after the base handling has run.
 */
using System.Xml;

namespace Melsatia.WebServer.Requests
{
	//inherits from the base class to deal with specific cases needed for errorpage
	public class ErrorPageSP : ScriptProcessor
	{
		#region constants
		private const string errorDetailsTag = "addErrorDetails";
		#endregion

		protected override void ApplyScript(XmlNode node)
		{
			base.ApplyScript(node);

			string methodName = node.Attributes["name"].Value;

			switch(methodName)
			{
				case errorDetailsTag:
					string errorText = _scriptParameters[errorDetailsTag] as string;

					if(errorText != null)
					{
						XmlNode errorNode = _xhtmlDocument.CreateTextNode(errorText);

						XmlNode parentNode = node.ParentNode;
						
							// The node is replaced by a text node, so the error text is not parsed
							// as markup.
							parentNode.ReplaceChild(errorNode,node);
					}
					break;
			}
		}

		#region constructors
		public ErrorPageSP()
		{
		}
		#endregion
	}
}
