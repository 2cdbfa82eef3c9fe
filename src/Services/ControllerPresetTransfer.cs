/*
 * Data shapes for exporting and importing a single controller preset.
 * ControllerPresetTransferDocument wraps a PortableControllerPreset with format, schema-version
 * and exporter-version fields. ControllerPresetImportResult carries the rebuilt ControllerPreset,
 * whether a legacy format was read, and the referenced profile file name.
 */
using System;
using System.Collections.Generic;
using StarLauncher.Models;

namespace StarLauncher.Services
{
    [Serializable]
    public sealed class ControllerPresetTransferDocument
    {
        public string Format { get; set; }
        public int SchemaVersion { get; set; }
        public string ExportedByVersion { get; set; }
        public PortableControllerPreset Preset { get; set; }
    }

    [Serializable]
    public sealed class PortableControllerPreset
    {
        /// <summary>
        /// Has no HidHideInverseEnabled field, which ControllerPresetStore.Load forces off anyway.
        /// </summary>
        public string Name { get; set; }
        public List<string> VJoyCommands { get; set; }
        public bool HidHideCloakingEnabled { get; set; }
        public List<string> HidHideApplications { get; set; }
        public List<string> HidHideDevices { get; set; }
        public bool UseVJoy { get; set; }
        public bool UseHidHide { get; set; }
        public bool UseGremlin { get; set; }
        public bool StartGremlin { get; set; }
        public bool AutoActivateGremlin { get; set; }
        public bool AskToEnableGremlin { get; set; }
        public bool ShowVJoyDuringPreparation { get; set; }
        public bool ShowHidHideDuringPreparation { get; set; }
        public bool MinimizeGremlinAfterPreparation { get; set; }
        public DateTime VJoyCapturedAt { get; set; }
        public DateTime HidHideCapturedAt { get; set; }
        public DateTime CapturedAt { get; set; }
        public string GremlinProfileFileName { get; set; }
    }

    public sealed class ControllerPresetImportResult
    {
        public ControllerPreset Preset { get; set; }
        public bool ImportedLegacyFormat { get; set; }
        public string GremlinProfileFileName { get; set; }
    }
}
