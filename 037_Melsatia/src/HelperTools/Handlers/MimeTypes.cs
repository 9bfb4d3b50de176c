/*
 * Maps lowercase file extensions, dot included, to content types in one shared instance; the
 * static-file handler reads Map and supplies its own default for missing extensions.
 */
using System;
using System.Collections.Specialized;

namespace Melsatia.HelperTools.Handlers
{
  public class MimeTypes
  {
    private static MimeTypes _self;
    public static MimeTypes Instance
    {
      get
      {
        // Rechecked under the lock so that threads racing past the outer test create only one
        // instance.
        if (_self == null)
        {
          lock (_syncRoot)
          {
            if (_self == null)
              _self = new MimeTypes();
          }
        }
        return _self;
      }
    }

    public NameValueCollection Map;

    private static object _syncRoot = new Object();

    public MimeTypes ()
    {
      Map = new NameValueCollection();
      Map[".txt"] = "text/plain";
      Map.Add(".html", "text/html");
      Map.Add(".css", "text/css");
      Map.Add(".js", "application/x-javascript");
      Map.Add(".jpeg", "image/jpeg");
      Map.Add(".jpg", "image/jpeg");
    }
  }
}
