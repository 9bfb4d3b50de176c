/*
 * Decodes several device commands from a marshalled byte buffer and builds their replies: adding
 * and removing a subscription, queueing subscription syncs, reading and deleting a store's device
 * log, and reporting the installed version. Each command reads its fields with OwnMarshaller in a
 * fixed order, passing start by reference so each read moves the cursor. Most then resolve the
 * target store through DeviceStoreManager by calling getDeviceStore with true and, if that finds
 * nothing, with false. Replies start with a numeric command code and the delimiter, followed by
 * delimited fields; getLogFile returns raw bytes behind its own header instead of a string.
 */
using WrapperServices;
using Melsatia.Store;
using Melsatia.Utilities;
using Melsatia.Update;
using System.IO;
using System.Xml;
using System.Text;
using System.Collections;

namespace QuaraNix
{
    using Package = Melsatia.Store.Package;
    /// <summary>
    /// this class will have all the miscellaneous code that goes into implmenting various device calls.
    /// </summary>
    public class MiscCommands
    {
        #region Member Variables
        /// <summary>
        /// Logger
        /// </summary>
        private static readonly log4net.ILog LOG = log4net.LogManager.GetLogger(typeof(MiscCommands));

        /// <summary>
        /// format used to create the response to getLogFile command
        /// </summary>
        private static string getLogFileHeader = 11.ToString() + OwnMarshaller.DELIMITER;

        /// <summary>
        /// Header as bytes
        /// </summary>
        private static byte[] getLogFileHeaderBytes = System.Text.Encoding.UTF8.GetBytes(getLogFileHeader);
        #endregion

        #region Constructor
        /// <summary>
        /// Empty constructor.
        /// </summary>
        public MiscCommands()
        {
            // Empty constructor.
        }

        #endregion

        #region Methods
        /// <summary>
        /// Add Subscription to the device.
        /// </summary>
        /// <param name="buffer">byte [] containing data.</param>
        /// <param name="bytesRead">actual number of bytes in the above buffer</param>
        /// <param name="start">byte in the above buffer from where useful data starts</param>
        /// <returns>respond string marshalled.</returns>
        public string addSubscripion(byte[] buffer, int bytesRead, int start)
        {
            Melsatia.Store.DeviceStore myStore = null;
            int bufferLen = 0;
            string temp = "";
            Site mySite = new Site();
            string desc = "";
            // Fields must be read in exactly this wire order: description, id, image copy flag, a
            // 64-bit count, name, size, store name, then the type flag and the type-specific
            // fields; reordering any read shifts every later field.
            OwnMarshaller.getAction(buffer, bytesRead, ref start, ref bufferLen, ref desc);
            mySite.Description = desc;
            string subId = "";
            OwnMarshaller.getAction(buffer, bytesRead, ref start, ref bufferLen, ref subId);
            mySite.Id = subId;
            mySite.ImageCopyFlag = OwnMarshaller.getBoolean(buffer, bytesRead, ref start, ref bufferLen, ref temp);
            long countSubscriptions = OwnMarshaller.getInt64(buffer, bytesRead, ref start, ref bufferLen, ref temp);
            string name = "";
            OwnMarshaller.getAction(buffer, bytesRead, ref start, ref bufferLen, ref name);
            mySite.Name = name;
            mySite.Size = OwnMarshaller.getInt64(buffer, bytesRead, ref start, ref bufferLen, ref temp);
            string storeName = "";
            OwnMarshaller.getAction(buffer, bytesRead, ref start, ref bufferLen, ref storeName);
            bool retVal = true;
            try
            {
                // First tries the store name as a GUID string; if it parses, that GUID is used
                // directly, no store lookup is made on this path, and retVal stays true.
                System.Guid storeID = new System.Guid(storeName);
                mySite.SubscribedStore = new System.Guid[] { storeID };
            }
            catch
            {
                // Otherwise the value is treated as a store name and looked up with false.
                myStore = Melsatia.Store.DeviceStoreManager.Instance.getDeviceStore(storeName, false);
                bool error = false;
                // Check if Emp has passed Guid of a store
                if (myStore != null)
                {
                    try
                    {
                        // The found store's StoreId must itself parse as a GUID; if it does not,
                        // the store's files are created anew under its root path and the store is
                        // fetched again with true by the returned GUID string.
                        mySite.SubscribedStore = new System.Guid[] { new System.Guid(myStore.StoreId) };
                    }
                    catch
                    {
                        // Could not create new instance
                        try
                        {
                            string strGuid = DeviceStore.createMelsatiaFiles(myStore.RootPath, 0,0);
                            myStore = Melsatia.Store.DeviceStoreManager.Instance.getDeviceStore(strGuid, true);
                            if (myStore != null)
                            {
                                mySite.SubscribedStore = new System.Guid[] { new System.Guid(myStore.StoreId) };
                            }
                        }
                        catch
                        {
                            error = true;
                        }
                    }
                }
                // Reached with no store when the name matched none, or when the recreated store
                // could not be fetched again; the name is then matched against storage card
                // folders.
                if (myStore == null)
                {
                    if (!error)
                    {
                    
                        DirectoryInfo[] drives = CardUtils.GetAllStorageCards();

                        DirectoryInfo wantedDrive = null;

                        foreach (DirectoryInfo drive in drives)
                        {

                            // The match is on DirectoryInfo.Name, the card folder's last path
                            // segment, compared case-sensitively.
                            if (drive.Name == storeName)
                            {
                                wantedDrive = drive;
                                break;
                            }
                        }

                        if (wantedDrive == null)
                        {
                            retVal = false;
                            // Not specified where to save
                        }
                        else
                        {
                            // Creates a new store on the matched card; a null return means
                            // creation failed, so the subscription is not added.
                            string strGuid = DeviceStore.createMelsatiaFiles(wantedDrive.FullName, 0,  0);
                            if (strGuid == null)
                            {
                                retVal = false;
                                LOG.Info("Could not create new store");
                            }
                            else
                            {
                                System.Guid storeID = new System.Guid(strGuid);
                                mySite.SubscribedStore = new System.Guid[] { storeID };
                                // The store manager reads the new store, so the subscription is added to it below.
                                Melsatia.Store.DeviceStoreManager.Instance.Refresh();
                                LOG.Info("New Store Created -- Add Subscription");
                            }
                        }
                    }
                }
            }
            
            // True selects a site subscription (MySites) with its crawl settings; false selects a
            // feed subscription with its publishing fields.
            bool siteType = OwnMarshaller.getBoolean(buffer, bytesRead, ref start, ref bufferLen, ref temp);

            if (siteType)
            {
                //Site
                mySite.Type = Subscription.SubscriptionType.MySites;

                string siteURL = "";
                OwnMarshaller.getAction(buffer, bytesRead, ref start, ref bufferLen, ref siteURL);
                mySite.SiteURL = siteURL;
                mySite.SiteLinkLevel = OwnMarshaller.getInt32(buffer, bytesRead, ref start, ref bufferLen, ref temp);
                int filteredType = OwnMarshaller.getInt32(buffer, bytesRead, ref start, ref bufferLen, ref temp);
                // The wire integer is mapped through getEnum, so unknown values become NONE.
                mySite.SiteFilterType = getEnum(filteredType);

                string tags = "";
                OwnMarshaller.getAction(buffer, bytesRead, ref start, ref bufferLen, ref tags);
                mySite.Tags = tags;
                
                string source = "";
                OwnMarshaller.getAction(buffer, bytesRead, ref start, ref bufferLen, ref source);
                mySite.Source = source;

                mySite.SitePageLimit = OwnMarshaller.getInt32(buffer, bytesRead, ref start, ref bufferLen, ref temp);
                mySite.SiteSizeLimit = OwnMarshaller.getInt64(buffer, bytesRead, ref start, ref bufferLen, ref temp);
                mySite.UpdateTime = OwnMarshaller.getInt32(buffer, bytesRead, ref start, ref bufferLen, ref temp);

                string fileTypes = "";
                OwnMarshaller.getAction(buffer, bytesRead, ref start, ref bufferLen, ref fileTypes);
                mySite.FileTypes = fileTypes;
                mySite.FileSize = OwnMarshaller.getInt32(buffer, bytesRead, ref start, ref bufferLen, ref temp);
            }
            else
            {
                //Feed
                mySite.Type = Subscription.SubscriptionType.Subscription;

                string categories = string.Empty;
                OwnMarshaller.getAction(buffer, bytesRead, ref start, ref bufferLen, ref categories);
                mySite.Categories = categories;

                string updateServer = string.Empty;
                OwnMarshaller.getAction(buffer, bytesRead, ref start, ref bufferLen, ref updateServer);
                mySite.UpdateserverUrl = updateServer;

                string registry = string.Empty;
                OwnMarshaller.getAction(buffer, bytesRead, ref start, ref bufferLen, ref registry);
                mySite.RegistryUrl = registry;

                string bigImage = string.Empty;
                OwnMarshaller.getAction(buffer, bytesRead, ref start, ref bufferLen, ref bigImage);
                mySite.Imageurl = bigImage;

                string smallImage = string.Empty;
                OwnMarshaller.getAction(buffer, bytesRead, ref start, ref bufferLen, ref smallImage);
                mySite.Smallimageurl = smallImage;

                string homepage = string.Empty;
                OwnMarshaller.getAction(buffer, bytesRead, ref start, ref bufferLen, ref homepage);
                mySite.Homepage = homepage;

                string language = string.Empty;
                OwnMarshaller.getAction(buffer, bytesRead, ref start, ref bufferLen, ref language);
                mySite.Language = language;

                // Maxsize is the only numeric field in the feed branch, read as 64-bit between
                // language and author.
                mySite.Maxsize = OwnMarshaller.getInt64(buffer, bytesRead, ref start, ref bufferLen, ref temp);

                string author = string.Empty;
                OwnMarshaller.getAction(buffer, bytesRead, ref start, ref bufferLen, ref author);
                mySite.Author = author;

                string application = string.Empty;
                OwnMarshaller.getAction(buffer, bytesRead, ref start, ref bufferLen, ref application);
                mySite.Application = application;
            }

            StringBuilder responseString = new StringBuilder();
            // Reply code 7; on success the reply also carries the GUID of the store the
            // subscription went to, taken from SubscribedStore[0].
            responseString.Append(7);
            responseString.Append(OwnMarshaller.DELIMITER);

            if (retVal)
            {
                // The subscription is handed to the store manager only when a target store was
                // resolved; both a resolution failure and a refused add reply False.
                if (Melsatia.Store.DeviceStoreManager.Instance.AddSubscription(mySite))
                {
                    responseString.Append(true);
                    responseString.Append(OwnMarshaller.DELIMITER);
                    responseString.Append(mySite.SubscribedStore[0].ToString());
                    responseString.Append(OwnMarshaller.DELIMITER);
                }
                else
                {
                    responseString.Append(false);
                    responseString.Append(OwnMarshaller.DELIMITER);
                }
            }
            else
            {
                responseString.Append(false);
                responseString.Append(OwnMarshaller.DELIMITER);
            }
            return responseString.ToString();
        }
        
        /// <summary>
        /// Delete subscription on the device.
        /// </summary>
        /// <param name="buffer">byte [] containing data.</param>
        /// <param name="bytesRead">actual number of bytes in the above buffer</param>
        /// <param name="start">byte in the above buffer from where useful data starts</param>
        /// <returns>respond string marshalled.</returns>
        public string removeSubscription(byte[] buffer, int bytesRead, int start)
        {
            string subId = "";
            int bufferLen = 0;
            // Reads the subscription id first, then the store identifier.
            OwnMarshaller.getAction(buffer, bytesRead, ref start, ref bufferLen, ref subId);
            string storeId = "";
            OwnMarshaller.getAction(buffer, bytesRead, ref start, ref bufferLen, ref storeId);
            bool retVal = true;

            bool onGoing = false;
            Melsatia.Store.DeviceStore myStore = null;
            bool started = false;

            // A subscription that is currently being updated is not removed; the reply then
            // carries retVal True and onGoing True, and deleteEnded is sent with an empty name and
            // False.
            if (UpdateManager.Instance.UpdatingSubscriptionId == subId)
            {
                onGoing = true;
            }
            else
            {
                myStore = Melsatia.Store.DeviceStoreManager.Instance.getDeviceStore(storeId, true);
                if (myStore == null)
                {
                    myStore = Melsatia.Store.DeviceStoreManager.Instance.getDeviceStore(storeId, false);
                }
                if (myStore == null)
                {
                    retVal = false;
                }
                else
                {
                    Subscription s = myStore.getSubscription(subId);
                    if (s != null)
                    {
                        // deleteStarted is paired with exactly one deleteEnded call on every path
                        // through this method, either at the end of this branch or in the !started
                        // block below.
                        Device2ClientWrapper.Instance.deleteStarted(s.Name, myStore.Name);
                        started = true;
                        // Collects incomplete packages first, then completed ones for the
                        // subscription, so half-downloaded entries are cleaned up as well.
                        ArrayList packages = myStore.getIncompletePackages(subId);
                        packages.AddRange(myStore.getPackagesBySubscription(subId));
                        Package[] packArray = packages.ToArray(typeof(Package)) as Package[];
                        if (packArray != null)
                        {
                            foreach (Package singlePackage in packArray)
                            {
                                try
                                {
                                    // Half-downloaded packages skip RemovePackage; the second pass
                                    // clears them through removeHalfDownloadedPackage.
                                    if (!singlePackage.IsHalfDownloadedPackage)
                                    {
                                        retVal = myStore.RemovePackage(singlePackage.Number);
                                    }
                                }
                                catch
                                {
                                    retVal = false;
                                }
                            }
                            // The subscription record is removed and the web server is told to
                            // reload before any files are deleted, with a message of the form
                            // d,storeId,subId.
                            myStore.RemoveSubscription(subId);
                            UpdateManager.Instance.reloadPackagesOnWebServer("d,"+myStore.StoreId+","+subId);
                            foreach (Package singlePackage in packArray)
                            {
                                try
                                {
                                    if (Directory.Exists(singlePackage.DataPath))
                                    {
                                        Directory.Delete(singlePackage.DataPath, true);
                                    }
                                    if (singlePackage.IsHalfDownloadedPackage)
                                    {
                                        myStore.removeHalfDownloadedPackage(subId, singlePackage);
                                    }
                                    //Remove any physical index in the search folder
                                    if (Directory.Exists(singlePackage.IndexPath))
                                    {
                                        Directory.Delete(singlePackage.IndexPath, true);
                                    }
                                }
                                catch
                                {
                                    // A failed cleanup counts as an error only if the data or
                                    // index folder is still on disk.
                                    if (Directory.Exists(singlePackage.DataPath) || Directory.Exists(singlePackage.IndexPath))
                                    {
                                        retVal = false;
                                    }
                                }
                            }
                        }
                        else
                        {
                            myStore.RemoveSubscription(subId);
                        }
                        Device2ClientWrapper.Instance.deleteEnded(myStore.Name, retVal);
                    }
                }
            }
            // Covers the paths where deleteStarted was never sent: the store was not found (empty
            // name, False) or it holds no such subscription (store name, True).
            if (!started)
            {
                if (myStore == null)
                {
                    Device2ClientWrapper.Instance.deleteEnded(string.Empty, false);
                }
                else
                {
                    Device2ClientWrapper.Instance.deleteEnded(myStore.Name, true);
                }
            }
            StringBuilder responseString = new StringBuilder();
            // Reply: code 8, retVal, onGoing, then the resolved StoreId only when a store was
            // found, each followed by the delimiter.
            responseString.Append(8);
            responseString.Append(OwnMarshaller.DELIMITER);
            responseString.Append(retVal);
            responseString.Append(OwnMarshaller.DELIMITER);
            responseString.Append(onGoing);
            responseString.Append(OwnMarshaller.DELIMITER);            
            if (myStore != null)
            {
                responseString.Append(myStore.StoreId);
                responseString.Append(OwnMarshaller.DELIMITER);                
            }
            return responseString.ToString();
        }

        /// <summary>
        /// exposed API to sync the subscription with the one passed.
        /// </summary>
        /// <param name="buffer">byte [] containing data.</param>
        /// <param name="bytesRead">actual number of bytes in the above buffer</param>
        /// <param name="start">byte in the above buffer from where useful data starts</param>
        /// <returns></returns>
        public string syncSubscription(byte[] buffer, int bytesRead, int start)
        {
            int bufferLen = 0;
            string temp = "";
            string type = "";
            string storeId = "";
            OwnMarshaller.getAction(buffer, bytesRead, ref start, ref bufferLen, ref storeId);

            // If a store is found, its canonical StoreId replaces the identifier the client sent;
            // otherwise the raw value is passed on unchanged.
            Melsatia.Store.DeviceStore store = Melsatia.Store.DeviceStoreManager.Instance.getDeviceStore(storeId, true);

            if (store == null)
            {
                store = Melsatia.Store.DeviceStoreManager.Instance.getDeviceStore(storeId, false);
            }

            if (store != null)
            {
                storeId = store.StoreId;
            }
            StringBuilder responseString = new StringBuilder();
            responseString.Append(9);
            responseString.Append(OwnMarshaller.DELIMITER);
            int noOfSubs = 0;
            // The count is followed by that many pairs of strings, a type and a value.
            noOfSubs = OwnMarshaller.getInt32(buffer, bytesRead, ref start, ref bufferLen, ref temp);
            if (noOfSubs > 0)
            {
                for (int count = 0; count < noOfSubs; count++)
                {
                    OwnMarshaller.getAction(buffer, bytesRead, ref start, ref bufferLen, ref type);
                    OwnMarshaller.getAction(buffer, bytesRead, ref start, ref bufferLen, ref temp);
                    // Each pair becomes one job string, type, storeId and value joined by the
                    // delimiter, queued on UpdateManager; this method does not wait for the jobs
                    // to run.
                    UpdateManager.Instance.EnqueueJob(type + OwnMarshaller.DELIMITER + storeId + OwnMarshaller.DELIMITER + temp);
                }
                // True only means at least one job was queued and is sent even when no store was
                // found; a count of zero or less yields False.
                responseString.Append(true);
                responseString.Append(OwnMarshaller.DELIMITER);
            }
            else
            {
                responseString.Append(false);
                responseString.Append(OwnMarshaller.DELIMITER);
            }
            return responseString.ToString();
        }


        /// <summary>
        /// API to get Log file 
        /// </summary>
        /// <param name="buffer">byte [] containing data.</param>
        /// <param name="bytesRead">actual number of bytes in the above buffer</param>
        /// <param name="start">byte in the above buffer from where useful data starts</param>
        /// <param name="bufferLength">The length of the string required to create the response.</param>
        /// <returns></returns>
        public byte[] getLogFile(byte[] buffer, int bytesRead, int start, out int bufferLength)
        {
            string storeId = "";
            int bufferLen = 0;            
            // Request fields: store identifier, 64-bit starting offset, 32-bit byte count.
            OwnMarshaller.getAction(buffer, bytesRead, ref start, ref bufferLen, ref storeId);
            string temp = "";
            long position = OwnMarshaller.getInt64(buffer, bytesRead, ref start, ref bufferLen, ref temp);
            int howMany = OwnMarshaller.getInt32(buffer, bytesRead, ref start, ref bufferLen, ref temp);
            Melsatia.Store.DeviceStore store = Melsatia.Store.DeviceStoreManager.Instance.getDeviceStore(storeId, true);
            if (store == null)
            {
                store = Melsatia.Store.DeviceStoreManager.Instance.getDeviceStore(storeId, false);
            }
            long available = 0;
            if (store != null && position >= 0 && File.Exists(store.DeviceLogPath))
            {
                try
                {
                    // available is the number of bytes after position; an offset past the end
                    // makes it negative, and any error reading the length makes it zero.
                    available = new FileInfo(store.DeviceLogPath).Length - position;
                }
                catch
                {
                    available = 0;
                }
            }
            // Clamps the count: for a 1000-byte log, position 900 and howMany 500, available is
            // 100, so 100 bytes are read; a negative count or nothing available gives 0.
            if (howMany < 0 || available <= 0)
            {
                howMany = 0;
            }
            else if (howMany > available)
            {
                howMany = (int)available;
            }
            // The array is sized for the header plus the clamped count, so callers must take
            // bufferLength, not ret.Length, as the valid length when the read returns fewer bytes.
            byte[] ret = new byte[howMany + getLogFileHeaderBytes.Length];
            // append header to the return array
            System.Buffer.BlockCopy(getLogFileHeaderBytes, 0, ret, 0, getLogFileHeaderBytes.Length);
            // bufferLength starts at the header length, so a reply with no log data still carries
            // the header.
            bufferLength = getLogFileHeaderBytes.Length;
            FileStream fs = null;
            if (store != null && File.Exists(store.DeviceLogPath))
            {
                try
                {
                    fs = new FileStream(store.DeviceLogPath, FileMode.Open);
                    fs.Seek(position, SeekOrigin.Begin);
                    // Reads straight into ret just after the header and adds the number of bytes
                    // actually read.
                    bufferLength = bufferLength + fs.Read(ret, getLogFileHeaderBytes.Length, howMany);
                    fs.Close();
                }
                catch
                { 
                }
                if (fs != null)
                {
                    fs.Close();
                }
            }
            return ret;
        }

        /// <summary>
        /// API to delete log file.
        /// </summary>
        /// <param name="buffer">byte [] containing data.</param>
        /// <param name="bytesRead">actual number of bytes in the above buffer</param>
        /// <param name="start">byte in the above buffer from where useful data starts</param>
        /// <returns>returned marshalled string.</returns>
        public string deleteLogFile(byte[] buffer, int bytesRead, int start)
        {
            string storeId = "";
            int bufferLen = 0;
            OwnMarshaller.getAction(buffer, bytesRead, ref start, ref bufferLen, ref storeId);
            string temp = "";
            // The request carries two 32-bit values after the store identifier; they are read past
            // in order.
            OwnMarshaller.getInt32(buffer, bytesRead, ref start, ref bufferLen, ref temp);
            OwnMarshaller.getInt32(buffer, bytesRead, ref start, ref bufferLen, ref temp);
            Melsatia.Store.DeviceStore store = Melsatia.Store.DeviceStoreManager.Instance.getDeviceStore(storeId, true);
            if (store == null)
            {
                store = Melsatia.Store.DeviceStoreManager.Instance.getDeviceStore(storeId, false);
            }
            StringBuilder stringToReturn = new StringBuilder();
            stringToReturn.Append(12);
            stringToReturn.Append(OwnMarshaller.DELIMITER);
            if (store != null && File.Exists(store.DeviceLogPath))
            {
                try
                {
                    File.Delete(store.DeviceLogPath);
                    // Reply code 12, then True only if the file existed and was deleted; a missing
                    // store, a missing file or a failed delete all give False.
                    stringToReturn.Append(true);
                    stringToReturn.Append(OwnMarshaller.DELIMITER);
                    return stringToReturn.ToString();
                }
                catch
                {
                }
            }
            stringToReturn.Append(false);
            stringToReturn.Append(OwnMarshaller.DELIMITER);
            return stringToReturn.ToString();


        }

        /// <summary>
        /// API to get version of the device melsatia.
        /// </summary>
        /// <param name="buffer">byte [] containing data.</param>
        /// <param name="bytesRead">actual number of bytes in the above buffer</param>
        /// <param name="start">byte in the above buffer from where useful data starts</param>
        /// <returns></returns>
        public string getVersion(byte[] buffer, int bytesRead, int start)
        {
            StringBuilder stringToReturn = new StringBuilder();
            // Reply code 10; if the version file cannot be loaded or parsed, only the code and the
            // delimiter are returned.
            stringToReturn.Append(10);
            stringToReturn.Append(OwnMarshaller.DELIMITER);
            try
            {
                  XmlDocument xmlDoc = new XmlDocument();
                   // With no resolver, external resources such as DTDs are not fetched while the
                   // file loads.
                   xmlDoc.XmlResolver = null;
                   xmlDoc.Load(DeviceConstants.GetMelsatiaVersionFile());
                   XmlNode root = xmlDoc.DocumentElement;
                   // Takes the first child of the document element and returns the inner text of
                   // only its first child node, since the loop breaks after one.
                   XmlNode nodeElement = root.FirstChild;
                   XmlNodeList productTypes = nodeElement.ChildNodes;
           
                   foreach (XmlNode productType in productTypes)
                {
                    stringToReturn.Append(productType.InnerText);
                    stringToReturn.Append(OwnMarshaller.DELIMITER);
                    break;
                }
                 }
            catch
            {
            }
            return stringToReturn.ToString();
        }

        #endregion Methods

        #region Helper Methods
        /// <summary>
        /// This method is used to convert the integer to Enum
        /// for the filter type value
        /// </summary>
        /// <param name="number"></param>
        /// <returns></returns>
        private Melsatia.Store.FILTER_TYPE getEnum(int number)
        {
            // Maps the wire values 0 to 6 to filter types; any other value, such as 7 or -1, falls
            // back to NONE.
            switch (number)
            {
                case 3:
                    return Melsatia.Store.FILTER_TYPE.GUID;
                case 4:
                    return Melsatia.Store.FILTER_TYPE.CMS;
                case 6:
                    return Melsatia.Store.FILTER_TYPE.WP;
                case 2:
                    return Melsatia.Store.FILTER_TYPE.BLOG;
                case 0:
                    return Melsatia.Store.FILTER_TYPE.NONE;
                case 5:
                    return Melsatia.Store.FILTER_TYPE.YAHOO;
                case 1:
                    return Melsatia.Store.FILTER_TYPE.WIKIPEDIA;
                default:
                    return Melsatia.Store.FILTER_TYPE.NONE;
            }

        }
        #endregion


    }
}
