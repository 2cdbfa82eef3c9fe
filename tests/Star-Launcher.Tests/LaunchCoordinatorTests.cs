/*
 * Tests LaunchCoordinator, PreflightService and KeybindLocationService. The profile's programs and
 * both browsers point at executables that StandIns creates in the working folder, and their
 * recorded argument lists show what was started. ExecuteLaunch runs named steps such as preflight,
 * applications, references and websites, reporting each through LaunchStepUpdate. Its result's
 * CompletedStepIds can be passed back to resume. Other tests open single links, list every
 * preflight problem and classify keybind chart locations.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using StarLauncher.Models;
using StarLauncher.Services;
using Xunit;

namespace StarLauncher.Tests
{
    public class LaunchCoordinatorTests
    {
        private readonly string _work;
        private readonly StandIns _standIns;

        public LaunchCoordinatorTests()
        {
            _work = TestEnvironment.Reset();
            _standIns = new StandIns(_work);
        }

        /// <summary>
        /// Enables the trackir and tobii programs and turns off the optional site links named here.
        /// Adds one enabled reference entry, one enabled website entry and one disabled website
        /// entry.
        /// </summary>
        private LaunchProfile ProgramsAndLinksProfile()
        {
            var profile = new LaunchProfile
            {
                StartTrackIr = true, StartTobii = true, CloseAfterLaunch = false,
                OpenSpectrum = false, OpenMissionDatabase = false, OpenShipsPerformance = false, OpenUexCorp = false,
                OpenScMarketplace = false, OpenSubliminalKeybinds = false,
                ReferenceBrowserPath = _standIns.Program("chrome"), WebsiteBrowserPath = _standIns.Program("firefox")
            };
            profile.Paths["trackir"] = _standIns.Program("trackir");
            profile.Paths["tobii"] = _standIns.Program("tobii");
            profile.CustomEntries.Add(new CustomLaunchEntry { Enabled = true, Name = "Guide", Url = "https://example.org/guide", Group = "Reference" });
            profile.CustomEntries.Add(new CustomLaunchEntry { Enabled = true, Name = "Forum", Url = "https://example.org/forum", Group = "Website" });
            profile.CustomEntries.Add(new CustomLaunchEntry { Enabled = false, Name = "Off", Url = "https://example.org/off", Group = "Website" });
            return profile;
        }

        [Fact]
        public void LaunchRunsEachSelectedStepAndOpensOneBrowserWindowPerStep()
        {
            var updates = new List<LaunchStepUpdate>();
            // The second argument receives log messages; the last one lists step ids already done,
            // and null means nothing to skip.
            var result = new LaunchCoordinator().ExecuteLaunch(ProgramsAndLinksProfile(), null, updates.Add, CancellationToken.None, null);

            Assert.Equal(LaunchOutcome.Completed, result.Outcome);
            // Each step that does work reports exactly Running then Completed; unselected steps
            // report only Skipped.
            foreach (var step in new[] { "preflight", "applications", "references", "websites" })
                Assert.Equal("Running Completed", string.Join(" ", updates.Where(u => u.StepId == step).Select(u => u.State)));
            foreach (var step in new[] { "preparation", "keybind", "rsi" })
                Assert.Equal("Skipped", string.Join(" ", updates.Where(u => u.StepId == step).Select(u => u.State)));
            Assert.Equal(100, updates.Last().ProgressPercent);

            // Runs yields one argument list per recorded start of the named program.
            Assert.Single(_standIns.Runs("trackir", 1));
            Assert.Single(_standIns.Runs("tobii", 1));
            var references = _standIns.Runs("chrome", 1);
            Assert.Single(references);
            // All references go to one browser start: --new-window, then the built-in reference
            // links, then the enabled custom reference.
            Assert.Equal(new[] { "--new-window", BuiltInLinks.Get("toolsSheet"), BuiltInLinks.Get("missionsSheet"), "https://example.org/guide" }, references[0]);
            var websites = _standIns.Runs("firefox", 1);
            Assert.Single(websites);
            // The website browser uses -new-window before the first address and -new-tab before
            // each later one. The disabled Off entry is absent.
            Assert.Equal(new[] { "-new-window", BuiltInLinks.Get("rsiWebsite"), "-new-tab", BuiltInLinks.Get("erkul"), "-new-tab", BuiltInLinks.Get("hangarLink"), "-new-tab", "https://example.org/forum" }, websites[0]);
        }

        [Fact]
        public void AProgramWithoutAPathStopsAtPreflight()
        {
            var profile = ProgramsAndLinksProfile();
            profile.Paths.Remove("tobii");

            var result = new LaunchCoordinator().ExecuteLaunch(profile, null, null, CancellationToken.None, null);

            Assert.Equal(LaunchOutcome.NeedsAttention, result.Outcome);
            Assert.Equal("preflight", result.FailedStepId);
            Assert.Equal("Tobii path is not set.", result.Message);
            Assert.Empty(result.CompletedStepIds);
            // Preflight checks every program before any starts, so trackir, whose path is set,
            // never ran.
            Assert.Empty(_standIns.Runs("trackir", 0));
        }

        [Fact]
        public void AStoppedLaunchResumesWithoutRepeatingCompletedSteps()
        {
            var profile = ProgramsAndLinksProfile();
            var coordinator = new LaunchCoordinator();
            var stop = new CancellationTokenSource();
            // Cancels as soon as applications reports Completed, so the stop takes effect at the
            // next step.
            var stopped = coordinator.ExecuteLaunch(profile, null, update =>
            {
                if (update.StepId == "applications" && update.State == LaunchStepState.Completed) stop.Cancel();
            }, stop.Token, null);

            Assert.Equal(LaunchOutcome.Canceled, stopped.Outcome);
            // FailedStepId names the step where the stop was seen.
            Assert.Equal("references", stopped.FailedStepId);
            Assert.Equal(new[] { "applications", "preflight" }, stopped.CompletedStepIds.OrderBy(id => id));

            var updates = new List<LaunchStepUpdate>();
            // Passing the completed ids back skips those steps with a message instead of running
            // them again.
            var resumed = coordinator.ExecuteLaunch(profile, null, updates.Add, CancellationToken.None, stopped.CompletedStepIds);

            Assert.Equal(LaunchOutcome.Completed, resumed.Outcome);
            Assert.Equal("Already completed; not repeated.", updates.Single(u => u.StepId == "applications").Message);
            Assert.Single(_standIns.Runs("chrome", 1));
            Assert.Single(_standIns.Runs("firefox", 1));
            // Across both calls trackir started once, and the browsers started only on the resumed
            // run.
            Assert.Single(_standIns.Runs("trackir", 1));
        }

        [Fact]
        public void AStepThatFinishesAfterAStopCountsAsCompleted()
        {
            var profile = ProgramsAndLinksProfile();
            var coordinator = new LaunchCoordinator();
            var stop = new CancellationTokenSource();
            // Cancels from the log callback when Started Tobii. is logged inside the applications
            // step; that step still runs to its end.
            var stopped = coordinator.ExecuteLaunch(profile, message => { if (message == "Started Tobii.") stop.Cancel(); }, null, stop.Token, null);

            Assert.Equal(LaunchOutcome.Canceled, stopped.Outcome);
            // A step that finishes after the stop is still recorded as completed, so resuming does
            // not start its programs again.
            Assert.Contains("applications", stopped.CompletedStepIds);

            var updates = new List<LaunchStepUpdate>();
            coordinator.ExecuteLaunch(profile, null, updates.Add, CancellationToken.None, stopped.CompletedStepIds);
            Assert.Equal("Already completed; not repeated.", updates.Single(u => u.StepId == "applications").Message);
        }

        [Fact]
        public void SingleItemsOpenAsTheMainWindowAsksForThem()
        {
            var profile = ProgramsAndLinksProfile();
            var coordinator = new LaunchCoordinator();

            // Single opens: a built-in reference link, a built-in website link, a custom website
            // entry, and a custom App entry run as a program.
            coordinator.OpenLink(profile, "reference", "missionsSheet");
            coordinator.OpenLink(profile, "website", "spectrum");
            coordinator.OpenCustom(profile, profile.CustomEntries[1]);
            coordinator.OpenCustom(profile, new CustomLaunchEntry { Enabled = true, Name = "Tool", Url = _standIns.Program("tool"), Group = "App" });

            Assert.Equal(new[] { "--new-window", BuiltInLinks.Get("missionsSheet") }, _standIns.Runs("chrome", 1).Single());
            // Each website open is its own -new-window start; the runs are sorted because only the
            // set of runs is compared.
            var websites = _standIns.Runs("firefox", 2).Select(run => string.Join(" ", run)).OrderBy(run => run).ToList();
            Assert.Equal(new[] { "-new-window https://example.org/forum", "-new-window " + BuiltInLinks.Get("spectrum") }, websites);
            Assert.Single(_standIns.Runs("tool", 1));
            // An unknown link key and an App entry whose file is missing each throw
            // InvalidOperationException with their own message.
            Assert.Equal("The external link is not configured.", Assert.Throws<InvalidOperationException>(() => coordinator.OpenLink(profile, "website", "nothing")).Message);
            Assert.Equal("The application path is not configured.", Assert.Throws<InvalidOperationException>(() => coordinator.OpenCustom(profile, new CustomLaunchEntry { Group = "App", Url = Path.Combine(_work, "gone.exe") })).Message);
        }

        [Fact]
        public void PreflightNamesEveryItemThatCannotStart()
        {
            // Every selected item here has a problem: a missing launcher file, no keybind chart
            // location, an unknown preset, an empty App path, a non-http reference and a missing
            // website browser.
            var profile = new LaunchProfile
            {
                LaunchStarCitizen = true, OpenKeybindChart = true, PrepareControllers = true, ControllerPresetName = "Sticks",
                WebsiteBrowserPath = Path.Combine(_work, "nobrowser.exe")
            };
            profile.Paths["rsiLauncher"] = Path.Combine(_work, "RSI Launcher.exe");
            profile.CustomEntries.Add(new CustomLaunchEntry { Enabled = true, Name = "Tool", Url = string.Empty, Group = "App" });
            profile.CustomEntries.Add(new CustomLaunchEntry { Enabled = true, Name = "Notes", Url = "ftp://example.org/", Group = "Reference" });
            profile.CustomEntries.Add(new CustomLaunchEntry { Enabled = false, Name = "Ignored", Url = "x", Group = "Website" });

            var result = new PreflightService().Check(profile);

            Assert.False(result.IsReady);
            // All issues are collected in one pass, in this fixed order, and the disabled entry is
            // not checked.
            Assert.Equal(new[]
            {
                "RSI Launcher was not found at " + profile.Paths["rsiLauncher"] + ".",
                "Keybind chart: no location is set.",
                "Prepare controllers: controller preset \"Sticks\" was not found.",
                "Custom program \"Tool\" was not found (no path is set).",
                "Custom reference \"Notes\" needs an http or https address.",
                "The browser chosen for websites was not found at " + profile.WebsiteBrowserPath + "."
            }, result.Issues);

            // A preset saved as lowercase sticks still satisfies Sticks, so the name lookup
            // ignores case. An empty website browser path raises no issue.
            new ControllerPresetStore().Save(new[] { new ControllerPreset { Name = "sticks" } });
            profile.PrepareControllers = true;
            profile.LaunchStarCitizen = false;
            profile.OpenKeybindChart = false;
            profile.CustomEntries.Clear();
            profile.WebsiteBrowserPath = string.Empty;
            Assert.True(new PreflightService().Check(profile).IsReady);
        }

        [Fact]
        public void KeybindLocationsAreClassifiedByKind()
        {
            var service = new KeybindLocationService();
            var shortcut = Path.Combine(_work, "keys.url");
            // Only the URL under [InternetShortcut] counts, with either line ending, so the first
            // section's URL must be ignored.
            File.WriteAllText(shortcut, "[{000214A0-0000-0000-C000-000000000046}]\nURL=https://wrong.example/\n[InternetShortcut]\r\nURL=https://example.org/keys\r\n");
            var fileShortcut = Path.Combine(_work, "local.url");
            File.WriteAllText(fileShortcut, "[InternetShortcut]\nURL=file:///C:/keys.png\n");
            var image = Path.Combine(_work, "keys.PNG");
            File.WriteAllText(image, "png");
            var text = Path.Combine(_work, "keys.txt");
            File.WriteAllText(text, "text");

            // Surrounding spaces are trimmed from a web address.
            var web = service.Validate(" https://example.org/chart ");
            Assert.Equal(KeybindLocationKind.WebAddress, web.Kind);
            Assert.Equal("https://example.org/chart", web.TargetUrl);
            var internet = service.Validate(shortcut);
            Assert.Equal(KeybindLocationKind.InternetShortcut, internet.Kind);
            Assert.Equal("https://example.org/keys", internet.TargetUrl);
            // The extension check ignores case, so .PNG is a supported local file.
            Assert.Equal(KeybindLocationKind.LocalFile, service.Validate(image).Kind);
            Assert.True(service.Validate(image).IsValid);
            // A shortcut to a file: address is rejected. A .txt file, a missing file and an ftp
            // address are also invalid.
            Assert.Contains("does not point to an http or https address", service.Validate(fileShortcut).Error);
            Assert.StartsWith("\".txt\" files are not supported", service.Validate(text).Error);
            Assert.Contains("was not found", service.Validate(Path.Combine(_work, "gone.pdf")).Error);
            Assert.False(service.Validate("ftp://example.org/keys").IsValid);

            var profile = new LaunchProfile();
            profile.Paths["keybindChart"] = text;
            // OpenLink for the keybind group validates the chart path and wraps the validator's
            // error in an InvalidDataException.
            var error = Assert.Throws<InvalidDataException>(() => new LaunchCoordinator().OpenLink(profile, "keybind", null));
            Assert.Equal("Keybind reference: " + service.Validate(text).Error + ".", error.Message);
        }
    }
}
