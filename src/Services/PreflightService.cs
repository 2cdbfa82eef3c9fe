using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using StarLauncher.Models;

namespace StarLauncher.Services
{
    /// <summary>
    /// IsReady is true only when no issues were found; a null list counts as no issues.
    /// </summary>
    public sealed class PreflightResult
    {
        public IList<string> Issues { get; private set; }
        public bool IsReady { get { return Issues.Count == 0; } }

        public PreflightResult(IList<string> issues)
        {
            Issues = issues ?? new List<string>();
        }
    }

    /// <summary>Checks, before a launch, that every selected item can be started or opened.</summary>
    public sealed class PreflightService
    {
        private readonly KeybindLocationService _keybindLocations = new KeybindLocationService();

        /// <summary>
        /// Collects every problem instead of stopping at the first, so the user sees the whole list
        /// at once.
        /// </summary>
        public PreflightResult Check(LaunchProfile profile)
        {
            if (profile == null) throw new ArgumentNullException("profile");
            var issues = new List<string>();
            CheckProgram(profile, profile.StartTrackIr, "trackir", "TrackIR", issues);
            CheckProgram(profile, profile.StartTobii, "tobii", "Tobii", issues);
            CheckProgram(profile, profile.StartOpenTrack, "openTrack", "OpenTrack", issues);
            CheckProgram(profile, profile.OpenGameGlass, "gameGlass", "GameGlass", issues);
            CheckProgram(profile, profile.StartVoiceAttack, "voiceAttack", "VoiceAttack", issues);
            CheckProgram(profile, profile.StartWingmanAi, "wingmanAi", "Wingman AI", issues);
            CheckProgram(profile, profile.OpenBlueprintTracker, "blueprintTracker", "SC Overlay/SC Blueprint Tracker", issues);
            // The RSI Launcher executable is checked when either option is selected, because both
            // need it.
            CheckProgram(profile, profile.OpenRsiLauncher || profile.LaunchStarCitizen, "rsiLauncher", "RSI Launcher", issues);
            if (profile.OpenKeybindChart)
            {
                var keybind = _keybindLocations.Validate(PathOf(profile, "keybindChart"));
                if (!keybind.IsValid) issues.Add("Keybind chart: " + keybind.Error + ".");
            }
            // Preset names are compared ignoring case under the current culture. A blank name gets
            // its own message rather than "not found".
            if (profile.PrepareControllers && !new ControllerPresetStore().Load().Any(preset =>
                    string.Equals(preset.Name, profile.ControllerPresetName, StringComparison.CurrentCultureIgnoreCase)))
                issues.Add(string.IsNullOrWhiteSpace(profile.ControllerPresetName)
                    ? "Prepare controllers: no controller preset is chosen."
                    : "Prepare controllers: controller preset \"" + profile.ControllerPresetName + "\" was not found.");
            foreach (var entry in (profile.CustomEntries ?? new List<CustomLaunchEntry>()).Where(entry => entry.Enabled))
            {
                // Group "App" must point to an existing file. Every other group, null included,
                // needs an http or https address. Only the web check trims the value.
                if (entry.Group == "App")
                {
                    if (!File.Exists(entry.Url)) issues.Add("Custom program \"" + entry.Name + "\" was not found" + At(entry.Url) + ".");
                }
                else if (!KeybindLocationService.IsWebAddress((entry.Url ?? string.Empty).Trim()))
                    issues.Add("Custom " + (entry.Group == "Reference" ? "reference" : "website") + " \"" + entry.Name + "\" needs an http or https address.");
            }
            // Browser paths are optional; a blank path is not checked.
            CheckBrowser(profile.ReferenceBrowserPath, "reference sheets", issues);
            CheckBrowser(profile.WebsiteBrowserPath, "websites", issues);
            return new PreflightResult(issues);
        }

        /// <summary>
        /// Items that are not selected are never checked. A blank path and a missing file produce
        /// different messages.
        /// </summary>
        private static void CheckProgram(LaunchProfile profile, bool selected, string key, string name, IList<string> issues)
        {
            if (!selected) return;
            var path = PathOf(profile, key);
            if (string.IsNullOrWhiteSpace(path)) issues.Add(name + " path is not set.");
            else if (!File.Exists(path)) issues.Add(name + " was not found at " + path + ".");
        }

        private static void CheckBrowser(string path, string purpose, IList<string> issues)
        {
            if (!string.IsNullOrWhiteSpace(path) && !File.Exists(path)) issues.Add("The browser chosen for " + purpose + " was not found at " + path + ".");
        }

        /// <summary>
        /// A missing Paths dictionary or key yields an empty string, which CheckProgram reports as
        /// "path is not set".
        /// </summary>
        private static string PathOf(LaunchProfile profile, string key)
        {
            string path;
            return profile.Paths != null && profile.Paths.TryGetValue(key, out path) ? path : string.Empty;
        }

        private static string At(string path)
        {
            return string.IsNullOrWhiteSpace(path) ? " (no path is set)" : " at " + path;
        }
    }
}
