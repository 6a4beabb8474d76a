/*
 * Connection states of a device, including the two transitional steps.
 */
namespace ObviVik.Devices.Internals
{
    public enum DeviceConnectionState
    {
        Disconnected,
        Disconnecting,
        Connecting,
        Connected
    }
}
