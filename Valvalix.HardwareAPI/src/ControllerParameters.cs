/*
 * Groups controller settings as nullable fields, so a caller can leave any of them unset.
 */
namespace Valvalix.HardwareAPI.Protocol
{
    public struct ControllerParameters
    {
        public bool? errorByte;
        public TemperatureSensorLayout? temperatureSensorLayout;
        public int? motorCount;
        public int? encoderCount;
        public string[] encoderElements;
    }
}
