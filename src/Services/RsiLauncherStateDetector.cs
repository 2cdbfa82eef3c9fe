/*
 * Turns the RSI Launcher's live windows into a snapshot that RsiLauncherService can act on, and
 * restores a usable window on request. Detect finds the launcher's top-level windows and reads
 * every visible one through UI Automation. The names and text go into plain lists kept parallel to
 * lists of elements. Classify works only on those strings and returns indexes, which Detect maps
 * back to elements for the snapshot, along with counts and a diagnostic line. RestoreBestWindow
 * works only with Win32 window handles and reads no UI Automation.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Automation;

namespace StarLauncher.Services
{
    /// <summary>
    /// Read-only to outside code. The AutomationElement properties are internal and null when no
    /// matching button was seen. Each snapshot reflects one detection and is not updated
    /// afterwards.
    /// </summary>
    public sealed class RsiLauncherStateSnapshot
    {
        public RsiLauncherDetectedState State { get; internal set; }
        public int ProcessCount { get; internal set; }
        public int TopLevelWindowCount { get; internal set; }
        public int VisibleWindowCount { get; internal set; }
        public int MinimizedWindowCount { get; internal set; }
        public int AccessibleButtonCount { get; internal set; }
        public string MainActionLabel { get; internal set; }
        public string Diagnostic { get; internal set; }
        internal AutomationElement MainActionButton { get; set; }
        internal AutomationElement UpdateConfirmationButton { get; set; }
        internal AutomationElement AcknowledgementButton { get; set; }
        internal AutomationElement ExactLaunchAcknowledgementButton { get; set; }
        internal AutomationElement FallbackLaunchAcknowledgementButton { get; set; }
    }

    /// <summary>
    /// Reads the RSI Launcher's windows (Win32) and the buttons they expose to UI Automation, and classifies them.
    /// No UI Automation type appears in this class's fields or lambdas: RsiLauncherService creates it, and the
    /// test runtime (Mono) has no UIAutomationClient.
    /// </summary>
    public sealed class RsiLauncherStateDetector
    {
        /// <summary>
        /// Win32 ShowWindow command values. SwShow shows a window at its current size and position;
        /// SwRestore returns a minimized or maximized window to its normal size.
        /// </summary>
        private const int SwShow = 5;
        private const int SwRestore = 9;

        // Every button name this class recognises, upper case; RsiLauncherService.LaunchLabels are the launch actions.
        private static readonly string[] UpdateLabels = { "UPDATE GAME" };
        /// <summary>
        /// These count as confirmations only inside a window that Classify judges to be a
        /// confirmation dialog, so a lone UPDATE button elsewhere is not pressed.
        /// </summary>
        private static readonly string[] UpdateConfirmationLabels = { "UPDATE", "CONFIRM", "CONFIRM UPDATE", "START UPDATE", "UPDATE NOW" };
        private const string CancelLabel = "CANCEL";
        /// <summary>
        /// Ignored in any window that mentions Early Access; there, OK and CONTINUE go to the
        /// fallback launch acknowledgement instead.
        /// </summary>
        private static readonly string[] AcknowledgementLabels = { "OK", "GOT IT", "DISMISS", "CONTINUE" };
        /// <summary>
        /// Matched in any window, with no Early Access text required.
        /// </summary>
        private static readonly string[] ExactLaunchAcknowledgementLabels = { "I UNDERSTAND", "I ACKNOWLEDGE" };
        private static readonly string[] FallbackLaunchAcknowledgementLabels = { "OK", "ACCEPT", "AGREE", "I AGREE", "ACKNOWLEDGE", "CONTINUE", "CONFIRM" };
        private const string EarlyAccessText = "EARLY ACCESS";

        /// <summary>What one visible window exposes: its buttons' names and the text of its other elements.</summary>
        internal sealed class WindowContent
        {
            /// <summary>
            /// Trimmed, upper-cased names in tree order, empty names included, so index i matches
            /// element i in the parallel element list.
            /// </summary>
            public List<string> ButtonNames = new List<string>();
            /// <summary>
            /// Upper-cased names of non-button elements joined with spaces, used for substring
            /// tests such as EARLY ACCESS.
            /// </summary>
            public string Text = string.Empty;
        }

        /// <summary>The state and the positions (window, button) of the buttons to press; null where there is none.</summary>
        internal sealed class Classification
        {
            public RsiLauncherDetectedState State;
            /// <summary>
            /// Each array is {window index, button index}; for example, {1, 0} is the first button
            /// of the second visible window.
            /// </summary>
            public int[] MainAction, UpdateConfirmation, Acknowledgement, ExactLaunchAcknowledgement, FallbackLaunchAcknowledgement;
        }

        /// <summary>
        /// With no process, the window lookup is skipped and the state becomes NotRunning. Only
        /// visible windows are read, minimized ones included, so Classification indexes refer to
        /// that visible list. AccessibleButtonCount also counts unnamed buttons.
        /// </summary>
        public RsiLauncherStateSnapshot Detect(string processName)
        {
            var processCount = Process.GetProcessesByName(processName).Length;
            var windows = processCount == 0 ? new List<IntPtr>() : WindowPlacementService.TopLevelWindows(processName, false);
            var visible = windows.Where(WindowPlacementService.IsWindowVisible).ToList();
            var minimized = visible.Count(WindowPlacementService.IsIconic);
            var contents = new List<WindowContent>();
            var buttons = new List<List<AutomationElement>>();
            foreach (var window in visible) ReadWindow(window, contents, buttons);

            var result = Classify(processCount, windows.Count, visible.Count, minimized, contents);
            var snapshot = new RsiLauncherStateSnapshot
            {
                State = result.State,
                ProcessCount = processCount,
                TopLevelWindowCount = windows.Count,
                VisibleWindowCount = visible.Count,
                MinimizedWindowCount = minimized,
                AccessibleButtonCount = contents.Sum(content => content.ButtonNames.Count),
                MainActionLabel = result.MainAction == null ? string.Empty : contents[result.MainAction[0]].ButtonNames[result.MainAction[1]],
                Diagnostic = Diagnostic(processCount, windows.Count, visible.Count, minimized, contents)
            };
            // Positions resolve against the buttons list that ReadWindow filled alongside
            // contents, which keeps the indexes valid.
            snapshot.MainActionButton = At(buttons, result.MainAction);
            snapshot.UpdateConfirmationButton = At(buttons, result.UpdateConfirmation);
            snapshot.AcknowledgementButton = At(buttons, result.Acknowledgement);
            snapshot.ExactLaunchAcknowledgementButton = At(buttons, result.ExactLaunchAcknowledgement);
            snapshot.FallbackLaunchAcknowledgementButton = At(buttons, result.FallbackLaunchAcknowledgement);
            return snapshot;
        }

        /// <summary>
        /// Tries windows from largest area down, in three passes. A visible, non-minimized window
        /// is just brought forward. Failing that, a visible window, which must then be minimized,
        /// is restored. Failing that, any window with positive area, meaning a hidden one, is shown
        /// and then restored. Windows of zero area are never chosen.
        /// </summary>
        public RsiWindowRecoveryStatus RestoreBestWindow(string processName)
        {
            if (Process.GetProcessesByName(processName).Length == 0) return RsiWindowRecoveryStatus.NotRunning;
            var windows = WindowPlacementService.TopLevelWindows(processName, false).OrderByDescending(WindowPlacementService.Area).ToList();
            var focused = windows.FirstOrDefault(window => WindowPlacementService.IsWindowVisible(window) && !WindowPlacementService.IsIconic(window));
            if (focused != IntPtr.Zero)
            {
                WindowPlacementService.SetForegroundWindow(focused);
                return RsiWindowRecoveryStatus.FocusedVisibleWindow;
            }
            var minimized = windows.FirstOrDefault(window => WindowPlacementService.IsWindowVisible(window));
            if (minimized != IntPtr.Zero)
            {
                WindowPlacementService.ShowWindow(minimized, SwRestore);
                WindowPlacementService.SetForegroundWindow(minimized);
                return RsiWindowRecoveryStatus.RestoredMinimizedWindow;
            }
            var hidden = windows.FirstOrDefault(window => WindowPlacementService.Area(window) > 0);
            if (hidden != IntPtr.Zero)
            {
                WindowPlacementService.ShowWindow(hidden, SwShow);
                WindowPlacementService.ShowWindow(hidden, SwRestore);
                WindowPlacementService.SetForegroundWindow(hidden);
                return RsiWindowRecoveryStatus.RestoredHiddenWindow;
            }
            return RsiWindowRecoveryStatus.NoUsableWindow;
        }

        /// <summary>
        /// In each category the first matching button wins, scanning windows in order and buttons
        /// in tree order. A window that mentions EARLY ACCESS in its text or a button name sends
        /// OK-style buttons to the fallback launch acknowledgement instead of the generic one. A
        /// confirmation dialog needs CANCEL plus UPDATE outside an UPDATE GAME button: buttons
        /// UPDATE and CANCEL qualify, UPDATE GAME and CANCEL alone do not.
        /// </summary>
        internal static Classification Classify(int processCount, int topLevelWindows, int visibleWindows, int minimizedWindows, IList<WindowContent> windows)
        {
            var result = new Classification();
            for (int window = 0; window < windows.Count; window++)
            {
                var names = windows[window].ButtonNames;
                bool earlyAccess = windows[window].Text.Contains(EarlyAccessText) || names.Any(name => name.Contains(EarlyAccessText));
                bool confirmationDialog = names.Contains(CancelLabel) && (windows[window].Text.Contains("UPDATE") || names.Any(name => name.Contains("UPDATE") && !UpdateLabels.Contains(name)));
                for (int button = 0; button < names.Count; button++)
                {
                    var name = names[button];
                    var position = new[] { window, button };
                    if (result.MainAction == null && (UpdateLabels.Contains(name) || RsiLauncherService.LaunchLabels.Contains(name))) result.MainAction = position;
                    if (result.UpdateConfirmation == null && confirmationDialog && UpdateConfirmationLabels.Contains(name)) result.UpdateConfirmation = position;
                    if (result.ExactLaunchAcknowledgement == null && ExactLaunchAcknowledgementLabels.Contains(name)) result.ExactLaunchAcknowledgement = position;
                    if (result.FallbackLaunchAcknowledgement == null && earlyAccess && FallbackLaunchAcknowledgementLabels.Contains(name)) result.FallbackLaunchAcknowledgement = position;
                    if (result.Acknowledgement == null && !earlyAccess && AcknowledgementLabels.Contains(name)) result.Acknowledgement = position;
                }
            }
            // States are checked in priority order: process and window presence first, then a
            // pending update confirmation, then a generic acknowledgement, then the main action.
            // The two launch acknowledgement results never affect the state.
            // MinimizedWithoutKnownAction requires every visible window to be minimized.
            if (processCount == 0) result.State = RsiLauncherDetectedState.NotRunning;
            else if (topLevelWindows == 0) result.State = RsiLauncherDetectedState.ProcessRunningWithoutWindow;
            else if (visibleWindows == 0) result.State = RsiLauncherDetectedState.HiddenOrTray;
            else if (result.UpdateConfirmation != null) result.State = RsiLauncherDetectedState.UpdateConfirmation;
            else if (result.Acknowledgement != null) result.State = RsiLauncherDetectedState.Acknowledgement;
            else if (result.MainAction != null && UpdateLabels.Contains(windows[result.MainAction[0]].ButtonNames[result.MainAction[1]])) result.State = RsiLauncherDetectedState.ReadyToUpdate;
            else if (result.MainAction != null) result.State = RsiLauncherDetectedState.ReadyToLaunch;
            else if (minimizedWindows == visibleWindows) result.State = RsiLauncherDetectedState.MinimizedWithoutKnownAction;
            else result.State = RsiLauncherDetectedState.VisibleWithoutKnownAction;
            return result;
        }

        /// <summary>
        /// Lists only distinct, non-empty button names, but the count includes empty and duplicate
        /// names. For example, buttons {PLAY, ""} and {PLAY} give "3 accessible button(s): PLAY".
        /// </summary>
        internal static string Diagnostic(int processCount, int topLevelWindows, int visibleWindows, int minimizedWindows, IList<WindowContent> windows)
        {
            var names = windows.SelectMany(window => window.ButtonNames).Where(name => name.Length > 0).Distinct().ToList();
            return string.Format("Seen: {0} RSI Launcher process(es), {1} top-level window(s), {2} visible, {3} minimized, {4} accessible button(s){5}.",
                processCount, topLevelWindows, visibleWindows, minimizedWindows, windows.Sum(window => window.ButtonNames.Count),
                names.Count == 0 ? string.Empty : ": " + string.Join(", ", names));
        }

        /// <summary>
        /// Reads all descendants of one window: buttons go to the name and element lists, and the
        /// names of other elements go to the text. If the window vanishes mid-read, whatever was
        /// read so far is kept. An entry is added to both lists even then, so window indexes stay
        /// aligned with the visible list.
        /// </summary>
        private static void ReadWindow(IntPtr window, IList<WindowContent> contents, IList<List<AutomationElement>> buttons)
        {
            var content = new WindowContent();
            var elements = new List<AutomationElement>();
            var text = new System.Text.StringBuilder();
            try
            {
                foreach (AutomationElement element in AutomationElement.FromHandle(window).FindAll(TreeScope.Descendants, System.Windows.Automation.Condition.TrueCondition))
                {
                    var name = (element.Current.Name ?? string.Empty).Trim().ToUpperInvariant();
                    if (element.Current.ControlType == ControlType.Button)
                    {
                        content.ButtonNames.Add(name);
                        elements.Add(element);
                    }
                    else if (name.Length > 0) text.Append(name).Append(' ');
                }
            }
            catch (ElementNotAvailableException) { }
            content.Text = text.ToString();
            contents.Add(content);
            buttons.Add(elements);
        }

        /// <summary>
        /// A null position means no such button and gives null.
        /// </summary>
        private static AutomationElement At(IList<List<AutomationElement>> buttons, int[] position)
        {
            return position == null ? null : buttons[position[0]][position[1]];
        }
    }
}
