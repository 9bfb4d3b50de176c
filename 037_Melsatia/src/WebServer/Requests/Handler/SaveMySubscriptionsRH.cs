/*
 * Handles a web-UI request that deletes, edits or adds subscriptions, meaning packs and sites,
 * sent as an XML form field. Process parses that XML into Subscription and Site objects and
 * records the target store fields as it goes. It then works through the local store, the update
 * manager, the sync spooler for remote devices and the tracker event service, keeping one success
 * flag per entry. FormStatusXml turns those flags, a message key and a kind label into the
 * localized XML reply held in _pageBytes. SendResponse writes that reply later and may raise the
 * status window, so Process must run first.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using System.Xml;
using DeviceManager;
using log4net;
using Melsatia.Globalization;
using Melsatia.MySites;
using SylaRio;
using Melsatia.Settings;
using Melsatia.SessionManager;
using Melsatia.Store;
using Melsatia.Subscriptions;
using Melsatia.Update;
using Melsatia.Utilities;
using static Melsatia.WebServer.WebServer;

namespace Melsatia.WebServer.Requests.Handler
{
    /// <summary>
    /// Per-request state lives in fields: the store target read from the XML, and the status flags
    /// that FormStatusXml and the edit branch set and SendResponse reads.
    /// </summary>
    public class SaveMySubscriptionsRH : HtmlTemplateReader
    {
        private static readonly ILog LOG = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Every localized string in the reply is looked up through this resource object, including
        /// the kind labels and the status templates.
        /// </summary>
        protected Resource rm = Resource.Instance.GetResource();

        /// <summary>
        /// Store id from the &lt;storeid&gt; element; empty means the library itself. During an add
        /// to a memory card it is replaced by the card's store id once the first entry is accepted.
        /// </summary>
        private string _storeID = string.Empty;
        private string _storeType = string.Empty;
        /// <summary>
        /// From the URL-decoded &lt;cardname&gt; element; in an add, empty means the local library
        /// and any other value means a device.
        /// </summary>
        private string _storeName = string.Empty;
        /// <summary>
        /// From the &lt;devicetype&gt; element; the add branch compares it with localcard.
        /// </summary>
        private string _storeClass = string.Empty;

        /// <summary>
        /// Set by FormStatusXml; Process keeps it only for add requests, and SendResponse then sets
        /// WS_SHOWSTATUS.
        /// </summary>
        private bool _showStatus;
        /// <summary>
        /// Set during an edit when a saved site needs no new manual update; FormStatusXml then
        /// answers with PassEditStatus instead of counting passes and failures.
        /// </summary>
        private bool _showEditMessage;

        public SaveMySubscriptionsRH()
            : base() { }

        /// <summary>
        /// Returns the store fields and status flags to the same defaults their initializers give,
        /// along with the base state.
        /// </summary>
        public override void Clear()
        {
            base.Clear();

            _storeID = string.Empty;
            _storeType = string.Empty;
            _storeName = string.Empty;
            _storeClass = string.Empty;

            _showStatus = false;
            _showEditMessage = false;
        }

        /// <summary>
        /// Returns true on every path that doesn't throw; the outcome is carried in _pageBytes for
        /// SendResponse. Malformed XML and bad numbers in the parsed fields are not caught here, so
        /// they leave this method as exceptions.
        /// </summary>
        public override bool Process(Melsatia.Utilities.QueryString qs, HttpHeaders hh, string url, string path, string reqType)
        {
            _requestType = reqType.ToLower();
            // Cleared first so that the early return below leaves SendResponse writing the empty
            // <Response> reply.
            _pageBytes = null;

            string strMsg = string.Empty;
            string request = qs["request"];
            string XMLString = qs["XMLData"];
            XmlDataDocument xmldoc = new XmlDataDocument();
            // With no resolver, loading the form XML fetches no external DTDs or entities.
            xmldoc.XmlResolver = null;

            xmldoc.LoadXml(XMLString);
            // Besides building the list, this call fills _storeID, _storeName and the other store
            // fields that every branch below reads, so it must come first. It returns null when
            // the XML holds neither packs nor sites.
            Subscription[] subscriptions = GetSubscriptionsFromXML(xmldoc);
            string subscriptionResourceId = string.Empty;
            if (subscriptions == null)
            {
                return true;
            }

            // One flag per entry, in list order (packs, then sites). Entries never marked stay
            // false and are counted as failures.
            bool[] statusMessages = new bool[subscriptions.Length];
            bool subscriptionBusy = false;
            bool lib_offline = false;
            // Passed as FormStatusXml's add flag: true picks AddSubscriptionBusy and false picks
            // DelSubscriptionBusy when a subscription is busy.
            bool allLocal = true;

            // A request other than delete, edit or add runs no branch. The reply is then built
            // from the bare Fail key, with every entry counted as failed.
            switch (request)
            {
                case "delete":
                    {
                        strMsg = "";
                        // The reply names the kind of the first entry, as an add's reply does.
                        subscriptionResourceId = rm.GetString(subscriptions[0].Type == Subscription.SubscriptionType.MySites ? "WebSite" : "WebPack");
                        // Holds the last device looked up in either branch; after the loops it
                        // decides the target named in the delete events.
                        IDevice device = null;
                        allLocal = false;

                        // A store id means the entries are removed from that device by queuing
                        // sync requests; with no store id they are removed from the library.
                        if (_storeID != "")
                        {
                            int j = 0;
                            strMsg = "DeleteStatus";
                            foreach (Subscription sub in subscriptions)
                            {
                                // The device is looked up again for each entry, so a device that
                                // disappears part way turns later entries into
                                // NoDevicePressRefresh.
                                device = RemoteDeviceManager.Instance.getDevice(_storeID);
                                // If device is connected
                                if ((device != null) && (device.isConnected))
                                {
                                    // If Web Site subscription
                                    if (sub is Site)
                                    {
                                        Site s = sub as Site;
                                        // Queued with both flags false, where an add to a device
                                        // passes true first. The return value becomes this entry's
                                        // flag, and subscriptionBusy comes back through ref.
                                        statusMessages[j++] = SyncSpooler.Instance.Enqueue(s.Id, _storeID, false, false, ref subscriptionBusy);
                                    }
                                    else
                                    {
                                        statusMessages[j++] = SyncSpooler.Instance.Enqueue(sub.Id, _storeID, false, false, ref subscriptionBusy);
                                    }
                                }
                                else
                                {
                                    // No request is queued for this entry.
                                    strMsg = "NoDevicePressRefresh";
                                }
                            }
                        }
                        else // Delete from Library
                        {
                            int j = 0;
                            strMsg = "DeleteStatus";
                            bool available = true;

                            foreach (Subscription sub in subscriptions)
                            {
                                // Reset for each entry, so one entry's busy answer from a device
                                // does not block the deletion of the next.
                                available = false;
                                // An entry that the pack or site update manager is working on
                                // right now is not deleted; it only marks the reply as busy and
                                // its flag stays false.
                                if ((sub.Id == UpdateManager.Instance.PackManager.CurrentSubscriptionId) ||
                                    (sub.Id == UpdateManager.Instance.SiteManager.CurrentSubscriptionId))
                                {
                                    subscriptionBusy = true;
                                }
                                else
                                {
                                    // Every remote storage device is asked in turn. The first one
                                    // that reports the subscription in use ends the scan and keeps
                                    // the entry from being deleted.
                                    string[] DevicesBeingUsed = RemoteDeviceManager.Instance.getAllRemoteStorageDevices();
                                    for (int k = 0; k < DevicesBeingUsed.Length; k++)
                                    {
                                        device = RemoteDeviceManager.Instance.getDevice(DevicesBeingUsed[k]);
                                        if (device != null)
                                        {
                                            SyncSpooler.Instance.Enqueue(sub.Id, DevicesBeingUsed[k], false, false, ref available);
                                            // If device has currently picked up our enqueue request...
                                            if (available)
                                            {
                                                subscriptionBusy = true;
                                                break;
                                            }
                                        }
                                    }
                                    // Only when no device claimed the entry: its merged index is
                                    // deleted first, then the store entry, and the store's result
                                    // becomes the entry's flag.
                                    if (!available)
                                    {
                                        // Delete the index
                                        MergedIndexManager.Instance.deleteIndex(sub.Id);
                                        statusMessages[j] = StoreManager.Instance.DeleteSubscription(sub.Id);
                                    }
                                    // Any entry that wasn't deleted switches the message key to
                                    // LibDeleteStatus, including one kept because a device had it
                                    // busy.
                                    if (!statusMessages[j++])
                                    {
                                        strMsg = "LibDeleteStatus";
                                    }
                                }
                            }
                        }
                        // With a store id this is the device from the last lookup. In a library
                        // delete it is the last device fetched during the scan, or Client when
                        // that lookup gave null or none ran.
                        string target = (device == null) ? "Client" : device.ID;
                        // One SubsDeleteMsg is sent per entry whether or not its delete worked,
                        // stamped with the current UTC ticks and carrying the entry's flag.
                        for (int i = 0; i < subscriptions.Length; i++)
                        {
                            IMessage subsDelMessage = new MessageImpl("Melsatia.MiscTrackerEvent", Convert.ToInt32(MiscMessageType.SubsDeleteMsg));
                            subsDelMessage.Description = "Sub delete message";

                            if (subscriptions[i].Type == Subscription.SubscriptionType.Subscription)
                            {
                                // Packs are reported by name.
                                subsDelMessage.State = new SubsDeleteMsgState(subscriptions[i].Id, subscriptions[i].Name, DateTime.UtcNow.Ticks.ToString(), SubsType.Pack, target, statusMessages[i]);
                            }
                            else
                            {
                                Site site = subscriptions[i] as Site;
                                // Sites are reported by their display URL, double-encoded, in
                                // place of a name.
                                subsDelMessage.State = new SubsDeleteMsgState(subscriptions[i].Id, UrlUtility.DoubleEncode(site.DisplayUrl), DateTime.UtcNow.Ticks.ToString(), SubsType.Site, target, statusMessages[i]);
                            }

                            MiscTrackerEventService.Instance.Send(subsDelMessage);
                        }
                    }
                    break;

                // Every entry is handled as a site. A pack entry becomes null through the as-cast,
                // is skipped, and keeps its false flag.
                case "edit":
                    {
                        strMsg = "LocalStoreAddStatus";
                        subscriptionResourceId = rm.GetString("WebSite");

                        for (int i = 0; i < subscriptions.Length; i++)
                        {
                            bool writetobrowseui = true;
                            bool checkautoupdate = true;
                            bool onlyChangeAutoToManual = false;

                            // For a site already in the store, this returns the stored object with
                            // the form's fields copied in and sets writetobrowseui true. For a new
                            // site it returns the parsed object with writetobrowseui false.
                            // checkautoupdate reports whether the settings differ from the stored
                            // ones.
                            Site addSite = RestoreNonUISiteSettings(subscriptions[i] as Site, ref writetobrowseui, ref checkautoupdate, ref onlyChangeAutoToManual);
                            if (addSite != null)
                            {
                                // The edit time is stamped whether the site was found or is new.
                                addSite.LastEditTime = DateTime.Now;

                                if(writetobrowseui)
                                {
                                    // For an existing site the due time is recomputed from the
                                    // possibly new hour before saving, and the browse UI file gets
                                    // the new name and tags.
                                    ChangeNextUpdateTime(addSite);
                                    statusMessages[i] = StoreManager.Instance.UpdateSubscription(addSite);
                                    UpdateBrowseUIForSite(addSite, addSite.DataPath);
                                }
                                else
                                {
                                    // A site not found in the store is added as new, and a tray
                                    // notice is sent on success.
                                    statusMessages[i] = StoreManager.Instance.AddSubscription(addSite);
                                    if (statusMessages[i])
                                    {
                                        IMessage siteAddMessage = new MessageImpl("Melsatia.MiscTrackerEvent", Convert.ToInt32(MiscMessageType.AddSubscriptionMsg));
                                        siteAddMessage.Description = "Web site add message";
                                        siteAddMessage.State = new TrayMsgState(rm.GetString("WebSiteAdded", Resource.Instance.CurrentCulture), addSite.Name, "SubAddedTitle");
                                        MiscTrackerEventService.Instance.Send(siteAddMessage);
                                    }
                                }

                                if (statusMessages[i])
                                {
                                    // A manual update is queued for a newly added site, or for a
                                    // changed site with no update hour (-1), unless
                                    // onlyChangeAutoToManual holds it back and shows the edit
                                    // message instead. Any other successful save just shows the
                                    // edit message.
                                    if ((addSite.UpdateTime == -1 && checkautoupdate != false) || !writetobrowseui)
                                    {
                                        if (!onlyChangeAutoToManual)
                                        {
                                            UpdateManager.Instance.AddSubscription(addSite.Id, UpdateType.Manual);
                                            _showEditMessage = false;
                                        }
                                        else
                                        {
                                            _showEditMessage = true;
                                        }
                                    }
                                    else
                                    {
                                        _showEditMessage = true;
                                    }
                                }
                            }
                        }
                        // To handle the case where the user sets a site to update at 12 AM and click save while standing at 12 AM
                        ServiceManager.Scheduler.Reset();
                    }
                    break;

                case "add":
                    {
                        bool urlNotSupported = false;
                        bool siteAdded = false;
                        bool status = false;

                        IDevice device = null;
                        allLocal = true;
                        string x = _storeName;

                        // Only a device class of localcard, in any case, gives LocalCard; any
                        // other value, including empty, gives DeviceCard.
                        CardType card = (_storeClass.ToLower().Equals("localcard") ? CardType.LocalCard : CardType.DeviceCard);
                        new Melsatia.Store.Cards(x, card);
                        // An empty card name sends the entries to the local library (status true);
                        // a name copies them to the device in _storeID.
                        if (_storeName != "")
                        {
                            status = false;
                        }
                        else
                        {
                            status = true;

                            // Library adds only: packs sent without an update server URL are
                            // completed from the server first. Any that can't be completed become
                            // null and are skipped below.
                            subscriptions = GetCompleteSubscriptions(subscriptions);
                        }
                        for (int i = 0; i < subscriptions.Length; i++)
                        {
                            // A null entry keeps its false flag and so counts as a failure.
                            if (subscriptions[i] != null)
                            {
                                if (status)
                                {
                                    bool writetobrowseui = false, checkautoupdate = true, onlyChangeAutoToManual = false;

                                    #region check
                                    Site addSite = subscriptions[i] as Site;
                                    if (addSite != null)
                                    {
                                        // An unsupported URL fails the entry and makes
                                        // UrlNotSupported the final message key. A URL that
                                        // System.Uri rejects fails the entry without changing the
                                        // key.
                                        if (Utils.UrlNotSupported(addSite.DisplayUrl))
                                        {
                                            subscriptionResourceId = rm.GetString("WebSite", Resource.Instance.CurrentCulture);
                                            strMsg = "UrlNotSupported";
                                            urlNotSupported = true;
                                            statusMessages[i] = false;
                                            continue;
                                        }
                                        else
                                        {
                                            try
                                            {
                                                // Only the constructor's exception matters; the Uri
                                                // object is not kept.
                                                new Uri(addSite.DisplayUrl);
                                            }
                                            catch
                                            {
                                                statusMessages[i] = false;
                                                continue;
                                            }
                                        }

                                        // Set for any site that passed the URL checks, so the
                                        // scheduler is reset after the loop.
                                        siteAdded = true;
                                        // Swaps in the stored site when one matches by id or by
                                        // display URL. writetobrowseui then reads true and the due
                                        // time is recomputed.
                                        addSite = RestoreNonUISiteSettings(addSite, ref writetobrowseui, ref checkautoupdate, ref onlyChangeAutoToManual);
                                        if (writetobrowseui)
                                        {
                                            addSite.LastEditTime = DateTime.Now;
                                            ChangeNextUpdateTime(addSite);
                                        }

                                        // A missing or blank name falls back to the display URL.
                                        if (addSite.Name == null || addSite.Name.Trim() == string.Empty)
                                        {
                                            addSite.Name = addSite.DisplayUrl;
                                        }
                                        subscriptions[i] = addSite;
                                    }
                                    else
                                    {
                                        // A pack already in the store is replaced by the stored
                                        // object carrying the new details, with writetobrowseui
                                        // set true.
                                        subscriptions[i] = RestoreExistingPackSettings(subscriptions[i], ref writetobrowseui);
                                    }
                                    #endregion

                                    // New entries get the application's data path and a creation
                                    // time before being added; entries already in the store are
                                    // updated instead.
                                    if (!writetobrowseui)
                                    {
                                        subscriptions[i].DataPath = MelsatiaAppSettings.Instance.AbsDataPath;
                                        subscriptions[i].CreatedOn = DateTime.Now;
                                        statusMessages[i] = StoreManager.Instance.AddSubscription(subscriptions[i]);

                                        if (statusMessages[i] && addSite != null)
                                        {
                                            IMessage siteAddMessage = new MessageImpl("Melsatia.MiscTrackerEvent", Convert.ToInt32(MiscMessageType.AddSubscriptionMsg));
                                            siteAddMessage.Description = "Web site add message";
                                            siteAddMessage.State = new TrayMsgState(rm.GetString("WebSiteAdded", Resource.Instance.CurrentCulture), addSite.Name, "SubAddedTitle");
                                            // Sites whose Source is ImportBookmark are added
                                            // without the tray notice.
                                            if (addSite.Source != "ImportBookmark")
                                            {
                                                MiscTrackerEventService.Instance.Send(siteAddMessage);
                                            }
                                        }
                                    }
                                    else
                                    {
                                        statusMessages[i] = StoreManager.Instance.UpdateSubscription(subscriptions[i]);
                                        if (addSite == null && statusMessages[i])
                                        {
                                            // Only updated packs get their categories added again;
                                            // sites don't.
                                            StoreManager.Instance.AddCategories(subscriptions[i]);
                                        }
                                    }

                                    if (statusMessages[i])
                                    {
                                        // Every entry saved, new or updated, is queued for a
                                        // manual update.
                                        UpdateManager.Instance.AddSubscription(subscriptions[i].Id, UpdateType.Manual);
                                    }
                                }
                                else // When add subscriptions to device
                                {
                                    // Stays false unless the device store accepts the entry. An
                                    // entry missing from the library, or a device that is absent
                                    // or disconnected, leaves it false.
                                    statusMessages[i] = false;

                                    // Only subscriptions already in the library can be copied to a
                                    // device, and the stored object's id is the one used.
                                    Subscription sub = StoreManager.Instance.GetSubscription(subscriptions[i].Id);
                                    if (sub != null)
                                    {
                                        device = RemoteDeviceManager.Instance.getDevice(_storeID);
                                        if (device == null)
                                        {
                                            // An absent device sets lib_offline, which turns the
                                            // reply into NoDevicePressRefresh.
                                            lib_offline = true;
                                        }
                                        else if (device.isConnected)
                                        {
                                            // The subscription is queued for sync (flags
                                            // true/false) only after the device store accepts it,
                                            // under the id of a memory card's store, which the
                                            // first add makes in place of the card's path.
                                            statusMessages[i] = device.addSubscriptionToMobileStore(sub.Id, _storeID);
                                            if (statusMessages[i])
                                            {
                                                if (device is StorageCard)
                                                {
                                                    _storeID = ((StorageCard)device).StoreID;
                                                }
                                                SyncSpooler.Instance.Enqueue(sub.Id, _storeID, true, false, ref subscriptionBusy);
                                            }
                                        }
                                        else
                                        {
                                            lib_offline = true;
                                        }
                                    }
                                }
                            }
                        }
                        // Library adds report UrlNotSupported if any site failed that check,
                        // otherwise LocalStoreAddStatus, labelled by the kind of the first entry.
                        if (status)
                        {
                            if (urlNotSupported)
                                strMsg = "UrlNotSupported";
                            else
                                strMsg = "LocalStoreAddStatus";
                            // The resource label comes from the first entry's type; a null entry
                            // is a pack the server gave no details of.
                            if (subscriptions.Length > 0)
                            {
                                if (subscriptions[0] == null || subscriptions[0].Type == Subscription.SubscriptionType.Subscription)
                                    subscriptionResourceId = rm.GetString("WebPack");
                                else if (subscriptions[0].Type == Subscription.SubscriptionType.MySites)
                                    subscriptionResourceId = rm.GetString("WebSite");
                            }
                        }
                        else
                        {
                            // Device adds report NoDevicePressRefresh if any entry met an absent
                            // or disconnected device, otherwise DeviceAddStatus; the label is
                            // always Content.
                            if (lib_offline)
                            {
                                strMsg = "NoDevicePressRefresh";
                            }
                            else
                            {
                                strMsg = "DeviceAddStatus";
                            }
                            subscriptionResourceId = rm.GetString("Content");
                        }
                        if (siteAdded) // To handle the case where the user sets a site to update at 12 AM and click add while standing at 12 AM
                        {
                            ServiceManager.Scheduler.Reset();
                        }
                    }
                    break;
            }

            // strMsg goes in as the message key and subscriptionResourceId as the label placed in
            // it. The store-configure flag is always true here.
            _pageBytes = FormStatusXml(statusMessages, strMsg, subscriptionResourceId, true, subscriptionBusy, allLocal);
            // FormStatusXml may have set _showStatus; it is kept for add requests and cleared for
            // delete and edit.
            if (_showStatus && request.Equals("add"))
            {
                _showStatus = true;
            }
            else
            {
                _showStatus = false;
            }


            return true;
        }

        /// <summary>
        /// Always answers with status 200. When Process stopped early (no packs or sites) the body
        /// is an empty &lt;Response&gt;. Otherwise it is the built status, followed by
        /// WS_SHOWSTATUS if _showStatus was kept.
        /// </summary>
        public override bool SendResponse(Connection conn)
        {
            if (_pageBytes == null)
            {
                conn.WriteEntireResponseFromBytes(200, Melsatia.WebServer.Connection.XMLCONTENTTYPE, Encoding.UTF8.GetBytes("<Response></Response>"), false);
            }
            else
            {
                conn.WriteEntireResponseFromBytes(200, Melsatia.WebServer.Connection.XMLCONTENTTYPE, _pageBytes, false);
                if (_showStatus)
                {
                    conn.WebServer.WebStatus.SetWebStatus(WebStatusEnum.WS_SHOWSTATUS, string.Empty);
                }
            }

            return true;
        }

        /// <summary>
        /// Sets the next due time from the site's hour of day, in local time. An hour of -1 means
        /// no scheduled update and gives DateTime.MaxValue. Otherwise it is today at that hour,
        /// moved to tomorrow once the current hour has reached it. At 14:30, hour 9 gives tomorrow
        /// 09:00, hour 20 gives today 20:00, and hour 14 gives tomorrow 14:00.
        /// </summary>
        private void ChangeNextUpdateTime(Site s)
        {
            if (s.UpdateTime == -1)
            {
                s.NextUpdateDueTime = DateTime.MaxValue;
                return;
            }
            s.NextUpdateDueTime = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, s.UpdateTime, 0, 0);
            if (DateTime.Now.Hour >= s.UpdateTime)
            {
                s.NextUpdateDueTime = s.NextUpdateDueTime.AddDays(1);
            }
        }

        /// <summary>
        /// Merges a site from the form into the stored one. For the caller, changeSettings true
        /// means a stored site was found. changedSettings tells whether its settings differ from
        /// the new ones, and is always true for a new site. onlyChangeAutoToManual carries what the
        /// stored site's OnlySettingChangeAutoToManual reports.
        /// </summary>
        private Site RestoreNonUISiteSettings(Site newSite, ref bool changeSettings, ref bool changedSettings, ref bool onlyChangeAutoToManual)
        {
            if (newSite == null)
            {
                return null;
            }

            Site currentSite = StoreManager.Instance.GetSubscription(newSite.Id) as Site;
            if (currentSite == null)
            {
                //When we change top-level domain and try to add, because ID is hash of base domain extracted from URL,it does not get the site
                //e.g. www.yahoo.com and www.yahoo.in has same hash
                Subscription[] subscriptions = StoreManager.Instance.GetSubscriptions(Subscription.SubscriptionType.MySites);
                // The first site whose display URL matches exactly is taken.
                foreach (Subscription sub in subscriptions)
                {
                    Site s = sub as Site;
                    if (s.DisplayUrl == newSite.DisplayUrl)
                    {
                        currentSite = s;
                        break;
                    }
                }
            }
            // No match by id or URL: the parsed site is returned as a new one.
            if (currentSite == null)
            {
                changeSettings = false;
                changedSettings = true;
                onlyChangeAutoToManual = false;
                return newSite;
            }

            // Both comparisons run before any field is copied; after the copy they would compare
            // the site with its own new values.
            onlyChangeAutoToManual = currentSite.OnlySettingChangeAutoToManual(newSite);
            changedSettings = !(currentSite.CheckEqualityOfSettings(newSite));
            changeSettings = true;
            
            // Only the fields the form carries are copied. Everything else on the stored site,
            // such as its id, data path and due time, is kept.
            currentSite.SiteURL = newSite.SiteURL;
            currentSite.Name = newSite.Name;
            currentSite.SiteLinkLevel = newSite.SiteLinkLevel;
            currentSite.SitePageLimit = newSite.SitePageLimit;
            currentSite.UpdateTime = newSite.UpdateTime;
            currentSite.SiteSizeLimit = newSite.SiteSizeLimit;
            currentSite.FileTypes = newSite.FileTypes;
            currentSite.FileSize = newSite.FileSize;
            currentSite.SiteFilterType = newSite.SiteFilterType;
            currentSite.DisplayUrl = newSite.DisplayUrl;
            currentSite.ImageCopyFlag = newSite.ImageCopyFlag;
            currentSite.Tags = newSite.Tags;

            return currentSite;
        }

        /// <summary>
        /// Does the same merge for packs: the stored pack gets the new descriptive fields and
        /// update frequency, and changeSettings tells whether one was found. A null pack comes back
        /// as null.
        /// </summary>
        private Subscription RestoreExistingPackSettings(Subscription newPack, ref bool changeSettings)
        {
            if (newPack == null)
            {
                return null;
            }

            Subscription currentPack = StoreManager.Instance.GetSubscription(newPack.Id);
            if (currentPack == null)
            {
                changeSettings = false;
                return newPack;
            }

            changeSettings = true;

            currentPack.Application = newPack.Application;
            currentPack.Author = newPack.Author;
            currentPack.Categories = newPack.Categories;
            currentPack.Maxsize = newPack.Maxsize;
            currentPack.Imageurl = newPack.Imageurl;
            currentPack.Language = newPack.Language;
            currentPack.Smallimageurl = newPack.Smallimageurl;
            currentPack.UpdateserverUrl = newPack.UpdateserverUrl;
            currentPack.Homepage = newPack.Homepage;
            currentPack.Name = newPack.Name;
            currentPack.Description = newPack.Description;
            currentPack.Size = newPack.Size;
            currentPack.AutoUpdateFrequency = newPack.AutoUpdateFrequency;

            return currentPack;
        }

        /// <summary>
        /// Completes, in place, each pack entry that came without an update server URL. It asks the
        /// server for the pack by id and registry URL, using the session cookie, and copies the
        /// first record returned. Any exception, including one from an empty reply, is logged and
        /// replaces that entry with null. Sites, null entries and packs that already have a URL are
        /// left as they are.
        /// </summary>
        private Subscription[] GetCompleteSubscriptions(Subscription[] subscriptions)
        {
            for (int i = 0; i < subscriptions.Length; i++)
            {
                if (subscriptions[i] != null && subscriptions[i].Type == Subscription.SubscriptionType.Subscription)
                {
                    if (subscriptions[i].UpdateserverUrl == null || subscriptions[i].UpdateserverUrl.Trim() == string.Empty)
                    {
                        try
                        {
                            Melsatia2GoServiceWrapper w2g = ServiceManager.W2G;
                            string cookie = SessionService.Instance.Cookie;
                            SubscriptionInfo[] pis = w2g.doGetSubscriptionInfo(cookie, new string[] { subscriptions[i].Id }, new string[] { subscriptions[i].RegistryUrl });
                            subscriptions[i].Application = pis[0].application;
                            subscriptions[i].Author = pis[0].authorinfo;
                            subscriptions[i].Categories = pis[0].categories;
                            subscriptions[i].Maxsize = pis[0].maxsize;
                            subscriptions[i].Imageurl = pis[0].imageurl;
                            subscriptions[i].Language = pis[0].language;
                            subscriptions[i].Smallimageurl = pis[0].smallimageurl;
                            subscriptions[i].UpdateserverUrl = pis[0].updateserveruri;
                            subscriptions[i].Homepage = pis[0].homepage;
                            subscriptions[i].Name = pis[0].title;
                            subscriptions[i].Description = pis[0].description;
                            subscriptions[i].Size = pis[0].currentsize;
                            subscriptions[i].AutoUpdateFrequency = pis[0].updatefreq;
                        }
                        catch (Exception e)
                        {
                            LOG.Error("Could not get pack details from server. NOT ADDING: " + subscriptions[i].Id, e);
                            subscriptions[i] = null;
                        }
                    }
                }
            }
            return subscriptions;
        }

        /// <summary>
        /// Reads the root's children by lowercased name. Four of them fill the store fields.
        /// &lt;response&gt; holds &lt;subscriptions&gt; (packs) and &lt;favorites&gt; (sites), each
        /// parsed by FormSubscriptions when it has children. Other elements are ignored, and a
        /// repeated element overwrites the earlier one.
        /// </summary>
        private Subscription[] GetSubscriptionsFromXML(XmlDataDocument xmldoc)
        {
            XmlNode node_Root = xmldoc.DocumentElement;
            Subscription[] packages = null;
            Subscription[] sites = null;

            foreach (XmlNode childNode in node_Root.ChildNodes)
            {
                switch (childNode.Name.ToLower())
                {
                    case "storeid":
                        _storeID = childNode.InnerText;
                        break;

                    case "cardtype":
                        _storeType = childNode.InnerText.ToLower();
                        break;

                    case "cardname":
                        _storeName = UrlUtility.Decode(childNode.InnerText);
                        break;

                    case "devicetype":
                        _storeClass = childNode.InnerText;
                        break;

                    case "response":
                        XmlNode node_response = childNode;
                        foreach (XmlNode node in node_response.ChildNodes)
                        {
                            switch (node.Name.ToLower())
                            {
                                case "subscriptions":
                                    if (node.ChildNodes.Count > 0)
                                    {
                                        packages = FormSubscriptions(node, Subscription.SubscriptionType.Subscription);
                                    }
                                    break;

                                case "favorites":
                                    if (node.ChildNodes.Count > 0)
                                    {
                                        sites = FormSubscriptions(node, Subscription.SubscriptionType.MySites);
                                    }
                                    break;
                            }
                        }
                        break;
                }
            }

            // Now form the joint list
            Subscription[] subs = null;
            // Joins packs, then sites: 2 packs and 3 sites give five slots, with packs at 0–1 and
            // sites at 2–4. With neither, null is returned.
            int subsFullLength = 0;
            int i = 0;
            int j = 0;

            if (packages != null)
            {
                subsFullLength = packages.Length;
            }
            if (sites != null)
            {
                subsFullLength += sites.Length;
            }

            if (subsFullLength > 0)
            {
                subs = new Subscription[subsFullLength];

                if (packages != null)
                {
                    for (i = 0; i < packages.Length; i++)
                    {
                        subs[i] = packages[i];
                    }
                }

                // After the pack loop i equals the pack count, or stays 0 when there were no
                // packs, so sites start right after the packs.
                j = i;

                if (sites != null)
                {
                    for (i = 0; i < sites.Length; j++, i++)
                    {
                        subs[j] = sites[i];
                    }
                }
            }

            return subs;
        }

        /// <summary>
        /// Turns each child of subsNode into one entry, in order, so the array is as long as the
        /// child count. Pack children become Subscription objects. Site children become Site
        /// objects that start with link level 5 and page and file-size limits of -1 until the XML
        /// overrides them. Element names here match case-sensitively and unknown ones are ignored.
        /// Parse errors in numeric fields are not caught, except for Size.
        /// </summary>
        private Subscription[] FormSubscriptions(XmlNode subsNode, Subscription.SubscriptionType subType)
        {
            Subscription[] retSubs = new Subscription[subsNode.ChildNodes.Count];
            int packagesNum = 0;
            foreach (XmlNode subNode in subsNode.ChildNodes)
            {
                Site newSite = null;
                if (subType == Subscription.SubscriptionType.Subscription)
                {
                    retSubs[packagesNum] = new Subscription();
                }
                else
                {
                    newSite = new Site();
                    retSubs[packagesNum] = newSite;
                    newSite.LastEditTime = DateTime.Now;
                    newSite.SiteLinkLevel = 5;
                    newSite.SitePageLimit = -1;
                    newSite.FileSize = -1;
                }
                retSubs[packagesNum].Type = subType;
                foreach (XmlNode node in subNode.ChildNodes)
                {
                    switch (node.Name)
                    {
                        // Both names set the id; for sites an ID element does too, and whichever
                        // comes last wins.
                        case "SubscriptionID":
                        case "Subscription-id":
                            {
                                retSubs[packagesNum].Id = node.InnerText;
                            }
                            break;

                        case "Topic":
                        case "Name":
                            {
                                retSubs[packagesNum].Name = UrlUtility.Decode(node.InnerText);
                            }
                            break;

                        case "Update-frequency":
                            retSubs[packagesNum].AutoUpdateFrequency = int.Parse(node.InnerText);
                            break;

                        case "Registry":
                            retSubs[packagesNum].RegistryUrl = node.InnerText;
                            break;

                        case "Author-info":
                            retSubs[packagesNum].Author = node.InnerText;
                            break;

                        case "Maximum-size":
                            retSubs[packagesNum].Maxsize = long.Parse(node.InnerText);
                            break;

                        case "Image":
                            retSubs[packagesNum].Imageurl = node.InnerText;
                            break;

                        case "Image-small":
                            retSubs[packagesNum].Smallimageurl = node.InnerText;
                            break;

                        case "Homepage":
                            retSubs[packagesNum].Homepage = node.InnerText;
                            break;

                        case "Language":
                            retSubs[packagesNum].Language = node.InnerText;
                            break;

                        case "Updateserver-uri":
                            retSubs[packagesNum].UpdateserverUrl = node.InnerText;
                            break;

                        case "Application":
                            retSubs[packagesNum].Application = node.InnerText;
                            break;

                        case "Categories":
                            retSubs[packagesNum].Categories = node.InnerText;
                            break;

                        // A Size that doesn't parse becomes 0 instead of throwing.
                        case "Size":
                            long size = 0;
                            try
                            {
                                size = long.Parse(node.InnerText);
                            }
                            catch
                            {
                            }
                            retSubs[packagesNum].Size = size;
                            break;

                        case "ImageCopyFlag":
                            // Read from the element's first child node. After lowercasing, true,
                            // yes and 0 set the flag; any other text clears it.
                            string x = node.FirstChild.InnerText.ToLower();
                            retSubs[packagesNum].ImageCopyFlag = x == "true" || x == "yes" || x == "0" ? true : false;
                            break;

                        case "Description":
                            string s = node.FirstChild.InnerText;
                            retSubs[packagesNum].Description = s;
                            break;

                        case "SiteName":
                            string siteName = node.InnerText;
                            retSubs[packagesNum].Name = UrlUtility.Decode(siteName);
                            break;

                        case "SiteURL":
                            string siteUrl = node.InnerText;
                            siteUrl = UrlUtility.Decode(siteUrl);
                            if (newSite != null)
                            {
                                newSite.SiteURL = siteUrl;
                            }
                            break;

                        case "SiteLinkLevel":
                            string SiteLinkLevel = node.InnerText;
                            if (newSite != null)
                            {
                                newSite.SiteLinkLevel = int.Parse(SiteLinkLevel);
                            }
                            break;

                        case "DomainFilterFlag":
                            // A value of 0 selects SUB_DOMAIN; any other value selects
                            // EXACT_DOMAIN.
                            string domainFilterFlag = node.FirstChild.InnerText.ToLower();
                            if (newSite != null)
                            {
                                newSite.SiteFilterType = domainFilterFlag == "0" ? Melsatia.MySites.FILTER_TYPE.SUB_DOMAIN : Melsatia.MySites.FILTER_TYPE.EXACT_DOMAIN;
                            }
                            break;

                        // FileTypes is a decimal number whose digits are checked against the site
                        // URL. A document URL with a 0 ones digit gets 1 added, an audio or video
                        // URL with a 0 tens digit gets 10, and a URL that Utils.IsAnyOther accepts
                        // gets 100 when the value is below 100. So 10 for a document URL becomes
                        // 11. The URL used is whatever SiteURL has been set to so far, so SiteURL
                        // must come before FileTypes in the XML.
                        case "FileTypes":
                            string FileTypes = node.InnerText.ToLower();
                            int fileTypeCode = int.Parse(FileTypes);
                            if (Utils.IsDoc(newSite.SiteURL))
                            {
                                if (fileTypeCode % 10 == 0)
                                {
                                    fileTypeCode++;
                                }
                            }
                            else if (Utils.IsAudioVideo(newSite.SiteURL))
                            {
                                if ((fileTypeCode / 10) % 10 == 0)
                                {
                                    fileTypeCode += 10;
                                }
                            }
                            else if (Utils.IsAnyOther(newSite.SiteURL))
                            {
                                if ((fileTypeCode / 100) == 0)
                                {
                                    fileTypeCode += 100;
                                }
                            }
                            if (newSite != null)
                            {
                                newSite.FileTypes = fileTypeCode.ToString();

                            }
                            break;

                        case "MaxSize":
                            string siteSize = node.InnerText.ToLower();
                            if (newSite != null)
                            {
                                // MaxSize is given in units of Utils.MB: a value of 50 stores 50 ×
                                // Utils.MB.
                                newSite.SiteSizeLimit = long.Parse(siteSize) * (long)Utils.MB;
                            }
                            break;

                        case "MaxPages":
                            // Read from the first child node, as ImageCopyFlag and Description
                            // are.
                            string MaxPages = node.FirstChild.InnerText.ToLower();
                            if (newSite != null)
                            {
                                newSite.SitePageLimit = int.Parse(MaxPages);
                            }
                            break;

                        case "DisplayUrl":
                            if (newSite != null)
                            {
                                newSite.DisplayUrl = UrlUtility.Decode(node.InnerText);
                            }
                            break;

                        case "Source":
                            if (newSite != null)
                            {
                                newSite.Source = node.InnerText;
                            }
                            break;
                        case "ID":
                            if (newSite != null)
                            {
                                newSite.Id = node.InnerText;
                            }
                            break;
                        // The form's update time. -1 is kept as is. Otherwise the digits before
                        // the last give an hour, and a last digit of 1 adds 12, with 120 and 121
                        // mapped to 0 and 12. So 90 gives 9, 91 gives 21 and 31 gives 15.
                        case "UpdateTime":
                            String updateTime = node.InnerText.ToLower();
                            int time = int.Parse(updateTime);
                            if (time != -1)
                            {
                                if (time == 120)
                                    newSite.UpdateTime = 0;
                                else if (time == 121)
                                    newSite.UpdateTime = 12;
                                else
                                {
                                    int hour = time / 10;
                                    if (time % 10 == 1)
                                        hour = hour + 12;
                                    newSite.UpdateTime = hour;
                                }
                            }
                            else
                                newSite.UpdateTime = time;
                            break;

                        case "FileSize":
                            String filesize = node.InnerText.ToLower();
                            newSite.FileSize = Convert.ToInt32(filesize);
                            break;

                        case "TAG":
                            {
                                // Tags are lowercased before they are decoded.
                                string tags = UrlUtility.Decode(node.InnerText.ToLower());
                                newSite.Tags = tags;
                            }
                            break;
                    }
                }
                packagesNum++;
            }
            return retSubs;
        }

        private IStore CreateWelraRioStorage(Cards card)
        {
            return null;
        }

        /// <summary>
        /// Builds the localized status line and wraps it via Utils.SendResponseXMLFile. A busy
        /// subscription takes priority, then the edit message, then a pass/fail count. For the
        /// count, resourceID is the key suffix and subscription the label. Three flags with one
        /// false give fail 1, so FailLocalStoreAddStatus is formatted with 1 and the label; all
        /// true give the Pass key with the pass count. _showStatus is set when busy, or when
        /// something passed and ShowStatusWindowOnManualAction is on.
        /// </summary>
        private byte[] FormStatusXml(bool[] status, string resourceID, string subscription, bool bStoreConfigureStatus, bool subscriptionBusy, bool addSusbcription)
        {
            string strStatus = string.Empty;

            if (bStoreConfigureStatus)
            {
                if (subscriptionBusy)
                {
                    if (addSusbcription)
                    {
                        strStatus = rm.GetString("AddSubscriptionBusy", Resource.Instance.CurrentCulture);
                    }
                    else
                    {
                        strStatus = rm.GetString("DelSubscriptionBusy", Resource.Instance.CurrentCulture);
                    }
                    _showStatus = true;
                }
                else if (_showEditMessage)
                {
                    strStatus = rm.GetString("PassEditStatus", Resource.Instance.CurrentCulture);

                }
                else
                {
                    string title = rm.GetString("SubscriptionsTitle", Resource.Instance.CurrentCulture);

                    int pass = 0, fail = 0;

                    for (int i = 0; i < status.Length; i++)
                    {
                        if (status[i])
                            pass++;
                    }

                    fail = status.Length - pass;

                    if (fail != 0)
                    {
                        strStatus = string.Format(rm.GetString("Fail" + resourceID, Resource.Instance.CurrentCulture), fail, subscription);
                    }
                    else
                    {
                        strStatus = string.Format(rm.GetString("Pass" + resourceID, Resource.Instance.CurrentCulture), pass.ToString(), subscription);
                    }
                    if (pass != 0 && MelsatiaAppSettings.Instance.ShowStatusWindowOnManualAction)
                        _showStatus = true;
                }
            }
            else
            {
                // With bStoreConfigureStatus false, resourceID is looked up directly as the whole
                // message.
                strStatus = rm.GetString(resourceID);
            }

            // Sending response in XML
            return Melsatia.Utilities.Utils.SendResponseXMLFile(strStatus);
        }

        /// <summary>
        /// Brings the site's mysitesbrowseui.xml, found in the data path of the first package
        /// listed for the site, in line with its name and tags. Nothing happens when the site has
        /// no packages. SiteName is replaced only when it differs. Tags is appended when absent and
        /// replaced when it differs. The file is then saved over itself.
        /// </summary>
        public void UpdateBrowseUIForSite(Site siteToUpdate, string packagePath)
        {
            Package[] packages = StoreManager.Instance.GetPackages(siteToUpdate.Id);
            if (packages != null && packages.Length > 0)
            {
                XmlDocument browseDoc = new XmlDocument();
                string browseFile = Path.Combine(packages[0].DataPath, "mysitesbrowseui.xml");
                browseDoc.Load(browseFile);

                XmlNodeList siteNameNodes = browseDoc.GetElementsByTagName("SiteName");
                if (siteNameNodes[0].InnerText != siteToUpdate.Name)
                {
                    XmlElement siteNameElement = browseDoc.CreateElement("SiteName");
                    SetElementText(siteNameElement, siteToUpdate.Name);
                    // A new element replaces the old one rather than having its text edited, so
                    // the value goes in through SetElementText.
                    browseDoc.DocumentElement.ReplaceChild(siteNameElement, siteNameNodes[0]);
                }

                XmlNodeList tagNodes = browseDoc.GetElementsByTagName("Tags");
                if (tagNodes.Count == 0)
                {
                    XmlElement tagsElement = browseDoc.CreateElement("Tags");
                    SetElementText(tagsElement, siteToUpdate.Tags);
                    browseDoc.DocumentElement.AppendChild(tagsElement);
                }
                else if (tagNodes[0].InnerText != siteToUpdate.Tags)
                {
                    XmlElement tagsElement = browseDoc.CreateElement("Tags");
                    SetElementText(tagsElement, siteToUpdate.Tags);
                    browseDoc.DocumentElement.ReplaceChild(tagsElement, tagNodes[0]);
                }

                browseDoc.Save(browseFile);
            }
        }

        /// <summary>
        /// Writes the value as a CDATA section so markup characters stay literal. A value
        /// containing ]]&gt; would end the section early, so it is set as escaped text instead.
        /// Null is written as empty.
        /// </summary>
        private static void SetElementText(XmlElement element, string value)
        {
            string text = value ?? string.Empty;
            if (text.IndexOf("]]>") < 0)
            {
                element.AppendChild(element.OwnerDocument.CreateCDataSection(text));
            }
            else
            {
                element.InnerText = text;
            }
        }
    }
}
