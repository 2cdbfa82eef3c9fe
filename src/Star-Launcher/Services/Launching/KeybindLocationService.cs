using System;
using System.Diagnostics;

namespace StarLauncher.Services
{
    public sealed class KeybindLocationService
    {
        public KeybindLocationResult Validate(string path) { throw new NotImplementedException("Launch sequence: pre-flight, keybind chart, browser windows, window placement and OpenTrack"); }
        public ProcessStartInfo CreateShellStartInfo(string path) { throw new NotImplementedException("Launch sequence: pre-flight, keybind chart, browser windows, window placement and OpenTrack"); }
    }
}
