/*
 * Serial port states; DeviceManager creates devices only for Accepted ones.
 */
namespace Valvalix.DeviceDashboard
{
    public enum SerialPortStatus
    {
        Unlisted,
        Awaiting,
        Excepted,
        Accepted,
        Rejected
    }
}
