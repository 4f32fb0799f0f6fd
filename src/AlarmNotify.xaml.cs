using System.Windows.Controls;

namespace BatteryLimiter
{
    /// <summary>
    /// The tray balloon shown while an alarm runs and the window is hidden.
    /// </summary>
    public partial class AlarmNotify : UserControl
    {
        public AlarmNotify()
        {
            InitializeComponent();
        }
    }
}
