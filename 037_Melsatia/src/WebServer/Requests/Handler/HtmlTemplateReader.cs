/*
 * A base request handler: Process reads a page from the web root into memory, and subclasses
 * decide how SendResponse writes it out.
 */
using System.IO;
using Melsatia.Utilities;
using Melsatia.Settings;

namespace Melsatia.WebServer.Requests.Handler
{
	public abstract class HtmlTemplateReader : IRequestHandler
	{
		protected byte[] _pageBytes;
		protected string _requestType;
		protected string page = string.Empty;

		public abstract bool SendResponse(Connection conn);

		public virtual void Clear()
		{
			_pageBytes = null;
			page = string.Empty;
		}

		public virtual bool Process(QueryString qs, HttpHeaders hh, string url, string path, string requestType)
		{
			// page is empty unless a subclass sets it; Clear resets it along with the buffered
			// bytes.
			string pagePath = MelsatiaSettings.Instance.WebRoot + page;
			FileStream pageStream = new FileStream(pagePath, FileMode.Open, FileAccess.Read);
			_pageBytes = new byte[pageStream.Length];
			pageStream.Read(_pageBytes, 0, (int)pageStream.Length);
			pageStream.Close();
			return true;
		}
	}
}
