using System;
using StarLauncher.Models;

namespace StarLauncher.Services
{
    public sealed class ControllerPresetTransferService
    {
        public ControllerPresetImportResult Import(string path) { throw new NotImplementedException("Controller tools: tool paths, preset import and export, capture and compare with stand-ins, and the two unwired Settings buttons"); }
        public void Export(ControllerPreset preset, string path) { throw new NotImplementedException("Controller tools: tool paths, preset import and export, capture and compare with stand-ins, and the two unwired Settings buttons"); }
    }
}
