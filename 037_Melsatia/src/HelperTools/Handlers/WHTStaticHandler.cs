/*
 * Serves files from the static subfolder of the tool named by the path's third part, reading each
 * file whole into memory and sending it with status 200. The content type comes from MimeTypes by
 * lowercase extension, with application/octet-stream as the fallback. A missing file, or one
 * resolving outside the static folder, gets a 404 page and true. An unknown tool gets a 500 page
 * and false.
 */
using System;
using System.IO;
using Melsatia.Globalization;
using Melsatia.Utilities;
using Melsatia.HelperTools.Executor;
using Melsatia.HelperTools.Tool;
using Melsatia.WebServer;

namespace Melsatia.HelperTools.Handlers
{
	public class WHTStaticHandler
  {
    public static bool handle (WHToolsRH tools_rh, Connection conn)
    {
      // With a limit of 4 parts, the fourth part keeps any further slashes, so words[3] can be a
      // nested path under the static folder; a path with fewer than four parts names no file.
      string[] words = tools_rh.path.Split (new char[] { '/' }, 4);
      MelsatiaHelperTool tool = WHTFactory.Instance.ToolByName (words[2]);

      Resource rm = Resource.Instance.GetResource ();

      if (tool != null)
      {
        string staticFolder = Path.Combine(
          tool.folder,
          "static"
          );
        // With no fourth part the path is the static folder itself, for which File.Exists reports
        // false, so the request ends in a 404.
        string uri = Path.Combine( staticFolder, words.Length > 3 ? words[3] : "");

        string contentType = "";
        if (File.Exists (uri) && IsInsideFolder (staticFolder, uri)) {
          // For example "Logo.JPG" gives ".jpg" and image/jpeg, while ".png" has no entry and
          // falls back to application/octet-stream.
          contentType = MimeTypes.Instance.Map[Path.GetExtension(uri).ToLower()];
          if (contentType == null || contentType == "")
            contentType = "application/octet-stream";
          FileStream f = File.OpenRead (uri);
          byte[] data = new byte[f.Length];
          f.Read (data, 0, data.Length);
          f.Close ();
          conn.WriteEntireResponseFromBytes (200, contentType, data, false);
        } else {
          conn.WriteEntireResponseFromString (404, Connection.HTMLCONTENTTYPE,
            new MelsatiaErrorRH().GetErrorPage (200, rm.GetString( "InvalidRequestHeading", Resource.Instance.CurrentCulture), 
            string.Format(rm.GetString( "InvalidRequest", Resource.Instance.CurrentCulture), new object[0])),
            false);
        }
        return true;
      }

      conn.WriteEntireResponseFromString (500, Connection.HTMLCONTENTTYPE,
        new MelsatiaErrorRH().GetErrorPage (200, rm.GetString( "InvalidRequestHeading", Resource.Instance.CurrentCulture), 
        string.Format(rm.GetString( "InvalidRequest", Resource.Instance.CurrentCulture), new object[0])),
        false);
      return false;
    }

    // only serve files that lie within the tool's static folder
    private static bool IsInsideFolder (string folder, string file)
    {
      // Both sides are made absolute, so ".." parts are resolved before the prefix test, and the
      // comparison ignores case.
      string root = Path.GetFullPath (folder).TrimEnd (Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
      return Path.GetFullPath (file).StartsWith (root, StringComparison.OrdinalIgnoreCase);
    }
	}
}
