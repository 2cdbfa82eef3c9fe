using System.Windows;
using System.Windows.Automation;

namespace StarLauncher.Services
{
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

    public sealed class RsiLauncherStateDetector
    {
        public RsiLauncherStateSnapshot Detect(string processName) { throw new System.NotImplementedException("RSI Launcher: RsiLauncherStateDetector"); }
        public RsiWindowRecoveryStatus RestoreBestWindow(string processName) { throw new System.NotImplementedException("RSI Launcher: RsiLauncherStateDetector"); }
    }
}
