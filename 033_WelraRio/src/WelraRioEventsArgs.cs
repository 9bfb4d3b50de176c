/*
 * Declares the delegate signatures for device and install notifications; only bytes-written and
 * install-started carry a value, a long size and an int index.
 */
namespace WelraRio
{
    public delegate void DeviceActivatedEvent();

    public delegate void DeviceBytesWrittenEvent(long size);

    public delegate void DeviceConnectedEvent();

    public delegate void DeviceDisconnectedEvent();

    public delegate void InstallCompletedEvent();

    public delegate void InstallExceptionEvent();

    public delegate void InstallProgressEvent();

    public delegate void InstallStartedEvent(int i);
}
