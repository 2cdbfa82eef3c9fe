/*
 * Exercises ProfileStore and the preferences it keeps, against an app-data folder that
 * TestEnvironment.Reset prepares in each test's constructor. Most checks write through one store
 * and read through a new ProfileStore. This checks what was stored rather than the writing
 * instance. The tests cover profile order and case-insensitive dictionary keys after a reload, and
 * export and import under a fresh Id. They also cover the shape of import error messages,
 * preference defaults and round trips, a full reset that also empties ControllerPresetStore, and
 * the backup kept when a damaged profile file is replaced.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using StarLauncher.Models;
using StarLauncher.Services;
using Xunit;

namespace StarLauncher.Tests
{
    public class ProfileStoreTests
    {
        private readonly string _work;

        public ProfileStoreTests() { _work = TestEnvironment.Reset(); }

        /// <summary>
        /// Fills every nested collection (paths, administrator flags, window placements, custom
        /// entries) with lowercase keys, so later lookups can probe with other casing.
        /// </summary>
        private static LaunchProfile SampleProfile()
        {
            var profile = new LaunchProfile { Name = "Evening", StartOpenTrack = true, ReferenceBrowserPath = "/opt/browser" };
            profile.Paths["opentrack"] = "/games/opentrack.exe";
            profile.RunAsAdministrator["VoiceAttack"] = true;
            profile.WindowPlacements["websites"] = new CapturedWindowPlacement { Left = 10, Top = 20, Width = 800, Height = 600, ProcessName = "firefox" };
            profile.CustomEntries.Add(new CustomLaunchEntry { Enabled = true, Name = "Wiki", Url = "https://example.org/", Group = "Reference" });
            return profile;
        }

        [Fact]
        public void ProfilesAreSavedAndReloadedWithCaseInsensitiveKeys()
        {
            var profile = SampleProfile();
            // The sample is saved second; Load must keep list order, which is why loaded[1] below
            // is the sample.
            new ProfileStore().Save(new List<LaunchProfile> { new LaunchProfile { Name = "First" }, profile });

            var loaded = new ProfileStore().Load();

            Assert.Equal(new[] { "First", "Evening" }, loaded.Select(p => p.Name));
            var evening = loaded[1];
            Assert.Equal(profile.Id, evening.Id);
            string path;
            // Stored under "opentrack" but read as "openTrack", so this passes only if the
            // reloaded dictionary ignores case.
            Assert.True(evening.Paths.TryGetValue("openTrack", out path));
            Assert.Equal("/games/opentrack.exe", path);
            Assert.True(evening.RunAsAdministrator["voiceAttack"]);
            Assert.Equal(800, evening.WindowPlacements["Websites"].Width);
            Assert.Equal("firefox", evening.WindowPlacements["websites"].ProcessName);
            Assert.Equal("Wiki", evening.CustomEntries.Single().Name);
            // SampleProfile never sets Urls, yet after loading it must be an empty collection
            // rather than null.
            Assert.NotNull(evening.Urls);

            evening.Name = "Late evening";
            var added = new LaunchProfile { Name = "Added" };
            var store = new ProfileStore();
            // The renamed profile keeps its Id, so SaveProfile replaces it in place at position
            // two; "Added" has a new Id and is appended. The result is First, Late evening, Added,
            // not four entries.
            store.SaveProfile(evening);
            store.SaveProfile(added);
            Assert.Equal(new[] { "First", "Late evening", "Added" }, new ProfileStore().Load().Select(p => p.Name));
        }

        [Fact]
        public void ExportedProfileImportsEqualUnderANewId()
        {
            var profile = SampleProfile();
            var file = Path.Combine(_work, "evening.json");
            var store = new ProfileStore();
            store.Export(profile, file);

            var imported = store.Import(file);

            // Import must give the profile a new Id instead of reusing the exported one.
            Assert.NotEqual(profile.Id, imported.Id);
            var serializer = new JavaScriptSerializer();
            // Copying the Id back and then comparing serialized JSON checks that every other field
            // survived the export and import.
            imported.Id = profile.Id;
            Assert.Equal(serializer.Serialize(profile), serializer.Serialize(imported));
            Assert.True(imported.Paths.ContainsKey("OPENTRACK"));
        }

        [Fact]
        public void ImportRefusesFilesThatAreNotProfiles()
        {
            var store = new ProfileStore();
            var notJson = Path.Combine(_work, "notes.json");
            File.WriteAllText(notJson, "these are notes");
            var preset = Path.Combine(_work, "preset.json");
            // Well-formed JSON of another type must be refused too, not only text that fails to
            // parse.
            File.WriteAllText(preset, new JavaScriptSerializer().Serialize(new ControllerPreset()));

            // The third file is never created, so a missing file is covered along with the two bad
            // ones.
            foreach (var file in new[] { notJson, preset, Path.Combine(_work, "missing.json") })
            {
                var error = Record.Exception(() => store.Import(file));
                Assert.NotNull(error);
                // Only the message shape is checked, for all three failures: it opens with "The
                // selected" and ends with a period.
                Assert.StartsWith("The selected", error.Message);
                Assert.EndsWith(".", error.Message);
            }
        }

        [Fact]
        public void PreferencesHaveDefaultsAndRoundTrip()
        {
            var store = new ProfileStore();
            // Defaults before anything is saved: no last profile, Dark theme, Standard text size,
            // tray off, tab 0, no window placement, and auto-launch disabled with empty (not null)
            // strings and a 10-second countdown.
            Assert.Null(store.LoadLastProfileName());
            Assert.Equal("Dark", store.LoadTheme());
            Assert.Equal("Standard", store.LoadTextSize());
            Assert.False(store.LoadCloseToTray());
            Assert.Equal(0, store.LoadSettingsTab());
            Assert.Null(store.LoadWindowPlacement());
            var auto = store.LoadAutoLaunch();
            Assert.False(auto.Enabled);
            Assert.Equal(string.Empty, auto.ProfileId);
            Assert.Equal(string.Empty, auto.ControllerPresetName);
            Assert.Equal(10, auto.CountdownSeconds);

            store.SaveLastProfileName("Evening");
            store.SaveTheme("Light");
            store.SaveTextSize("Larger");
            store.SaveCloseToTray(true);
            store.SaveSettingsTab(3);
            // A negative, fractional Left checks that doubles persist exactly, sign and fraction
            // included.
            store.SaveWindowPlacement(new WindowPlacementSettings { Left = -5.5, Top = 4, Width = 760, Height = 900, Maximized = true });
            store.SaveAutoLaunch(new AutoLaunchSettings { Enabled = true, ProfileId = "abc", ControllerPresetName = "Sticks", CountdownSeconds = 15 });

            var reloaded = new ProfileStore();
            Assert.Equal("Evening", reloaded.LoadLastProfileName());
            Assert.Equal("Light", reloaded.LoadTheme());
            Assert.Equal("Larger", reloaded.LoadTextSize());
            Assert.True(reloaded.LoadCloseToTray());
            Assert.Equal(3, reloaded.LoadSettingsTab());
            var placement = reloaded.LoadWindowPlacement();
            Assert.Equal(-5.5, placement.Left);
            Assert.Equal(900, placement.Height);
            Assert.True(placement.Maximized);
            auto = reloaded.LoadAutoLaunch();
            Assert.True(auto.Enabled);
            Assert.Equal("abc", auto.ProfileId);
            Assert.Equal("Sticks", auto.ControllerPresetName);
            Assert.Equal(15, auto.CountdownSeconds);
        }

        [Fact]
        public void ResetLeavesOneDefaultProfileAndDefaultPreferences()
        {
            var store = new ProfileStore();
            store.Save(new List<LaunchProfile> { SampleProfile() });
            store.SaveTheme("Light");
            store.SaveLastProfileName("Evening");
            // Controller presets live in a separate store; DeleteAllSavedData must clear them as
            // well.
            new ControllerPresetStore().Save(new[] { new ControllerPreset() });

            store.DeleteAllSavedData();

            // After the reset, loading yields exactly one profile named "Default", not an empty
            // list.
            var profiles = new ProfileStore().Load();
            Assert.Equal("Default", profiles.Single().Name);
            Assert.Equal("Dark", store.LoadTheme());
            Assert.Null(store.LoadLastProfileName());
            Assert.Empty(new ControllerPresetStore().Load());
        }

        [Fact]
        public void ADamagedProfileFileLoadsAsOneDefaultProfileAndIsKeptWhenAProfileIsSaved()
        {
            // Writes truncated JSON straight into the store's profile file in the current app-data
            // folder.
            var path = Path.Combine(AppDataPaths.GetCurrentFolder(), "launch-profiles.json");
            File.WriteAllText(path, "[{\"Name\":");
            // The unparseable file loads as a single Default profile instead of throwing.
            Assert.Equal("Default", new ProfileStore().Load().Single().Name);

            new ProfileStore().SaveProfile(new LaunchProfile { Name = "Racing" });
            // The next save must first copy the damaged text unchanged to
            // launch-profiles.json.bak, so overwriting the file does not lose it.
            Assert.Equal("[{\"Name\":", File.ReadAllText(path + ".bak"));
        }
    }
}
