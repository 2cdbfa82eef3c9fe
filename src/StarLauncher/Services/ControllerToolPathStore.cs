using System;
using System.Collections.Generic;
using StarLauncher.Models;

namespace StarLauncher.Services
{
    [Serializable]
    public sealed class ControllerToolPaths
    {
        public string VJoyConfigPath { get; set; }
        public string HidHideCliPath { get; set; }
        public string HidHideClientPath { get; set; }
        public string GremlinPath { get; set; }

        public ControllerToolPaths()
        {
            VJoyConfigPath = string.Empty;
            HidHideCliPath = string.Empty;
            HidHideClientPath = string.Empty;
            GremlinPath = string.Empty;
        }
    }

    public sealed class ControllerToolPathStore
    {
        public ControllerToolPaths Load() { throw new NotImplementedException("Controller tools: tool paths, preset import and export, capture and compare with stand-ins, and the two unwired Settings buttons"); }
        public ControllerToolPaths LoadAndMigrate(LaunchProfile profile, IEnumerable<ControllerPreset> presets) { throw new NotImplementedException("Controller tools: tool paths, preset import and export, capture and compare with stand-ins, and the two unwired Settings buttons"); }
        public void Save(ControllerToolPaths paths) { throw new NotImplementedException("Controller tools: tool paths, preset import and export, capture and compare with stand-ins, and the two unwired Settings buttons"); }
        public static void Apply(ControllerToolPaths paths, ControllerPreset preset) { throw new NotImplementedException("Controller tools: tool paths, preset import and export, capture and compare with stand-ins, and the two unwired Settings buttons"); }
    }
}
