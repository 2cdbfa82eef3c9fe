using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using StarLauncher.Models;

namespace StarLauncher.Services
{
    /// <summary>Launch profiles and the application's preferences, saved in the app-data folder.</summary>
    public sealed class ProfileStore
    {
        private readonly string _folder;
        private readonly string _profilesPath;
        private readonly string _preferencesPath;
        private readonly JavaScriptSerializer _serializer = new JavaScriptSerializer();
        /// <summary>Saved files that existed but could not be read when loaded; the next save keeps each as .bak instead of overwriting it.</summary>
        internal static readonly ConcurrentDictionary<string, bool> UnreadableFiles = new ConcurrentDictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

        public ProfileStore()
        {
            _folder = AppDataPaths.GetCurrentFolder();
            // Created here so the temporary-file writes in Write never fail on a missing folder.
            Directory.CreateDirectory(_folder);
            _profilesPath = Path.Combine(_folder, "launch-profiles.json");
            _preferencesPath = Path.Combine(_folder, "preferences.json");
        }

        public IList<LaunchProfile> Load()
        {
            List<LaunchProfile> profiles = null;
            try
            {
                // A missing file just gives the default list. Only a read or parse failure marks
                // the file, so the next save keeps it as .bak.
                if (File.Exists(_profilesPath)) profiles = _serializer.Deserialize<List<LaunchProfile>>(File.ReadAllText(_profilesPath));
            }
            catch { profiles = null; UnreadableFiles[_profilesPath] = true; }
            // Null entries are dropped, and Normalize fills in ids and names and rebuilds the
            // dictionaries.
            profiles = (profiles ?? new List<LaunchProfile>()).Where(profile => profile != null).Select(Normalize).ToList();
            // Never returns an empty list; a "Default" profile stands in when nothing was saved.
            if (profiles.Count == 0) profiles.Add(new LaunchProfile { Name = "Default" });
            return profiles;
        }

        public void Save(IList<LaunchProfile> profiles)
        {
            Write(_profilesPath, _serializer.Serialize((profiles ?? new List<LaunchProfile>()).ToList()));
        }

        public void SaveProfile(LaunchProfile profile)
        {
            if (profile == null) throw new ArgumentNullException("profile");
            // Load runs only when the file exists. Otherwise the first save would also store the
            // placeholder "Default" profile that Load adds to an empty list.
            var profiles = File.Exists(_profilesPath) ? Load() : new List<LaunchProfile>();
            // Matched by Id ignoring case. A match is replaced in place and keeps its position;
            // otherwise the profile is appended.
            var index = profiles.ToList().FindIndex(value => string.Equals(value.Id, profile.Id, StringComparison.OrdinalIgnoreCase));
            if (index >= 0) profiles[index] = profile;
            else profiles.Add(profile);
            Save(profiles);
        }

        public LaunchProfile Import(string path)
        {
            if (!File.Exists(path)) throw new FileNotFoundException("The selected profile file could not be found.", path);
            var json = File.ReadAllText(path);
            Dictionary<string, object> values;
            // The "as" cast yields null for a JSON array or scalar, which the next check rejects.
            try { values = _serializer.DeserializeObject(json) as Dictionary<string, object>; }
            catch (Exception ex) { throw new InvalidDataException("The selected file is not a Star-Launcher launch profile: it could not be read as JSON.", ex); }
            // Minimal shape check: a JSON object with a Paths key and a non-blank Name.
            if (values == null || !values.ContainsKey("Paths") || string.IsNullOrWhiteSpace(Convert.ToString(values.ContainsKey("Name") ? values["Name"] : null)))
                throw new InvalidDataException("The selected file is not a Star-Launcher launch profile.");
            LaunchProfile profile;
            try { profile = _serializer.Deserialize<LaunchProfile>(json); }
            catch (Exception ex) { throw new InvalidDataException("The selected launch profile is damaged: " + ex.Message, ex); }
            profile = Normalize(profile);
            // Always a fresh Id, so importing the same file twice, or re-importing an export,
            // never overwrites an existing profile through SaveProfile.
            profile.Id = Guid.NewGuid().ToString("N");
            return profile;
        }

        public void Export(LaunchProfile profile, string path)
        {
            if (profile == null) throw new ArgumentNullException("profile");
            File.WriteAllText(path, _serializer.Serialize(profile));
        }

        public string LoadLastProfileName() { return LoadPreferences().LastProfileName; }
        public void SaveLastProfileName(string name) { UpdatePreferences(preferences => preferences.LastProfileName = name); }

        public AutoLaunchSettings LoadAutoLaunch() { return LoadPreferences().AutoLaunch ?? new AutoLaunchSettings(); }
        public void SaveAutoLaunch(AutoLaunchSettings settings) { UpdatePreferences(preferences => preferences.AutoLaunch = settings); }

        public WindowPlacementSettings LoadWindowPlacement() { return LoadPreferences().WindowPlacement; }
        public void SaveWindowPlacement(WindowPlacementSettings placement) { UpdatePreferences(preferences => preferences.WindowPlacement = placement); }

        public bool LoadCloseToTray() { return LoadPreferences().CloseToTray; }
        public void SaveCloseToTray(bool enabled) { UpdatePreferences(preferences => preferences.CloseToTray = enabled); }

        /// <summary>
        /// Any stored value other than "Light", including none, falls back to "Dark". TextSize
        /// below likewise falls back to "Standard".
        /// </summary>
        public string LoadTheme() { return LoadPreferences().Theme == "Light" ? "Light" : "Dark"; }
        public void SaveTheme(string theme) { UpdatePreferences(preferences => preferences.Theme = theme); }

        public string LoadTextSize() { return LoadPreferences().TextSize == "Larger" ? "Larger" : "Standard"; }
        public void SaveTextSize(string size) { UpdatePreferences(preferences => preferences.TextSize = size); }

        /// <summary>
        /// A negative stored index clamps to 0.
        /// </summary>
        public int LoadSettingsTab() { return Math.Max(0, LoadPreferences().SettingsTab); }
        public void SaveSettingsTab(int index) { UpdatePreferences(preferences => preferences.SettingsTab = index); }

        /// <summary>Removes every file saved in the app-data folder: profiles, preferences, controller presets and tool paths.</summary>
        public void DeleteAllSavedData()
        {
            // Only top-level files are removed, including any leftover .tmp and .bak files;
            // subfolders stay.
            foreach (var file in Directory.GetFiles(_folder)) File.Delete(file);
        }

        private static LaunchProfile Normalize(LaunchProfile profile)
        {
            // Mutates and returns the same instance.
            if (string.IsNullOrWhiteSpace(profile.Id)) profile.Id = Guid.NewGuid().ToString("N");
            if (string.IsNullOrWhiteSpace(profile.Name)) profile.Name = "Default";
            // Each dictionary is copied with OrdinalIgnoreCase, so lookups such as "trackir" match
            // whatever case the keys were saved in.
            profile.Paths = new Dictionary<string, string>(profile.Paths ?? new Dictionary<string, string>(), StringComparer.OrdinalIgnoreCase);
            profile.RunAsAdministrator = new Dictionary<string, bool>(profile.RunAsAdministrator ?? new Dictionary<string, bool>(), StringComparer.OrdinalIgnoreCase);
            profile.WindowPlacements = new Dictionary<string, CapturedWindowPlacement>(profile.WindowPlacements ?? new Dictionary<string, CapturedWindowPlacement>(), StringComparer.OrdinalIgnoreCase);
            profile.Urls = new Dictionary<string, string>(profile.Urls ?? new Dictionary<string, string>(), StringComparer.OrdinalIgnoreCase);
            profile.CustomEntries = (profile.CustomEntries ?? new List<CustomLaunchEntry>()).Where(entry => entry != null).ToList();
            return profile;
        }

        private Preferences LoadPreferences()
        {
            try
            {
                if (File.Exists(_preferencesPath))
                    return _serializer.Deserialize<Preferences>(File.ReadAllText(_preferencesPath)) ?? new Preferences();
            }
            catch { UnreadableFiles[_preferencesPath] = true; }
            return new Preferences();
        }

        private void UpdatePreferences(Action<Preferences> change)
        {
            // Read-modify-write on every setter, so preferences stored by other setters are kept.
            var preferences = LoadPreferences();
            change(preferences);
            Write(_preferencesPath, _serializer.Serialize(preferences));
        }

        /// <summary>Writes through a temporary file and File.Replace; a file that could not be read when loaded is kept as .bak.</summary>
        internal static void Write(string path, string json)
        {
            var temp = path + ".tmp";
            // The full content reaches disk before the target is touched. A .tmp left by an
            // earlier failure is simply overwritten.
            File.WriteAllText(temp, json);
            // File.Replace needs an existing destination, hence File.Move for a first write. The
            // backup name is given only for a file marked unreadable; otherwise the old content is
            // discarded.
            if (File.Exists(path)) File.Replace(temp, path, UnreadableFiles.ContainsKey(path) ? path + ".bak" : null);
            else File.Move(temp, path);
            // Cleared only after a successful write, so just the first save after a failed load
            // makes a .bak. If the write throws, the mark stays.
            UnreadableFiles.TryRemove(path, out _);
        }

        private sealed class Preferences
        {
            public string LastProfileName { get; set; }
            public string Theme { get; set; }
            public string TextSize { get; set; }
            public bool CloseToTray { get; set; }
            public int SettingsTab { get; set; }
            public AutoLaunchSettings AutoLaunch { get; set; }
            public WindowPlacementSettings WindowPlacement { get; set; }
        }
    }
}
