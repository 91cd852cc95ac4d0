/*
 * Two-value choice between a per-motor and a per-device temperature sensor layout.
 */
namespace Valvalix.HardwareAPI.Protocol
{
    public enum TemperatureSensorLayout
    {
        PER_MOTOR, PER_DEVICE
    }
}
