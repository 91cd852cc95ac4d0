/*
 * Holds a whole protocol as six read-only lists: tags, header types, payload types, the host and
 * device message types, and the usage patterns that combine them.
 */
using System.Collections.Generic;

namespace Valvalix.HardwareAPI.Protocol
{
    

    public class ProtocolDefinition
    {
        public IReadOnlyList<Tag> tags;
        public IReadOnlyList<HeaderType> headerTypes;
        public IReadOnlyList<PayloadType> payloadTypes;
        public IReadOnlyList<MessageType> hostMessageTypes;
        public IReadOnlyList<MessageType> deviceMessageTypes;
        public IReadOnlyList<UsagePattern> usagePatterns;

        public ProtocolDefinition(
            IEnumerable<Tag> tags,
            IEnumerable<HeaderType> headerTypes,
            IEnumerable<PayloadType> payloadTypes,
            IEnumerable<MessageType> hostMessageTypes,
            IEnumerable<MessageType> deviceMessageTypes,
            IEnumerable<UsagePattern> usagePatterns
        )
        {
            // Each sequence is copied into a new list, so later changes to the source do not show
            // here; a null argument makes the List constructor throw ArgumentNullException.
            this.tags = new List<Tag>(tags).AsReadOnly();
            this.headerTypes = new List<HeaderType>(headerTypes).AsReadOnly();
            this.payloadTypes = new List<PayloadType>(payloadTypes).AsReadOnly();
            this.hostMessageTypes = new List<MessageType>(hostMessageTypes).AsReadOnly();
            this.deviceMessageTypes = new List<MessageType>(deviceMessageTypes).AsReadOnly();
            this.usagePatterns = new List<UsagePattern>(usagePatterns).AsReadOnly();
        }
    }
}
