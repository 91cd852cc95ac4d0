/*
 * Lists the header types a full controller provider supplies beyond the handshake ones. These are
 * orientation, current, temperature and power status, and the torque, angle, state, force and
 * position headers of sim1 and sim2.
 */
namespace Valvalix.HardwareAPI.Protocol
{
    public interface IControllerHeaderTypeProvider : IControllerHandshakeHeaderTypeProvider, IWakeupHeaderTypeProvider
    {
        HeaderType deviceOrientation { get; }
        HeaderType statusCurrent { get; }
        HeaderType statusTemperature { get; }
        HeaderType statusPower { get; }
        HeaderType sim1Torque { get; }
        HeaderType sim1Angle { get; }
        HeaderType sim1State { get; }
        HeaderType sim2Force { get; }
        HeaderType sim2Position { get; }
        HeaderType sim2State { get; }
    }
}
