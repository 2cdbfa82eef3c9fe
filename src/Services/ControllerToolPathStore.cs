using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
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

    /// <summary>The controller tools' paths, shared by every controller preset.</summary>
    public sealed class ControllerToolPathStore
    {
        private readonly string _path;
        private readonly JavaScriptSerializer _serializer = new JavaScriptSerializer();

        public ControllerToolPathStore()
        {
            var folder = AppDataPaths.GetCurrentFolder();
            Directory.CreateDirectory(folder);
            _path = Path.Combine(folder, "controller-tool-paths.json");
        }

        public ControllerToolPaths Load()
        {
            ControllerToolPaths paths = null;
            // A missing file gives defaults. An unreadable one gives defaults too and is flagged
            // in ProfileStore.UnreadableFiles.
            try
            {
                if (File.Exists(_path)) paths = _serializer.Deserialize<ControllerToolPaths>(File.ReadAllText(_path));
            }
            catch { paths = null; ProfileStore.UnreadableFiles[_path] = true; }
            // A file whose JSON omits a field or sets it to null leaves that property null, so
            // each one is reset to empty and callers never see null.
            paths = paths ?? new ControllerToolPaths();
            paths.VJoyConfigPath = paths.VJoyConfigPath ?? string.Empty;
            paths.HidHideCliPath = paths.HidHideCliPath ?? string.Empty;
            paths.HidHideClientPath = paths.HidHideClientPath ?? string.Empty;
            paths.GremlinPath = paths.GremlinPath ?? string.Empty;
            return paths;
        }

        /// <summary>The saved paths, with each empty one filled from where older versions kept it: the profile, then the presets.</summary>
        public ControllerToolPaths LoadAndMigrate(LaunchProfile profile, IEnumerable<ControllerPreset> presets)
        {
            var paths = Load();
            var profilePaths = profile == null || profile.Paths == null ? new Dictionary<string, string>() : profile.Paths;
            // Null presets are skipped and a null sequence counts as empty.
            var list = (presets ?? Enumerable.Empty<ControllerPreset>()).Where(preset => preset != null).ToList();
            paths.VJoyConfigPath = FirstNonEmpty(paths.VJoyConfigPath, Get(profilePaths, "vjoy"), list.Select(preset => preset.VJoyConfigPath));
            // The profile has no key for the HidHide CLI, so only the presets can fill it.
            paths.HidHideCliPath = FirstNonEmpty(paths.HidHideCliPath, null, list.Select(preset => preset.HidHideCliPath));
            paths.HidHideClientPath = FirstNonEmpty(paths.HidHideClientPath, Get(profilePaths, "hidhide"), list.Select(preset => preset.HidHideClientPath));
            paths.GremlinPath = FirstNonEmpty(paths.GremlinPath, Get(profilePaths, "joystickGremlin"), list.Select(preset => preset.GremlinPath));
            return paths;
        }

        public void Save(ControllerToolPaths paths)
        {
            // Null saves the all-empty defaults.
            ProfileStore.Write(_path, _serializer.Serialize(paths ?? new ControllerToolPaths()));
        }

        /// <summary>
        /// Overwrites all four preset paths, empty ones included. A null argument changes nothing.
        /// </summary>
        public static void Apply(ControllerToolPaths paths, ControllerPreset preset)
        {
            if (paths == null || preset == null) return;
            preset.VJoyConfigPath = paths.VJoyConfigPath;
            preset.HidHideCliPath = paths.HidHideCliPath;
            preset.HidHideClientPath = paths.HidHideClientPath;
            preset.GremlinPath = paths.GremlinPath;
        }

        private static string Get(IDictionary<string, string> values, string key)
        {
            string value;
            return values.TryGetValue(key, out value) ? value : null;
        }

        private static string FirstNonEmpty(string saved, string fromProfile, IEnumerable<string> fromPresets)
        {
            // A whitespace-only saved value counts as empty. A saved value is returned untrimmed,
            // while profile and preset values are trimmed.
            if (!string.IsNullOrWhiteSpace(saved)) return saved;
            if (!string.IsNullOrWhiteSpace(fromProfile)) return fromProfile.Trim();
            // The first non-blank preset, in the given order, wins. With none, the result is
            // empty.
            return (fromPresets.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? string.Empty).Trim();
        }
    }
}
