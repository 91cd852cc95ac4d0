/*
 * Pairs a message type group with the header type of an item.
 */
namespace Valvalix.HardwareAPI.Protocol
{
    public interface IQualified
    {
        MessageTypeGroup group { get; }
        HeaderType headerType { get; }
    }
}
