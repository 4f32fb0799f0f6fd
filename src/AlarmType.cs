/*
 * Two alarm kinds, one for high charge and one for low.
 */
namespace BatteryLimiter
{
    public enum AlarmType
    {
        HighCharge,
        LowCharge
    }
}
