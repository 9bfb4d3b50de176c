using System;
using System.Text;
using Melsatia.Utilities;
using log4net;
using System.Resources;
using Melsatia.Store;
using Melsatia.Globalization;

namespace Melsatia.Sync.Windows
{
    class SyncDetails
    {
        #region Fields

        internal string subscriptionId;
        internal string subscriptionName;
        internal SyncOperation operation;
        internal Cards card;
        internal Guid storeId;
        internal Utils.UIStatus status = Utils.UIStatus.SYNC_QUEUED;
        internal long startTime;
        internal long endTime;
        internal bool success;
        internal String message;

        #endregion Fields

        #region Public Functions

        /// <summary>
        /// Called to clear the object before a new update record is created
        /// </summary>
        internal SyncDetails()
        {
            // Using Reset here means a new record and a reused one start in the same state.
            this.Reset();
        }

        internal void Reset()
        {
            this.subscriptionId = string.Empty;
            this.subscriptionName = string.Empty;
            this.operation = SyncOperation.Download;
            this.card = null;
            this.storeId = Guid.Empty;
            this.status = Utils.UIStatus.SYNC_QUEUED;
            this.startTime = 0;
            this.endTime = 0;
            this.success = false;
            this.message = String.Empty;
        }

        /// <summary>
        /// Get friendly status string to be used in UI
        /// </summary>
        /// <param name="uiState">state of the ui</param>
        /// <returns>Friendly status message to be used in UI</returns>
        internal string GetUIStatus(ref int uiState)
        {
            return SyncDetails.GetUIStatus(status, ref uiState);
        }

        /// <summary>
        /// Get friendly status string to be used in UI
        /// </summary>
        /// <param name="uiState">state of the ui</param>
        /// <returns>Friendly status message to be used in UI</returns>
        internal static string GetUIStatus(Utils.UIStatus updateStatus, ref int uiState)
        {
            ResourceManager res = Melsatia.Globalization.Resource.Instance.GetResource();

            String UIStatusString = String.Empty;
            String res1 = String.Empty;

            // uiState always receives the enum's numeric value, even for a status that has no text
            // below.
            uiState = Convert.ToInt32(updateStatus);

            switch(updateStatus)
            {
                case Utils.UIStatus.SYNC_QUEUED:
                    res1 = "UISyncInQueue";
                    break;

                case Utils.UIStatus.SYNC_STARTED:
                    res1 = "UISyncStart";
                    break;

                case Utils.UIStatus.SYNC_INPROGRESS:
                    res1 = "UISyncInProgress";
                    break;

                case Utils.UIStatus.SYNC_COMPLETE:
                    res1 = "UISyncDone";
                    break;

                case Utils.UIStatus.ERROR:
                    res1 = "UISyncError";
                    break;

            }

            // A status not listed above leaves res1 empty, so the result is an empty string and no
            // resource lookup happens.
            if (res1 != String.Empty)
            {
                // Looked up in the culture chosen by Resource.Instance, not the thread's UI
                // culture.
                UIStatusString = res.GetString(res1, Resource.Instance.CurrentCulture);
            }
            return UIStatusString;
        }

        /// <summary>
        /// To be called when actual sync started
        /// </summary>
        /// <param name="startTime">start time</param>
        /// <param name="subscriptionName">name of the store</param>
        internal void SyncStarted(long startTime, String subscriptionName)
        {
            this.startTime = startTime;
            this.subscriptionName = subscriptionName;
        }

        /// <summary>
        /// To be called when SYNC part is complete
        /// </summary>
        /// <param name="endtime">Endtime</param>
        /// <param name="success">was sync successful</param>
        internal void SyncDone(long endtime, bool success)
        {
            this.endTime = endtime;
            this.success = success;
            // This text is fixed English and is not taken from the resources.
            this.message = success ? "Sync done" : "Sync failed";
        }

        /// <summary>
        /// Get Sync message to be displayed in the application
        /// </summary>
        /// <returns>SyncMsg structure</returns>
        internal SyncMsg GetSyncMessage()
        {
            // Duration is the plain difference of the two stamps in whatever unit callers pass,
            // e.g. start 1000 and end 4500 give "3500".
            long time = this.endTime - this.startTime;
            // card must be assigned before this call, since Reset leaves it null and its cardName
            // is read here. The start time is sent as its raw number, not a formatted date.
            SyncMsg updateMsg = new SyncMsg(time.ToString(), this.startTime.ToString(), this.subscriptionId, this.subscriptionName, this.card.cardName, this.operation.ToString(), this.success, this.message);
            return updateMsg;
        }

        #endregion Public Functions
    }
}
