using System;
using System.Threading;

namespace StarLauncher.Services
{
    public sealed class OpenTrackService
    {
        public void StartTracking(string path, Action<string> report, CancellationToken cancellationToken) { throw new NotImplementedException("Launch sequence: pre-flight, keybind chart, browser windows, window placement and OpenTrack"); }
    }
}
