/*
 * Contract that builds a SearchResult from a request's query string and path.
 */
using Melsatia.Utilities;

namespace Melsatia.WebServer
{
    public interface UIHandler
    {
        SearchResult GetUIData( QueryString qs, string path );
    }
}
