/*
 * Drives the RSI Launcher through Windows UI Automation. It starts the launcher or brings its
 * window forward, then polls the launcher's state and presses its buttons until Star Citizen is
 * started. OpenOrFocus only makes a window usable, while UpdateAndLaunch also walks the update
 * flow (update, confirmation, follow-up dialogs) and ends by pressing a launch button and watching
 * for the early-access dialog and a new game process. Each pass reads a fresh snapshot from the
 * shared RsiLauncherStateDetector, presses at most one button, then sleeps 250 or 500 ms through a
 * cancellable wait. Situations that need a person end in InvalidOperationException messages, and
 * progress goes to the report callback.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Automation;

namespace StarLauncher.Services
{
    public sealed class RsiLauncherService
    {
        /// <summary>
        /// The detector shown has no instance fields, so every Detect or RestoreBestWindow call
        /// reads the launcher afresh.
        /// </summary>
        private readonly RsiLauncherStateDetector _stateDetector = new RsiLauncherStateDetector();

        /// <summary>
        /// These are compared with button names that were trimmed and upper-cased, so case and
        /// surrounding spaces in the launcher do not matter. Classify also uses this list to choose
        /// the main action, so a label added here becomes both detectable and launchable.
        /// </summary>
        internal static readonly string[] LaunchLabels = { "LAUNCH GAME", "PLAY GAME", "START GAME", "PLAY", "LAUNCH" };

        /// <summary>
        /// Makes a launcher window usable without pressing any button. If the launcher is not
        /// running, it is started with the accessibility switch and given 10 s to show a window. If
        /// it is running, its window is brought forward at once; only when that finds no usable
        /// window is the executable started a second time and given the same 10 s. Throws when the
        /// executable is missing or no window could be recovered.
        /// </summary>
        public void OpenOrFocus(string executable, Action<string> report)
        {
            if (!File.Exists(executable))
            {
                throw new InvalidOperationException("RSI Launcher was not found.");
            }

            // Process lookups use the executable's file name without extension. For example, a
            // path ending in RSI Launcher.exe searches for processes named RSI Launcher.
            var processName = Path.GetFileNameWithoutExtension(executable);
            var wasRunning = Process.GetProcessesByName(processName).Length > 0;
            var recovery = RsiWindowRecoveryStatus.NoUsableWindow;
            if (!wasRunning)
            {
                // This Chromium switch asks the renderer to publish its accessibility tree, which
                // is where the detector reads button names from. It is passed only on a fresh
                // start, so an instance that was already running may expose no buttons.
                Process.Start(new ProcessStartInfo(executable, "--force-renderer-accessibility") { UseShellExecute = true });
            }
            else
            {
                recovery = _stateDetector.RestoreBestWindow(processName);
                if (recovery == RsiWindowRecoveryStatus.NoUsableWindow)
                {
                    // This start omits the switch and targets the instance that is already
                    // running; as the report says, the aim is to have Windows restore its window.
                    Process.Start(new ProcessStartInfo(executable) { UseShellExecute = true });
                    report("RSI Launcher is running without a usable window. Windows was asked to restore it from the system tray.");
                }
            }

            // The fresh-start and second-start paths both poll until a window appears. A window
            // found directly by RestoreBestWindow skips this wait.
            if (!wasRunning || recovery == RsiWindowRecoveryStatus.NoUsableWindow)
            {
                recovery = WaitForWindowRecovery(processName, CancellationToken.None, timeoutSeconds: 10);
            }

            if (recovery == RsiWindowRecoveryStatus.NoUsableWindow)
            {
                throw new InvalidOperationException("RSI Launcher is running, but its window could not be restored. Open it from the system tray and try again.");
            }

            if (recovery == RsiWindowRecoveryStatus.RestoredMinimizedWindow)
            {
                report("RSI Launcher was restored from the taskbar as the final launch window.");
            }
            else if (recovery == RsiWindowRecoveryStatus.RestoredHiddenWindow)
            {
                report("RSI Launcher was restored from its hidden or tray state as the final launch window.");
            }
            else
            {
                report("RSI Launcher was opened or focused as the final launch window.");
            }
        }

        /// <summary>
        /// Uses CancellationToken.None, so only the 12-hour deadline or an exception ends the run.
        /// </summary>
        public void UpdateAndLaunch(string executable, Action<string> report)
        {
            UpdateAndLaunch(executable, report, CancellationToken.None);
        }

        /// <summary>
        /// Brings the launcher up, then loops on detector snapshots. It presses Update Game once,
        /// presses any update confirmation, and acknowledges follow-up dialogs once an update was
        /// requested. Finally it presses a launch button and hands over to
        /// HandleLaunchAcknowledgement. It returns only after a launch press; every other ending is
        /// an exception (missing executable, manual attention, stopped update, cancellation or the
        /// 12-hour timeout).
        /// </summary>
        public void UpdateAndLaunch(string executable, Action<string> report, CancellationToken cancellationToken)
        {
            if (!File.Exists(executable))
            {
                throw new InvalidOperationException("RSI Launcher was not found.");
            }

            var processName = Path.GetFileNameWithoutExtension(executable);
            var process = Process.GetProcessesByName(processName).FirstOrDefault();
            if (process == null)
            {
                Process.Start(new ProcessStartInfo(executable, "--force-renderer-accessibility") { UseShellExecute = true });
                report("Opening RSI Launcher...");
            }
            else
            {
                report("RSI Launcher is already open.");
            }

            // A launcher that was already running but gave no usable window within 5 s gets one
            // second start of the executable and another 5 s. A freshly started one does not,
            // because process is null for it.
            var recovery = WaitForWindowRecovery(processName, cancellationToken, timeoutSeconds: 5);
            if (recovery == RsiWindowRecoveryStatus.NoUsableWindow && process != null)
            {
                Process.Start(new ProcessStartInfo(executable) { UseShellExecute = true });
                report("RSI Launcher appears to be hidden in the system tray. Windows was asked to restore its window.");
                recovery = WaitForWindowRecovery(processName, cancellationToken, timeoutSeconds: 5);
            }

            // A missing window is not fatal here. The loop below keeps retrying recovery and,
            // unless an update was confirmed, ends with the manual-attention message after 60 s.
            ReportRecovery(recovery, report);

            // The 12-hour deadline bounds long downloads. The 60 s manual-attention deadline
            // matters only until the update is confirmed, and it restarts when Update Game is
            // pressed. Recovery attempts start immediately and are then spaced 10 s apart.
            var deadline = DateTime.UtcNow.AddHours(12);
            var manualAttentionDeadline = DateTime.UtcNow.AddSeconds(60);
            var nextRecoveryAttempt = DateTime.UtcNow;
            var updateRequested = false;
            var updateConfirmed = false;
            var confirmedAt = DateTime.MinValue;
            var updateRunningReported = false;

            while (DateTime.UtcNow < deadline)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var detected = _stateDetector.Detect(processName);
                var confirmation = detected.UpdateConfirmationButton;
                // The confirmation is checked first on every pass and pressed whenever it appears,
                // even repeatedly. Each press restarts the 10 s grace period that the Update Game
                // branch uses to judge whether the update stopped.
                if (confirmation != null)
                {
                    Invoke(confirmation);
                    updateConfirmed = true;
                    confirmedAt = DateTime.UtcNow;
                    report("Star Citizen update confirmed. Waiting for download and installation...");
                    report("Any later UAC prompts are generated by RSI Launcher or its updater, not by Star-Launcher.");
                    Wait(cancellationToken, 500);
                    continue;
                }

                // Generic OK, Got it, Dismiss or Continue buttons are pressed only after this run
                // requested an update. Before that, such a dialog with no main action ends in the
                // manual-attention message for the Acknowledgement state.
                if (updateRequested)
                {
                    var acknowledgement = detected.AcknowledgementButton;
                    if (acknowledgement != null)
                    {
                        // The label is read before the press so the report can name the button.
                        var acknowledgementLabel = (acknowledgement.Current.Name ?? "confirmation").Trim();
                        Invoke(acknowledgement);
                        report($"RSI Launcher follow-up acknowledged: {acknowledgementLabel}.");
                        Wait(cancellationToken, 500);
                        continue;
                    }
                }

                var button = detected.MainActionButton;
                if (button == null)
                {
                    // Recovery runs only for the minimized, hidden or windowless states, and at
                    // most every 10 s, so polling every 250 ms does not re-show the window on each
                    // pass.
                    if (DateTime.UtcNow >= nextRecoveryAttempt && NeedsWindowRecovery(detected.State))
                    {
                        ReportRecovery(_stateDetector.RestoreBestWindow(processName), report);
                        nextRecoveryAttempt = DateTime.UtcNow.AddSeconds(10);
                    }

                    // Once the update is confirmed, a missing main action is accepted during the
                    // download and only the 12-hour deadline applies.
                    if (!updateConfirmed && DateTime.UtcNow >= manualAttentionDeadline)
                    {
                        throw new InvalidOperationException(ManualAttentionMessage(detected));
                    }

                    Wait(cancellationToken, 250);
                    continue;
                }

                // The name is read live from the element rather than taken from the snapshot, so a
                // button renamed since detection falls through to the unexpected-action error
                // below.
                var label = (button.Current.Name ?? string.Empty).Trim().ToUpperInvariant();
                // Update Game is pressed only the first time it is seen. After that, no
                // confirmation within 60 s of the press is an error. Once confirmed, the button
                // being enabled again 10 s or more after the last confirmation counts as a stopped
                // update: confirmed at 0 s and enabled at 12 s throws, while enabled at 8 s keeps
                // waiting. Otherwise the still-running message is reported once.
                if (label == "UPDATE GAME")
                {
                    if (!updateRequested)
                    {
                        Invoke(button);
                        updateRequested = true;
                        manualAttentionDeadline = DateTime.UtcNow.AddSeconds(60);
                        report("Update requested. Waiting for the Star Citizen update confirmation...");
                    }
                    else if (!updateConfirmed && DateTime.UtcNow >= manualAttentionDeadline)
                    {
                        throw new InvalidOperationException("The Star Citizen update confirmation did not appear after Update was requested. The launcher is ready for user attention.");
                    }
                    else if (updateConfirmed && button.Current.IsEnabled && DateTime.UtcNow >= confirmedAt.AddSeconds(10))
                    {
                        throw new InvalidOperationException("The RSI update was cancelled or stopped before completion. The launcher is ready for user attention.");
                    }
                    else if (updateConfirmed && !updateRunningReported)
                    {
                        updateRunningReported = true;
                        report("RSI update is still running. Waiting for Play or Launch to become available...");
                    }

                    Wait(cancellationToken, 500);
                    continue;
                }

                if (LaunchLabels.Contains(label))
                {
                    // Game process ids are captured before the press, so a Star Citizen process
                    // that already existed is not taken for the newly launched game.
                    var gameProcessesBeforeLaunch = GetStarCitizenProcessIds();
                    report(updateConfirmed ? "Update complete. Starting Star Citizen..." : "Star Citizen is ready. Starting the game...");
                    Invoke(button);
                    report("RSI Launcher accepted the game launch command.");
                    HandleLaunchAcknowledgement(processName, report, cancellationToken, gameProcessesBeforeLaunch);
                    return;
                }

                throw new InvalidOperationException($"RSI Launcher needs attention. Unexpected main action: {label}.");
            }

            throw new TimeoutException("Timed out waiting for the RSI Launcher update to finish.");
        }

        /// <summary>
        /// Gives the launcher 20 s to either start a new game process or show an early-access
        /// dialog, preferring an exact I Understand or I Acknowledge button over a fallback one.
        /// After that press it waits up to 30 s for a new game process or for both acknowledgement
        /// buttons to vanish, and throws if neither happens. If no dialog appears within 20 s, it
        /// returns normally.
        /// </summary>
        private void HandleLaunchAcknowledgement(string processName, Action<string> report, CancellationToken cancellationToken, ISet<int> gameProcessesBeforeLaunch)
        {
            report("Checking for the Early Access acknowledgement...");
            var deadline = DateTime.UtcNow.AddSeconds(20);
            while (DateTime.UtcNow < deadline)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (HasNewStarCitizenProcess(gameProcessesBeforeLaunch))
                {
                    report("Star Citizen started successfully. RSI Launcher may remain open.");
                    return;
                }

                var detected = _stateDetector.Detect(processName);
                var button = detected.ExactLaunchAcknowledgementButton ?? detected.FallbackLaunchAcknowledgementButton;
                if (button == null)
                {
                    Wait(cancellationToken, 250);
                    continue;
                }

                Invoke(button);
                report("Early Access acknowledgement accepted.");
                var waitForGameDeadline = DateTime.UtcNow.AddSeconds(30);
                while (DateTime.UtcNow < waitForGameDeadline)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    if (HasNewStarCitizenProcess(gameProcessesBeforeLaunch))
                    {
                        report("Star Citizen started successfully. RSI Launcher may remain open.");
                        return;
                    }

                    var next = _stateDetector.Detect(processName);
                    // The dialog disappearing counts as the launcher carrying on, even though no
                    // new game process has been seen yet.
                    if (next.ExactLaunchAcknowledgementButton == null && next.FallbackLaunchAcknowledgementButton == null)
                    {
                        report("RSI Launcher continued the Star Citizen launch.");
                        return;
                    }

                    Wait(cancellationToken, 250);
                }

                throw new InvalidOperationException("The Early Access acknowledgement was pressed, but Star Citizen did not start within 30 seconds. Leave RSI Launcher visible and review it manually.");
            }

            report("No Early Access acknowledgement appeared; continuing after the accepted game-launch command.");
        }

        /// <summary>
        /// Matches every process on the system whose name starts with StarCitizen, ignoring case,
        /// not only processes started by the launcher. Each Process object is disposed after
        /// inspection.
        /// </summary>
        private static ISet<int> GetStarCitizenProcessIds()
        {
            var ids = new HashSet<int>();
            foreach (var process in Process.GetProcesses())
            {
                try
                {
                    if (process.ProcessName.StartsWith("StarCitizen", StringComparison.OrdinalIgnoreCase))
                    {
                        ids.Add(process.Id);
                    }
                }
                catch
                {
                    // A process can close between enumeration and inspection.
                }
                finally
                {
                    process.Dispose();
                }
            }

            return ids;
        }

        /// <summary>
        /// A null baseline is treated as empty, so any running game process then counts as new.
        /// </summary>
        private static bool HasNewStarCitizenProcess(ISet<int> processesBeforeLaunch)
        {
            var baseline = processesBeforeLaunch ?? new HashSet<int>();
            return GetStarCitizenProcessIds().Any(id => !baseline.Contains(id));
        }

        /// <summary>
        /// Polls RestoreBestWindow every 250 ms until it reports a focused or restored window; with
        /// timeoutSeconds 10 that is about 40 attempts. NotRunning keeps the loop going, since a
        /// freshly started launcher may not have its process yet. At the deadline NotRunning is
        /// returned as NoUsableWindow, so callers check a single failure value.
        /// </summary>
        private RsiWindowRecoveryStatus WaitForWindowRecovery(string processName, CancellationToken cancellationToken, int timeoutSeconds)
        {
            var deadline = DateTime.UtcNow.AddSeconds(timeoutSeconds);
            var recovery = RsiWindowRecoveryStatus.NoUsableWindow;
            while (DateTime.UtcNow < deadline)
            {
                cancellationToken.ThrowIfCancellationRequested();
                recovery = _stateDetector.RestoreBestWindow(processName);
                if (recovery != RsiWindowRecoveryStatus.NotRunning && recovery != RsiWindowRecoveryStatus.NoUsableWindow)
                {
                    return recovery;
                }

                Wait(cancellationToken, 250);
            }

            return recovery != RsiWindowRecoveryStatus.NotRunning ? recovery : RsiWindowRecoveryStatus.NoUsableWindow;
        }

        /// <summary>
        /// Only states that restoring a window could change. NotRunning and the visible states are
        /// left to the manual-attention timeout.
        /// </summary>
        private static bool NeedsWindowRecovery(RsiLauncherDetectedState state)
        {
            return state == RsiLauncherDetectedState.MinimizedWithoutKnownAction ||
                   state == RsiLauncherDetectedState.HiddenOrTray ||
                   state == RsiLauncherDetectedState.ProcessRunningWithoutWindow;
        }

        /// <summary>
        /// Reports nothing for a focused visible window or for any failure status.
        /// </summary>
        private static void ReportRecovery(RsiWindowRecoveryStatus recovery, Action<string> report)
        {
            if (recovery == RsiWindowRecoveryStatus.RestoredMinimizedWindow)
            {
                report("RSI Launcher was restored from a minimized window.");
            }
            else if (recovery == RsiWindowRecoveryStatus.RestoredHiddenWindow)
            {
                report("RSI Launcher was restored from a hidden or system-tray window.");
            }
        }

        /// <summary>
        /// Chooses a message by snapshot state; VisibleWithoutKnownAction and the ready or
        /// confirmation states fall to the last branch. The detector's counts and button names are
        /// appended, so the error shows what was actually seen.
        /// </summary>
        private static string ManualAttentionMessage(RsiLauncherStateSnapshot detected)
        {
            string message;
            if (detected.State == RsiLauncherDetectedState.NotRunning)
            {
                message = "RSI Launcher closed before its Update or Launch action became available.";
            }
            else if (detected.State == RsiLauncherDetectedState.HiddenOrTray ||
                     detected.State == RsiLauncherDetectedState.ProcessRunningWithoutWindow)
            {
                message = "RSI Launcher is running, but Star-Launcher could not restore a usable window. Open RSI Launcher from the system tray and handle Update or Launch manually.";
            }
            else if (detected.State == RsiLauncherDetectedState.MinimizedWithoutKnownAction)
            {
                message = "RSI Launcher remained minimized and did not expose its Update or Launch action. Restore it and handle the action manually.";
            }
            else if (detected.State == RsiLauncherDetectedState.Acknowledgement)
            {
                message = "RSI Launcher is waiting on a confirmation that Star-Launcher could not safely classify. Review the visible launcher dialog manually.";
            }
            else
            {
                message = "RSI Launcher is visible, but its accessibility tree did not expose a recognized Update or Launch action. If RSI Launcher was already open, close it and let Star-Launcher reopen it with accessibility enabled, or handle the action manually.";
            }

            return message + " " + detected.Diagnostic;
        }

        /// <summary>
        /// A sleep that can be cancelled. WaitOne returns true only when the token is signalled,
        /// and that is turned into OperationCanceledException; a plain timeout returns normally.
        /// </summary>
        private static void Wait(CancellationToken cancellationToken, int milliseconds)
        {
            if (cancellationToken.WaitHandle.WaitOne(milliseconds))
            {
                cancellationToken.ThrowIfCancellationRequested();
            }
        }

        /// <summary>
        /// Presses the button through UI Automation's InvokePattern; a button that lacks the
        /// pattern raises an error instead of being skipped.
        /// </summary>
        private static void Invoke(AutomationElement button)
        {
            if (!button.TryGetCurrentPattern(InvokePattern.Pattern, out object pattern))
            {
                throw new InvalidOperationException("The RSI Launcher button was found, but it did not expose a safe press action.");
            }

            ((InvokePattern)pattern).Invoke();
        }
    }
}
