using System;
using System.IO;
using System.Text;
using System.Xml;

using Melsatia.WebServer;
using Melsatia.CalroNix;
using Melsatia.Globalization;
using Melsatia.Utilities;
using Melsatia.Update;



namespace Melsatia.WebServer.Requests.Handler
{
  /// <summary>
  /// ClientMenuRH handles client requests for the menu and library XML
  /// </summary>
  public class ClientMenuRH : IRequestHandler
  {
    const string ERROR_HTML_TEMPLATE = "melsatiaerr.html";

    Melsatia.Utilities.QueryString _qs;
    Resource rm = Resource.Instance.GetResource();

    // Our Top Menu XML Resource File
    string TOP_MENU_XML_RESOURCE = "TopMenuList.xml";

    #region IRequestHandler Members

    public ClientMenuRH ()
    {
    }

    public void Clear ()
    {
      _qs = null;
    }

    public bool Process (Melsatia.Utilities.QueryString qs, HttpHeaders hh, string url, string path, string requestType)
    {
      // Get the Querystring
      _qs = qs;
      return true;
    }

    public bool SendResponse (Connection conn)
    {
      // The indexer may give null when "request" is absent; null matches no case and falls to the
      // error page.
      string request = _qs[ "request"];
      
      string xmlResult = string.Empty;
      switch (request)
      {
        case "leftmenu":
          // construct all the xml for the left menu
          xmlResult = ConstructLeftMenuList ();
          conn.WriteEntireResponseFromString (200, Connection.XMLCONTENTTYPE, xmlResult, false);
          break;

        case "library":
          // construct all the xml for the library here
          xmlResult = ConstructLibraryInfo ();
          conn.WriteEntireResponseFromString (200, Connection.XMLCONTENTTYPE, xmlResult, false);
          break;

        case "topmenu":
          // Send the topmenu file
          string xmlFile = Path.Combine (Melsatia.Settings.MelsatiaSettings.Instance.WebRoot, TOP_MENU_XML_RESOURCE);
          // The top menu file is sent from the web root as it is, without parsing.
          conn.WriteEntireResponseFromFile (xmlFile, false);
          break;

        // Unknown requests still get HTTP 200, with the error shown in the HTML body.
        default:
          conn.WriteEntireResponseFromString (200, Connection.HTMLCONTENTTYPE,
            new MelsatiaErrorRH().GetErrorPage (200, rm.GetString( "InvalidRequestHeading", Resource.Instance.CurrentCulture), 
            string.Format(rm.GetString( "InvalidRequest", Resource.Instance.CurrentCulture), new object[0])), false);
          break;
      }

      return true;
    }


    /// <summary>
    /// Builds the left menu: the local store first, then one Menu block per storage card of each
    /// connected remote device, all inside one Response element.
    /// </summary>
    private string ConstructLeftMenuList ()
    {
      // The capacity is only a starting size; the stream grows as the writer fills it.
      MemoryStream mem = new MemoryStream (400); // 400 should be about right, will grow if required
      string menuList = string.Empty;

      // Use the MemoryStream with an XmlTextWriter to build up the XML
      XmlTextWriter xmlwriter = new XmlTextWriter (mem, System.Text.Encoding.UTF8);
      xmlwriter.WriteStartDocument (true);
      xmlwriter.WriteStartElement ("Response");

      // -----------------------------------------------------------------------
      // Write out the main store
      // -----------------------------------------------------------------------
      // get the store local and update the stats
      Melsatia.Store.IStore localStore = Melsatia.Store.StoreManager.Instance.GetLocalStore ();
      // Refreshes the store's statistics before they are read, so the sizes written below reflect
      // the current state.
      Melsatia.Store.StoreManager.Instance.UpdateLocalStore (localStore);

      // Write the Store
      WriteStoreXMLBlock (
        xmlwriter, 
        "My Library", 
        localStore.Id.ToString(), 
        "melsatia", 
        localStore.getStoreType().ToString(), 
        LibraryUtilities.AdjustStorageSize(((ulong)localStore.TotalStorage*LibraryUtilities.MB)), 
        LibraryUtilities.AdjustStorageSize(((ulong)localStore.AvailableStorage*LibraryUtilities.MB)), 
        LibraryUtilities.AdjustStorageSize(((ulong)localStore.getLibrarySize())));

      // -----------------------------------------------------------------------
      // Write out any other cards that the device is using
      // -----------------------------------------------------------------------
      DeviceManager.IDevice [] remoteDevices = DeviceManager.RemoteDeviceManager.Instance.RepopulateRemoteObjects ();
      // Null means no remote devices; only the local store is written then.
      if (remoteDevices != null)
      {
        foreach (DeviceManager.IDevice device in remoteDevices)
        {
          if (device.isConnected)
          {
            DeviceManager.CardInfo [] cardsInfo = device.getStorageCardsInfo ();
            if (cardsInfo != null)
            {
              foreach (DeviceManager.CardInfo info in  cardsInfo)
              {
                // An empty or null storeid falls back to the card name, so every card block still
                // gets a non-empty ID as long as it has a name.
                string cardid = info.storeid == null || info.storeid == string.Empty ? info.cardname : info.storeid; // set the card id

                // As for the local store, ID carries the card's id and Type is the fixed "melsatia".
                WriteStoreXMLBlock (xmlwriter, info.cardname, 
                  cardid, "melsatia", 
                  "DeviceCard", 
                  LibraryUtilities.AdjustStorageSize((ulong)info.totalSpace), 
                  LibraryUtilities.AdjustStorageSize((ulong)info.freeSpace), 
                  LibraryUtilities.AdjustStorageSize((ulong)info.librarysize));
              }
            }
          }
        }
      }

      // Finish it all off
      xmlwriter.WriteEndDocument (); // set the end document to close all open elements
      // Close flushes the writer into the memory stream; reading the stream before this would give
      // truncated XML.
      xmlwriter.Close (); // this should write whats remaining in the buffers, leaving...
      // The bytes are decoded with the same UTF-8 encoding the writer used, so the string matches
      // what was written, including any leading byte-order mark.
      menuList = System.Text.Encoding.UTF8.GetString(mem.ToArray());//...the string to be constructed

      return menuList;
    }

    /// <summary>
    /// Same as the left menu but with the local store only, without remote device cards.
    /// </summary>
    private string ConstructLibraryInfo ()
    {
      MemoryStream mem = new MemoryStream (400); // 400 should be about right, will grow if required
      string menuList = string.Empty;

      // Use the MemoryStream with an XmlTextWriter to build up the XML
      XmlTextWriter xmlwriter = new XmlTextWriter (mem, System.Text.Encoding.UTF8);
      xmlwriter.WriteStartDocument (true);
      xmlwriter.WriteStartElement ("Response");

      // -----------------------------------------------------------------------
      // Write out the main store
      // -----------------------------------------------------------------------
      // get the store local and update the stats
      Melsatia.Store.IStore localStore = Melsatia.Store.StoreManager.Instance.GetLocalStore ();
      Melsatia.Store.StoreManager.Instance.UpdateLocalStore (localStore);

      // Write the Store
      WriteStoreXMLBlock (
        xmlwriter, 
        "My Library", 
        localStore.Id.ToString(), 
        "melsatia", 
        localStore.getStoreType().ToString(), 
        LibraryUtilities.AdjustStorageSize(((ulong)localStore.TotalStorage*LibraryUtilities.MB)), 
        LibraryUtilities.AdjustStorageSize(((ulong)localStore.AvailableStorage*LibraryUtilities.MB)), 
        LibraryUtilities.AdjustStorageSize(((ulong)localStore.getLibrarySize())));

      // Finish it all off
      xmlwriter.WriteEndDocument (); // set the end document to close all open elements
      xmlwriter.Close (); // this should write whats remaining in the buffers, leaving...
      menuList = System.Text.Encoding.UTF8.GetString(mem.ToArray());//...the string to be constructed

      return menuList;
    }
    
    /// <summary>
    /// Writes one Menu element; the order of the child elements here is the order clients receive.
    /// </summary>
    private void WriteStoreXMLBlock (XmlTextWriter xmlwriter, string name, string id, string type, string cardtype, string totalstorage, string availablestorage, string librarysize)
    {
      xmlwriter.WriteStartElement ("Menu");
      xmlwriter.WriteElementString ("Name", name); // name
      xmlwriter.WriteElementString ("ID", id); // id
      xmlwriter.WriteElementString ("Type", type); // card|store|mysites|downloads|...
      xmlwriter.WriteElementString ("CardType", cardtype); // LocalStore|NAS|USB|MemoryCard
      xmlwriter.WriteElementString ("TotalStorage", totalstorage); // total storage
      xmlwriter.WriteElementString ("AvailableSpace", availablestorage); // available space
      xmlwriter.WriteElementString ("LibrarySize", librarysize); // library size 
      xmlwriter.WriteEndElement ();
    }

    /// <summary>
    /// Returns the favourites as raw UTF-8 bytes instead of a string; an empty Favorites element is
    /// written when the store has no sites.
    /// </summary>
    private byte[] ConstructFavoritesListForStore (System.Guid storeID)
    {
      MemoryStream mem = new MemoryStream (400); // 400 should be about right, will grow if required
      string menuList = string.Empty;

      // Retrieve the favorite sites for this store
      Melsatia.MySites.Site [] favSites = Melsatia.Store.StoreManager.Instance.GetMySitesByStore (storeID);

      // Use the MemoryStream with an XmlTextWriter to build up the XML
      XmlTextWriter xmlwriter = new XmlTextWriter (mem, System.Text.Encoding.UTF8);
      xmlwriter.WriteStartDocument (true);
      xmlwriter.WriteStartElement ("Response");
      xmlwriter.WriteStartElement ("Favorites");
      
      if (favSites != null)
      {
        for (int i = 0; i < favSites.Length; i++)
        {
          xmlwriter.WriteStartElement ("Favorite");
          xmlwriter.WriteElementString ("SiteName", favSites[i].Name);
          xmlwriter.WriteElementString ("SiteURL", favSites[i].SiteURL);
          xmlwriter.WriteElementString ("SiteLinkLevel", favSites[i].SiteLinkLevel.ToString());
          xmlwriter.WriteEndElement ();
        }
      }

      xmlwriter.WriteEndElement ();
      xmlwriter.WriteEndElement ();

      // Finish it all off
      xmlwriter.WriteEndDocument (); // set the end document to close all open elements
      xmlwriter.Close (); // this should write whats remaining in the buffers, leaving...

      return mem.ToArray ();
    }


    #endregion
  }
}
