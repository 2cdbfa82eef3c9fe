/*
 * Stores one named launch profile: which tools and reference sites to open, and whether to prepare
 * controllers through the preset named by ControllerPresetName. It also holds per-item paths,
 * elevation flags, URLs, captured window placements and user-added entries. The constructor gives
 * each profile a fresh id and turns most reference sites on. Properties it does not set, such as
 * StartTobii, StartVoiceAttack and LaunchStarCitizen, keep the bool default of false.
 */
using System;
using System.Collections.Generic;

namespace StarLauncher.Models
{
    [Serializable]
    public sealed class LaunchProfile
    {
        public string Id { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Refers to a ControllerPreset by its Name string rather than by reference; it starts
        /// empty.
        /// </summary>
        public string ControllerPresetName { get; set; }

        public bool PrepareControllers { get; set; }
        public bool StartTrackIr { get; set; }
        public bool StartTobii { get; set; }
        public bool StartOpenTrack { get; set; }
        public bool OpenBlueprintTracker { get; set; }
        public bool OpenGameGlass { get; set; }
        public bool StartVoiceAttack { get; set; }
        public bool StartWingmanAi { get; set; }
        public bool OpenRsiLauncher { get; set; }
        public bool LaunchStarCitizen { get; set; }
        public bool OpenKeybindChart { get; set; }
        public bool OpenToolsSheet { get; set; }
        public bool OpenMissionsSheet { get; set; }
        public bool OpenRsiWebsite { get; set; }
        public bool OpenSpectrum { get; set; }
        public bool OpenMissionDatabase { get; set; }
        public bool OpenErkul { get; set; }
        public bool OpenShipsPerformance { get; set; }
        public bool OpenUexCorp { get; set; }
        public bool OpenScMarketplace { get; set; }
        public bool OpenSubliminalKeybinds { get; set; }
        public bool OpenHangarLink { get; set; }
        public bool CloseAfterLaunch { get; set; }
        public Dictionary<string, string> Paths { get; set; }
        public Dictionary<string, bool> RunAsAdministrator { get; set; }
        public string ReferenceBrowserPath { get; set; }
        public string WebsiteBrowserPath { get; set; }
        public Dictionary<string, CapturedWindowPlacement> WindowPlacements { get; set; }
        public Dictionary<string, string> Urls { get; set; }
        public List<CustomLaunchEntry> CustomEntries { get; set; }

        public LaunchProfile()
        {
            // Format "N" gives 32 hexadecimal digits with no hyphens, so two profiles that share a
            // Name still have distinct ids.
            Id = Guid.NewGuid().ToString("N"); Name = "Default"; ControllerPresetName = string.Empty;
            PrepareControllers = false; StartTrackIr = false; OpenRsiLauncher = false; OpenKeybindChart = false;
            OpenToolsSheet = true; OpenMissionsSheet = true; OpenRsiWebsite = true;
            OpenSpectrum = true; OpenMissionDatabase = true; OpenErkul = true;
            OpenShipsPerformance = true; OpenUexCorp = true; OpenScMarketplace = true;
            OpenSubliminalKeybinds = true; OpenHangarLink = true;
            CloseAfterLaunch = true;
            // All four dictionaries compare keys ignoring case, so "Erkul" and "erkul" address the
            // same entry.
            Paths = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            RunAsAdministrator = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            ReferenceBrowserPath = string.Empty; WebsiteBrowserPath = string.Empty;
            WindowPlacements = new Dictionary<string, CapturedWindowPlacement>(StringComparer.OrdinalIgnoreCase);
            Urls = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            CustomEntries = new List<CustomLaunchEntry>();
        }

        public override string ToString() { return Name; }
    }

    /// <summary>
    /// A user-added item; a new entry starts disabled and in the "Website" group, and Name and Url
    /// start null until they are set.
    /// </summary>
    [Serializable]
    public sealed class CustomLaunchEntry
    {
        public bool Enabled { get; set; }
        public string Name { get; set; }
        public string Url { get; set; }
        public string Group { get; set; }
        public bool RunAsAdministrator { get; set; }

        public CustomLaunchEntry()
        {
            Enabled = false;
            Group = "Website";
        }
    }

    /// <summary>
    /// Records where a window sat, as Left, Top, Width and Height, together with the process name
    /// and window title it was captured from.
    /// </summary>
    [Serializable]
    public sealed class CapturedWindowPlacement
    {
        public int Left { get; set; }
        public int Top { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public string ProcessName { get; set; }
        public string WindowTitle { get; set; }
    }
}
