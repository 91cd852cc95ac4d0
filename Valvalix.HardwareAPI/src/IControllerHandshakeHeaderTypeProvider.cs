/*
 * Adds a device-info header to the wakeup header a provider supplies.
 */
namespace Valvalix.HardwareAPI.Protocol
{
    public interface IControllerHandshakeHeaderTypeProvider : IWakeupHeaderTypeProvider
    {
        HeaderType deviceInfo { get; }
    }
}
