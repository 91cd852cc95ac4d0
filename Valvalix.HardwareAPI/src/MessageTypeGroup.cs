/*
 * Immutable node linking a header type to its optional enclosing group; following group repeatedly
 * walks outward to the root.
 */
namespace Valvalix.HardwareAPI.Protocol
{
    public class MessageTypeGroup : IQualified
    {
        public MessageTypeGroup group { get; }
        public HeaderType headerType { get; }

        public MessageTypeGroup(MessageTypeGroup group, HeaderType headerType)
        {
            this.group = group;
            this.headerType = headerType;
        }

        public MessageTypeGroup(HeaderType headerType) : this(null, headerType)
        {
        }
    }
}
