using System;
using System.Text;
using Melsatia.Globalization;
using Melsatia.Utilities;

namespace Melsatia.Update
{
    /// <summary>
    /// Details of each update package
    /// </summary>
    internal class PackDetails
    {
        /// <summary>
        /// unique identifier for the package
        /// </summary>
        internal string id;
        /// <summary>
        /// Name of the wiki or the package
        /// </summary>
        internal string name;
        /// <summary>
        /// Downloading, extracting, completed etc...,
        /// </summary>
        internal UpdateStatusMsgState.StateEnum status;
        /// <summary>
        /// Size of the package
        /// </summary>
        internal long totalPackBytes;
        /// <summary>
        /// Bytes downloaded or extracted so far
        /// </summary>
        internal long bytesAdjusted;
        /// <summary>
        /// unique wiki id ex: wikipedia.com
        /// </summary>
        internal string channelID;
        /// <summary>
        /// Type of the package Wiki, software etc...,
        /// </summary>
        internal UpdateType updateType;

        internal PackDetails()
        {
            // Constructing through Reset gives a new instance the same starting values as a reused
            // one: empty strings instead of null, zero bytes, INQUEUE.
            Reset();
        }

        internal void Reset()
        {
            this.id = string.Empty;
            this.name = string.Empty;
            this.status = UpdateStatusMsgState.StateEnum.INQUEUE;
            this.totalPackBytes = 0;
            this.bytesAdjusted = 0;
            this.channelID = string.Empty;
            this.updateType = UpdateType.NONE;
        }
        /// <summary>
        /// Gets the status of the update and updates the ui state value
        /// </summary>
        internal string GetUIStatus(ref int uiState)
        {
            return GetUIStatus(this.status, ref uiState);
        }
        /// <summary>
        /// Gets the status of the update and updates the ui state value
        /// </summary>
        internal static string GetUIStatus(UpdateStatusMsgState.StateEnum updateStatus, ref int uiState)
        {
            // The text follows Resource.Instance.CurrentCulture at call time, so a culture change
            // shows on the next call.
            Resource resource = Resource.Instance.GetResource();
            string status = string.Empty;

            // uiState starts as NORMAL so that any state the switch does not list leaves NORMAL
            // with an empty status string.
            uiState = Convert.ToInt32(Utils.UIStatus.NORMAL);
            switch (updateStatus)
            {
                case UpdateStatusMsgState.StateEnum.INQUEUE:
                    status = resource.GetString("UIUpdateInQueue", Resource.Instance.CurrentCulture);
                    uiState = Convert.ToInt32(Utils.UIStatus.INQUEUE);
                    break;
                case UpdateStatusMsgState.StateEnum.AVAILABLE:
                    status = resource.GetString("UIUpdateStart", Resource.Instance.CurrentCulture);
                    uiState = Convert.ToInt32(Utils.UIStatus.AVAILABLE);
                    break;
                case UpdateStatusMsgState.StateEnum.DOWNLOADING:
                // EXTRACTED still counts as in progress, so the package only shows as done once it
                // reaches COMPLETED.
                case UpdateStatusMsgState.StateEnum.EXTRACTING:
                case UpdateStatusMsgState.StateEnum.EXTRACTED:
                    status = resource.GetString("UIUpdateInProgress", Resource.Instance.CurrentCulture);
                    uiState = Convert.ToInt32(Utils.UIStatus.INPROGRESS);
                    break;
                case UpdateStatusMsgState.StateEnum.COMPLETED:
                // No updates available is shown with the same done text and state as a finished
                // install.
                case UpdateStatusMsgState.StateEnum.NOUPDATESAVAILABLE:
                    status = resource.GetString("UIUpdateDone", Resource.Instance.CurrentCulture);
                    uiState = Convert.ToInt32(Utils.UIStatus.COMPLETED);
                    break;
                case UpdateStatusMsgState.StateEnum.ERRORCOMPLETED:
                // All failure causes share one error text and state, so the specific cause is not
                // shown to the user.
                case UpdateStatusMsgState.StateEnum.NOINTERNETCONNECTION:
                case UpdateStatusMsgState.StateEnum.PROXYSERVERERROR:
                case UpdateStatusMsgState.StateEnum.LOWSTORAGEERROR:
                case UpdateStatusMsgState.StateEnum.NOUPDATESERVER:
                    status = resource.GetString("UIUpdateError", Resource.Instance.CurrentCulture);
                    uiState = Convert.ToInt32(Utils.UIStatus.ERROR);
                    break;
            }
            return status;
        }
    }
}
