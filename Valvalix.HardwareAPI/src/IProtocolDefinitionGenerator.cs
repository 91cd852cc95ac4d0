/*
 * Contract for anything that fills a ProtocolDefinitionBuilder in one Generate call.
 */
namespace Valvalix.HardwareAPI.Protocol
{
    public interface IProtocolDefinitionGenerator
    {
        void Generate(in ProtocolDefinitionBuilder builder);
    }
}
