/*
 * Persists controller presets as a JSON array in the application-data folder, along with a text
 * file that remembers the chosen profile folder. Load upgrades files as it reads them: it checks
 * the raw JSON for newer property names and fills in defaults only when those names are absent,
 * and it normalises names, lists and timestamps on every preset. A file that cannot be read or
 * parsed is flagged in ProfileStore.UnreadableFiles and treated as empty. Save sorts presets by
 * name before passing the JSON to ProfileStore.Write.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using StarLauncher.Models;

namespace StarLauncher.Services
{
    public sealed class ControllerPresetStore
    {
        private readonly string _path;
        private readonly string _gremlinProfileFolderPath;
        private readonly JavaScriptSerializer _serializer = new JavaScriptSerializer();

        public ControllerPresetStore()
        {
            var folder = AppDataPaths.GetCurrentFolder();
            Directory.CreateDirectory(folder);
            _path = Path.Combine(folder, "controller-presets.json");
            _gremlinProfileFolderPath = Path.Combine(folder, "gremlin-profile-folder.txt");
        }

        public IList<ControllerPreset> Load()
        {
            try
            {
                if (!File.Exists(_path)) return new List<ControllerPreset>();
                var json = File.ReadAllText(_path);
                // These text checks cover the whole file, not each preset: one preset containing
                // the name counts for all.
                var hasDuringPreparationSettings = json.IndexOf("ShowVJoyDuringPreparation", StringComparison.OrdinalIgnoreCase) >= 0;
                var hasServiceToggles = json.IndexOf("\"UseVJoy\"", StringComparison.OrdinalIgnoreCase) >= 0;
                var presets = _serializer.Deserialize<List<ControllerPreset>>(json) ?? new List<ControllerPreset>();
                foreach (var preset in presets)
                {
                    if (preset == null) continue;
                    preset.Name = string.IsNullOrWhiteSpace(preset.Name) ? "Default" : preset.Name.Trim();
                    if (preset.VJoyCommands == null) preset.VJoyCommands = new List<string>();
                    if (preset.HidHideApplications == null) preset.HidHideApplications = new List<string>();
                    if (preset.HidHideDevices == null) preset.HidHideDevices = new List<string>();
                    // Inverse mode is always turned off on load, whatever the file holds.
                    preset.HidHideInverseEnabled = false;
                    // Dates before year 2000, including an absent value left at DateTime.MinValue,
                    // are cleared to default; others pass through ToLocalTime.
                    preset.VJoyCapturedAt = preset.VJoyCapturedAt.Year < 2000 ? default(DateTime) : preset.VJoyCapturedAt.ToLocalTime();
                    preset.HidHideCapturedAt = preset.HidHideCapturedAt.Year < 2000 ? default(DateTime) : preset.HidHideCapturedAt.ToLocalTime();
                    preset.CapturedAt = preset.CapturedAt.Year < 2000 ? default(DateTime) : preset.CapturedAt.ToLocalTime();
                    // An empty per-part time is filled from the shared CapturedAt when that part
                    // holds settings; the HidHide case also requires CapturedAt itself to be set.
                    if (preset.VJoyCapturedAt == default(DateTime) && preset.VJoyCommands.Count > 0) preset.VJoyCapturedAt = preset.CapturedAt;
                    if (preset.HidHideCapturedAt == default(DateTime) && preset.CapturedAt != default(DateTime) && (preset.HidHideCloakingEnabled || preset.HidHideApplications.Count > 0 || preset.HidHideDevices.Count > 0)) preset.HidHideCapturedAt = preset.CapturedAt;
                    if (!hasDuringPreparationSettings)
                    {
                        preset.ShowVJoyDuringPreparation = true;
                        preset.ShowHidHideDuringPreparation = true;
                    }
                    if (!hasServiceToggles)
                    {
                        // Without the Use flags in the file, each flag is taken from the preset's
                        // own IsVJoyEnabled, IsHidHideEnabled and IsGremlinEnabled results.
                        preset.UseVJoy = preset.IsVJoyEnabled(); preset.UseHidHide = preset.IsHidHideEnabled(); preset.UseGremlin = preset.IsGremlinEnabled();
                    }
                }
                return presets;
            }
            catch { ProfileStore.UnreadableFiles[_path] = true; return new List<ControllerPreset>(); }
        }

        public void Save(IEnumerable<ControllerPreset> presets)
        {
            // Sorting uses current-culture, case-insensitive comparison, so the stored order
            // depends on the user's locale.
            var ordered = presets.OrderBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
            ProfileStore.Write(_path, _serializer.Serialize(ordered));
        }

        /// <summary>
        /// Tries, in order: the saved folder if it still exists, a named folder under the user
        /// profile, the profile itself, then C:\Users, and finally an empty string.
        /// </summary>
        public string LoadGremlinProfileFolder()
        {
            try
            {
                if (File.Exists(_gremlinProfileFolderPath))
                {
                    var saved = File.ReadAllText(_gremlinProfileFolderPath).Trim();
                    if (Directory.Exists(saved)) return saved;
                }
            }
            catch { }
            var user = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            var gremlin = Path.Combine(user, "Joystick Gremlin");
            if (Directory.Exists(gremlin)) return gremlin;
            if (Directory.Exists(user)) return user;
            return Directory.Exists(@"C:\Users") ? @"C:\Users" : string.Empty;
        }

        public void SaveGremlinProfileFolder(string folder)
        {
            // A folder that does not exist is not saved, and write errors are ignored, so the
            // previously stored value remains.
            try { if (Directory.Exists(folder)) File.WriteAllText(_gremlinProfileFolderPath, folder); } catch { }
        }
    }
}
