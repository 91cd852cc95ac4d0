/*
 * Supplies the wakeup header type that each provider interface here inherits.
 */
namespace Valvalix.HardwareAPI.Protocol
{
    public interface IWakeupHeaderTypeProvider
    {
        HeaderType deviceWakeup { get; }
    }
}
