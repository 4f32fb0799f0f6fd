using System.Windows;

namespace BatteryLimiter
{
    public partial class App : Application
    {
        /// <summary>
        /// The options panel's check boxes write the settings through their bindings only, so
        /// they are saved here when the application ends.
        /// </summary>
        private void Application_Exit(object sender, ExitEventArgs e)
        {
            BatteryLimiter.Properties.Settings.Default.Save();
        }
    }
}
