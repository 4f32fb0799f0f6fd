using System.Windows;

namespace BatteryLimiter
{
    /// <summary>
    /// Smart plug options: the URL that alarms are posted to, and a test that posts to it
    /// every 5 seconds while SmartURLTest is on.
    /// </summary>
    public partial class SmartSettings : Window
    {
        public SmartSettings()
        {
            InitializeComponent();
        }

        private void TestCheck_Checked(object sender, RoutedEventArgs e)
        {
            // SmartTestTimer_Elapsed stops the timer itself once SmartURLTest is off.
            MainWindow.SmartTestTimer.Start();
        }
    }
}
