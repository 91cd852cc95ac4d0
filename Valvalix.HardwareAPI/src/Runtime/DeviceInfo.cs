/*
 * Holds the device id read from TOOL_INFO and the handedness a scan can report, alongside a target
 * and measured frequency interface.
 */
namespace Valvalix.HardwareAPI
{
    public struct DeviceInfo
    {
        public DeviceInfo(ushort deviceId)
        {
            this.deviceId = deviceId;
        }

        public ushort deviceId { get; }

        public override string ToString() => $"DeviceInfo({deviceId})";
    }

    public enum Handedness
    {
        Left,
        Right,
    }
}

namespace Valvalix.HardwareAPI.Unity
{
    public interface IFrameRateProvider
    {
        int targetFrequency { get; }

        int actualFrequency { get; }
    }
}
