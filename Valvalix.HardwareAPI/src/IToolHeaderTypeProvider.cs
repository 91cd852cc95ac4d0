/*
 * Extends the tool handshake headers with tool error, state and status header types.
 */
namespace Valvalix.HardwareAPI.Protocol
{
    public interface IToolHeaderTypeProvider : IToolHandshakeHeaderTypeProvider, IWakeupHeaderTypeProvider
    {
        HeaderType toolError { get; }
        HeaderType toolState { get; }
        HeaderType toolStatus { get; }
    }
}
