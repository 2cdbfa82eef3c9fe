/*
 * Checks that ControllerPresetStore round-trips presets through controller-presets.json in the
 * current app-data folder. It also checks that files written before the per-service toggles are
 * upgraded, that capture times come back in local time, and that a damaged file is survived. Each
 * Load uses a new store, so results come from the file and not from memory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using StarLauncher.Models;
using StarLauncher.Services;
using Xunit;

namespace StarLauncher.Tests
{
    public class ControllerPresetStoreTests
    {
        public ControllerPresetStoreTests() { TestEnvironment.Reset(); }

        [Fact]
        public void PresetsAreSavedByNameAndLoadedBack()
        {
            var store = new ControllerPresetStore();
            store.Save(new[]
            {
                new ControllerPreset { Name = "Zulu", UseVJoy = true, VJoyCommands = { "vJoyConfig 1 -f -a x y" }, HidHideDevices = { "HID\\VID_044F&PID_B10A" } },
                new ControllerPreset { Name = "alpha", UseHidHide = true, HidHideCloakingEnabled = true }
            });

            var loaded = new ControllerPresetStore().Load();

            // Saved as Zulu then alpha but read back alphabetically ignoring case. Ordinal order
            // would put Zulu first, since uppercase letters sort before lowercase, so index 1 is
            // Zulu below.
            Assert.Equal(new[] { "alpha", "Zulu" }, loaded.Select(p => p.Name));
            Assert.Equal(new[] { "vJoyConfig 1 -f -a x y" }, loaded[1].VJoyCommands);
            Assert.Equal(new[] { "HID\\VID_044F&PID_B10A" }, loaded[1].HidHideDevices);
            Assert.True(loaded[1].UseVJoy);
            Assert.True(loaded[0].HidHideCloakingEnabled);
            // alpha never set UseVJoy, and the unset nullable stays null after the round trip
            // rather than becoming false.
            Assert.False(loaded[0].UseVJoy.HasValue);
        }

        [Fact]
        public void AnOlderFileGetsServiceTogglesInferredFromItsCapture()
        {
            var capturedAt = new DateTime(2024, 3, 1, 12, 0, 0, DateTimeKind.Utc);
            // Dictionaries shaped like the older file: one shared CapturedAt and no UseVJoy,
            // UseHidHide or UseGremlin keys.
            var older = new List<Dictionary<string, object>>
            {
                new Dictionary<string, object> { { "Name", " Old " }, { "VJoyCommands", new[] { "vJoyConfig 1 -f" } }, { "CapturedAt", capturedAt }, { "GremlinProfilePath", "C:\\p.xml" } },
                new Dictionary<string, object> { { "Name", string.Empty }, { "HidHideApplications", new[] { "C:\\app.exe" } }, { "CapturedAt", capturedAt } }
            };
            File.WriteAllText(Path.Combine(AppDataPaths.GetCurrentFolder(), "controller-presets.json"), new JavaScriptSerializer().Serialize(older));

            var loaded = new ControllerPresetStore().Load();

            // This file is read in written order, since Default would otherwise sort first. The
            // name is trimmed, and toggles are inferred from the captured data present: commands
            // give vJoy, a profile path gives Gremlin. The shared CapturedAt moves to the
            // per-service time, and an empty name becomes Default.
            Assert.Equal("Old", loaded[0].Name);
            Assert.Equal(true, loaded[0].UseVJoy);
            Assert.Equal(false, loaded[0].UseHidHide);
            Assert.Equal(true, loaded[0].UseGremlin);
            // ToUniversalTime makes the comparison independent of the Kind the loader returns.
            Assert.Equal(capturedAt, loaded[0].VJoyCapturedAt.ToUniversalTime());
            Assert.True(loaded[0].ShowVJoyDuringPreparation);
            Assert.Equal("Default", loaded[1].Name);
            Assert.Equal(false, loaded[1].UseVJoy);
            Assert.Equal(true, loaded[1].UseHidHide);
            Assert.Equal(capturedAt, loaded[1].HidHideCapturedAt.ToUniversalTime());
        }

        [Fact]
        public void CaptureTimesReadBackAsTheSameLocalTimeOrAsNeverCapturedAfterSaveAndLoad()
        {
            var capturedAt = new DateTime(2024, 3, 1, 18, 13, 0, DateTimeKind.Local);
            new ControllerPresetStore().Save(new[] { new ControllerPreset { Name = "Default" }, new ControllerPreset { Name = "Captured", VJoyCapturedAt = capturedAt } });

            var loaded = new ControllerPresetStore().Load();

            // After the save, Captured sorts first and Default second. Default was never captured,
            // so it has neither service enabled and a default CapturedAt.
            Assert.False(loaded[1].IsVJoyEnabled());
            Assert.False(loaded[1].IsHidHideEnabled());
            Assert.Equal(default(DateTime), loaded[1].CapturedAt);
            Assert.Equal(capturedAt, loaded[0].VJoyCapturedAt);
            // The local time comes back as the same wall-clock time with Kind Local, not shifted
            // to UTC.
            Assert.Equal(DateTimeKind.Local, loaded[0].VJoyCapturedAt.Kind);
        }

        [Fact]
        public void ADamagedFileLoadsAsNoPresetsAndIsKeptWhenPresetsAreSaved()
        {
            var path = Path.Combine(AppDataPaths.GetCurrentFolder(), "controller-presets.json");
            File.WriteAllText(path, "{ not json");
            var store = new ControllerPresetStore();
            var presets = store.Load();
            Assert.Empty(presets);

            // Saving over the damaged file first copies its text unchanged to
            // controller-presets.json.bak, then writes a file that loads normally.
            presets.Add(new ControllerPreset { Name = "New" });
            store.Save(presets);
            Assert.Equal("{ not json", File.ReadAllText(path + ".bak"));
            Assert.Equal("New", new ControllerPresetStore().Load().Single().Name);
        }
    }
}
