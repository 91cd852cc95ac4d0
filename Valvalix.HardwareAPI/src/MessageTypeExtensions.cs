/*
 * Extension helpers for MessageType: one tests whether its payload declares any fields, the others
 * build the header path from the outermost enclosing group down to the message's own header and
 * join it with slashes, the form in which usage patterns name a message.
 */
using System.Collections.Generic;
using System.Linq;

namespace Valvalix.HardwareAPI.Protocol
{
    public static class MessageTypeExtensions
    {
        public static bool HasFields(this MessageType messageType, bool includeDiscard = false)
        {
            // With no payload type the default collection is enumerated as empty, so the result is
            // false.
            foreach (var field in messageType.payloadType?.fields ?? default)
            {
                if (includeDiscard || !field.discard)
                {
                    return true;
                }
            }

            return false;
        }

        public static HeaderType[] GetFullHeaderTypeArray(this MessageType messageType)
        {
            var path = new List<HeaderType> { messageType.headerType };
            var group = messageType.group;
            while (group != null)
            {
                // Inserting at the front keeps the outermost group first, so a message in group B
                // inside group A gives [A, B, message header].
                path.Insert(0, group.headerType);
                group = group.group;
            }
            return path.ToArray();
        }

        public static string AsHeaderTypeString(this IEnumerable<HeaderType> headerTypes) => string.Join("/", headerTypes.Select(x => x.name));
        public static string GetFullHeaderTypeString(this MessageType messageType) => messageType.GetFullHeaderTypeArray().AsHeaderTypeString();
    }
}
