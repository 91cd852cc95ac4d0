/*
 * Selects fixed or variable communication for a tag, keyed with its name.
 */
namespace Valvalix.HardwareAPI.Protocol
{
    public enum CommunicationType
    {
        FIXED = 0,
        VARIABLE = 1
    }
}
