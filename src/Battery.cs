using System.Windows.Forms;

namespace BatteryLimiter
{
    /// <summary>
    /// One reading of SystemInformation.PowerStatus; LifePercent is on the 0–100 scale.
    /// </summary>
    public struct Battery
    {
        public BatteryChargeStatus ChargeStatus;
        public int FullLifeTime;
        public float LifePercent;
        public int LifeRemaining;
        public PowerLineStatus PowerLineStatus;
    }
}
