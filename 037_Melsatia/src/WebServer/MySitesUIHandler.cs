/*
 * Implements UIHandler.GetUIData without any UI data: every query and path yields null.
 */
using Melsatia.Utilities;
using Melsatia.Globalization;

namespace Melsatia.WebServer
{
  /// <summary>
  /// MysitesUIHandler
  /// </summary>
  public class MySitesUIHandler : UIHandler
  {
    #region IUIHandler Members

    public SearchResult GetUIData (QueryString qs, string path)
    {
      return null;
    }


    #endregion
  }
}
