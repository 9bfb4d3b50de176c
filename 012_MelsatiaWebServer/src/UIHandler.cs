/*
 * Declares the server's severity and search-type enums and an interface that turns a query string
 * and path into a SearchResult.
 */
using Melsatia.WebServer;
using Melsatia.Utilities;
using Melsatia.Store;
using Melsatia.Searching;
using Melsatia.Settings;
using Melsatia.Globalization;

namespace Melsatia.WebServer
{
	public enum ExceptionSeverity {SEVERITY_HIGH = 0 , SEVERITY_LOW}

	public enum SearchType {search = 0 , browseui = 1 , editorpick = 3 }

	public interface UIHandler
	{
		SearchResult GetUIData(QueryString qs, string path); 
	}
}
