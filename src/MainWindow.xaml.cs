/*
 * A borderless WPF window polls the Windows power status once a second and shows the charge, power
 * line and remaining time. It raises an alarm when the battery reaches the upper limit on AC
 * power, or falls to the optional lower limit on battery. The one-second timer runs
 * SetupAndDisplay on a worker thread, which sends UI updates and the sleep-block calls to the UI
 * thread and raises the private TriggerAlarm or StopAlarm events; their handlers drive the sound
 * player, a storyboard, a tray balloon and an HTTP POST of a status value to a configured URL.
 * While on AC power the system is kept from sleeping through SetThreadExecutionState, and that
 * block is lifted on battery power or at disposal. User choices are written to the application
 * settings as they change and read back at startup, and a real exit goes through Dispose, which
 * releases resources and shuts the application down.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Windows;
using System.Media;
using System.Timers;
using Hardcodet.Wpf.TaskbarNotification;
using Microsoft.Win32;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Controls.Primitives;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Configuration;
using System.Linq;

namespace BatteryLimiter
{

    public partial class MainWindow : Window, IDisposable
    {
        /// <summary>
        /// Holds the value returned by the last SetThreadExecutionState call; NemaSpavanja and
        /// VratiSpavanje treat a zero here as a failed call.
        /// </summary>
        uint m_previousExecutionState;

        private BatteryLimiter.Properties.Settings UserSettings { get; set; }

        /// <summary>
        /// Filled from the Windows Forms power status on every poll; its LifePercent is a 0–100
        /// value, not the 0–1 fraction the system reports.
        /// </summary>
        Battery currBattery;
        SoundPlayer snd;
        /// <summary>
        /// Static, so it is shared by every MainWindow; it fires on a thread-pool thread every 5
        /// seconds and stops itself once URL testing is switched off.
        /// </summary>
        public static Timer SmartTestTimer = new Timer(5 * 1000);
        /// <summary>
        /// Its interval is set from the alarm-duration setting each time an alarm starts; when it
        /// fires only the sound stops and the alarm state stays on.
        /// </summary>
        public static Timer AlarmDurationTimer = new Timer();
        AlarmType CurrentAlarmType;
        /// <summary>
        /// Cached upper limit in percent, compared with LifePercent on each poll and updated by the
        /// charge slider.
        /// </summary>
        int chargeLimitValue = 0;
        /// <summary>
        /// Status value posted by the URL test, flipped between 0 and 1 after each successful post
        /// so that successive tests alternate.
        /// </summary>
        int smart_testStatus = 0;

        /// <summary>
        /// One-second poll that drives SetupAndDisplay; created in MainWindow_Loaded and released
        /// in Dispose.
        /// </summary>
        Timer t;

        Storyboard alarmStory;
        /// <summary>
        /// True from alarm start until StopAlarm runs; it keeps SetupAndDisplay from raising the
        /// alarm again on every tick and decides whether sound changes take effect at once.
        /// </summary>
        bool IsAlarming = false;
        Brush selectedBrush;
        Storyboard windowStoryBoard;
        SmartSettings smart = new SmartSettings();
        /// <summary>
        /// When false, OnClosing hides the window instead of closing it; it is set true outside
        /// stealth mode and by the tray Exit item.
        /// </summary>
        bool ReallyExit = false;
        /// <summary>
        /// Set by HideUI and cleared by ShowUI, so that an alarm raised while the window is hidden
        /// shows a tray balloon.
        /// </summary>
        bool IsHidden = false;
        /// <summary>
        /// Records whether the sleep block is in place, so the per-second calls only reach the API
        /// when the state actually changes.
        /// </summary>
        bool Insomnia = false;

        // events
        private event EventHandler TriggerAlarm;
        /// <summary>
        /// Raised from SetupAndDisplay while an alarm is on and the current reading no longer meets
        /// either limit.
        /// </summary>
        private event EventHandler StopAlarm;

        /// <summary>
        /// Settings are read before anything else, because a corrupt user.config surfaces as
        /// ConfigurationErrorsException during initialization and is handled below.
        /// </summary>
        public MainWindow()
        {
            UserSettings = BatteryLimiter.Properties.Settings.Default;

            try
            {
                ContinueApplicationInitialization();
            }
            catch (ConfigurationErrorsException ex)
            {
                // The inner exception carries the full path of the user.config file that failed to
                // load.
                string filename = ((ConfigurationErrorsException)ex.InnerException).Filename; //get full path of problem user.config file
                MessageBox.Show("Initialization error. User settings might be corrupted. Application will reset now.");
                // Deleting the file lets the restarted process start with default settings.
                File.Delete(filename); //delete corrupt user.config file
                System.Windows.Forms.Application.Restart(); //restart app
                // The current process is killed so it does not go on running with the broken
                // configuration next to the new instance.
                Process.GetCurrentProcess().Kill();
 
            }

        }

        /// <summary>
        /// Passing ES_DISPLAY_REQUIRED without ES_CONTINUOUS only resets the display idle timer
        /// once; it does not hold the display on.
        /// </summary>
        void WakeUP_Woken(object sender, EventArgs e)
        {
            // restore block power sleep - powear wake up
            m_previousExecutionState = NativeMethods.SetThreadExecutionState(NativeMethods.ES_DISPLAY_REQUIRED);
        }


        private void ContinueApplicationInitialization()
        {
            // Must run first, because every later line touches named XAML elements; the rest of
            // startup continues in MainWindow_Loaded.
            this.InitializeComponent();

            var ver = Assembly.GetExecutingAssembly().GetName().Version;
            linkAboutText.Text = string.Format("v.{0}", ver);

            try
            {
                //initialize settings for UI
                chargeLimitValue = UserSettings.ChargeLimitValue;
                txtChargeLimit.Text = string.Format("Charge limit: {0}%", chargeLimitValue);

                // The stored style is a resource key such as "BL_Green"; the brush is applied to
                // the controls in MainWindow_Loaded, once the slider template exists.
                selectedBrush = (Brush)FindResource(UserSettings.BL_Style);

                // Transparency can only be changed before the window is first shown, so it is set
                // here rather than on load.
                AllowsTransparency = UserSettings.UseTransparentUI;
                // The settings object becomes the binding source of the settings panel, so bound
                // controls read and write the settings directly.
                SettingsGrid.DataContext = UserSettings;

                if (UserSettings.SoundOn)
                    SoundControl.Content = FindResource("SoundOn");
                else
                    SoundControl.Content = FindResource("SoundOff");
            }
            catch (Exception ex)
            {
                throw ex;
            }

            // With the position unlocked the whole window acts as a drag handle, and the new
            // position is saved when the mouse is released.
            if (UserSettings.LockPosition == false)
            {
                Cursor = Cursors.SizeAll;
                this.MouseDown += MainWindow_MouseDown;
                this.MouseUp += MainWindow_MouseUp;
            }

            ChargeSlider.ValueChanged += ChargeSlider_ValueChanged;
            LowerSlider.ValueChanged += LowerSlider_ValueChanged;
            AboutLink.RequestNavigate += AboutLink_RequestNavigate;
            MELNEVIKLink.RequestNavigate += MELNEVIKLink_RequestNavigate;

            this.TriggerAlarm += MainWindow_TriggerAlarm;
            this.StopAlarm += MainWindow_StopAlarm;

            trayIcon.TrayMouseDoubleClick += trayIcon_TrayMouseDoubleClick;
            this.Loaded += MainWindow_Loaded;

            // These are detached in Dispose, because the timers are static and their handlers
            // would otherwise keep this window reachable after it closes.
            SmartTestTimer.Elapsed += SmartTestTimer_Elapsed;
            AlarmDurationTimer.Elapsed += AlarmDurationTimer_Elapsed;
        }

        /// <summary>
        /// Saves the window position after each drag; any exception while saving is swallowed, so a
        /// drag never shows an error.
        /// </summary>
        private void MainWindow_MouseUp(object sender, MouseButtonEventArgs e)
        {
            try
            {
                UserSettings.LeftPosition = this.Left;
                UserSettings.TopPosition = this.Top;
                UserSettings.Save();
            }
            catch { }
        }

        private void MainWindow_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (e.ChangedButton == System.Windows.Input.MouseButton.Left)
                this.DragMove();

        }

        /// <summary>
        /// The alarm storyboard and sound player are prepared before the poll timer and the first
        /// SetupAndDisplay, because an alarm raised by either one uses both.
        /// </summary>
        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Outside stealth mode the tray icon is hidden and closing really exits; in stealth
            // mode the window starts hidden and closing only hides it.
            if (!UserSettings.UseStealthMode)
            {
                trayIcon.Visibility = Visibility.Collapsed;
                ReallyExit = true;
                ShowUI();
            }
            else
            {
                trayIcon.Visibility = Visibility.Visible;
                ReallyExit = false;
                HideUI();
            }

            alarmStory = FindResource("Alarm") as Storyboard;
            // Keeps IsAlarming in step with the storyboard clock whenever its state changes.
            alarmStory.CurrentStateInvalidated += alarmStory_CurrentStateInvalidated;

            SetupAndLoadSoundAlarm();

            t = new Timer(1000);
            t.Elapsed += t_Tick;
            t.Start();

            // First reading, taken on the UI thread, so the figures appear without waiting for the
            // first tick.
            SetupAndDisplay();

            // FORCE OVERWRITE
            WindowStyle = WindowStyle.None;

            // The saved coordinates are applied after the window style change.
            Left = UserSettings.LeftPosition;
            Top = UserSettings.TopPosition;

            // ChangeUIColor looks up a part of the slider template, which has been applied by load
            // time.
            ChangeUIColor(selectedBrush);
        }

        /// <summary>
        /// Dispose pattern; the finalizer is suppressed because all cleanup is done in
        /// Dispose(bool).
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// Stops and releases the poll timer, sound player and tray icon, detaches the event
        /// handlers, lifts the sleep block and shuts the application down, so this is where a real
        /// exit ends.
        /// </summary>
        protected virtual void Dispose(bool _dispose)
        {
            if (_dispose)
            {
                if (t != null)
                {
                    t.Stop();
                    t.Dispose();
                }

                if (snd != null)
                    snd.Dispose();

                if (trayIcon != null)
                {
                    trayIcon.TrayMouseDoubleClick -= trayIcon_TrayMouseDoubleClick;
                    trayIcon.Dispose();
                }

                this.TriggerAlarm -= MainWindow_TriggerAlarm;
                this.StopAlarm -= MainWindow_StopAlarm;

                AboutLink.RequestNavigate -= AboutLink_RequestNavigate;
                MELNEVIKLink.RequestNavigate -= MELNEVIKLink_RequestNavigate;

                ChargeSlider.ValueChanged -= ChargeSlider_ValueChanged;
                LowerSlider.ValueChanged -= LowerSlider_ValueChanged;

                this.Loaded -= MainWindow_Loaded;

                SmartTestTimer.Elapsed -= SmartTestTimer_Elapsed;
                AlarmDurationTimer.Elapsed -= AlarmDurationTimer_Elapsed;
                // The sleep block is lifted before shutdown so the system can sleep again.
                VratiSpavanje();
                App.Current.Shutdown();
            }
        }

        #region NO SLEEP
        /// <summary>
        /// By default, Windows' power management sets the system to sleep if there is no
        /// user activity (like mouse move or keyboard typing) for some time. By set this
        /// thread execution state to the ES_SYSTEM_REQUIRED flag, the system is forced
        /// to be awake.
        /// </summary>
        void NemaSpavanja()
        {
            // Insomnia makes this idempotent; the poll asks for the block every second while on AC
            // power.
            if (!Insomnia)
            {
                // prevent system sleep
                this.m_previousExecutionState = NativeMethods.SetThreadExecutionState(NativeMethods.ES_CONTINUOUS | NativeMethods.ES_SYSTEM_REQUIRED | NativeMethods.ES_AWAYMODE_REQUIRED);
                // A zero return means the call failed; the user is told and the window is closed.
                if (this.m_previousExecutionState == 0)
                {
                    MessageBox.Show("Call to SetThreadExecutionState failed unexpectedly.", this.Title, MessageBoxButton.OK, MessageBoxImage.Error);
                    this.Close();
                }

                Insomnia = true;
            }
        }

        void VratiSpavanje()
        {
            // Calling with ES_CONTINUOUS alone clears the system and away-mode requirements set by
            // NemaSpavanja, so the system can idle to sleep again; with no block in place nothing
            // is called.
            if (Insomnia)
            {
                // restore previous execution state - allow windows to sleep
                this.m_previousExecutionState = NativeMethods.SetThreadExecutionState(NativeMethods.ES_CONTINUOUS);
                if (this.m_previousExecutionState == 0)
                {
                    MessageBox.Show("Call to SetThreadExecutionState failed unexpectedly.", this.Title, MessageBoxButton.OK, MessageBoxImage.Error);
                }

                Insomnia = false;
            }
        }

        #endregion

        /// <summary>
        /// Opens the link target through the shell and marks the event handled so the Hyperlink
        /// does not try to navigate by itself.
        /// </summary>
        private void MELNEVIKLink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            System.Diagnostics.Process.Start(e.Uri.ToString());
            e.Handled = true;
        }

        /// <summary>
        /// Same handling as the other link: open through the shell and mark the event handled.
        /// </summary>
        private void AboutLink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            System.Diagnostics.Process.Start(e.Uri.ToString());
            e.Handled = true;
        }
        /// <summary>
        /// When someone try to close main program, hide it instead
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            try
            {
                // In stealth mode the close is cancelled and the window is only hidden; a balloon
                // appears if an alarm is running, since the window showing it is gone.
                if (!ReallyExit)
                {
                    HideUI();
                    if (IsAlarming)
                        ShowCustomBalloon();

                    e.Cancel = true;
                }
                else
                {
                    // A real close releases resources and ends the application through Dispose.
                    Dispose();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error: " + ex.Message);
            }
        }

        /// <summary>
        /// triggered by second counter timer
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void t_Tick(object sender, EventArgs e)
        {
            // The System.Timers tick already runs off the UI thread; SetupAndDisplay is queued as
            // a task so the tick returns at once.
            System.Threading.Tasks.Task.Run(new Action(SetupAndDisplay));
        }

        /// <summary>
        /// Check all infos
        /// </summary>
        private void SetupAndDisplay()
        {
            // Each line reads PowerStatus anew, and the values are copied into currBattery so the
            // rest of the method works from one set of readings.
            currBattery.ChargeStatus = System.Windows.Forms.SystemInformation.PowerStatus.BatteryChargeStatus;
            currBattery.FullLifeTime = System.Windows.Forms.SystemInformation.PowerStatus.BatteryFullLifetime;
            // The system gives a 0–1 fraction, for example 0.85 × 100 = 85.
            currBattery.LifePercent = System.Windows.Forms.SystemInformation.PowerStatus.BatteryLifePercent * 100;
            currBattery.LifeRemaining = System.Windows.Forms.SystemInformation.PowerStatus.BatteryLifeRemaining;
            currBattery.PowerLineStatus = System.Windows.Forms.SystemInformation.PowerStatus.PowerLineStatus;

            // Control updates must run on the UI thread; Invoke blocks until they are done, so the
            // percent adjustment inside is already in place when the limit checks below run.
            this.Dispatcher.Invoke(new Action(() =>
            {
                txtCharge.Text = string.Format("Charge status: {0}", currBattery.ChargeStatus.ToString());

                // strange workaround to fix the problem when batt.life shows 100% when power line is offline
                if (currBattery.LifePercent == 100) currBattery.LifePercent = 96;

                txtPercent.Text = string.Format("{0}%", currBattery.LifePercent.ToString());
                txtPower.Text = string.Format("Power status: {0}", currBattery.PowerLineStatus.ToString());

                // BatteryLifeRemaining is -1 when Windows has no estimate and otherwise a number
                // of seconds, for example 5400 → "01:30:00".
                if (currBattery.LifeRemaining != -1)
                    txtLifeRemaining.Text = string.Format("Expected lifetime: {0}", TimeSpan.FromSeconds(currBattery.LifeRemaining).ToString());
                else
                    txtLifeRemaining.Text = string.Format("Expected lifetime: Not estimated.");

                // The taskbar progress takes a 0–1 value, for example 96 → 0.96.
                TaskBarProgress.ProgressValue = currBattery.LifePercent / 100;
            }));

            // Online means AC power with a battery present; a machine without a battery counts as
            // offline, so it never gets the sleep block or the high-charge alarm.
            bool isBatteryOnline = currBattery.PowerLineStatus == System.Windows.Forms.PowerLineStatus.Online && currBattery.ChargeStatus != System.Windows.Forms.BatteryChargeStatus.NoSystemBattery;

            // SetThreadExecutionState holds only for the calling thread, so the sleep block is set
            // and cleared on the UI thread, where a failure may also close the window.
            if (isBatteryOnline)
            {
                this.Dispatcher.Invoke(new Action(NemaSpavanja));
            }
            else
            {
                this.Dispatcher.Invoke(new Action(VratiSpavanje));
            }

            // For example, with a limit of 80 a reading of 80 on AC raises HighCharge once, and
            // IsAlarming stops repeats on later ticks; a reported 100 was turned into 96 above, so
            // a limit of 98 is not reached by it.
            if ((currBattery.LifePercent >= chargeLimitValue) & isBatteryOnline)
            {
                if (TriggerAlarm != null & IsAlarming == false)
                {
                    CurrentAlarmType = AlarmType.HighCharge;
                    TriggerAlarm(this, new EventArgs());
                }
            }
            else if (UserSettings.UseLowChargeLimit && currBattery.LifePercent <= UserSettings.LowChargeLimitValue && !isBatteryOnline)
            {
                // The low alarm needs the low limit enabled, battery power and a reading at or
                // under the low value, for example a low limit of 20 with a reading of 19 on
                // battery raises LowCharge.
                if (TriggerAlarm != null && IsAlarming == false)
                {
                    CurrentAlarmType = AlarmType.LowCharge;
                    TriggerAlarm(this, new EventArgs());
                }
            }
            else
            {
                // When neither condition holds, a running alarm is stopped, for example when the
                // charger is unplugged after a high-charge alarm.
                if (TriggerAlarm != null && IsAlarming == true)
                {
                    StopAlarm(this, new EventArgs());
                }
            }
        }

        /// <summary>
        /// Load from properties
        /// </summary>
        private void SetupAndLoadSoundAlarm()
        {
            // override precious setting
            if (UserSettings.UseDefaultAlarm == false && System.IO.File.Exists(UserSettings.CustomAlarmPath))
            {
                // A custom file is used only when the default alarm is off and the path exists;
                // the old player is stopped and released before it is replaced.
                if (snd != null)
                {
                    snd.Stop();
                    snd.Dispose();
                }

                snd = new SoundPlayer(UserSettings.CustomAlarmPath);

                // During an alarm the trigger handler is run again so the new player starts
                // looping; this also restarts the storyboard and duration timer and posts the
                // status again.
                if (IsAlarming == true)
                    MainWindow_TriggerAlarm(this, null);
            }
            else
            {
                // In every other case the code falls back to the default sound: the custom path is
                // cleared and saved, and the player loads the embedded resource stream named by
                // AlarmSound.
                UserSettings.CustomAlarmPath = "";
                UserSettings.UseDefaultAlarm = true;
                UserSettings.Save();

                if (snd != null)
                {
                    snd.Stop();
                    snd.Dispose();
                }

                snd = new SoundPlayer(Properties.Resources.ResourceManager.GetStream(UserSettings.AlarmSound));
                if (IsAlarming == true)
                    MainWindow_TriggerAlarm(this, null);
            }
        }

        /// <summary>
        /// Posts a test value every 5 seconds while SmartURLTest is on and shows the outcome, with
        /// the time, in the SmartSettings window.
        /// </summary>
        private void SmartTestTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (UserSettings.SmartURLTest)
            {
                string testResult = "";

                try
                {
                    using (WebClient wc = new WebClient())
                    {
                        wc.Headers.Clear();
                        wc.Headers.Add("User-Agent", "Mozilla/5.0 (Windows NT x.y; Win64; x64; rv:10.0) Gecko/20100101 Firefox/10.0");
                        // Sets the process-wide protocols for later connections, allowing TLS 1.0
                        // to 1.2.
                        ServicePointManager.SecurityProtocol = 
                            SecurityProtocolType.Tls |
                            SecurityProtocolType.Tls11 | 
                            SecurityProtocolType.Tls12;

                        Uri uri = new Uri(UserSettings.SmartURL);
                        string method = "POST";
                        // The body is plain text such as "status = 0".
                        string parameters = string.Format("status = {0}", smart_testStatus);

                        wc.UploadString(uri, method, parameters);
                        testResult = string.Format("TEST RESULT SUCCESS, DATA SENT: {0}", parameters);

                        // flip
                        if (smart_testStatus == 0)
                            smart_testStatus = 1;
                        else
                            smart_testStatus = 0;
                    }
                }
                catch (Exception ex)
                {
                    // Any failure, including an invalid URL, lands here and is shown as text;
                    // smart_testStatus is not flipped, so the same value is sent again next time.
                    testResult = string.Format("ERROR TEST RESULT: {0}", ex.Message);
                }

                // smart is a window owned by the UI thread, so its text box is updated through the
                // dispatcher.
                this.Dispatcher.Invoke(() => smart.TestResults.Text = string.Format("{1} :: {0}", testResult, DateTime.Now.ToLongTimeString()));

            }
            else
            {
                // Switching the test off clears the result text and stops the timer.
                this.Dispatcher.Invoke(() => smart.TestResults.Text = "....");

                SmartTestTimer.Stop();
            }
        }
        #region Alarm related

        /// <summary>
        /// Runs on the UI thread because the poll raises it from a worker; sound, duration timer,
        /// storyboard and balloon are all stopped, and stopping sound that a timeout already
        /// stopped does no harm.
        /// </summary>
        private void MainWindow_StopAlarm(object sender, EventArgs e)
        {
            this.Dispatcher.Invoke(new Action(() =>
            {
                IsAlarming = false;
                AlarmDurationTimer.Stop();
                snd.Stop();

                // The storyboard is stopped only when the visual alarm is on, matching how it was
                // started.
                if (UserSettings.UseVisualAlarm)
                    alarmStory.Stop(this.grid);

                CloseCustomBalloon();
            }
            ));
        }

        /// <summary>
        /// Start alarm event
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void MainWindow_TriggerAlarm(object sender, EventArgs e)
        {
            // All of the handler's work runs on the UI thread, since the poll raises this event
            // from a worker thread.
            this.Dispatcher.Invoke(new Action(() =>
            {
                IsAlarming = true;
                if (UserSettings.UseVisualAlarm)
                    alarmStory.Begin(this.grid, true);

                if (UserSettings.SoundOn)
                {
                    // AlarmDuration is in minutes, for example 5 → 300 000 ms; 0 starts no timer,
                    // so the sound loops until the alarm stops or sound is muted.
                    int duration = UserSettings.AlarmDuration * 60 * 1000;
                    if (duration > 0)
                    {
                        AlarmDurationTimer.Interval = duration;
                        AlarmDurationTimer.Start();
                    }

                    snd.PlayLooping();
                }

                // A minimized window is restored so the visual alarm can be seen.
                if (WindowState == WindowState.Minimized)
                    WindowState = WindowState.Normal;

                // A hidden window cannot show the alarm, so a tray balloon is shown instead.
                if (IsHidden)
                {
                    ShowCustomBalloon();
                }

                // The status post runs as a task so a slow HTTP call does not block the UI thread:
                // 0 for high charge, 1 for low charge.
                if (CurrentAlarmType == AlarmType.HighCharge)
                    System.Threading.Tasks.Task.Run(() => SendOutStatusData(0));

                if (CurrentAlarmType == AlarmType.LowCharge)
                    System.Threading.Tasks.Task.Run(() => SendOutStatusData(1));
            }
            ));
        }


        /// <summary>
        /// Stop alarm sound
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void AlarmDurationTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Only the sound stops; IsAlarming stays true, so no new alarm starts until the
            // reading leaves the limits and StopAlarm runs.
            snd.Stop();
        }

        void alarmStory_CurrentStateInvalidated(object sender, EventArgs e)
        {
            // A storyboard clock in any state other than Stopped counts as an alarm in progress.
            if (((ClockGroup)sender).CurrentState != ClockState.Stopped)
                IsAlarming = true;
        }

        #endregion

        /// <summary>
        /// Posts "status = N" to SmartURL with the same headers and protocols as the URL test and
        /// returns a result text; with no URL set nothing is sent.
        /// </summary>
        private string SendOutStatusData(int status)
        {
            var result = "";
            if (UserSettings.SmartURL != "")
            {
                try
                {
                    using (WebClient wc = new WebClient())
                    {
                        wc.Headers.Clear();
                        wc.Headers.Add("User-Agent", "Mozilla/5.0 (Windows NT x.y; Win64; x64; rv:10.0) Gecko/20100101 Firefox/10.0");
                        ServicePointManager.SecurityProtocol =
                            SecurityProtocolType.Tls |
                            SecurityProtocolType.Tls11 |
                            SecurityProtocolType.Tls12;
                        Uri uri = new Uri(UserSettings.SmartURL);
                        string method = "POST";
                        string parameters = string.Format("status = {0}", status);

                        wc.UploadString(uri, method, parameters);
                        result = string.Format("TEST RESULT SUCCESS, DATA SENT: {0}", parameters);
                    }
                }
                catch (Exception ex)
                {
                    result = string.Format("ERROR TEST RESULT: {0}", ex.Message);
                }
            }

            return result;
        }

        private void SettingsBtn_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Also run from the tray Options item with null arguments, which this handler does not
            // read.
            Storyboard s = FindResource("OptionsOn") as Storyboard;
            this.BeginStoryboard(s);
        }

        void LowerSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Slider values are truncated, for example 19.7 → 19, and each change is saved at
            // once.
            txtLowChargeLimit.Text = string.Format("Low charge limit: {0}%", (int)e.NewValue);
            UserSettings.LowChargeLimitValue = (int)e.NewValue;
            UserSettings.Save();
        }

        void ChargeSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Reads the slider value rather than e.NewValue; it is truncated the same way, for
            // example 79.6 → 79.
            chargeLimitValue = (int)((Slider)(sender)).Value;
            txtChargeLimit.Text = string.Format("Charge limit: {0}%", chargeLimitValue);

            UserSettings.ChargeLimitValue = chargeLimitValue;
            UserSettings.Save();
        }

        private void defaultAlarmCheck_Checked(object sender, RoutedEventArgs e)
        {
            UserSettings.CustomAlarmPath = "";
            UserSettings.UseDefaultAlarm = true;
            UserSettings.Save();

            // The player then reloads the embedded sound and, if an alarm is running, restarts
            // with it.
            SetupAndLoadSoundAlarm();
        }


        private void ChangeUIColor(Brush selectedBrush)
        {
            // A named part of the slider template, so the template must already be applied.
            Border trackBackground = (Border)ChargeSlider.Template.FindName("TrackBackground", ChargeSlider);

            Foreground = selectedBrush;
            trackBackground.Background = selectedBrush;
            BL_Logo.Background = selectedBrush;
            TweetBkg.Fill = selectedBrush;
            SettingsBkg.Fill = selectedBrush;
            SmartBtn.Background = selectedBrush;
        }

        private void AnimateColorChange(string selectedBrush)
        {
            // The key is built from the plain colour name, for example "Green" →
            // "AnimGreenWindow".
            windowStoryBoard = this.FindResource("Anim" + selectedBrush + "Window") as Storyboard;
            windowStoryBoard.Begin();
        }

        /// <summary>
        /// check custom wav files
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void opener_FileOk(object sender, System.ComponentModel.CancelEventArgs e)
        {
            Microsoft.Win32.OpenFileDialog opener = sender as Microsoft.Win32.OpenFileDialog;
            // Detached at once so the handler runs only for this one pick.
            opener.FileOk -= this.opener_FileOk;

            string filename = opener.FileName;
            // Only an existing .wav file is taken, "ALARM.WAV" as well as "alarm.wav".
            if (string.IsNullOrEmpty(filename) == false &&
                System.IO.File.Exists(opener.FileName) == true &&
                string.Equals(System.IO.Path.GetExtension(filename), ".wav", StringComparison.OrdinalIgnoreCase))
            {
                // The path takes effect only while UseDefaultAlarm is false; otherwise
                // SetupAndLoadSoundAlarm clears it again.
                UserSettings.CustomAlarmPath = filename;
                UserSettings.Save();

                SetupAndLoadSoundAlarm();
            }

        }

        private void customSoundHolder_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // CheckFileExists makes the dialog reject missing files itself; the filter shows .wav
            // files, but a typed name can still have another extension, hence the check in
            // opener_FileOk.
            OpenFileDialog opener = new OpenFileDialog()
            {
                CheckFileExists = true,
                CheckPathExists = true,
                DefaultExt = ".wav",
                Filter = "Wave sound (.wav)|*.wav"
            };
            opener.FileOk += new System.ComponentModel.CancelEventHandler(opener_FileOk);

            opener.ShowDialog();

        }

        private void txtExitBtn_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            e.Handled = true;
            this.Close();
        }

        private void rectangle_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // The Tag names one of five colours; any other tag leaves selectedBrush unchanged and
            // stores an empty style.
            string s = ((System.Windows.Shapes.Rectangle)sender).Tag.ToString();

            string storyboardResource = "";
            string styleElement = "";

            switch (s)
            {
                case "Green":
                    selectedBrush = (Brush)FindResource("BL_Green");
                    storyboardResource = "BL_Green";
                    styleElement = "Green";
                    break;

                case "Blue":
                    selectedBrush = (Brush)FindResource("BL_Blue");
                    storyboardResource = "BL_Blue";
                    styleElement = "Blue";
                    break;

                case "Red":
                    selectedBrush = (Brush)FindResource("BL_Red");
                    storyboardResource = "BL_Red";
                    styleElement = "Red";
                    break;

                case "Yellow":
                    selectedBrush = (Brush)FindResource("BL_Yellow");
                    storyboardResource = "BL_Yellow";
                    styleElement = "Yellow";
                    break;

                case "Orange":
                    selectedBrush = (Brush)FindResource("BL_Orange");
                    storyboardResource = "BL_Orange";
                    styleElement = "Orange";
                    break;
            }

            ChangeUIColor(selectedBrush);
            // The stored key is the brush resource name, which FindResource reads back at startup.
            UserSettings.BL_Style = storyboardResource;
            UserSettings.Save();

            AnimateColorChange(styleElement);

            e.Handled = true;
        }

        private void TweetBtn_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            e.Handled = true;
            // Opens a fixed web address through the shell; the Process object only launches it and
            // is disposed right after.
            using (var browser = new Process())
            {
                browser.StartInfo.FileName = "https://twitter.com/@example_app";
                browser.Start();
            }
        }

        /// <summary>
        /// make app invisible
        /// </summary>
        private void HideUI()
        {
            Hide();
            IsHidden = true;
        }

        /// <summary>
        /// visible on screen
        /// </summary>
        private void ShowUI()
        {
            // Any tray balloon is closed first, since the window itself is now visible.
            CloseCustomBalloon();
            ShowActivated = true;
            Show();

            IsHidden = false;
        }

        private void SoundControl_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            e.Handled = true;
            ContentControl c = sender as ContentControl;

            // A toggle takes effect on a running alarm at once: muting stops the sound and
            // unmuting resumes the loop.
            if (UserSettings.SoundOn)
            {
                c.Content = FindResource("SoundOff");
                UserSettings.SoundOn = false;

                if (IsAlarming)
                    snd.Stop();
            }
            else
            {
                c.Content = FindResource("SoundOn");
                UserSettings.SoundOn = true;

                if (IsAlarming)
                    snd.PlayLooping();
            }

            UserSettings.Save();
        }

        private void RadioButton_Checked(object sender, RoutedEventArgs e)
        {
            RadioButton rb = (RadioButton)sender;
            // The Tag carries the alarm duration in minutes, which the trigger handler converts to
            // milliseconds.
            UserSettings.AlarmDuration = System.Convert.ToInt16(rb.Tag);
            UserSettings.Save();
        }

        private void RadioButton_Loaded(object sender, RoutedEventArgs e)
        {
            RadioButton rb = (RadioButton)sender;
            // Checks the button whose Tag matches the stored duration, so the saved choice shows
            // after a restart.
            if (System.Convert.ToInt16(rb.Tag) == UserSettings.AlarmDuration)
                rb.IsChecked = true;
        }

        private void SmartBtn_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // A SmartSettings window is not loaded until shown, and a closed WPF window cannot be
            // shown again, so a fresh one is made whenever the current one is not loaded.
            if (smart.IsLoaded == false)
                smart = new SmartSettings();

            smart.Show();

        }

        private void Ellipse_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // The Tag names an embedded sound resource; the sender is cast to a Rectangle.
            string soundResource = ((System.Windows.Shapes.Rectangle)sender).Tag.ToString();

            UserSettings.AlarmSound = soundResource;
            UserSettings.Save();

            SetNewSoundOnPlayer();
        }

        private void SetNewSoundOnPlayer()
        {
            // Swaps the player's stream in place; during an alarm it loops at once, otherwise it
            // plays once as a preview.
            if (snd == null)
                snd = new SoundPlayer();

            snd.Stream = Properties.Resources.ResourceManager.GetStream(UserSettings.AlarmSound);

            if (IsAlarming)
            {
                snd.PlayLooping();
            }
            else
            {
                snd.Play();
            }
        }

        private void MELNEVIK_logo_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Opens a fixed web address through the shell.
            System.Diagnostics.Process.Start("https://paypal.me/exampleapp");
            e.Handled = true;
        }

        // notify tray
        private void trayMenuExit_Click(object sender, RoutedEventArgs e)
        {
            // ReallyExit makes OnClosing dispose instead of hiding the window.
            ReallyExit = true;
            this.Close();
        }
        private void trayMenuOpen_Click(object sender, RoutedEventArgs e)
        {
            ShowUI();
        }

        private void trayIcon_TrayMouseDoubleClick(object sender, RoutedEventArgs e)
        {
            ShowUI();
        }

        private void trayMenuOptions_Click(object sender, RoutedEventArgs e)
        {
            ShowUI();
            // Opens the settings panel after showing the window.
            this.SettingsBtn_MouseLeftButtonDown(this, null);
        }

        private void ShowCustomBalloon()
        {
            // Only one balloon is shown at a time; clicking it restores the window.
            if (trayIcon.CustomBalloon == null)
            {
                var balloon = new AlarmNotify();
                trayIcon.ShowCustomBalloon(balloon, PopupAnimation.Slide, null);
                trayIcon.CustomBalloon.MouseLeftButtonDown += CustomBalloon_MouseLeftButtonDown;
            }
        }

        private void CloseCustomBalloon()
        {
            if (trayIcon.CustomBalloon != null)
            {
                // The handler is detached before closing so the old balloon holds no reference to
                // this window.
                trayIcon.CustomBalloon.MouseLeftButtonDown -= CustomBalloon_MouseLeftButtonDown;
                trayIcon.CloseBalloon();
            }
        }

        void CustomBalloon_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            ShowUI();
            e.Handled = true;
        }

        private void txtMinBtn_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.WindowState = WindowState.Minimized;
            e.Handled = true;
        }

        /// <summary>
        /// P/Invoke for kernel32 SetThreadExecutionState; flags are combined with bitwise OR,
        /// ES_CONTINUOUS keeps the requested state until the next call, and the return is the
        /// previous state or 0 on failure.
        /// </summary>
        internal static class NativeMethods
        {
            public const uint ES_CONTINUOUS = 0x80000000;
            public const uint ES_SYSTEM_REQUIRED = 0x00000001;
            public const uint ES_AWAYMODE_REQUIRED = 0x00000040;
            public const uint ES_DISPLAY_REQUIRED = 0x00000002;

            [DllImport("kernel32.dll", EntryPoint = "SetThreadExecutionState")]
            public static extern uint SetThreadExecutionState(uint esFlags);
        }
    }
}
