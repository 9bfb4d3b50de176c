using Melsatia.Settings;
using Melsatia.Subscriptions;
using Melsatia.Utilities;
using Melsatia.Util;
using Melsatia.XMLStore;
using System.Diagnostics;
using Melsatia.Globalization;

namespace Melsatia.WebServer.Requests.Handler
{
    /// <summary>
    /// Interface to handle a web request
    /// </summary>
    public interface IRequestHandler
    {
        //Returns true if data available
        bool Process( QueryString qs, HttpHeaders hh, string url, string path, string requestType );
        /// <summary>
        /// Called after Process returns true; Clear then frees what Process allocated, so a handler
        /// can be reused.
        /// </summary>
        bool SendResponse( Connection conn );
        //Clear state such as freeing the memory buffer
        //allocate in Process method
        void Clear();
    }
}
