/*
 * Reads a protocol definition from a stream; XML and JSON readers implement it.
 */
using System.IO;

namespace Valvalix.HardwareAPI.Protocol
{
    public interface IProtocolDefinitionReader
    {
        ProtocolDefinition Read(in Stream stream);
    }
}
