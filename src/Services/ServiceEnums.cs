/*
 * Holds small state enums used by the services: keybind location kinds, launcher window recovery
 * and detection states, self-update state, and a device scan result. GremlinDeviceScanResult has
 * no access modifier, so it is internal to the assembly.
 */
using StarLauncher.Models;

namespace StarLauncher.Services
{
    public enum KeybindLocationKind
    {
        Invalid,
        WebAddress,
        InternetShortcut,
        LocalFile
    }
    public enum RsiWindowRecoveryStatus { NotRunning, FocusedVisibleWindow, RestoredMinimizedWindow, RestoredHiddenWindow, NoUsableWindow }
    public enum RsiLauncherDetectedState { NotRunning, UpdateConfirmation, ReadyToUpdate, ReadyToLaunch, Acknowledgement, VisibleWithoutKnownAction, MinimizedWithoutKnownAction, HiddenOrTray, ProcessRunningWithoutWindow }
    public enum SelfUpdateState { Current, UpdateAvailable, UnsupportedInstalledVersion }
    enum GremlinDeviceScanResult
    {
        PhysicalDevicesDetected,
        OnlyVirtualDevicesDetected,
        Inconclusive
    }
}
