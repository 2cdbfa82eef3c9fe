/*
 * Exercises controller tool handling against the copied vJoyConfig and HidHideCLI stubs. It covers
 * capturing and comparing their state, exporting and importing presets as portable files, and
 * merging saved tool paths. The stubs keep the state their command lines set, so a test configures
 * them with Run before calling the service and runs them again to change that state.
 * ControllerToolPathStore.Apply points a preset at the stubs before capture. The import tests
 * write files by hand to reach the legacy and refusal paths.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using StarLauncher.Models;
using StarLauncher.Services;
using Xunit;

namespace StarLauncher.Tests
{
    public class ControllerToolsTests
    {
        private readonly string _work;
        private readonly string _vJoy;
        private readonly string _hidHide;

        public ControllerToolsTests()
        {
            // Reset gives a fresh working folder, and the stubs are copied into it.
            _work = TestEnvironment.Reset();
            var stubs = TestEnvironment.CopyStubs(_work);
            _vJoy = Path.Combine(stubs, "vJoyConfig");
            _hidHide = Path.Combine(stubs, "HidHideCLI");
        }

        /// <summary>
        /// Runs a stub directly without the shell and waits for it. Any nonzero exit code fails the
        /// test here, so a bad setup command shows up at once rather than as a wrong capture later.
        /// </summary>
        private static void Run(string tool, string arguments)
        {
            using (var process = Process.Start(new ProcessStartInfo(tool, arguments) { UseShellExecute = false }))
            {
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
            }
        }

        [Fact]
        public void CaptureReadsBothToolsAndCompareNamesLaterChanges()
        {
            // Configures devices 1 and 3, leaving device 2 unconfigured, then sets HidHide state
            // with one app, one hidden device and cloaking on.
            Run(_vJoy, "1 -f -a x y z -b 32 -p 1");
            Run(_vJoy, "3 -a x -b 8");
            Run(_hidHide, "--app-reg \"/games/joystick gremlin.exe\" --dev-hide \"HID\\VID_044F&PID_B10A\" --cloak-on");
            var preset = new ControllerPreset { Name = "Sticks" };
            ControllerToolPathStore.Apply(new ControllerToolPaths { VJoyConfigPath = _vJoy, HidHideCliPath = _hidHide }, preset);
            var service = new ControllerService();

            service.Capture(preset);

            // Each configured device is captured as one command line: the vJoyConfig prefix
            // followed by the arguments as given, in device order.
            Assert.Equal(new[] { "vJoyConfig 1 -f -a x y z -b 32 -p 1", "vJoyConfig 3 -a x -b 8" }, preset.VJoyCommands);
            Assert.True(preset.HidHideCloakingEnabled);
            Assert.False(preset.HidHideInverseEnabled);
            Assert.Equal(new[] { "/games/joystick gremlin.exe" }, preset.HidHideApplications);
            Assert.Equal(new[] { "HID\\VID_044F&PID_B10A" }, preset.HidHideDevices);
            Assert.Equal(true, preset.UseVJoy);
            Assert.Equal(true, preset.UseHidHide);
            Assert.NotEqual(default(DateTime), preset.VJoyCapturedAt);
            Assert.NotEqual(default(DateTime), preset.HidHideCapturedAt);
            // Right after capture the live state matches, so Compare reports nothing.
            Assert.Empty(service.Compare(preset));

            Run(_hidHide, "--cloak-off");
            Run(_vJoy, "3 -a x y -b 8");
            // A differing device is named by its captured command, not the new one, and is
            // followed by the cloaking difference.
            Assert.Equal(new[] { "vJoy device differs: vJoyConfig 3 -a x -b 8", "HidHide cloaking state differs." }, service.Compare(preset));

            Run(_vJoy, "enable off");
            // Once vJoy is disabled, one vJoy is disabled line replaces the per-device messages,
            // and CaptureVJoy throws instead of capturing.
            Assert.Equal(new[] { "vJoy is disabled.", "HidHide cloaking state differs." }, service.Compare(preset));
            var refused = Assert.Throws<InvalidOperationException>(() => service.CaptureVJoy(preset));
            Assert.Equal("vJoy is disabled. Open Configure vJoy, enable and configure it, then capture again.", refused.Message);
            // The refused capture leaves the earlier two commands in place.
            Assert.Equal(2, preset.VJoyCommands.Count);
        }

        [Fact]
        public void ExportCarriesPortableValuesAndImportDropsMachinePaths()
        {
            var captured = new DateTime(2025, 5, 6, 7, 8, 9, DateTimeKind.Utc);
            var preset = new ControllerPreset
            {
                Name = "Sticks", VJoyConfigPath = "C:\\vJoy\\vJoyConfig.exe", HidHideCliPath = "C:\\HidHide\\HidHideCLI.exe",
                HidHideClientPath = "C:\\HidHide\\HidHideClient.exe", GremlinPath = "C:\\Gremlin\\joystick_gremlin.exe",
                GremlinProfilePath = "C:\\Users\\pilot\\Joystick Gremlin\\sticks.xml", VJoyCommands = { "vJoyConfig 1 -f" },
                HidHideCloakingEnabled = true, HidHideApplications = { "C:\\Gremlin\\joystick_gremlin.exe" }, HidHideDevices = { "HID\\VID_1" },
                UseVJoy = true, UseHidHide = false, StartGremlin = true, AutoActivateGremlin = true, AskToEnableGremlin = false,
                ShowVJoyDuringPreparation = false, MinimizeGremlinAfterPreparation = true, VJoyCapturedAt = captured, CapturedAt = captured
            };
            // Export writes here; the text must not contain machine-specific paths.
            var file = Path.Combine(_work, "sticks.controller-preset.json");
            var transfer = new ControllerPresetTransferService();

            transfer.Export(preset, file);
            var text = File.ReadAllText(file);
            // Checks two fragments of such paths: the tool file name and the user folder name from
            // GremlinProfilePath.
            Assert.DoesNotContain("vJoyConfig.exe", text);
            Assert.DoesNotContain("pilot", text);
            var result = transfer.Import(file);

            Assert.False(result.ImportedLegacyFormat);
            // Only the Gremlin profile's file name survives, and it is reported on the result
            // rather than kept in the preset.
            Assert.Equal("sticks.xml", result.GremlinProfileFileName);
            var imported = result.Preset;
            Assert.Equal("Sticks", imported.Name);
            Assert.Equal(preset.VJoyCommands, imported.VJoyCommands);
            Assert.Equal(preset.HidHideApplications, imported.HidHideApplications);
            Assert.Equal(preset.HidHideDevices, imported.HidHideDevices);
            Assert.True(imported.HidHideCloakingEnabled);
            Assert.Equal(true, imported.UseVJoy);
            Assert.Equal(false, imported.UseHidHide);
            // UseGremlin was never set on the exported preset, yet it comes back true.
            Assert.Equal(true, imported.UseGremlin);
            Assert.True(imported.StartGremlin && imported.AutoActivateGremlin && imported.MinimizeGremlinAfterPreparation);
            Assert.False(imported.AskToEnableGremlin || imported.ShowVJoyDuringPreparation);
            // Compared in UTC so the Kind the import returns does not matter.
            Assert.Equal(captured, imported.VJoyCapturedAt.ToUniversalTime());
            Assert.Equal(captured, imported.CapturedAt.ToUniversalTime());
            // All five machine-specific paths come back as empty strings, not null.
            foreach (var path in new[] { imported.VJoyConfigPath, imported.HidHideCliPath, imported.HidHideClientPath, imported.GremlinPath, imported.GremlinProfilePath })
                Assert.Equal(string.Empty, path);
        }

        [Fact]
        public void ImportReadsLegacyPresetsAndRefusesOtherFiles()
        {
            var transfer = new ControllerPresetTransferService();
            var serializer = new JavaScriptSerializer();
            var legacy = Path.Combine(_work, "legacy.json");
            // A bare preset object without a format wrapper, the legacy shape.
            File.WriteAllText(legacy, serializer.Serialize(new Dictionary<string, object>
            {
                { "Name", "Old sticks" }, { "VJoyConfigPath", "C:\\vJoy\\vJoyConfig.exe" }, { "VJoyCommands", new[] { "vJoyConfig 2 -a x" } },
                { "GremlinProfilePath", "D:\\profiles\\old.xml" }, { "GremlinPath", "C:\\g.exe" }
            }));

            var result = transfer.Import(legacy);

            // The bare object is accepted and flagged as legacy. Its paths are dropped, the
            // profile's file name is kept, and UseVJoy and UseGremlin are inferred from the
            // commands and the profile.
            Assert.True(result.ImportedLegacyFormat);
            Assert.Equal("old.xml", result.GremlinProfileFileName);
            Assert.Equal("Old sticks", result.Preset.Name);
            Assert.Equal(true, result.Preset.UseVJoy);
            Assert.Equal(true, result.Preset.UseGremlin);
            Assert.Equal(string.Empty, result.Preset.VJoyConfigPath + result.Preset.GremlinPath + result.Preset.GremlinProfilePath);

            // Five files Import must refuse: text that is not JSON, another format name, a higher
            // SchemaVersion, the right header with no Preset, and a saved LaunchProfile that must
            // not pass as a legacy preset.
            var files = new Dictionary<string, string>
            {
                { "text.json", "not json at all" },
                { "other.json", serializer.Serialize(new { Format = "Something else", SchemaVersion = 1, Preset = new { Name = "x" } }) },
                { "newer.json", serializer.Serialize(new { Format = ControllerPresetTransferService.FormatName, SchemaVersion = 2, ExportedByVersion = "9.0.0", Preset = new { Name = "x" } }) },
                { "empty.json", serializer.Serialize(new { Format = ControllerPresetTransferService.FormatName, SchemaVersion = 1 }) },
                { "profile.json", serializer.Serialize(new LaunchProfile()) }
            };
            var messages = new List<string>();
            // messages are indexed in the order the files are added above.
            foreach (var file in files)
            {
                File.WriteAllText(Path.Combine(_work, file.Key), file.Value);
                messages.Add(Assert.ThrowsAny<Exception>(() => transfer.Import(Path.Combine(_work, file.Key))).Message);
            }
            // Only the start is checked for the non-JSON file; the other messages must match
            // exactly.
            Assert.StartsWith("The selected file is not a Star-Launcher controller preset.", messages[0]);
            Assert.Equal("The selected file is not a Star-Launcher controller preset.", messages[1]);
            // For a newer schema, the message names the version taken from ExportedByVersion.
            Assert.Equal("This controller preset was exported by a newer Star-Launcher (9.0.0). Update Star-Launcher to import it.", messages[2]);
            Assert.Equal("The controller preset file contains no preset.", messages[3]);
            Assert.Equal("The selected file is not a Star-Launcher controller preset.", messages[4]);
        }

        [Fact]
        public void LoadAndMigrateFillsOnlyEmptyToolPaths()
        {
            var store = new ControllerToolPathStore();
            // With no saved file and no profile, paths are empty strings, not null.
            Assert.Equal(string.Empty, store.LoadAndMigrate(null, new ControllerPreset[0]).VJoyConfigPath);
            store.Save(new ControllerToolPaths { GremlinPath = "/saved/joystick_gremlin.exe" });
            var profile = new LaunchProfile();
            profile.Paths["VJOY"] = "/profile/vJoyConfig.exe";
            profile.Paths["joystickGremlin"] = "/profile/joystick_gremlin.exe";
            // Blank or whitespace paths on the first preset count as unset, so the second preset
            // supplies both HidHide paths.
            var presets = new[]
            {
                new ControllerPreset { HidHideCliPath = " ", HidHideClientPath = string.Empty },
                new ControllerPreset { VJoyConfigPath = "/preset/vJoyConfig.exe", HidHideCliPath = "/preset/HidHideCLI.exe", HidHideClientPath = "/preset/HidHideClient.exe" }
            };

            var paths = new ControllerToolPathStore().LoadAndMigrate(profile, presets);

            // Precedence per path: a saved value wins, as Gremlin shows. Next comes the profile's
            // Paths, where VJOY beats the second preset's vJoyConfig path. Last comes a preset
            // with a non-blank value.
            Assert.Equal("/profile/vJoyConfig.exe", paths.VJoyConfigPath);
            Assert.Equal("/preset/HidHideCLI.exe", paths.HidHideCliPath);
            Assert.Equal("/preset/HidHideClient.exe", paths.HidHideClientPath);
            Assert.Equal("/saved/joystick_gremlin.exe", paths.GremlinPath);
            // LoadAndMigrate does not save the merged paths: a fresh Load still has no vJoyConfig
            // path.
            Assert.Equal(string.Empty, new ControllerToolPathStore().Load().VJoyConfigPath);
        }
    }
}
