/*
 * Shows a launch profile's steps as live rows while LaunchCoordinator.ExecuteLaunch runs on a
 * worker thread, then presents the outcome. Rows are built from GetLaunchPlan, and the first run
 * starts on Loaded. Progress and detail callbacks are marshalled back with Dispatcher.Invoke,
 * which updates rows, the detail text and the overall bar. When the run ends, ApplyResult switches
 * the buttons from Stop to Close and may offer Retry. Retry runs again with the previous result's
 * completed step ids so those steps are marked and passed on. While a run is active, closing the
 * window is turned into a stop request.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using StarLauncher.Services;
using StarLauncher.Models;

namespace StarLauncher
{
    /// <summary>
    /// One bindable row per planned step. Set changes the label, glyph and message together, and
    /// each assignment raises its own PropertyChanged.
    /// </summary>
    public sealed class LaunchStepDisplay : INotifyPropertyChanged
    {
        private string _glyph;
        private string _stateLabel;
        private string _message;

        public string Id { get; private set; }
        public string Title { get; private set; }
        public string Glyph { get { return _glyph; } private set { _glyph = value; Changed("Glyph"); } }
        public string StateLabel { get { return _stateLabel; } private set { _stateLabel = value; Changed("StateLabel"); } }
        public string Message { get { return _message; } private set { _message = value; Changed("Message"); } }
        public event PropertyChangedEventHandler PropertyChanged;

        public LaunchStepDisplay(LaunchStepPlan plan)
        {
            Id = plan.Id;
            Title = plan.Title;
            Set(LaunchStepState.Pending, "Waiting...");
        }

        /// <summary>
        /// A null message becomes empty, so the bound text never receives null.
        /// </summary>
        public void Set(LaunchStepState state, string message)
        {
            StateLabel = StateText(state);
            Glyph = StateGlyph(state);
            Message = message ?? string.Empty;
        }

        private void Changed(string property)
        {
            if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(property));
        }

        /// <summary>
        /// Any state not listed, including Pending, falls back to "Pending".
        /// </summary>
        private static string StateText(LaunchStepState state)
        {
            switch (state)
            {
                case LaunchStepState.Running: return "Running";
                case LaunchStepState.Completed: return "Completed";
                case LaunchStepState.Skipped: return "Skipped";
                case LaunchStepState.Canceled: return "Canceled";
                case LaunchStepState.Failed: return "Failed";
                case LaunchStepState.NeedsAttention: return "Needs attention";
                default: return "Pending";
            }
        }
        private static string StateGlyph(LaunchStepState state)
        {
            switch (state)
            {
                case LaunchStepState.Running: return "▶";
                case LaunchStepState.Completed: return "✓";
                case LaunchStepState.Skipped: return "—";
                case LaunchStepState.Canceled: return "■";
                case LaunchStepState.Failed: return "!";
                // Failed and NeedsAttention share a glyph, so only StateLabel tells them apart.
                case LaunchStepState.NeedsAttention: return "!";
                default: return "○";
            }
        }
    }

    public partial class LaunchProgressWindow : Window
    {
        /// <summary>
        /// Supplies both the plan used to build the rows and the execution itself, so row ids match
        /// the step ids in later updates.
        /// </summary>
        private readonly LaunchCoordinator _coordinator = new LaunchCoordinator();
        private readonly LaunchProfile _profile;
        private CancellationTokenSource _cancellation;
        private bool _running;
        /// <summary>
        /// Lets the Closing handler tell a permitted close from one that must become a stop
        /// request.
        /// </summary>
        private bool _closingAllowed;

        public ObservableCollection<LaunchStepDisplay> Steps { get; private set; }
        public LaunchExecutionResult Result { get; private set; }

        public LaunchProgressWindow(LaunchProfile profile)
        {
            if (profile == null) throw new ArgumentNullException("profile");
            InitializeComponent();
            SourceInitialized += delegate { ThemeService.ApplyToWindow(this); };
            _profile = profile;
            Steps = new ObservableCollection<LaunchStepDisplay>(
                _coordinator.GetLaunchPlan(profile).Select(delegate(LaunchStepPlan plan) { return new LaunchStepDisplay(plan); }));
            // Binding to the window itself exposes Steps to the step list in XAML.
            DataContext = this;
            ProfileText.Text = "Profile: " + profile.Name;

            // The first run passes no completed steps, so every row starts as Pending.
            Loaded += async delegate { await RunLaunchAsync(null); };
            Closing += LaunchProgressWindow_Closing;
        }

        private async Task RunLaunchAsync(System.Collections.Generic.IEnumerable<string> previouslyCompleted)
        {
            _running = true;
            _closingAllowed = false;
            Result = null;
            PrepareRowsForRun(previouslyCompleted);
            OutcomeHeading.Text = "Launching selected profile";
            DetailText.Text = "Preparing launch...";
            OverallProgress.Value = 0;
            StopButton.Visibility = Visibility.Visible;
            StopButton.IsEnabled = true;
            StopButton.Content = "Stop";
            CloseButton.Visibility = Visibility.Collapsed;
            CloseButton.IsEnabled = false;
            RetryButton.Visibility = Visibility.Collapsed;
            RetryExplanation.Text = string.Empty;
            // A fresh source is created for each run because the previous one is disposed in
            // finally.
            _cancellation = new CancellationTokenSource();

            try
            {
                // Materialised on the UI thread before the worker starts, so the worker gets its
                // own list rather than enumerating the caller's sequence.
                var completed = previouslyCompleted == null ? null : previouslyCompleted.ToList();
                Result = await Task.Run(delegate
                {
                    return _coordinator.ExecuteLaunch(
                        _profile,
                        delegate(string message) { Dispatcher.Invoke(delegate { DetailText.Text = message; }); },
                        delegate(LaunchStepUpdate update) { Dispatcher.Invoke(delegate { ApplyStepUpdate(update); }); },
                        _cancellation.Token,
                        completed);
                });
            }
            catch (Exception ex)
            {
                // Any exception from the worker becomes a Failed result with retry disabled, so
                // ApplyResult still shows an outcome.
                Result = new LaunchExecutionResult
                {
                    Outcome = LaunchOutcome.Failed,
                    Message = "Unexpected launch-progress error: " + ex.Message,
                    CanRetrySafely = false
                };
            }
            finally
            {
                _running = false;
                // Clearing the field makes RequestStop a no-op afterwards, so a disposed source is
                // never canceled.
                if (_cancellation != null)
                {
                    _cancellation.Dispose();
                    _cancellation = null;
                }
            }
            ApplyResult();
        }

        private void PrepareRowsForRun(System.Collections.Generic.IEnumerable<string> previouslyCompleted)
        {
            // Case-insensitive, matching the step lookup in ApplyStepUpdate.
            var completed = new System.Collections.Generic.HashSet<string>(previouslyCompleted ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
            foreach (var step in Steps)
            {
                if (completed.Contains(step.Id)) step.Set(LaunchStepState.Completed, "Already completed; will not be repeated.");
                else step.Set(LaunchStepState.Pending, "Waiting...");
            }
        }

        private void ApplyStepUpdate(LaunchStepUpdate update)
        {
            if (update == null) return;
            // "complete" is a pseudo step with no row; it fills the bar and shows its message.
            if (update.StepId == "complete")
            {
                OverallProgress.Value = 100;
                DetailText.Text = update.Message;
                return;
            }
            // An update whose id matches no row still moves the bar and the detail text below.
            var display = Steps.FirstOrDefault(delegate(LaunchStepDisplay value) { return string.Equals(value.Id, update.StepId, StringComparison.OrdinalIgnoreCase); });
            if (display != null) display.Set(update.State, update.Message);
            // Keeps the bar from moving backwards: at 60, an update reporting 40 leaves 60 and one
            // reporting 75 moves it to 75.
            OverallProgress.Value = Math.Max(OverallProgress.Value, update.ProgressPercent);
            // A blank message keeps the previous detail text instead of clearing it.
            if (!string.IsNullOrWhiteSpace(update.Message)) DetailText.Text = update.Message;
        }

        private void ApplyResult()
        {
            StopButton.Visibility = Visibility.Collapsed;
            CloseButton.Visibility = Visibility.Visible;
            CloseButton.IsEnabled = true;
            // Set before any outcome branch, so the window can always close once a result is
            // shown, even a null one.
            _closingAllowed = true;
            if (Result == null)
            {
                OutcomeHeading.Text = "Launch failed";
                DetailText.Text = "No launch result was returned.";
                CloseButton.Content = "Acknowledge and close";
                return;
            }
            DetailText.Text = Result.Message;
            if (Result.Outcome == LaunchOutcome.Completed)
            {
                OutcomeHeading.Text = "Launch completed";
                OverallProgress.Value = 100;
                CloseButton.Content = "Done";
            }
            else if (Result.Outcome == LaunchOutcome.Canceled)
            {
                OutcomeHeading.Text = "Launch stopped";
                CloseButton.Content = "Acknowledge and close";
            }
            else if (Result.Outcome == LaunchOutcome.NeedsAttention)
            {
                OutcomeHeading.Text = "Launch needs attention";
                CloseButton.Content = "Acknowledge and close";
            }
            else
            {
                OutcomeHeading.Text = "Launch failed";
                CloseButton.Content = "Acknowledge and close";
            }

            // RetryExplanation was cleared at the start of the run, so a completed launch that
            // cannot retry shows no explanation.
            if (Result.CanRetrySafely)
            {
                RetryButton.Visibility = Visibility.Visible;
                RetryExplanation.Text = "Only the failed safe step and remaining steps will run. Completed steps will not be repeated.";
            }
            else if (Result.Outcome != LaunchOutcome.Completed)
            {
                RetryExplanation.Text = "Retry is unavailable because this step may have partially completed. Close this window and review the message before starting another launch.";
            }
        }

        private void Stop_Click(object sender, RoutedEventArgs e) { RequestStop(); }

        /// <summary>
        /// Only signals the token; the coordinator decides when to stop, so the button is disabled
        /// to show the request is pending and to prevent repeats.
        /// </summary>
        private void RequestStop()
        {
            if (!_running || _cancellation == null) return;
            _cancellation.Cancel();
            StopButton.IsEnabled = false;
            StopButton.Content = "Stop requested...";
            DetailText.Text = "Stop requested. Waiting for the current safe cancellation point...";
        }

        private async void Retry_Click(object sender, RoutedEventArgs e)
        {
            // The guard stops overlapping runs and retries that the result did not mark as safe.
            if (_running || Result == null || !Result.CanRetrySafely) return;
            // Previously completed ids are marked Completed in their rows and passed to
            // ExecuteLaunch.
            await RunLaunchAsync(Result.CompletedStepIds);
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            // Close is ignored while a run is active; the user must stop first.
            if (_running) return;
            _closingAllowed = true;
            Close();
        }

        private void LaunchProgressWindow_Closing(object sender, CancelEventArgs e)
        {
            // While a run is active, a close from the title bar or Alt+F4 is refused and turned
            // into a stop request. After ApplyResult, _running is false and closing proceeds.
            if (_running && !_closingAllowed)
            {
                e.Cancel = true;
                RequestStop();
            }
        }
    }
}
