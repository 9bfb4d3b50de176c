/*
 * Numeric codes that open every message on the device-client link: the notify methods in
 * Device2ClientWrapper write one as the first CRLF-delimited field. MessageSwitcher routes each
 * message by this number. Codes below 100 go to the device queue, and codes of 100 and above go to
 * the MUS queue, so Action codes and DeviceInfo codes never share a queue.
 */
using System;
using DeviceClientCommunicator;
using Melsatia.Utilities;

namespace WrapperServices
{
    public class ApiList
    {
        public enum Action
        {
            /// <summary>
            /// Starting at 100 puts every Action code in the MUS range, and each later member
            /// counts up by one. For example, doNotifyDownloadStarted is 109, downloadProgress is
            /// 112 and deleteEnded is 114.
            /// </summary>
            doRegisterUser = 100,
            doGetRandomString,
            doGetSessionCookie,
            doGetChannels,
            doGetLatestClientVersion,
            doGetUpdate,
            doGetUAMUpdate,
            doGetUAMUpdate2,
            doGetDeleteList,
            doNotifyDownloadStarted,
            doNotifyDownloadFinished,
            doGetServerMsg,
            downloadProgress,
            deleteStarted,
            deleteEnded,
            Length
        }

        public enum DeviceInfo
        {
            /// <summary>
            /// These values run from 0 to 17, which keeps them below the 100 split that
            /// MessageSwitcher uses.
            /// </summary>
            GetCardInfo = 0, 
            ClearLogs, 
            GetFolderPath, 
            MelsatiaStop,
            PackageSize,
            ShortcutHelper,
            GetAllStorageCards,
            AddSubscription, 
            RemoveSubscription, 
            SyncSubscription,
			isNewerVersion,
            getLogFile,
            deleteLogFile,
            killAllMelsatia,
            connectedViaRapi,
            getSubscriptions,
            getSubscriptionSize,
            platformDetection,
            Length
        }

        public enum FileDownloader
        {
            /// <summary>
            /// These values run from 0 to 5, the same numbers as the first six DeviceInfo members.
            /// </summary>
            getPackageList = 0, 
            getPackageStoreList,
            getIndexList,
            getFile,
            startMerge,
            getMergedIndexList
        }
    }
}
