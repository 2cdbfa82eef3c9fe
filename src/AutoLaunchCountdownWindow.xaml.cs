/*
 * Shows a modal countdown before an automatic launch and reports through ShouldLaunch whether the
 * countdown ran out. The requested length is clamped to 5–30 seconds. A once-per-second
 * DispatcherTimer, started only after Loaded, drains both the label and the progress bar. Reaching
 * zero sets DialogResult to true. Cancel and every other way of closing leave ShouldLaunch false.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Threading;
using StarLauncher.Services;

namespace StarLauncher
{
    public partial class AutoLaunchCountdownWindow : Window
    {
        public bool ShouldLaunch { get; private set; }
        
        /// <summary>
        /// Fires on the UI thread, so Timer_Tick can update controls directly.
        /// </summary>
        private readonly DispatcherTimer _timer;
        private readonly int _totalSeconds;
        private int _remainingSeconds;
        private bool _completed;

        public AutoLaunchCountdownWindow(string profileName, string controllerPresetName, int seconds)
        {
            InitializeComponent();
            SourceInitialized += delegate { ThemeService.ApplyToWindow(this); };
            // Clamps the request, so 3 becomes 5 and 60 becomes 30.
            _totalSeconds = Math.Max(5, Math.Min(30, seconds));
            _remainingSeconds = _totalSeconds;

            ProfileText.Text = profileName;
            ControllerPresetText.Text = "Controller preset: " + controllerPresetName;
            CountdownProgress.Minimum = 0;
            CountdownProgress.Maximum = _totalSeconds;
            CountdownProgress.Value = _totalSeconds;

            _timer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(1)
            };
            _timer.Tick += Timer_Tick;
            // Starting on Loaded rather than in the constructor keeps the first second from
            // elapsing before the window is visible.
            Loaded += delegate
            {
                UpdateCountdown();
                _timer.Start();
            };
            Closing += AutoLaunchCountdownWindow_Closing;
        }

        private void Timer_Tick(object sender, EventArgs e)
        {
            _remainingSeconds--;
            // From 5 seconds the label shows 4, 3, 2 and "1 second" on successive ticks; the fifth
            // tick reaches 0 and launches without updating the label again.
            if (_remainingSeconds <= 0)
            {
                _completed = true;
                ShouldLaunch = true;
                _timer.Stop();
                // Setting DialogResult closes the modal window and raises Closing, which must not
                // undo ShouldLaunch; _completed guards that.
                DialogResult = true;
                return;
            }

            UpdateCountdown();
        }

        private void UpdateCountdown()
        {
            CountdownText.Text = "Launching in " + _remainingSeconds + (_remainingSeconds == 1 ? " second" : " seconds");
            CountdownProgress.Value = _remainingSeconds;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            _timer.Stop();
            ShouldLaunch = false;
            DialogResult = false;
        }

        private void AutoLaunchCountdownWindow_Closing(object sender, CancelEventArgs e)
        {
            _timer.Stop();
            // A close from the title bar or Alt+F4 arrives here without Cancel_Click, so this
            // keeps such closes from launching.
            if (!_completed) ShouldLaunch = false;
        }
    }
}
