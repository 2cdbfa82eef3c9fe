using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;
using StarLauncher.Models;

namespace StarLauncher.Services
{
    /// <summary>Writes and reads controller presets as portable files that carry no machine-specific tool paths.</summary>
    public sealed class ControllerPresetTransferService
    {
        public const string FormatName = "Star-Launcher controller preset";
        public const int SchemaVersion = 1;
        private const string NotAPreset = "The selected file is not a Star-Launcher controller preset.";
        private readonly JavaScriptSerializer _serializer = new JavaScriptSerializer();

        public void Export(ControllerPreset preset, string path)
        {
            if (preset == null) throw new ArgumentNullException("preset");
            var document = new ControllerPresetTransferDocument
            {
                Format = FormatName,
                SchemaVersion = SchemaVersion,
                ExportedByVersion = typeof(ControllerPresetTransferService).Assembly.GetName().Version.ToString(3),
                Preset = new PortableControllerPreset
                {
                    Name = preset.Name,
                    VJoyCommands = new List<string>(preset.VJoyCommands ?? new List<string>()),
                    HidHideCloakingEnabled = preset.HidHideCloakingEnabled,
                    HidHideApplications = new List<string>(preset.HidHideApplications ?? new List<string>()),
                    HidHideDevices = new List<string>(preset.HidHideDevices ?? new List<string>()),
                    UseVJoy = preset.IsVJoyEnabled(),
                    UseHidHide = preset.IsHidHideEnabled(),
                    UseGremlin = preset.IsGremlinEnabled(),
                    StartGremlin = preset.StartGremlin,
                    AutoActivateGremlin = preset.AutoActivateGremlin,
                    AskToEnableGremlin = preset.AskToEnableGremlin,
                    ShowVJoyDuringPreparation = preset.ShowVJoyDuringPreparation,
                    ShowHidHideDuringPreparation = preset.ShowHidHideDuringPreparation,
                    MinimizeGremlinAfterPreparation = preset.MinimizeGremlinAfterPreparation,
                    VJoyCapturedAt = preset.VJoyCapturedAt,
                    HidHideCapturedAt = preset.HidHideCapturedAt,
                    CapturedAt = preset.CapturedAt,
                    GremlinProfileFileName = FileNameOf(preset.GremlinProfilePath)
                }
            };
            File.WriteAllText(path, _serializer.Serialize(document));
        }

        public ControllerPresetImportResult Import(string path)
        {
            if (!File.Exists(path)) throw new FileNotFoundException("The selected controller preset file could not be found.", path);
            var json = File.ReadAllText(path);
            Dictionary<string, object> values;
            try { values = _serializer.DeserializeObject(json) as Dictionary<string, object>; }
            catch (Exception ex) { throw new InvalidDataException(NotAPreset + " It could not be read as JSON.", ex); }
            if (values == null) throw new InvalidDataException(NotAPreset);
            try
            {
                if (values.ContainsKey("Format")) return ImportDocument(_serializer.Deserialize<ControllerPresetTransferDocument>(json));
                if (values.ContainsKey("VJoyCommands")) return ImportLegacy(_serializer.Deserialize<ControllerPreset>(json));
            }
            catch (InvalidDataException) { throw; }
            catch (Exception ex) { throw new InvalidDataException("The controller preset file is damaged: " + ex.Message, ex); }
            throw new InvalidDataException(NotAPreset);
        }

        private static ControllerPresetImportResult ImportDocument(ControllerPresetTransferDocument document)
        {
            if (!string.Equals(document.Format, FormatName, StringComparison.Ordinal)) throw new InvalidDataException(NotAPreset);
            if (document.SchemaVersion > SchemaVersion)
                throw new InvalidDataException("This controller preset was exported by a newer Star-Launcher (" + (document.ExportedByVersion ?? "unknown version") + "). Update Star-Launcher to import it.");
            var portable = document.Preset;
            if (portable == null) throw new InvalidDataException("The controller preset file contains no preset.");
            var preset = new ControllerPreset
            {
                Name = ImportedName(portable.Name),
                VJoyCommands = portable.VJoyCommands ?? new List<string>(),
                HidHideCloakingEnabled = portable.HidHideCloakingEnabled,
                HidHideApplications = portable.HidHideApplications ?? new List<string>(),
                HidHideDevices = portable.HidHideDevices ?? new List<string>(),
                UseVJoy = portable.UseVJoy,
                UseHidHide = portable.UseHidHide,
                UseGremlin = portable.UseGremlin,
                StartGremlin = portable.StartGremlin,
                AutoActivateGremlin = portable.AutoActivateGremlin,
                AskToEnableGremlin = portable.AskToEnableGremlin,
                ShowVJoyDuringPreparation = portable.ShowVJoyDuringPreparation,
                ShowHidHideDuringPreparation = portable.ShowHidHideDuringPreparation,
                MinimizeGremlinAfterPreparation = portable.MinimizeGremlinAfterPreparation,
                VJoyCapturedAt = portable.VJoyCapturedAt,
                HidHideCapturedAt = portable.HidHideCapturedAt,
                CapturedAt = portable.CapturedAt
            };
            ClearPaths(preset);
            return new ControllerPresetImportResult { Preset = preset, ImportedLegacyFormat = false, GremlinProfileFileName = portable.GremlinProfileFileName ?? string.Empty };
        }

        private static ControllerPresetImportResult ImportLegacy(ControllerPreset preset)
        {
            var gremlinProfile = FileNameOf(preset.GremlinProfilePath);
            preset.Name = ImportedName(preset.Name);
            preset.VJoyCommands = preset.VJoyCommands ?? new List<string>();
            preset.HidHideApplications = preset.HidHideApplications ?? new List<string>();
            preset.HidHideDevices = preset.HidHideDevices ?? new List<string>();
            preset.UseVJoy = preset.IsVJoyEnabled();
            preset.UseHidHide = preset.IsHidHideEnabled();
            preset.UseGremlin = preset.IsGremlinEnabled();
            ClearPaths(preset);
            return new ControllerPresetImportResult { Preset = preset, ImportedLegacyFormat = true, GremlinProfileFileName = gremlinProfile };
        }

        private static void ClearPaths(ControllerPreset preset)
        {
            preset.VJoyConfigPath = string.Empty;
            preset.HidHideCliPath = string.Empty;
            preset.HidHideClientPath = string.Empty;
            preset.GremlinPath = string.Empty;
            preset.GremlinProfilePath = string.Empty;
        }

        private static string ImportedName(string name)
        {
            return string.IsNullOrWhiteSpace(name) ? "Imported controller preset" : name.Trim();
        }

        private static string FileNameOf(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return string.Empty;
            return path.Substring(path.LastIndexOfAny(new[] { '\\', '/' }) + 1);
        }
    }
}
