/*
 * Runs a tool's script and sends its output back as an HTML page with status 200. The path's third
 * slash-separated part names the tool, which is looked up through WHTFactory. The fourth part,
 * slashes included, names the script relative to the tool's folder. Only tools flagged
 * interested_in_cgi run anything, and a missing or out-of-folder script gets a 404 page. A tool
 * that is unknown or not flagged gets a 500 page and a false result.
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
	public class WHTCgiHandler
	{
    public static bool handle (WHToolsRH tools_rh, Connection conn)
    {
      string[] words = tools_rh.path.Split (new char[] { '/' }, 4);
      MelsatiaHelperTool tool = WHTFactory.Instance.ToolByName (words[2]);

      Resource rm = Resource.Instance.GetResource ();

      if (tool != null && tool.interested_in_cgi == true)
      {

        string uri = Path.Combine (
          tool.folder,
          words[3]);

        // Both tests are needed: a script such as "../other/run.sh" can exist but resolve outside
        // the tool folder, so it is refused.
        if (!File.Exists (uri) || !IsInsideFolder (tool.folder, uri)) {
          conn.WriteEntireResponseFromString (404, Connection.HTMLCONTENTTYPE,
            new MelsatiaErrorRH().GetErrorPage (200, rm.GetString( "InvalidRequestHeading", Resource.Instance.CurrentCulture), 
            string.Format(rm.GetString( "InvalidRequest", Resource.Instance.CurrentCulture), new object[0])),
            false);
          return true;
        }

        string output = null;

        // Any failure while running the script is sent as the body "ERR" with status 200.
        try {
          output = CommandRunner.Instance.GetOutput (uri, null);
        } catch (Exception ex) {
          output = "ERR";
        }

        conn.WriteEntireResponseFromBytes (200, Connection.HTMLCONTENTTYPE,
          System.Text.Encoding.UTF8.GetBytes(output),
          false);
        return true;
      }

      // the path belongs to a service, but was not handled because the service
      // is either not installed, or the URI is not configured.
      conn.WriteEntireResponseFromString (500, Connection.HTMLCONTENTTYPE,
        new MelsatiaErrorRH().GetErrorPage (200, rm.GetString( "InvalidRequestHeading", Resource.Instance.CurrentCulture), 
        string.Format(rm.GetString( "InvalidRequest", Resource.Instance.CurrentCulture), new object[0])),
        false);
      return false;
    }

    // only run scripts that lie within the tool's own folder
    private static bool IsInsideFolder (string folder, string file)
    {
      // The appended separator keeps a sibling such as "/tools/abc" from passing as inside
      // "/tools/ab".
      string root = Path.GetFullPath (folder).TrimEnd (Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
      return Path.GetFullPath (file).StartsWith (root, StringComparison.OrdinalIgnoreCase);
    }
	}
}
