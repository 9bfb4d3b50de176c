/*
 * Serves manual update, device sync and status requests for the web server. Process stores the
 * query string and the lowercased request path, and SendResponse then branches on that path. The
 * /status and /nvstatus paths build JSON from the pack, site and subscription managers. Other
 * paths parse an XMLData parameter: GetSubscriptionsFromXML fills the store fields and returns
 * subscription IDs, each ID is queued for update or sync, and FormStatusXml turns the per-ID
 * results into a localized XML message and sets _success. Process must run before SendResponse,
 * and Clear resets the per-request state.
 */
using System;
using System.Xml;
using System.Web;
using System.Reflection;
using System.Collections;
using Melsatia.Utilities;
using Melsatia.Update;
using Melsatia.Store;
using SylaRio;
using Melsatia.Subscriptions;
using Melsatia.BaseServices;
using Melsatia.NVContextData;
using Melsatia.Settings.Logging;
using log4net;

namespace Melsatia.WebServer.Requests.Handler
{
    public class UpdateSyncRH : IRequestHandler
    {
         private const String ERROR_HTML_TEMPLATE = "melsatiaerr.html";
        /// <summary>
        /// Shared logger for the class; used where status building or date conversion throws.
        /// </summary>
        private static readonly ILog LOG = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Localized string resource used to look up result messages and the "All" tag label.
        /// </summary>
        protected Globalization.Resource rm = Globalization.Resource.Instance.GetResource();

        /// <summary>
        /// Query string captured by Process; SendResponse and both JSON builders read their
        /// parameters from it.
        /// </summary>
        private QueryString _qs;
        /// <summary>
        /// Set only by FormStatusXml when at least one subscription succeeded; SendResponse reads
        /// it afterwards to decide whether to show the status window.
        /// </summary>
        private bool _success = false;
        /// <summary>
        /// Store fields filled by GetSubscriptionsFromXML from the posted XML; _storeID picks the
        /// device for a sync, and _storeClass drives the disconnected-device message.
        /// </summary>
        private string _storeID = String.Empty;
        private string _storeType = String.Empty;
        private string _storeName = String.Empty;
        private string _storeClass = String.Empty;
        /// <summary>
        /// Lowercased request path such as "/update" or "/sync", set in Process and compared
        /// against literal lowercase paths later.
        /// </summary>
        private String _requestType;

        #region IRequestHandler Members


        /// <summary>
        /// Resets each per-request field to its initial value, so the store fields, the success
        /// flag and the request path from one request do not carry into the next one handled by
        /// this instance.
        /// </summary>
        public void Clear()
        {
            _qs = null;
            _success = false;
            _requestType = null;

            _storeID = String.Empty;
            _storeType = String.Empty;
            _storeName = String.Empty;
            _storeClass = String.Empty;
        }

        /// <summary>
        /// Stores the query string and the lowercased path and always returns true; the headers,
        /// url and path arguments are not used, and all real work is left to SendResponse.
        /// </summary>
        public bool Process(QueryString qs,HttpHeaders hh, String url, String path, String requestType)
        {
            _qs = qs;
            
            // Lowercasing here lets "/Sync" or "/STATUS" match the lowercase literals tested in
            // SendResponse and FormStatusXml.
            _requestType = requestType.ToLower();

            return true;
        }

        public bool SendResponse(Connection conn)
        {

            // Status requests are answered as JSON text and return before XMLData is read, so they
            // do not need an XML body.
            if (_requestType == "/status")
            {
                String jsonData = SendStatusDetailsJSON();
                conn.WriteEntireResponseFromString(200, Connection.TEXTCONTENTTYPE, jsonData, false);
                return true;
            }
            else if (_requestType == "/nvstatus")
            {
                String jsonData = NVSendStatusDetailsJSON();
                conn.WriteEntireResponseFromString(200, Connection.TEXTCONTENTTYPE, jsonData, false);
                return true;
            }

            // status holds one result per subscription ID; subscriptionBusy is shared by every
            // sync call in the loop and passed by ref, so Enqueue can set it, and FormStatusXml
            // reads its final value.
            bool[] status = null;
            bool subscriptionBusy = false;

            string xmlData = _qs["XMLData"];
            // The XMLData parameter is URL-decoded before parsing; a missing or malformed value
            // makes LoadXml throw out of this method.
            xmlData = HttpUtility.UrlDecode(xmlData);

            XmlDataDocument xmldoc = new XmlDataDocument();
            // With no resolver, external resources referenced by the XML document are not fetched
            // while loading.
            xmldoc.XmlResolver = null;
            xmldoc.LoadXml(xmlData);

            // GetSubscriptionsFromXML returns null when there is no response element; an empty
            // array then gives a zero-length status, so /update reports the all-success message
            // with counts 0 and 0.
            String[] subscriptions = GetSubscriptionsFromXML(xmldoc) ?? new String[0];
            status = new bool[subscriptions.Length];

            // The switch runs after the XML is parsed because the /sync branch needs _storeID,
            // which GetSubscriptionsFromXML sets as a side effect.
            switch (_requestType)
                {
                    case "/update":

                        // For an update, each ID is queued as a manual update and counted as a
                        // success once AddSubscription returns, with no result checked.
                        for (int i = 0; i < subscriptions.Length; i++)
                        {
                            UpdateManager.Instance.AddSubscription(subscriptions[i], UpdateType.Manual);
                            status[i] = true;
                        }

                        break;
                    case "/sync":

                        // For a sync, an ID succeeds only if the store knows the subscription, a
                        // device exists for _storeID, and the sync spooler accepts the job; in
                        // every other case it stays false.
                        for (int i = 0; i < subscriptions.Length; i++)
                        {
                            Subscription subscription = StoreManager.Instance.GetSubscription(subscriptions[i]);
                            if (subscription != null)
                            {
                                // The device is looked up again for each subscription, using the
                                // same _storeID each time.
                                DeviceManager.IDevice dev = DeviceManager.RemoteDeviceManager.Instance.getDevice(_storeID);
                                if (dev != null)
                                {
                                    status[i] = DeviceManager.SyncSpooler.Instance.Enqueue(subscription.Id, _storeID, true, false,ref subscriptionBusy);
                                }
                                else
                                {
                                    status[i] = false;
                                }
                            }
                            else
                            {
                                status[i] = false;
                            }
                        }

                        break;
                    // Any other path leaves every status entry false, and FormStatusXml then
                    // returns an empty message because only /sync and /update have message rules.
                    default:
                        break;

                }

                // FormStatusXml has to run before the _success check below, because it is the only
                // code that sets _success.
                byte[] byteXML = FormStatusXml(status, subscriptionBusy);

                // The status window is shown only when at least one subscription succeeded and the
                // app setting asks for it.
                if (_success && Settings.MelsatiaAppSettings.Instance.ShowStatusWindowOnManualAction)
                {
                    conn.WebServer.WebStatus.SetWebStatus(WebStatusEnum.WS_SHOWSTATUS, String.Empty);
                }

                conn.WriteEntireResponseFromBytes(200, Connection.XMLCONTENTTYPE, byteXML, false);

            return true;
        }

        /// <summary>
        /// Counts the successes, derives the failures and picks one localized message, for example
        /// status {true, false, true} gives 2 successes and 1 failure, so a sync reports
        /// FewFailedSyncResult formatted with "1" and "3".
        /// </summary>
        private byte[] FormStatusXml(bool[] status,bool subscriptionBusy)
        {
            int successCount = 0;
            int failureCount = 0;
            int i;
            for (i = 0; i < status.Length; i++)
            {
                if (status[i])
                { 
                    successCount++;
                }
            }

            failureCount = status.Length - successCount;

            String resultMessage = String.Empty;
            // Looked up here so the device-card branch can tell whether the target device is
            // missing or not connected.
            DeviceManager.IDevice dev = DeviceManager.RemoteDeviceManager.Instance.getDevice(_storeID);

            if (_requestType.Equals("/sync"))
            {
                // A busy report from the spooler takes priority over every count-based sync
                // message.
                if (subscriptionBusy)
                {
                    resultMessage = rm.GetString("AddSubscriptionBusy", Globalization.Resource.Instance.CurrentCulture);
                }
                else
                {
                    // For a device card that is absent or disconnected, the disconnect message
                    // replaces the counts even when some entries succeeded.
                    if (_storeClass.ToLower().Equals("devicecard") && ((dev == null) || !dev.isConnected))
                    {
                        resultMessage = rm.GetString("DeviceDisconnect", Globalization.Resource.Instance.CurrentCulture);
                    }
                    else if (failureCount != 0)
                    {
                        resultMessage = String.Format(rm.GetString("FewFailedSyncResult", Globalization.Resource.Instance.CurrentCulture), failureCount.ToString(), status.Length.ToString());
                    }
                    else
                    {
                        resultMessage = String.Format(rm.GetString("AllSuccessSyncResult", Globalization.Resource.Instance.CurrentCulture), successCount.ToString(), status.Length.ToString());
                    }
                }
            }
            else if (_requestType.Equals("/update"))
            {
                // Update messages use the same counting rule as sync, but without the busy and
                // device checks.
                if (failureCount != 0)
                {
                    resultMessage = String.Format(rm.GetString("FewFailedUpdateResult", Globalization.Resource.Instance.CurrentCulture), failureCount.ToString(), status.Length.ToString());
                }
                else
                {
                    resultMessage = String.Format(rm.GetString("AllSuccessUpdateResult", Globalization.Resource.Instance.CurrentCulture), successCount.ToString(), status.Length.ToString());
                }
            }

            // _success is a single flag, so one success among many failures is enough to set it.
            if (successCount != 0)
            {
                _success = true;
            }

            // The chosen message, which may be empty for unrecognized paths, is wrapped into the
            // XML response bytes by the utility.
            return Utils.SendResponseXMLFile(resultMessage);
        }

        /// <summary>
        /// Walks the root element's direct children with case-insensitive names and stores the
        /// store fields as side effects: cardtype is lowercased and cardname is URL-decoded.
        /// Children of response are collected only when named exactly "ID", case-sensitively.
        /// Returns null when there is no response element.
        /// </summary>
        private String[] GetSubscriptionsFromXML(XmlDataDocument xmldoc)
        {
            XmlNode xn = xmldoc.DocumentElement;
            String[] subs = null;
            int count = 0;

            foreach (XmlNode node in xn.ChildNodes)
            {
                switch (node.Name.ToLower())
                {
                    case "storeid":
                        _storeID = node.InnerText;
                        break;
                    case "cardtype":
                        _storeType = node.InnerText.ToLower();
                        break;
                    case "cardname":
                        _storeName = UrlUtility.Decode(node.InnerText);
                        break;
                    case "devicetype":
                        _storeClass = node.InnerText;
                        break;
                    case "response":
                        XmlNode storeNode = node;
                        // The array is sized by every child of response, but only ID children are
                        // stored, so a response holding ID, ID and one other child yields three
                        // slots with the last one null.
                        subs = new String[storeNode.ChildNodes.Count];
                        foreach (XmlNode subNode in storeNode.ChildNodes)
                        {
                            if (subNode.Name.Equals("ID"))
                            {
                                subs[count] = subNode.InnerText;
                                count++;
                            }
                        }
                        break;
                }
            }

            return subs;
        }

        /// <summary>
        /// Builds {"status":{packs,sites,copy,laststatus}}. The type parameter chooses whether pack
        /// and site status is fetched, and laststatus lists the last update date for requested IDs
        /// that are not in the current status lists. Any exception, including a missing type
        /// parameter, is logged and the fallback "{status:null}" is returned.
        /// </summary>
        private String SendStatusDetailsJSON()
        {
            Utils.UIStatusDetails[] packStatusDetails = null;
            Utils.UIStatusDetails[] siteStatusDetails = null;
            Utils.UIStatusDetails[] syncStatusDetails = null;

            try
            {
                String statusType = _qs["type"].ToLower();
                JSONUtils JSONPackSiteSyncStatus = new JSONUtils();

                JSONPackSiteSyncStatus.JSONWriteObjectStartElement();
                
                JSONPackSiteSyncStatus.JSONWriteNameElement("status");
                JSONPackSiteSyncStatus.JSONWriteObjectStartElement();
                
                // Only "all" or "pack" fetches pack status; for other types packs stays null and
                // is written as a JSON null.
                if ((statusType == "all") ||(statusType == "pack"))
                {
                    packStatusDetails = SylaRio.ServiceManager.Updates.PackManager.GetStatus(null);
                }
                
                WriteStatusDetailsJSON(JSONPackSiteSyncStatus, packStatusDetails, 0);
                JSONPackSiteSyncStatus.JSONWriteSeparator();

                if ((statusType == "all") || (statusType == "site"))
                {
                    siteStatusDetails = SylaRio.ServiceManager.Updates.SiteManager.GetStatus(null);
                }
                WriteStatusDetailsJSON(JSONPackSiteSyncStatus, siteStatusDetails, 1);
                JSONPackSiteSyncStatus.JSONWriteSeparator();

                // syncStatusDetails is not assigned anywhere in this method, so the copy key is
                // written as null here.
                WriteStatusDetailsJSON(JSONPackSiteSyncStatus, syncStatusDetails, 2);


                JSONPackSiteSyncStatus.JSONWriteSeparator();

                JSONPackSiteSyncStatus.JSONWriteNameElement("laststatus");
                // ids is an underscore-separated list, so "a_b_c" checks three subscriptions.
                string ids = _qs["ids"];

                if (ids != null)
                {
                    ArrayList subscriptions = new ArrayList();
                    string[] Ids = ids.Split('_');
                    ArrayList syncStatus = new ArrayList();
                    string storeId = _qs["storeid"];

                    for (int count = 0; count < Ids.Length; count++)
                    {
                        // The comparison list is rebuilt for each ID from the arrays fetched
                        // above.
                        syncStatus.Clear();

                        // With no storeid, an ID is compared against the pack and site status
                        // lists; with a storeid, only the sync list is used.
                        if ((storeId == null) || (storeId == String.Empty))
                        {
                            if (packStatusDetails != null)
                            {
                                syncStatus.AddRange(packStatusDetails);
                            }
                            if (siteStatusDetails != null)
                            {
                                syncStatus.AddRange(siteStatusDetails);
                            }
                        }
                        else
                        {
                            if (syncStatusDetails != null)
                            {
                                syncStatus.AddRange(syncStatusDetails);
                            }
                        }

                        // The probe pairs the ID with the given store, or "local" when storeid is
                        // absent, and matching relies on UIStatusDetails equality. An ID whose
                        // probe is found is skipped, and any other ID the store knows is added to
                        // the laststatus list.
                        if (!syncStatus.Contains(new Utils.UIStatusDetails(Ids[count], (storeId != null) ? storeId : "local", -1, String.Empty, String.Empty)))
                        {
                            Subscription subscription = StoreManager.Instance.GetSubscription(Ids[count]);
                            if (subscription != null)
                            {
                                subscriptions.Add(subscription);
                            }
                        }
                    }

                    // No qualifying subscriptions writes laststatus as null rather than an empty
                    // object.
                    if (subscriptions.Count == 0)
                    {
                        JSONPackSiteSyncStatus.JSONWriteValueElement(null);
                    }
                    else
                    {
                        JSONPackSiteSyncStatus.JSONWriteObjectStartElement();

                        int cnt = 0;
                        foreach (Subscription subscription in subscriptions)
                        {
                            JSONPackSiteSyncStatus.JSONWriteNameElement(subscription.Id);
                            JSONPackSiteSyncStatus.JSONWriteObjectStartElement();

                            // The message is "0" when the subscription was never updated (the
                            // MinValue time) or has no packages.
                            if ((subscription.LastUpdatedTime == DateTime.MinValue) || !StoreManager.Instance.HasPackages(subscription.Id))
                            {
                                JSONPackSiteSyncStatus.JSONWriteNameValueElement("message", "0");
                            }
                            else
                            {
                                // In this custom format "/" is the culture's date separator, so
                                // the output follows the current culture's separator.
                                JSONPackSiteSyncStatus.JSONWriteNameValueElement("message", subscription.LastUpdatedTime.ToString("MM/dd/yyyy"));
                            }
                            JSONPackSiteSyncStatus.JSONWriteObjectEndElement();

                            // A separator is written only between entries, so three subscriptions
                            // get separators after the first and second, and the JSON gets no
                            // trailing comma.
                            if (cnt < subscriptions.Count - 1)
                                JSONPackSiteSyncStatus.JSONWriteSeparator();
                            cnt++;

                        }
                        JSONPackSiteSyncStatus.JSONWriteObjectEndElement();
                    }

                }
                else
                {

                    JSONPackSiteSyncStatus.JSONWriteValueElement(null);
                }

                // The first close ends the inner status object and the second ends the outer
                // object.
                JSONPackSiteSyncStatus.JSONWriteObjectEndElement();

                JSONPackSiteSyncStatus.JSONWriteObjectEndElement();

                return (JSONPackSiteSyncStatus.JSONString);
            }
            catch (Exception e)
            {
                LOG.Error(("In serving status"), e);
            }

            return "{status:null}";

            
        }

         /// <summary>
         /// Builds {"status":{totalPacks,packs,totalSites,sites}}. With updatesubtype "all" it
         /// takes the search-home counts from index 0; otherwise it pages packs by psi and cat and
         /// sites by ssi and tag. A non-numeric paging value makes Int32.Parse throw, and the catch
         /// then returns "{status:null}".
         /// </summary>
         private String NVSendStatusDetailsJSON()
        {
            NVWebpack[] packStatusDetails = null;
            NVWebsite[] siteStatusDetails = null;

            try
            {
                String statusUpdateSubType = _qs["updatesubtype"];
                JSONUtils JSONPackSiteSyncStatus = new JSONUtils();

                JSONPackSiteSyncStatus.JSONWriteObjectStartElement();

                JSONPackSiteSyncStatus.JSONWriteNameElement("status");
                JSONPackSiteSyncStatus.JSONWriteObjectStartElement();

                if (statusUpdateSubType == "all")
                {
                    // The "all" view always starts at index 0 with category 0.
                    packStatusDetails = SylaRio.ServiceManager.Updates.PackManager.NVGetStatus(0, Utils.NO_OF_PACKS_TO_DISPLAY_SEARCHHOME, 0);
                }
                else
                {
                    String startIndex = _qs["psi"];
                    int sIdx = 0;
                    if (startIndex != null)
                        sIdx = Int32.Parse(startIndex) - 1;

                    int category = 0;
                    string catIndex = _qs["cat"];
                    if(catIndex != null)
                    {
                        category = Int32.Parse(catIndex);
                    }

                    packStatusDetails = SylaRio.ServiceManager.Updates.PackManager.NVGetStatus(sIdx, Utils.NO_OF_PACKS_TO_DISPLAY_ALLWEBPACKS, category);
                }

                WriteWebPackStatusDetailsJSON(JSONPackSiteSyncStatus, packStatusDetails, 0);
                JSONPackSiteSyncStatus.JSONWriteSeparator();

                string tag = String.Empty;
                // Site status follows the same split as packs, and tag is left empty for the "all"
                // view.
                if (statusUpdateSubType == "all")
                {
                    siteStatusDetails = SylaRio.ServiceManager.Updates.SiteManager.NVGetStatus(0, Utils.NO_OF_SITES_TO_DISPLAY_SEARCHHOME,tag);
                }
                else
                {
                    String startIndex = _qs["ssi"];
                    
                    int sIdx = 0;
                    if (startIndex != null)
                        sIdx = Int32.Parse(startIndex) - 1;

                    // The tag filter is URL-decoded and a null result is turned into an empty
                    // string, so the link builder below always gets a string.
                    tag = UrlUtility.Decode(_qs["tag"]);
                    if (tag == null)
                    {
                        tag = String.Empty;
                    }

                    siteStatusDetails = SylaRio.ServiceManager.Updates.SiteManager.NVGetStatus(sIdx, Utils.NO_OF_SITES_TO_DISPLAY_ALLWEBSITES, tag);
                }
                // The tag is passed on so the matching tag in each site's tag list is written as
                // plain text instead of a link.
                WriteWebSiteStatusDetailsJSON(JSONPackSiteSyncStatus, siteStatusDetails, 1, tag);

                JSONPackSiteSyncStatus.JSONWriteObjectEndElement();

                JSONPackSiteSyncStatus.JSONWriteObjectEndElement();

                return (JSONPackSiteSyncStatus.JSONString);
            }
            catch (Exception e)
            {
                LOG.Error(("In serving status"), e);
            }

            return "{status:null}";
        }

        /// <summary>
        /// Writes totalSites, then a sites object keyed by site Id with display fields and an HTML
        /// tag list; a null or empty array still writes totalSites as "0" and sites as null.
        /// </summary>
        private void WriteWebSiteStatusDetailsJSON(JSONUtils JSONWebSiteSyncStatus, NVWebsite[] statusDetails,int statusType,string filterSite)
        {
            string key = "sites";

            if (statusDetails != null)
            {
                JSONWebSiteSyncStatus.JSONWriteNameValueElement("totalSites", statusDetails.Length.ToString());
            }
            else
            {
                JSONWebSiteSyncStatus.JSONWriteNameValueElement("totalSites", "0");
            }

            JSONWebSiteSyncStatus.JSONWriteSeparator();

            JSONWebSiteSyncStatus.JSONWriteNameElement(key);

            if ((statusDetails == null) || (statusDetails.Length == 0))
            {
                JSONWebSiteSyncStatus.JSONWriteValueElement(null);
                return;
            }

            JSONWebSiteSyncStatus.JSONWriteObjectStartElement();

            for (int count = 0; count < statusDetails.Length; count++)
            {
                JSONWebSiteSyncStatus.JSONWriteNameElement(statusDetails[count].Id);
                JSONWebSiteSyncStatus.JSONWriteObjectStartElement();

                JSONWebSiteSyncStatus.JSONWriteNameValueElement("status", statusDetails[count].UpdateState.ToString());
                JSONWebSiteSyncStatus.JSONWriteSeparator();
                JSONWebSiteSyncStatus.JSONWriteNameValueElement("message", statusDetails[count].UpdateMessage);
                JSONWebSiteSyncStatus.JSONWriteSeparator();
                JSONWebSiteSyncStatus.JSONWriteNameValueElement("lastupdatedon", statusDetails[count].UpdatedOn);
                JSONWebSiteSyncStatus.JSONWriteSeparator();
                JSONWebSiteSyncStatus.JSONWriteNameValueElement("truncatedtitle", statusDetails[count].TruncatedTitle);
                JSONWebSiteSyncStatus.JSONWriteSeparator();
                JSONWebSiteSyncStatus.JSONWriteNameValueElement("title", statusDetails[count].Title);
                JSONWebSiteSyncStatus.JSONWriteSeparator();
                JSONWebSiteSyncStatus.JSONWriteNameValueElement("url", statusDetails[count].Url);
                JSONWebSiteSyncStatus.JSONWriteSeparator();
                JSONWebSiteSyncStatus.JSONWriteNameValueElement("updated", statusDetails[count].Updated.ToString());
                JSONWebSiteSyncStatus.JSONWriteSeparator();
                JSONWebSiteSyncStatus.JSONWriteNameValueElement("id", statusDetails[count].Id.ToString());
                JSONWebSiteSyncStatus.JSONWriteSeparator();
                
                string tags = string.Empty;
                string htmlTemplateString = rm.GetString("AllTag", Globalization.Resource.Instance.CurrentCulture);
                // With no tag filter, the "All" label is written as plain text; with a filter, it
                // becomes a link back to the all-websites page.
                if (filterSite == String.Empty)
                    tags += htmlTemplateString;
                else
                    tags += "<a href=\"/melsatia/e29f1fe6/allwebsites\" title=\"" + htmlTemplateString
                                     + "\" >" + htmlTemplateString + "</a>";

                if ((statusDetails[count].Tags != null) && (statusDetails[count].Tags.Count > 0))
                {
                    tags += ", ";
                    for (int idx = 0; idx < statusDetails[count].Tags.Count; idx++)
                    {
                        // The tag whose title equals the filter is written as its truncated title
                        // without a link; every other tag is written as a link.
                        if (((NVTag)(statusDetails[count].Tags[idx])).Title == filterSite)
                        {
                            tags += ((NVTag)(statusDetails[count].Tags[idx])).TruncatedTitle + ", ";
                        }
                        else
                            tags += "<a href=\"" + ((NVTag)(statusDetails[count].Tags[idx])).Url
                                            + "\" title=\"" + ((NVTag)(statusDetails[count].Tags[idx])).Title
                                     + "\" >" + ((NVTag)(statusDetails[count].Tags[idx])).TruncatedTitle + "</a>, ";
                    }
                    // Each tag ends with ", ", so Trim drops the trailing space and the Substring
                    // drops the final comma, for example "All, News, " becomes "All, News".
                    tags = tags.Trim();
                    if (tags.Length > 1)
                        tags = tags.Substring(0, tags.Length - 1);

                }
                JSONWebSiteSyncStatus.JSONWriteNameValueElement("tags", tags);

                // Defaults to the localized "NotYetUpdated" text, which is kept when UpdatedOn is
                // "0" or when parsing fails.
                string LastSyncTime = Globalization.Resource.Instance.GetResource().GetString("NotYetUpdated", Globalization.Resource.Instance.CurrentCulture);
                try
                {
                    // UpdatedOn is read as a tick count for the DateTime constructor and shown as
                    // a long date in the thread's culture; a parse failure is logged and leaves
                    // the default text.
                    if (statusDetails[count].UpdatedOn != "0")
                        LastSyncTime = new DateTime(Int64.Parse(statusDetails[count].UpdatedOn)).ToString("D");
                }
                catch (Exception)
                {
                    LOG.Error("Error in date conversion");
                }
                JSONWebSiteSyncStatus.JSONWriteSeparator();
                JSONWebSiteSyncStatus.JSONWriteNameValueElement("lastupdatetime", LastSyncTime);  
                
                JSONWebSiteSyncStatus.JSONWriteObjectEndElement();

                // The separator goes only between site objects, so the last object is followed
                // directly by the closing brace.
                if (count < statusDetails.Length - 1)
                    JSONWebSiteSyncStatus.JSONWriteSeparator();
                
            }
            JSONWebSiteSyncStatus.JSONWriteObjectEndElement();
        }

        /// <summary>
        /// Writes totalPacks, then a packs object keyed by pack Id; a null or empty array writes
        /// totalPacks as "0" and packs as null. Unlike the site writer, it builds no tag list.
        /// </summary>
        private void WriteWebPackStatusDetailsJSON(JSONUtils JSONPackSiteSyncStatus, NVWebpack[] statusDetails, int statusType)
        {
            string key = "packs";

            if (statusDetails != null)
            {
                JSONPackSiteSyncStatus.JSONWriteNameValueElement("totalPacks", statusDetails.Length.ToString());
            }
            else
            {
                JSONPackSiteSyncStatus.JSONWriteNameValueElement("totalPacks", "0");
            }

            JSONPackSiteSyncStatus.JSONWriteSeparator();

            JSONPackSiteSyncStatus.JSONWriteNameElement(key);

            if ((statusDetails == null) || (statusDetails.Length == 0))
            {
                JSONPackSiteSyncStatus.JSONWriteValueElement(null);
                return;
            }

            JSONPackSiteSyncStatus.JSONWriteObjectStartElement();

            for (int count = 0; count < statusDetails.Length; count++)
            {
                JSONPackSiteSyncStatus.JSONWriteNameElement(statusDetails[count].Id);
                JSONPackSiteSyncStatus.JSONWriteObjectStartElement();

                JSONPackSiteSyncStatus.JSONWriteNameValueElement("status", statusDetails[count].UpdateState.ToString());
                JSONPackSiteSyncStatus.JSONWriteSeparator();
                JSONPackSiteSyncStatus.JSONWriteNameValueElement("message", statusDetails[count].UpdateMessage);
                JSONPackSiteSyncStatus.JSONWriteSeparator();
                JSONPackSiteSyncStatus.JSONWriteNameValueElement("lastupdatedon", statusDetails[count].UpdatedOn);
                JSONPackSiteSyncStatus.JSONWriteSeparator();
                JSONPackSiteSyncStatus.JSONWriteNameValueElement("title", statusDetails[count].Title);
                JSONPackSiteSyncStatus.JSONWriteSeparator();
                JSONPackSiteSyncStatus.JSONWriteNameValueElement("image", statusDetails[count].Image);
                JSONPackSiteSyncStatus.JSONWriteSeparator();
                JSONPackSiteSyncStatus.JSONWriteNameValueElement("url", statusDetails[count].BrowseUIUrl);
                JSONPackSiteSyncStatus.JSONWriteSeparator();
                JSONPackSiteSyncStatus.JSONWriteNameValueElement("updated", statusDetails[count].Updated.ToString());
                JSONPackSiteSyncStatus.JSONWriteSeparator();
                JSONPackSiteSyncStatus.JSONWriteNameValueElement("truncatedtitle", statusDetails[count].TruncatedTitle);
                JSONPackSiteSyncStatus.JSONWriteSeparator();
                JSONPackSiteSyncStatus.JSONWriteNameValueElement("id", statusDetails[count].Id);

                string LastSyncTime = Globalization.Resource.Instance.GetResource().GetString("NotYetUpdated", Globalization.Resource.Instance.CurrentCulture);
                try
                {
                    if (statusDetails[count].UpdatedOn != "0")
                    {
                        System.Globalization.CultureInfo ci = Globalization.Resource.Instance.CurrentCulture;
                        // Unlike the site and subscription writers, this long date is formatted
                        // with the resource's current culture instead of the thread culture.
                        LastSyncTime = new DateTime(Int64.Parse(statusDetails[count].UpdatedOn)).ToString("D",ci);
                    }
                }
                catch (Exception)
                {
                    LOG.Error("Error in date conversion");
                }
                JSONPackSiteSyncStatus.JSONWriteSeparator();
                JSONPackSiteSyncStatus.JSONWriteNameValueElement("lastupdatetime", LastSyncTime);
                
                JSONPackSiteSyncStatus.JSONWriteObjectEndElement();

                if (count < statusDetails.Length - 1)
                    JSONPackSiteSyncStatus.JSONWriteSeparator();

            }
            JSONPackSiteSyncStatus.JSONWriteObjectEndElement();
        }

        /// <summary>
        /// Writes one named member whose key comes from statusType: 0 is packs, 1 is sites, 2 is
        /// copy and any other value is root. The value is null for a null or empty array; otherwise
        /// it is an object keyed by SubId with store, status, message and both update times.
        /// </summary>
        private void WriteStatusDetailsJSON(JSONUtils JSONPackSiteSyncStatus, Utils.UIStatusDetails[] statusDetails, int statusType)
        {

            string key;
            switch (statusType)
            {
                case 0:
                    key = "packs";
                    break;
                case 1:
                    key = "sites";
                    break;
                case 2:
                    key = "copy";
                    break;
                default:
                    key = "root";
                    break;
            }

            JSONPackSiteSyncStatus.JSONWriteNameElement(key);

            if ((statusDetails == null) || (statusDetails.Length == 0))
            {
                JSONPackSiteSyncStatus.JSONWriteValueElement(null);
                return;
            }

            JSONPackSiteSyncStatus.JSONWriteObjectStartElement();

            for (int count = 0; count < statusDetails.Length; count++)
            {
                JSONPackSiteSyncStatus.JSONWriteNameElement(statusDetails[count].SubId);
                JSONPackSiteSyncStatus.JSONWriteObjectStartElement();

                JSONPackSiteSyncStatus.JSONWriteNameValueElement("store", statusDetails[count].StoreId);
                JSONPackSiteSyncStatus.JSONWriteSeparator();
                JSONPackSiteSyncStatus.JSONWriteNameValueElement("status", statusDetails[count].Status.ToString());
                JSONPackSiteSyncStatus.JSONWriteSeparator();
                JSONPackSiteSyncStatus.JSONWriteNameValueElement("message", statusDetails[count].Message);
                JSONPackSiteSyncStatus.JSONWriteSeparator();
                JSONPackSiteSyncStatus.JSONWriteNameValueElement("lastupdatedon", statusDetails[count].LastUpdatedTime);

                string LastSyncTime = Globalization.Resource.Instance.GetResource().GetString("NotYetUpdated", Globalization.Resource.Instance.CurrentCulture);
                try
                {
                    // "0" marks a subscription that was never updated; any other value is read as
                    // a tick count, and a failure is logged while the NotYetUpdated text is kept.
                    if (statusDetails[count].LastUpdatedTime != "0")
                        LastSyncTime = new DateTime(Int64.Parse(statusDetails[count].LastUpdatedTime)).ToString("D");
                }
                catch (Exception)
                {
                    LOG.Error("Error in date conversion");
                }
                JSONPackSiteSyncStatus.JSONWriteSeparator();
                JSONPackSiteSyncStatus.JSONWriteNameValueElement("lastupdatetime", LastSyncTime);
                
                JSONPackSiteSyncStatus.JSONWriteObjectEndElement();

                // Separators go only between entries, so the object closes without a trailing
                // comma.
                if (count < statusDetails.Length - 1)
                    JSONPackSiteSyncStatus.JSONWriteSeparator();

            }
            JSONPackSiteSyncStatus.JSONWriteObjectEndElement();
        }

        #endregion
   }
}
