/*
 * Adds a tool-info header to the wakeup header a provider supplies.
 */
namespace Valvalix.HardwareAPI.Protocol
{
    public interface IToolHandshakeHeaderTypeProvider : IWakeupHeaderTypeProvider
    {
        HeaderType toolInfo { get; }
    }
}
