using System;
using System.Collections.Generic;
using StarLauncher.Models;

namespace StarLauncher.Services
{
    public sealed class BrowserLauncher
    {
        public void OpenWindow(IEnumerable<string> urls, string browserPath, CapturedWindowPlacement placement) { throw new NotImplementedException("Launch sequence: pre-flight, keybind chart, browser windows, window placement and OpenTrack"); }
        public IList<string> FindInstalledBrowsers() { throw new NotImplementedException("Launch sequence: pre-flight, keybind chart, browser windows, window placement and OpenTrack"); }
    }
}
