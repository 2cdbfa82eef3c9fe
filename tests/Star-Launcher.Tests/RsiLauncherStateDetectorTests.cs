/*
 * Tests RsiLauncherStateDetector.Classify and Diagnostic on hand-built window contents, with no
 * real launcher running. Classify takes four counts and the windows; Diagnostic's message names
 * them as processes, top-level windows, visible windows and minimized windows. Counts alone settle
 * the states with no usable window, and button names settle the rest. Each located action is an
 * int pair [window index, button index], or null when absent.
 */
using System.Collections.Generic;
using System.Linq;
using StarLauncher.Services;
using Xunit;

namespace StarLauncher.Tests
{
    public class RsiLauncherStateDetectorTests
    {
        private static RsiLauncherStateDetector.WindowContent Window(string text, params string[] buttons)
        {
            return new RsiLauncherStateDetector.WindowContent { ButtonNames = buttons.ToList(), Text = text };
        }

        /// <summary>
        /// Reports one process, with every given window counted as top-level and visible and none
        /// as minimized.
        /// </summary>
        private static RsiLauncherStateDetector.Classification Visible(params RsiLauncherStateDetector.WindowContent[] windows)
        {
            return RsiLauncherStateDetector.Classify(1, windows.Length, windows.Length, 0, windows);
        }

        [Fact]
        public void WindowCountsDecideBeforeButtons()
        {
            var none = new List<RsiLauncherStateDetector.WindowContent>();
            // These states come from the counts alone: none running, two processes with no window,
            // and three windows none of them visible.
            Assert.Equal(RsiLauncherDetectedState.NotRunning, RsiLauncherStateDetector.Classify(0, 0, 0, 0, none).State);
            Assert.Equal(RsiLauncherDetectedState.ProcessRunningWithoutWindow, RsiLauncherStateDetector.Classify(2, 0, 0, 0, none).State);
            Assert.Equal(RsiLauncherDetectedState.HiddenOrTray, RsiLauncherStateDetector.Classify(1, 3, 0, 0, none).State);
            // One window is visible and one minimized, and the only button, MINIMIZE, is not an
            // action, so the minimized state wins.
            Assert.Equal(RsiLauncherDetectedState.MinimizedWithoutKnownAction, RsiLauncherStateDetector.Classify(1, 2, 1, 1, new[] { Window(string.Empty, "MINIMIZE") }).State);
            // CANCEL and CONFIRM under an unrelated dialog text are not recognised, so two visible
            // windows still give no known action.
            Assert.Equal(RsiLauncherDetectedState.VisibleWithoutKnownAction, RsiLauncherStateDetector.Classify(1, 2, 2, 1, new[] { Window(string.Empty), Window("DELETE LOGS? ", "CANCEL", "CONFIRM") }).State);
        }

        [Fact]
        public void ButtonsDecideTheActionAndItsState()
        {
            // UPDATE sits at button 1 of window 1, giving [1, 1]; UPDATE GAME stays located at [0,
            // 0] even though the confirmation decides the state.
            var confirmation = Visible(Window("PATCH NOTES ", "UPDATE GAME"), Window("A 42 GB UPDATE IS READY ", "CANCEL", "UPDATE"));
            Assert.Equal(RsiLauncherDetectedState.UpdateConfirmation, confirmation.State);
            Assert.Equal(new[] { 1, 1 }, confirmation.UpdateConfirmation);
            Assert.Equal(new[] { 0, 0 }, confirmation.MainAction);

            var acknowledgement = Visible(Window(string.Empty, "UPDATE GAME", "GOT IT"));
            Assert.Equal(RsiLauncherDetectedState.Acknowledgement, acknowledgement.State);
            Assert.Equal(new[] { 0, 1 }, acknowledgement.Acknowledgement);

            var update = Visible(Window(string.Empty, "SETTINGS", "UPDATE GAME"));
            Assert.Equal(RsiLauncherDetectedState.ReadyToUpdate, update.State);
            Assert.Equal(new[] { 0, 1 }, update.MainAction);
            // Without a confirmation dialog this field is null rather than an empty pair.
            Assert.Null(update.UpdateConfirmation);

            var launch = Visible(Window(string.Empty, "SETTINGS", "LAUNCH GAME"));
            Assert.Equal(RsiLauncherDetectedState.ReadyToLaunch, launch.State);
            Assert.Equal(new[] { 0, 1 }, launch.MainAction);
        }

        [Fact]
        public void EarlyAccessDialogsAreAcceptedAndTheDiagnosticNamesWhatWasSeen()
        {
            // With the early-access text, I UNDERSTAND at button 1 gives the exact match [0, 1];
            // OK at button 0 is also found as the fallback. Acknowledgement stays null.
            var exact = Visible(Window("STAR CITIZEN IS IN EARLY ACCESS ", "OK", "I UNDERSTAND"));
            Assert.Equal(new[] { 0, 1 }, exact.ExactLaunchAcknowledgement);
            Assert.Equal(new[] { 0, 0 }, exact.FallbackLaunchAcknowledgement);
            Assert.Null(exact.Acknowledgement);
            // ACCEPT is the first button of the second window, so the fallback is [1, 0] while the
            // exact match is null.
            var fallback = Visible(Window(string.Empty, "LAUNCH GAME"), Window("THIS IS AN EARLY ACCESS BUILD ", "ACCEPT"));
            Assert.Null(fallback.ExactLaunchAcknowledgement);
            Assert.Equal(new[] { 1, 0 }, fallback.FallbackLaunchAcknowledgement);
            // A lone ACCEPT, with neither early-access text nor a launch button, is not taken as a
            // fallback.
            Assert.Null(Visible(Window(string.Empty, "ACCEPT")).FallbackLaunchAcknowledgement);

            // The empty button name counts toward "3 accessible button(s)" but is left out of the
            // listed names.
            Assert.Equal("Seen: 1 RSI Launcher process(es), 2 top-level window(s), 1 visible, 0 minimized, 3 accessible button(s): SETTINGS, PLAY.",
                RsiLauncherStateDetector.Diagnostic(1, 2, 1, 0, new[] { Window(string.Empty, "SETTINGS", string.Empty, "PLAY") }));
            // With no buttons, the colon and the name list are dropped and the sentence ends right
            // after the count.
            Assert.Equal("Seen: 1 RSI Launcher process(es), 1 top-level window(s), 1 visible, 0 minimized, 0 accessible button(s).",
                RsiLauncherStateDetector.Diagnostic(1, 1, 1, 0, new[] { Window(string.Empty) }));
        }
    }
}
