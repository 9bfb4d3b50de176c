/*
 * Serves the "my places" page and two JSON payloads that describe a store's subscriptions and
 * favorite sites. The resourceType query parameter picks which one is built. Process prepares
 * either the HTML template through the base reader or a JSON string held in a field. SendResponse
 * then writes whatever was prepared, so both calls must run in that order on the same instance.
 * Subscriptions come from GetSubscriptions, which asks StoreManager for a store by GUID and falls
 * back to a remote device from RemoteDeviceManager when that fails.
 */
using System.Collections;
using System;
using System.IO;
using System.Text;
using System.Diagnostics;

using Melsatia.Subscriptions;
using Melsatia.Store;
using Melsatia.Globalization;
using Melsatia.Utilities;
using Melsatia.MySites;
using Melsatia.MySites.Manager;
using Melsatia.CalroNix;

using DeviceManager;
using Melsatia.Update;

namespace Melsatia.WebServer.Requests.Handler
{
    /// <summary>
    /// Request handler whose per-request state lives in instance fields. Process fills those fields
    /// and SendResponse reads them.
    /// </summary>
    public class MyPlacesRH : HtmlTemplateReader
    {
        /// <summary>
        /// Resource lookup used only for the localized "InProgress" placeholder that is shown as a
        /// size before a real size is known.
        /// </summary>
        protected Resource rm = Resource.Instance.GetResource();
        /// <summary>
        /// Set by Process from the query string and read by SendResponse to choose between the JSON
        /// text body and the page bytes.
        /// </summary>
        private string requestResourceType = string.Empty;
        /// <summary>
        /// JSON body built by one of the Construct methods during Process and written out later by
        /// SendResponse.
        /// </summary>
        private string JSONString = string.Empty;

        /// <summary>
        /// Loads a page in so it is prepared to be sent to the client
        /// </summary>
        /// <param name="qs">Query string passed to server</param>
        /// <param name="hh">HTTP header that was passed to the server</param>
        /// <param name="url">Url requested by client</param>
        /// <param name="path">Path that client should retrieve the url too</param>
        /// <param name="requestType">Was this a GET or a POST</param>
        /// <returns>Returns true if the page was prepared to be sent successfully. Returns false otherwise</returns>
        public override bool Process(QueryString qs, HttpHeaders hh, string url, string path, string requestType)
        {
            // The lowercased request type is what the html branch passes on to the base Process.
            _requestType = requestType.ToLower();
            // Page bytes are reset on every call, so the bytes from an earlier request on this
            // instance are not reused.
            _pageBytes = null;
            // A missing resourceType gives null, which matches no case, so nothing is prepared but
            // Process still returns true.
            requestResourceType = (string)qs["resourceType"];
            switch (requestResourceType)
            {
                case "html":
                    {
                        this.page = "c_drive_my_places.html";

                        base.Process(qs, hh, url, path, _requestType);
                        break;
                    }
                // Each size flag becomes true only when its parameter equals "true" in any letter
                // case. A missing parameter or any other value leaves it false.
                case "subFavRealSizeJSON":
                    bool getRealPackSize = false;
                    string getRealPackSizeStr = (string)qs["getRealPackSize"];
                    if (getRealPackSizeStr != null)
                        getRealPackSize = (getRealPackSizeStr.ToLower() == "true");

                    bool getRealSiteSize = false;
                    string getRealSiteSizeStr = (string)qs["getRealSiteSize"];
                    if (getRealSiteSizeStr != null)
                        getRealSiteSize = (getRealSiteSizeStr.ToLower() == "true");

                    string storeIDFromClient = (string)qs["storeID"];
                    // The store ID is URL-decoded once, while the card name goes through
                    // UrlUtility.DoubleDecode.
                    storeIDFromClient = UrlUtility.UrlDecode(storeIDFromClient);

                    string cardNameFromClient = (string)qs["cardName"];
                    cardNameFromClient = UrlUtility.DoubleDecode(cardNameFromClient);

                    JSONString = ConstructSubFavRealSizeJSON(storeIDFromClient, cardNameFromClient, getRealPackSize, getRealSiteSize);
                    break;

                case "storeSubFavJSON":
                    string storeID = (string)qs["storeID"];
                    storeID = UrlUtility.UrlDecode(storeID);

                    string cardName = (string)qs["cardName"];
                    cardName = UrlUtility.DoubleDecode(cardName);

                    JSONString = ConstructSubFavListForStoreJSON(storeID, cardName);
                    break;

            }

            // Always reports success, because the JSON builders turn their own failures into an
            // ErrorMessage field.
            return true;
        }

        /// <summary>
        /// Reponds to a request by sending the processed page
        /// </summary>
        /// <param name="conn">Connection the request is coming in on</param>
        /// <returns>Returns true if the response was served successfully. Returns false otherwise</returns>
        public override bool SendResponse(Connection conn)
        {
            // The two JSON resource types are sent as text. Every other value, including an
            // unmatched or missing one, sends _pageBytes with the XML content type.
            if (requestResourceType == "storeSubFavJSON" || requestResourceType == "subFavRealSizeJSON")
                conn.WriteEntireResponseFromString(200, Connection.TEXTCONTENTTYPE, JSONString, false);
            else
                conn.WriteEntireResponseFromBytes(200, Connection.XMLCONTENTTYPE, _pageBytes, false);
            return true;
        }

        /// <summary>
        /// Builds {"SubFavs": {id: {"RealSize", "RealSizeUnit"}, ...}, "ErrorMessage": null}, or
        /// writes SubFavs as null when there are no subscriptions. JSONUtils emits tokens one at a
        /// time, so every separator and start and end element is written by hand and must stay
        /// balanced.
        /// </summary>
        private string ConstructSubFavRealSizeJSON(string storeID, string cardName, bool getRealPackSize, bool getRealSiteSize)
        {
            JSONUtils JSONUtility = new JSONUtils();
            IDevice storeDevice = null;
            try
            {
                JSONUtility.JSONWriteObjectStartElement();

                Subscription[] subscriptions = null;
                
                // Picks the subscriptions to size. Only the pack flag selects package
                // subscriptions, and only the site flag selects MySites. Both flags or neither
                // fall through to the overload that returns every type.
                if (getRealPackSize && !getRealSiteSize)
                    subscriptions = GetSubscriptions(storeID, cardName, Subscription.SubscriptionType.Subscription);
                else if (getRealSiteSize && !getRealPackSize)
                    subscriptions = GetSubscriptions(storeID, cardName, Subscription.SubscriptionType.MySites);
                else
                    subscriptions = GetSubscriptions(storeID, cardName);

                // A remote device is looked up only for a non-empty store ID. For the local store,
                // storeDevice stays null.
                if (storeID != null && storeID != string.Empty)
                    storeDevice = RemoteDeviceManager.Instance.getDevice(storeID);

                // These two values are declared outside the loop and are reassigned only for
                // MySites or Subscription entries. An entry of any other type reports the previous
                // entry's size, or this placeholder if it comes first.
                string realSize = rm.GetString("InProgress", Resource.Instance.CurrentCulture);
                string realSizeUnit = "&nbsp;";

                JSONUtility.JSONWriteNameElement("SubFavs");

                // A non-empty list becomes an object keyed by subscription ID. A null or empty
                // list is written as a null value after the "SubFavs" name.
                if (subscriptions != null && subscriptions.Length > 0)
                {
                    JSONUtility.JSONWriteObjectStartElement();

                    for (int i = 0; i < subscriptions.Length; i++)
                    {
                        JSONUtility.JSONWriteNameElement(subscriptions[i].Id.ToString());
                        JSONUtility.JSONWriteObjectStartElement();

                        // maxSize is reset for each subscription, so the package sizes summed
                        // below never carry over between entries.
                        long maxSize = 0;

                        if (subscriptions[i].Type == Subscription.SubscriptionType.MySites)
                        {
                            // For a site, a remote store is asked for the size it holds. Otherwise
                            // the subscription's stored Size is used.
                            if (storeDevice != null)
                                maxSize = storeDevice.getSubscriptionSize(subscriptions[i].Id, storeID);
                            else
                                maxSize = subscriptions[i].Size;

                            realSize = LibraryUtilities.AdjustSize(maxSize, out realSizeUnit);
                        }

                        if (subscriptions[i].Type == Subscription.SubscriptionType.Subscription)
                        {
                            // With no card name, the size is measured on disk from the local
                            // store's packages. The data and index folder sizes of each package
                            // are added; for example, packages with 300+50 and 100+20 bytes give
                            // 470. With a card name, the size comes from the remote device. If
                            // neither applies, maxSize stays 0.
                            if (cardName == null || cardName == string.Empty)
                            {
                                Package[] packages = null;

                                packages = StoreManager.Instance.GetLocalStore().getPackagesBySubscription(subscriptions[i].Id);

                                if (packages != null)
                                {
                                    foreach (Package pack in packages)
                                    {
                                        maxSize += Utils.GetFolderSize(pack.DataPath) + Utils.GetFolderSize(pack.IndexPath);
                                    }
                                }
                            }
                            else if (storeDevice != null)
                            {
                                maxSize = storeDevice.getSubscriptionSize(subscriptions[i].Id, storeID);
                            }

                            // AdjustSize returns the display number and gives its unit through the
                            // out parameter.
                            realSize = LibraryUtilities.AdjustSize(maxSize, out realSizeUnit);
                        }

                        JSONUtility.JSONWriteNameValueElement("RealSize", realSize);
                        JSONUtility.JSONWriteSeparator();
                        JSONUtility.JSONWriteNameValueElement("RealSizeUnit", realSizeUnit);
                        JSONUtility.JSONWriteObjectEndElement(); 
                        
                        // A separator is written only between entries, never after the last one,
                        // so the object stays valid JSON.
                        if (i < subscriptions.Length - 1)
                            JSONUtility.JSONWriteSeparator();
                    }

                    JSONUtility.JSONWriteObjectEndElement();

                }
                else
                    JSONUtility.JSONWriteValueElement(null);

                // The separator before ErrorMessage is written in both the empty and non-empty
                // branches.
                JSONUtility.JSONWriteSeparator();
                JSONUtility.JSONWriteNameValueElement("ErrorMessage", null);
                JSONUtility.JSONWriteObjectEndElement();
            }
            catch (Exception e)
            {
                // Any failure can leave the writer partway through an object, so its output is
                // cleared and replaced with a complete fallback object that carries the exception
                // message.
                string message = e.Message;
                JSONUtility.clear();
                JSONUtility.JSONWriteObjectStartElement();
                JSONUtility.JSONWriteNameValueElement("SubFavs", null);
                JSONUtility.JSONWriteSeparator();
                JSONUtility.JSONWriteNameValueElement("ErrorMessage", message);
                JSONUtility.JSONWriteObjectEndElement();
            }

            return JSONUtility.JSONString;
        }

        /// <summary>
        /// Returns a JSON string array of subscription IDs of every type, sorted in descending
        /// order by the given field. This method has no handler of its own, so any exception goes
        /// back to the caller.
        /// </summary>
        private string GetSortedStoreIndexJSON(string storeID, string cardName, SubscriptionCompareField compareField)
        {
            JSONUtils JSONUtility = new JSONUtils();
            
            // Fetches the subscriptions again through the type-agnostic overload, so the index
            // covers packs and sites together, unlike the two typed lists in the caller.
            Subscription[] subscriptions = GetSubscriptions(storeID, cardName);
            
            SubscriptionCompareClass compareClass = new SubscriptionCompareClass(compareField, SubscriptionCompareOrder.Descending);
            Array.Sort(subscriptions, compareClass);
            
            string[] indexArr = new string[subscriptions.Length];
            
            for (int i = 0; i < subscriptions.Length; i++)
                indexArr[i] = subscriptions[i].Id.ToString();
            
            JSONUtility.JSONWriteStringArray(indexArr);    
            return JSONUtility.JSONString;
        }

        /// <summary>
        /// Builds {"Subscriptions": {...}, "Favorites": {...}, "IndexByLastCreated": [...],
        /// "ErrorMessage": null}. Each list is an object keyed by ID, or null when that list is
        /// empty.
        /// </summary>
        private string ConstructSubFavListForStoreJSON(string storeID, string cardName)
        {
            // Both typed lists are sorted so the most recently created subscription comes first.
            SubscriptionCompareClass compareClass = new SubscriptionCompareClass(SubscriptionCompareField.CreatedOn, SubscriptionCompareOrder.Descending);
            
            JSONUtils JSONUtility = new JSONUtils();
            
            try
            {
                JSONUtility.JSONWriteObjectStartElement();

                Subscription[] packageSubs = GetSubscriptions(storeID, cardName, Subscription.SubscriptionType.Subscription);
                Array.Sort(packageSubs, compareClass);

                Subscription[] webpageSubs = GetSubscriptions(storeID, cardName, Subscription.SubscriptionType.MySites);
                Array.Sort(webpageSubs, compareClass);


                // These placeholders are never reassigned in this method, so every RealSize and
                // site Size here is the localized "InProgress" text. Measured sizes come only from
                // the subFavRealSizeJSON branch.
                string realSize = rm.GetString("InProgress", Resource.Instance.CurrentCulture);
                string realSizeUnit = "&nbsp;";

                string webpageRealSize = rm.GetString("InProgress", Resource.Instance.CurrentCulture);
                string webpageRealSizeUnit = "&nbsp;";

                JSONUtility.JSONWriteNameElement("Subscriptions");

                if (packageSubs != null && packageSubs.Length > 0)
                {

                    JSONUtility.JSONWriteObjectStartElement();

                    for (int i = 0; i < packageSubs.Length; i++)
                    {
                        string sizeUnit;
                        // The display size comes from the stored Size, while OriginalSize below
                        // keeps the raw number.
                        string size = Melsatia.CalroNix.LibraryUtilities.AdjustSize(packageSubs[i].Size, out sizeUnit);

                        JSONUtility.JSONWriteNameElement(packageSubs[i].Id.ToString());
                        JSONUtility.JSONWriteObjectStartElement();
                        // Uses the first category ID. A subscription with no categories throws
                        // here, and the catch block then turns the whole response into the error
                        // payload.
                        JSONUtility.JSONWriteNameValueElement("ChannelID", packageSubs[i].CategoryIds[0].ToString());
                        JSONUtility.JSONWriteSeparator();
                        JSONUtility.JSONWriteNameValueElement("Topic", packageSubs[i].Name);
                        JSONUtility.JSONWriteSeparator();
                        JSONUtility.JSONWriteNameValueElement("ImageCopyFlag", packageSubs[i].ImageCopyFlag.ToString());
                        JSONUtility.JSONWriteSeparator();
                        JSONUtility.JSONWriteNameValueElement("Description", packageSubs[i].Description.ToString());
                        JSONUtility.JSONWriteSeparator();
                        // CreatedOn is sent as a tick count, not as formatted text.
                        JSONUtility.JSONWriteNameValueElement("CreatedOn", packageSubs[i].CreatedOn.Ticks.ToString());
                        JSONUtility.JSONWriteSeparator();

                        // Because && binds tighter than ||, the condition reads: never updated, or
                        // (local store and StoreManager reports no packages for it). In that case
                        // LastUpdate is "0". Otherwise the date is formatted as MM/dd/yyyy, where
                        // "/" is the current culture's date separator.
                        if (packageSubs[i].LastUpdatedTime == DateTime.MinValue ||
                            isLocalStore(storeID) && !StoreManager.Instance.HasPackages(packageSubs[i].Id))
                            JSONUtility.JSONWriteNameValueElement("LastUpdate", "0");
                        else
                            JSONUtility.JSONWriteNameValueElement("LastUpdate", packageSubs[i].LastUpdatedTime.ToString("MM/dd/yyyy"));

                        JSONUtility.JSONWriteSeparator();
                        JSONUtility.JSONWriteNameValueElement("SubscriptionID", packageSubs[i].Id.ToString());
                        JSONUtility.JSONWriteSeparator();
                        JSONUtility.JSONWriteNameValueElement("OriginalSize", packageSubs[i].Size.ToString());
                        JSONUtility.JSONWriteSeparator();
                        JSONUtility.JSONWriteNameValueElement("Size", size);
                        JSONUtility.JSONWriteSeparator();
                        JSONUtility.JSONWriteNameValueElement("SizeUnit", sizeUnit);
                        JSONUtility.JSONWriteSeparator();
                        JSONUtility.JSONWriteNameValueElement("RealSize", realSize);
                        JSONUtility.JSONWriteSeparator();
                        JSONUtility.JSONWriteNameValueElement("RealSizeUnit", realSizeUnit);
                        JSONUtility.JSONWriteSeparator();

                        // Uses the same condition as LastUpdate, so "Updated" is false exactly
                        // when LastUpdate is "0".
                        if (packageSubs[i].LastUpdatedTime == DateTime.MinValue ||
                            isLocalStore(storeID) && !StoreManager.Instance.HasPackages(packageSubs[i].Id))
                            JSONUtility.JSONWriteNameValueElement("Updated", "false");
                        else
                            JSONUtility.JSONWriteNameValueElement("Updated", "true");

                        JSONUtility.JSONWriteObjectEndElement();

                        if (i < packageSubs.Length - 1)
                            JSONUtility.JSONWriteSeparator();
                    }
                    JSONUtility.JSONWriteObjectEndElement();

                }
                else
                    JSONUtility.JSONWriteValueElement(null);

                JSONUtility.JSONWriteSeparator();
                JSONUtility.JSONWriteNameElement("Favorites");

                if (webpageSubs != null && webpageSubs.Length > 0)
                {

                    JSONUtility.JSONWriteObjectStartElement();

                    for (int i = 0; i < webpageSubs.Length; i++)
                    {
                        // Every entry in the MySites list is cast to Site. An entry of any other
                        // class throws, and the error payload is returned instead.
                        Site webpageSub = (Site)webpageSubs[i];

                        JSONUtility.JSONWriteNameElement(webpageSubs[i].Id.ToString());
                        JSONUtility.JSONWriteObjectStartElement();
                        JSONUtility.JSONWriteNameValueElement("SiteName", webpageSub.Name);
                        JSONUtility.JSONWriteSeparator();
                        JSONUtility.JSONWriteNameValueElement("SiteURL", webpageSub.DisplayUrl);
                        JSONUtility.JSONWriteSeparator();
                        JSONUtility.JSONWriteNameValueElement("SiteLinkLevel", webpageSub.SiteLinkLevel.ToString());
                        JSONUtility.JSONWriteSeparator();
                        JSONUtility.JSONWriteNameValueElement("ImageCopyFlag", webpageSub.ImageCopyFlag.ToString());
                        JSONUtility.JSONWriteSeparator();
                        JSONUtility.JSONWriteNameValueElement("CreatedOn", webpageSubs[i].CreatedOn.Ticks.ToString());
                        JSONUtility.JSONWriteSeparator();
                        JSONUtility.JSONWriteNameValueElement("Source", webpageSub.Source);
                        JSONUtility.JSONWriteSeparator();

                        if (webpageSubs[i].LastUpdatedTime == DateTime.MinValue ||
                            isLocalStore(storeID) && !StoreManager.Instance.HasPackages(webpageSubs[i].Id))
                            JSONUtility.JSONWriteNameValueElement("LastUpdate", "0");
                        else
                            JSONUtility.JSONWriteNameValueElement("LastUpdate", webpageSubs[i].LastUpdatedTime.ToString("MM/dd/yyyy"));

                        JSONUtility.JSONWriteSeparator();
                        JSONUtility.JSONWriteNameValueElement("Tag", webpageSub.Tags);
                        JSONUtility.JSONWriteSeparator();
                        JSONUtility.JSONWriteNameValueElement("ID", webpageSub.Id.ToString());
                        JSONUtility.JSONWriteSeparator();
                        // Size, SizeUnit and RealSize for a site all carry the placeholder values
                        // set above.
                        JSONUtility.JSONWriteNameValueElement("Size", webpageRealSize);
                        JSONUtility.JSONWriteSeparator();
                        JSONUtility.JSONWriteNameValueElement("SizeUnit", webpageRealSizeUnit);
                        JSONUtility.JSONWriteSeparator();

                        JSONUtility.JSONWriteNameValueElement("RealSize", webpageRealSize);
                        JSONUtility.JSONWriteSeparator();

                        // Same rule as the site's LastUpdate field, so "Updated" and LastUpdate
                        // agree.
                        if (webpageSub.LastUpdatedTime == DateTime.MinValue ||
                            isLocalStore(storeID) && !StoreManager.Instance.HasPackages(webpageSub.Id))
                            JSONUtility.JSONWriteNameValueElement("Updated", "false");
                        else
                            JSONUtility.JSONWriteNameValueElement("Updated", "true");

                        JSONUtility.JSONWriteObjectEndElement();

                        if (i < webpageSubs.Length - 1)
                            JSONUtility.JSONWriteSeparator();

                    }

                    JSONUtility.JSONWriteObjectEndElement();
                }
                else
                    JSONUtility.JSONWriteValueElement(null);


                JSONUtility.JSONWriteSeparator();

                // The index lists subscriptions of every type by creation time, newest first, and
                // is embedded under its own name.
                string sortedStoreIndexByLastCreated = GetSortedStoreIndexJSON(storeID, cardName, SubscriptionCompareField.CreatedOn);
                JSONUtility.JSONWriteNameValueElement("IndexByLastCreated", sortedStoreIndexByLastCreated);
                JSONUtility.JSONWriteSeparator();

                // A successful response always carries ErrorMessage as null, so the client can
                // tell success from failure by checking that field.
                JSONUtility.JSONWriteNameValueElement("ErrorMessage", null);
                JSONUtility.JSONWriteObjectEndElement();
            }
            catch (Exception e)
            {
                // The writer may hold a half-written object, so it is cleared first. The fallback
                // then writes every top-level name as null, followed by the exception message.
                string message = e.Message;
                JSONUtility.clear();
                JSONUtility.JSONWriteObjectStartElement();
                JSONUtility.JSONWriteNameValueElement("Subscriptions", null);
                JSONUtility.JSONWriteSeparator();
                JSONUtility.JSONWriteNameValueElement("Favorites", null);
                JSONUtility.JSONWriteSeparator();
                JSONUtility.JSONWriteNameValueElement("IndexByLastCreated", null);
                JSONUtility.JSONWriteSeparator();
                JSONUtility.JSONWriteNameValueElement("ErrorMessage", message);
                JSONUtility.JSONWriteObjectEndElement();
            }

            return JSONUtility.JSONString;
        }

        /// <summary>
        /// A null or empty store ID means the local store. Any other string, including one that is
        /// only whitespace, counts as remote.
        /// </summary>
        private bool isLocalStore(string storeID)
        {
            if (storeID == null || storeID == string.Empty)
                return true;
            return false;
        }

        /// <summary>
        /// Turns a store ID into a subscription array filtered by type, where Any means no filter.
        /// </summary>
        private Subscription[] GetSubscriptions(string storeID, string cardName, Subscription.SubscriptionType type)
        {
            IDevice device = null;
            Guid storeGuid;
            Subscription[] subscriptions = null;
            ArrayList subList = new ArrayList();
            // For the local store the ID is replaced by the local store's GUID text. If no local
            // store exists, the empty or null ID is kept, the Guid constructor below throws, and
            // the device fallback is tried with that ID.
            if (isLocalStore(storeID))
            {
                IStore localStore = StoreManager.Instance.GetLocalStore();
                if (localStore != null)
                    storeID = localStore.Id.ToString();
            }
            try
            {
                // An ID that does not parse as a GUID throws here. That exception, or any thrown
                // by StoreManager, sends control to the device lookup, which is the path for
                // remote stores.
                storeGuid = new Guid(storeID);
                if (type == Subscription.SubscriptionType.Any)
                {
                    subscriptions = StoreManager.Instance.GetSubscriptions(storeGuid);
                }
                else
                {
                    subscriptions = StoreManager.Instance.GetSubscriptions(storeGuid, type);
                }
            }
            catch(Exception)
            {
                device = RemoteDeviceManager.Instance.getDevice(storeID);
                if (device != null)
                {
                    // Takes the device's full list, then keeps only the entries that match the
                    // type unless the type is Any.
                    subscriptions = device.populateSubscriptions(storeID);
                    if (subscriptions != null)
                        foreach (Subscription s in subscriptions)
                        {
                            if (type == Subscription.SubscriptionType.Any || s.Type == type)
                            {
                                subList.Add(s);
                            }
                        }
                }
                // The fallback always yields an array, which is empty when no device is found or
                // it returns null.
                subscriptions = (Subscription[])subList.ToArray(typeof(Subscription));
            }
            return subscriptions;
        }

        /// <summary>
        /// Shorthand that asks for subscriptions of every type.
        /// </summary>
        private Subscription[] GetSubscriptions(string storeID, string cardName)
        {
            Subscription[] subscriptions = GetSubscriptions(storeID, cardName, Subscription.SubscriptionType.Any);
            return subscriptions;
        }
    }
}
