/*
 * Holds a tag's name, communication type and buffer length, and rejects a negative length;
 * ProtocolDefinitionBuilder keys tags by name and type.
 */
using System;

namespace Valvalix.HardwareAPI.Protocol
{
    /// <summary>
    /// Describes a generic, expected characteristic of a device.
    /// </summary>
    public class Tag
    {
        public string name { get; }
        public CommunicationType communicationType { get; }
        public int bufferLength { get; }

        public Tag(string name, CommunicationType communicationType, int bufferLength)
        {
            // Zero is accepted; only values below 0 throw.
            if (bufferLength < 0)
            {
                throw new ArgumentException("Cannot be negative.", nameof(bufferLength));
            }

            this.name = name;
            this.communicationType = communicationType;
            this.bufferLength = bufferLength;
        }
    }
}
