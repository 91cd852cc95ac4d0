namespace Valvalix.HardwareAPI.Protocol
{
    /// <summary>
    /// The headers of both handshakes, the controller's and the tool's.
    /// </summary>
    public interface IDiscoveryHeaderTypeProvider : IControllerHandshakeHeaderTypeProvider, IToolHandshakeHeaderTypeProvider
    {
    }
}
