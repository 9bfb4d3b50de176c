/*
 * Collects string constants that name services, each a dotted name under the Melsatia prefix.
 * Because they are const, their values are compiled into every assembly that uses them, so
 * changing one requires rebuilding those callers.
 */
namespace SylaRio
{
    public class ServiceIdInfo
    {
        public const string SESSION_SERVICE = "Melsatia.SessionService";

        public const string SYNC_SERVICE = "Melsatia.Sync";

        public const string UPDATE_SERVICE = "Melsatia.UpdateManager";

        public const string PACK_UPDATE_SERVICE = "Melsatia.PackUpdateManager";

        public const string SITE_UPDATE_SERVICE = "Melsatia.SiteUpdateManager";

        public const string MYSITE_MANAGER_SERVICE = "Melsatia.MySiteManager";

        public const string TRACKER_MISCEVENT_SERVICE = "Melsatia.MiscTrackerEvent";

        public const string TRACKER_USAGE_SERVICE = "Melsatia.TrackingUsageMonitor";

        public const string STATUS_DISPLAY_SERVICE = "Melsatia.StatusWindow";

        public const string SUB_BUI_SERVICE = "Melsatia.SubBui";

        public const string TRAY_STATUS_SERVICE = "Melsatia.TrayStatus";

        public const string LANG_DOWNLOAD_SERVICE = "Melsatia.GetLanguageResource";
    }
}
