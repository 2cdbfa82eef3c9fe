using System;
using System.Collections.Generic;
using StarLauncher.Models;

namespace StarLauncher.Services
{
    public sealed class WindowPlacementService
    {
        public HashSet<IntPtr> Snapshot(string processName) { throw new NotImplementedException("Launch sequence: pre-flight, keybind chart, browser windows, window placement and OpenTrack"); }
        public bool PlaceNewWindow(string processName, HashSet<IntPtr> snapshot, CapturedWindowPlacement placement, int seconds) { throw new NotImplementedException("Launch sequence: pre-flight, keybind chart, browser windows, window placement and OpenTrack"); }
        public CapturedWindowPlacement CaptureBounds(IntPtr handle) { throw new NotImplementedException("Launch sequence: pre-flight, keybind chart, browser windows, window placement and OpenTrack"); }
        public bool IsUsable(CapturedWindowPlacement placement, out string reason) { throw new NotImplementedException("Launch sequence: pre-flight, keybind chart, browser windows, window placement and OpenTrack"); }
    }
}
