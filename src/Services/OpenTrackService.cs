using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Automation;

namespace StarLauncher.Services
{
    /// <summary>Presses Start in OpenTrack's main window through UI Automation once the window is there.</summary>
    public sealed class OpenTrackService
    {
        /// <summary>
        /// Appended to every failure message so the user always knows the fallback is to start
        /// tracking by hand.
        /// </summary>
        private const string ManualStart = "Start tracking in OpenTrack.";

        public void StartTracking(string path, Action<string> report, CancellationToken cancellationToken)
        {
            // A null callback becomes a no-op so the reporting calls below need no null checks.
            if (report == null) report = delegate { };
            var processName = Path.GetFileNameWithoutExtension(path);
            // Gives up after 20 seconds and returns IntPtr.Zero, which is reported instead of
            // thrown.
            var window = WaitForMainWindow(processName, 20, cancellationToken);
            if (window == IntPtr.Zero)
            {
                report("OpenTrack's window did not appear in time. " + ManualStart);
                return;
            }
            string message;
            // Only the message is used, not the return value. Cancellation is rethrown; any other
            // automation failure becomes a message ending with the manual-start hint.
            try { TryPressStart(window, cancellationToken, out message); }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) { message = "OpenTrack's Start button could not be pressed: " + ex.Message + " " + ManualStart; }
            report(message);
        }

        private static IntPtr WaitForMainWindow(string processName, int seconds, CancellationToken cancellationToken)
        {
            var deadline = DateTime.UtcNow.AddSeconds(seconds);
            while (DateTime.UtcNow < deadline)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Processes that have not created a main window yet (handle zero) are skipped; the
                // first one with a window wins.
                var process = Process.GetProcessesByName(processName).FirstOrDefault(item => item.MainWindowHandle != IntPtr.Zero);
                if (process != null) return process.MainWindowHandle;
                // WaitOne returns true only when cancellation is signalled, so this sleeps 250 ms
                // between polls but stops at once on cancel.
                if (cancellationToken.WaitHandle.WaitOne(250)) cancellationToken.ThrowIfCancellationRequested();
            }
            return IntPtr.Zero;
        }

        private static bool TryPressStart(IntPtr window, CancellationToken cancellationToken, out string message)
        {
            AutomationElement start = null;
            var deadline = DateTime.UtcNow.AddSeconds(10);
            while (start == null && DateTime.UtcNow < deadline)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // The tree is queried again on each pass because the button may not be exposed yet
                // when the window first appears: about 20 tries, 500 ms apart, within 10 seconds.
                start = FindStartButton(AutomationElement.FromHandle(window));
                if (start == null && cancellationToken.WaitHandle.WaitOne(500)) cancellationToken.ThrowIfCancellationRequested();
            }
            if (start == null)
            {
                message = "OpenTrack does not expose its Start button to Windows UI Automation. " + ManualStart;
                return false;
            }
            // A disabled button is reported, not invoked.
            if (!start.Current.IsEnabled)
            {
                message = "OpenTrack's Start button is not available; tracking may already be running. Check OpenTrack.";
                return false;
            }
            object pattern;
            if (!start.TryGetCurrentPattern(InvokePattern.Pattern, out pattern))
            {
                message = "OpenTrack's Start button did not expose a press action. " + ManualStart;
                return false;
            }
            ((InvokePattern)pattern).Invoke();
            message = "OpenTrack tracking was started.";
            return true;
        }

        private static AutomationElement FindStartButton(AutomationElement root)
        {
            var buttons = root.FindAll(TreeScope.Descendants, new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Button));
            foreach (AutomationElement candidate in buttons)
            {
                var name = (candidate.Current.Name ?? string.Empty).Trim();
                var automationId = candidate.Current.AutomationId ?? string.Empty;
                // Matches "Start" or "&Start" (the access-key ampersand can stay in the name), or
                // an automation id containing "StartTracker", all ignoring case. The first match
                // in tree order is returned.
                if (name.Equals("Start", StringComparison.OrdinalIgnoreCase) || name.Equals("&Start", StringComparison.OrdinalIgnoreCase)
                    || automationId.IndexOf("StartTracker", StringComparison.OrdinalIgnoreCase) >= 0) return candidate;
            }
            return null;
        }
    }
}
