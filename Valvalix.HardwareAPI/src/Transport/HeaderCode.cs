namespace Valvalix.HardwareAPI.Transport
{
    /// <summary>
    /// Header bytes of the serial messages; the values follow the protocol's generators
    /// (WakeupHeaderTypeProvider, ToolHeaderTypeProvider, DiscoveryHeaderTypeProvider).
    /// </summary>
    public enum HeaderCode : byte
    {
        DETECT_DEVICE = 0x0A,
        DETECT_DEVICE_RESPONSE = 0x0B,
        CONTROL_INVALID_SENSOR_READ = 0xD0,
        HANDLE_STATUS = 0xDA,
        HANDLE_STATE = 0xDB,
    }
}
