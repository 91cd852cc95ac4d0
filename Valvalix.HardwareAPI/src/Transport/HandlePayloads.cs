namespace Valvalix.HardwareAPI.Transport
{
    /// <summary>
    /// A TOOL_STATUS message from the tool.
    /// </summary>
    public class HandleStatusPayload
    {
        public ushort deviceId { get; set; }

        public byte hallEffectSensorLevel { get; set; }

        public float orientationX { get; set; }

        public float orientationY { get; set; }

        public float orientationZ { get; set; }

        public float orientationW { get; set; }

        public byte[] userData { get; set; }
    }

    /// <summary>
    /// A TOOL_STATE message to the tool.
    /// </summary>
    public class HandleStatePayload
    {
        public ushort deviceId { get; set; }

        public byte[] userData { get; set; }
    }
}
