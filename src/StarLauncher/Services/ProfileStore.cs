using System;
using System.Collections.Generic;
using StarLauncher.Models;

namespace StarLauncher.Services
{
    public sealed class ProfileStore
    {
        public IList<LaunchProfile> Load() { throw new NotImplementedException("Launch profiles and preferences are saved: ProfileStore"); }
        public void Save(IList<LaunchProfile> profiles) { throw new NotImplementedException("Launch profiles and preferences are saved: ProfileStore"); }
        public void SaveProfile(LaunchProfile profile) { throw new NotImplementedException("Launch profiles and preferences are saved: ProfileStore"); }
        public LaunchProfile Import(string path) { throw new NotImplementedException("Launch profiles and preferences are saved: ProfileStore"); }
        public void Export(LaunchProfile profile, string path) { throw new NotImplementedException("Launch profiles and preferences are saved: ProfileStore"); }
        public string LoadLastProfileName() { throw new NotImplementedException("Launch profiles and preferences are saved: ProfileStore"); }
        public void SaveLastProfileName(string name) { throw new NotImplementedException("Launch profiles and preferences are saved: ProfileStore"); }
        public AutoLaunchSettings LoadAutoLaunch() { throw new NotImplementedException("Launch profiles and preferences are saved: ProfileStore"); }
        public void SaveAutoLaunch(AutoLaunchSettings settings) { throw new NotImplementedException("Launch profiles and preferences are saved: ProfileStore"); }
        public WindowPlacementSettings LoadWindowPlacement() { throw new NotImplementedException("Launch profiles and preferences are saved: ProfileStore"); }
        public void SaveWindowPlacement(WindowPlacementSettings placement) { throw new NotImplementedException("Launch profiles and preferences are saved: ProfileStore"); }
        public bool LoadCloseToTray() { throw new NotImplementedException("Launch profiles and preferences are saved: ProfileStore"); }
        public void SaveCloseToTray(bool enabled) { throw new NotImplementedException("Launch profiles and preferences are saved: ProfileStore"); }
        public string LoadTheme() { throw new NotImplementedException("Launch profiles and preferences are saved: ProfileStore"); }
        public void SaveTheme(string theme) { throw new NotImplementedException("Launch profiles and preferences are saved: ProfileStore"); }
        public string LoadTextSize() { throw new NotImplementedException("Launch profiles and preferences are saved: ProfileStore"); }
        public void SaveTextSize(string size) { throw new NotImplementedException("Launch profiles and preferences are saved: ProfileStore"); }
        public int LoadSettingsTab() { throw new NotImplementedException("Launch profiles and preferences are saved: ProfileStore"); }
        public void SaveSettingsTab(int index) { throw new NotImplementedException("Launch profiles and preferences are saved: ProfileStore"); }
        public void DeleteAllSavedData() { throw new NotImplementedException("Launch profiles and preferences are saved: ProfileStore"); }
    }
}
