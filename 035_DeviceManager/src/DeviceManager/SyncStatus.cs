/*
 * Declares sync status values and delegate types for install progress, start, completion and
 * exception events.
 */
namespace DeviceManager
{
    public enum SyncStatus
    {
        InQueue,
        Failed,
        Success,
        NoIDea
    }

    public delegate void InstallProgressEvent();
    public delegate void InstallStartedEvent(int i);
    public delegate void InstallCompletedEvent();
    public delegate void InstallExceptionEvent();
}
