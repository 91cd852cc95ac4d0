/*
 * Writes one protocol definition to a given stream.
 */
using System.IO;

namespace Valvalix.HardwareAPI.Protocol
{
    public interface IProtocolDefinitionWriter
    {
        void Write(in ProtocolDefinition protocol, in Stream stream);
    }
}
