/*
 * Answers storage-card queries by building delimiter-separated reply strings that begin with a
 * numeric action code. ProcessRequest reads one card name from a request buffer through
 * OwnMarshaller, asks the OS for that volume's space figures and sums two library folders.
 * getAllCards lists every storage card and joins each to the device store of the same name.
 * getSubscriptions serializes the subscriptions of one card's store. The space fields live on the
 * instance between calls, so a reply carries whatever the last query on that instance left there.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using Melsatia.Utilities;
using WrapperServices;
using System.IO;
using Melsatia.Store;
using log4net;

namespace QuaraNix
{
    public class CardInfo
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(CardInfo));

        /// <summary>
        /// Native coredll call that fills the three byte counts for the volume holding the given
        /// directory through its ref parameters and returns whether it succeeded.
        /// </summary>
        [DllImport("coredll", EntryPoint = "GetDiskFreeSpaceEx")]
        private static extern bool GetDiskFreeSpaceEx(string directoryName, ref long freeBytesAvailable,
            ref long totalBytes, ref long totalFreeBytes);


        /// <summary>
        /// Filled by ProcessRequest and kept on the instance; if a request throws before updating
        /// them, the reply carries values from an earlier request, or zero.
        /// </summary>
        private long FreeBytesAvailable = 0;
        private long TotalBytes = 0;
        private long TotalFreeBytes = 0;
        private long LibrarySize = 0;

        public CardInfo()
        {
        }

        /// <summary>
        /// Reply layout is action code, card name, total bytes, free bytes available, library size,
        /// each followed by the delimiter. The incoming value of response is replaced by the name
        /// decoded from buffer starting at start, and that name is used as the volume path.
        /// </summary>
        public string ProcessRequest(byte[] buffer, int bytesRead, string response, int start)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append((int)ActionType.WRAPPER_GetCardInfo);
            sb.Append(OwnMarshaller.DELIMITER);

            try
            {
                int totalBytesRead = 0;
                // Decodes the card name into response; totalBytesRead is needed by the call but is
                // not used afterwards.
                OwnMarshaller.getAction(buffer, bytesRead, ref start, ref totalBytesRead, ref response);
                Attributes(response);

                // Library size is the page folder plus the index folder under the card root, e.g.
                // 3000000 + 500000 gives 3500000.
                LibrarySize = Utils.GetFolderSize(Path.Combine(response, DeviceConstants.MELSATIA_PAGE_FOLDER)) +
                    Utils.GetFolderSize(Path.Combine(response, DeviceConstants.MELSATIA_INDEX_FOLDER));

                sb.Append(response);
                sb.Append(OwnMarshaller.DELIMITER);
            }
            catch (Exception ex)
            {
                // Leaves the name field empty so the three numeric fields after it keep their
                // positions.
                sb.Append(OwnMarshaller.DELIMITER);
                LOG.Error("Error getting Card Info: ", ex);
            }

            sb.Append(TotalBytes);
            sb.Append(OwnMarshaller.DELIMITER);

            sb.Append(FreeBytesAvailable);
            sb.Append(OwnMarshaller.DELIMITER);

            sb.Append(LibrarySize);
            sb.Append(OwnMarshaller.DELIMITER);

            return sb.ToString();
        }


        private void Attributes(string cardName)
        {
            // Writes straight into the instance fields through the ref parameters, which
            // ProcessRequest then appends.
            GetDiskFreeSpaceEx(cardName, ref FreeBytesAvailable, ref TotalBytes, ref TotalFreeBytes);
        }

        /// <summary>
        /// Reply layout is action code, card count, then seven fields per card: name, full path,
        /// free space, library size, store id, total space, user id. Any exception while refreshing
        /// stores or listing cards is swallowed and yields a count of 0.
        /// </summary>
        public string getAllCards()
        {
            CardInfoStruct[] lstcardsArray = null;
            DirectoryInfo[] arry = null;
            DeviceStore[] stores = null;
            try
            {
                // Stores is read after Refresh, so matching below uses the refreshed list.
                DeviceStoreManager.Instance.Refresh();
                stores = DeviceStoreManager.Instance.Stores;
                arry = CardUtils.GetAllStorageCards(); 
            }
            catch { }

            int cnt = 0;
            if (arry != null && arry.Length > 0)
            {
                lstcardsArray = new CardInfoStruct[arry.Length];
                for (cnt = 0; cnt < arry.Length; cnt++)
                {
                    lstcardsArray[cnt] = new CardInfoStruct();
                    lstcardsArray[cnt].cardname = arry[cnt].Name;
                    lstcardsArray[cnt].directoryName = arry[cnt].FullName;
                    // Free and total space land in the struct; the third count goes into the
                    // shared TotalFreeBytes field, which no reply includes.
                    GetDiskFreeSpaceEx(arry[cnt].FullName, ref lstcardsArray[cnt].freeSpace, ref lstcardsArray[cnt].totalSpace, ref TotalFreeBytes);
                    // Defaults that stay in the reply when no store has the card's name.
                    lstcardsArray[cnt].storeId = "";
                    lstcardsArray[cnt].librarysize = 0;
                    lstcardsArray[cnt].subs = null;
                    lstcardsArray[cnt].userId = "";
                }

                // CardInfoStruct is a class, so assigning through the foreach variable updates the
                // array element. Cards match stores by exact name, and if several stores match,
                // the last one wins. Library size here is measured from the store's root folder,
                // not from the page and index folders that ProcessRequest adds up.
                foreach (CardInfoStruct cis in lstcardsArray)
                {
                    foreach (DeviceStore store in stores)
                    {
                        if (cis.cardname == store.Name)
                        {
                            cis.storeId = store.StoreId;
                            cis.userId = store.userId;
                            cis.librarysize = Utils.GetFolderSize(Path.Combine(store.RootPath, DeviceConstants.MELSATIA_ROOT_FOLDER));
                        }
                    }
                }

            }
        {
            StringBuilder sb = new StringBuilder();

            sb.Append((int)ActionType.WRAPPER_GetCardInfoList);
            sb.Append(OwnMarshaller.DELIMITER);

            // With no cards the reply is only the action code and a count of 0.
            if (lstcardsArray == null || lstcardsArray.Length < 1)
            {
                sb.Append(0);
                sb.Append(OwnMarshaller.DELIMITER);
                return sb.ToString();
            }

            sb.Append(lstcardsArray.Length);
            sb.Append(OwnMarshaller.DELIMITER);

            foreach (CardInfoStruct tmpInfo in lstcardsArray)
            {
                sb.Append(tmpInfo.cardname);
                sb.Append(OwnMarshaller.DELIMITER);

                sb.Append(tmpInfo.directoryName);
                sb.Append(OwnMarshaller.DELIMITER);

                sb.Append(tmpInfo.freeSpace);
                sb.Append(OwnMarshaller.DELIMITER);

                sb.Append(tmpInfo.librarysize);
                sb.Append(OwnMarshaller.DELIMITER);

                sb.Append(tmpInfo.storeId);
                sb.Append(OwnMarshaller.DELIMITER);

                sb.Append(tmpInfo.totalSpace);
                sb.Append(OwnMarshaller.DELIMITER);

                sb.Append(tmpInfo.userId);
                sb.Append(OwnMarshaller.DELIMITER);
            }
            return sb.ToString();
        }
        }

        /// <summary>
        /// Decodes a card name from buffer and lists its store's subscriptions, looking the store
        /// up with true first and then with false. A missing store or an empty list gives a count
        /// of 0.
        /// </summary>
        public string getSubscriptions(byte[] buffer, int bytesRead, int start)
        {
            string cardName = "";
     
            int totalBytesRead = 0;
            OwnMarshaller.getAction(buffer, bytesRead, ref start, ref totalBytesRead, ref cardName);
 
            DeviceStore store = null;

            store = DeviceStoreManager.Instance.getDeviceStore(cardName, true);
            if (store == null) store = DeviceStoreManager.Instance.getDeviceStore(cardName, false);

            Melsatia.Store.Subscription[] subs = null;
            if (store != null)
                subs = store.getSubscriptions();

            StringBuilder sb = new StringBuilder();
            sb.Append((int)ActionType.WRAPPER_GetCardSubscriptions);
            sb.Append(OwnMarshaller.DELIMITER);

            if (subs == null || subs.Length == 0)
            {
                sb.Append(0);
                sb.Append(OwnMarshaller.DELIMITER);
            }
            else
            {
                // Every subscription takes 17 fields: a type flag, ten type-specific fields, then
                // six common fields.
                sb.Append(subs.Length);
                sb.Append(OwnMarshaller.DELIMITER);
                Site tmpSite;
                foreach (Melsatia.Store.Subscription tmp in subs)
                {
                    // Site subscriptions send True followed by their crawl settings; all others
                    // send False followed by feed metadata. Both branches write ten fields so the
                    // common tail sits at the same offset.
                    if (tmp is Site)
                    {
                        tmpSite = tmp as Site;
                        sb.Append(true);
                        sb.Append(OwnMarshaller.DELIMITER);
                        sb.Append(tmpSite.SiteURL);
                        sb.Append(OwnMarshaller.DELIMITER);
                        sb.Append((int)tmpSite.SiteFilterType);
                        sb.Append(OwnMarshaller.DELIMITER);
                        sb.Append(tmpSite.SiteLinkLevel);
                        sb.Append(OwnMarshaller.DELIMITER);
                        sb.Append(tmpSite.Tags);
                        sb.Append(OwnMarshaller.DELIMITER);
                        sb.Append(tmpSite.Source);
                        sb.Append(OwnMarshaller.DELIMITER);
                        sb.Append(tmpSite.SitePageLimit);
                        sb.Append(OwnMarshaller.DELIMITER);
                        sb.Append(tmpSite.SiteSizeLimit);
                        sb.Append(OwnMarshaller.DELIMITER);
                        sb.Append(tmpSite.UpdateTime);
                        sb.Append(OwnMarshaller.DELIMITER);
                        sb.Append(tmpSite.FileTypes);
                        sb.Append(OwnMarshaller.DELIMITER);
                        sb.Append(tmpSite.FileSize);
                        sb.Append(OwnMarshaller.DELIMITER);
                    }
                    else
                    {
                        sb.Append(false);
                        sb.Append(OwnMarshaller.DELIMITER);
                        sb.Append(tmp.Categories);
                        sb.Append(OwnMarshaller.DELIMITER);
                        sb.Append(tmp.UpdateserverUrl);
                        sb.Append(OwnMarshaller.DELIMITER);
                        sb.Append(tmp.RegistryUrl);
                        sb.Append(OwnMarshaller.DELIMITER);
                        sb.Append(tmp.Imageurl);
                        sb.Append(OwnMarshaller.DELIMITER);
                        sb.Append(tmp.Smallimageurl);
                        sb.Append(OwnMarshaller.DELIMITER);
                        sb.Append(tmp.Homepage);
                        sb.Append(OwnMarshaller.DELIMITER);
                        sb.Append(tmp.Language);
                        sb.Append(OwnMarshaller.DELIMITER);
                        sb.Append(tmp.Maxsize);
                        sb.Append(OwnMarshaller.DELIMITER);
                        sb.Append(tmp.Author);
                        sb.Append(OwnMarshaller.DELIMITER);
                        sb.Append(tmp.Application);
                        sb.Append(OwnMarshaller.DELIMITER);

                    }
                    sb.Append(tmp.Description);
                    sb.Append(OwnMarshaller.DELIMITER);
                    sb.Append(tmp.Id);
                    sb.Append(OwnMarshaller.DELIMITER);
                    // Sent as a tick count, so the value does not depend on date formatting.
                    sb.Append(tmp.LastUpdatedTime.Ticks);
                    sb.Append(OwnMarshaller.DELIMITER);
                    sb.Append(tmp.Name);
                    sb.Append(OwnMarshaller.DELIMITER);
                    sb.Append(tmp.Size);
                    sb.Append(OwnMarshaller.DELIMITER);
                    // store is non-null here, because subs is only assigned when a store was
                    // found.
                    sb.Append(store.StoreId);
                    sb.Append(OwnMarshaller.DELIMITER);
                }
            }
            return sb.ToString();
        }
        
    }
}
