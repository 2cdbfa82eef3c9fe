using System;
using System.Collections.Generic;
using StarLauncher.Models;

namespace StarLauncher.Services
{
    public sealed class PreflightResult
    {
        public IList<string> Issues { get; private set; }
        public bool IsReady { get { return Issues.Count == 0; } }

        public PreflightResult(IList<string> issues)
        {
            Issues = issues ?? new List<string>();
        }
    }

    public sealed class PreflightService
    {
        public PreflightResult Check(LaunchProfile profile) { throw new NotImplementedException("Launch sequence: pre-flight, keybind chart, browser windows, window placement and OpenTrack"); }
    }
}
