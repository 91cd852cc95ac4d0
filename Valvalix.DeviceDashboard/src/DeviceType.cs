/*
 * Device kinds that a manager compares a queried port's type against.
 */
namespace Valvalix.DeviceDashboard
{
    public enum DeviceType
    {
        Controller,
        Tool
    }
}
