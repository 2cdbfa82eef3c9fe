/*
 * Runs a launch profile as seven ordered steps: pre-flight checks, controller and elevated apps,
 * normal apps, the keybind chart, reference sheets, websites, then the RSI Launcher. ExecuteLaunch
 * takes the plan from GetLaunchPlan and passes each step to RunStep. RunStep reports a step as
 * done if its id is already in the shared completed set, skips it if the profile did not select
 * it, and otherwise runs it and records its id. The first canceled or failed step stops the
 * sequence. The returned result then holds the completed ids, which a caller can pass back in to
 * resume. The Launch overloads turn any outcome other than Completed into an exception, and the
 * other public methods open single items on demand through the same path, admin and placement
 * helpers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using StarLauncher.Models;

namespace StarLauncher.Services
{
    /// <summary>Coordinates application and tool startup in a fixed step order.</summary>
    public sealed class LaunchCoordinator
    {
        /// <summary>
        /// These service objects are created with the coordinator and reused by every launch and
        /// on-demand open through this instance.
        /// </summary>
        private readonly BrowserLauncher _browser = new BrowserLauncher();
        private readonly ControllerService _controllers = new ControllerService();
        private readonly RsiLauncherService _rsiLauncher = new RsiLauncherService();
        private readonly OpenTrackService _openTrack = new OpenTrackService();
        private readonly WindowPlacementService _placement = new WindowPlacementService();
        private readonly PreflightService _preflight = new PreflightService();
        private readonly KeybindLocationService _keybindLocations = new KeybindLocationService();

        /// <summary>
        /// Runs with no progress callback and no cancellation, so any stop or failure surfaces as
        /// an exception from the other overload.
        /// </summary>
        public void Launch(LaunchProfile profile, Action<string> report)
        {
            Launch(profile, report, null, System.Threading.CancellationToken.None);
        }

        /// <summary>
        /// Runs every step fresh, since no completed ids are passed. A Canceled outcome becomes
        /// OperationCanceledException, and NeedsAttention or Failed becomes
        /// InvalidOperationException, each carrying the result message.
        /// </summary>
        public void Launch(LaunchProfile profile, Action<string> report, Action<int,string> progress, System.Threading.CancellationToken cancellationToken)
        {
            // Every step update is forwarded, including Skipped and already-completed ones, as the
            // step's fixed plan percent plus its message.
            var result = ExecuteLaunch(profile, report, update =>
            {
                Report(progress, update.ProgressPercent, update.Message);
            }, cancellationToken, null);
            if (result.Outcome == LaunchOutcome.Canceled) throw new System.OperationCanceledException(result.Message);
            if (result.Outcome != LaunchOutcome.Completed) throw new InvalidOperationException(result.Message);
        }

        /// <summary>
        /// Percentages rise in step order and are reported as soon as a step starts or is skipped.
        /// Only the RSI step can be marked retry-safe, and only for a non-null profile that just
        /// opens the launcher without starting the game.
        /// </summary>
        public IList<LaunchStepPlan> GetLaunchPlan(LaunchProfile profile)
        {
            return new List<LaunchStepPlan>
            {
                Plan("preflight", "Pre-flight checks", 8, false),
                Plan("preparation", "Controllers and administrator apps", 30, false),
                Plan("applications", "Supporting applications", 50, false),
                Plan("keybind", "Keybind reference", 62, false),
                Plan("references", "Reference sheets", 74, false),
                Plan("websites", "Websites", 84, false),
                Plan("rsi", "RSI Launcher and Star Citizen", 96, profile != null && !profile.LaunchStarCitizen)
            };
        }

        public LaunchExecutionResult ExecuteLaunch(LaunchProfile profile, Action<string> report, Action<LaunchStepUpdate> stepUpdate, System.Threading.CancellationToken cancellationToken, IEnumerable<string> previouslyCompletedStepIds)
        {
            // A null report becomes a no-op so steps can call it freely, while a null stepUpdate
            // is tolerated later by Update.
            if (profile == null) throw new ArgumentNullException("profile");
            if (report == null) report = delegate { };
            // Ids compare case-insensitively, so "Preflight" from an earlier result still matches
            // "preflight". RunStep adds ids to this set, and each result stores a snapshot of it.
            var completed = new HashSet<string>(previouslyCompletedStepIds ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
            var result = new LaunchExecutionResult();
            // ToDictionary would throw on a duplicate id, so every id in GetLaunchPlan must stay
            // distinct.
            var plan = GetLaunchPlan(profile).ToDictionary(value => value.Id, StringComparer.OrdinalIgnoreCase);

            // Pre-flight is always selected, so it is skipped only when a resumed run already
            // completed it. Its issues are joined into one message and flagged so the outcome is
            // NeedsAttention rather than Failed.
            if (!RunStep(plan["preflight"], true, completed, result, stepUpdate, cancellationToken, () =>
            {
                var preflight = _preflight.Check(profile);
                if (!preflight.IsReady) throw new LaunchNeedsAttentionException(string.Join(" • ", preflight.Issues));
            }, false)) return result;

            // This step runs when controllers are requested or any selected app is marked for
            // administrator start.
            if (!RunStep(plan["preparation"], profile.PrepareControllers || HasElevatedApplications(profile), completed, result, stepUpdate, cancellationToken, () =>
            {
                ControllerPreset preset = null;
                if (profile.PrepareControllers)
                {
                    // The preset is matched by name ignoring case under the current culture, and a
                    // missing preset fails the step.
                    preset = new ControllerPresetStore().Load().FirstOrDefault(p => string.Equals(p.Name, profile.ControllerPresetName, StringComparison.CurrentCultureIgnoreCase));
                    if (preset == null) throw new InvalidOperationException("The selected controller preset was not found.");
                    // Tool paths are loaded and migrated for this single preset and applied to it
                    // before the controllers are prepared.
                    ControllerToolPathStore.Apply(new ControllerToolPathStore().LoadAndMigrate(profile, new[] { preset }), preset);
                }
                // Only apps whose configured file exists are included, and this can include the
                // RSI Launcher if it is marked for administrator start. When controllers are not
                // requested, preset stays null here.
                var additional = SelectedApplications(profile).Where(item => IsAdministrator(profile, item.Key)).Select(item => item.Value).ToList();
                // Custom admin apps must also exist on disk. HasElevatedApplications does not
                // check the file, so the step can run with fewer paths than it counted.
                additional.AddRange(profile.CustomEntries.Where(entry => entry.Enabled && entry.Group == "App" && entry.RunAsAdministrator && File.Exists(entry.Url)).Select(entry => entry.Url));
                _controllers.ApplyCombined(preset, additional, report, cancellationToken);
                if (preset != null) report("Enabled controller tools were prepared in vJoy, HidHide, then Gremlin order.");
            }, false)) return result;

            // Apps marked for administrator start were handled in preparation, and StartSelected
            // skips them here.
            if (!RunStep(plan["applications"], HasNormalApplications(profile), completed, result, stepUpdate, cancellationToken, () =>
            {
                StartSelected(profile, profile.StartTrackIr, "trackir", "TrackIR", report);
                StartSelected(profile, profile.StartTobii, "tobii", "Tobii", report);
                StartSelected(profile, profile.StartOpenTrack, "openTrack", "OpenTrack", report);
                string openTrackPath;
                // Tracking starts only when the OpenTrack path exists, whether or not OpenTrack
                // itself was skipped as an administrator app.
                if (profile.StartOpenTrack && profile.Paths.TryGetValue("openTrack", out openTrackPath) && File.Exists(openTrackPath))
                    _openTrack.StartTracking(openTrackPath, report, cancellationToken);
                StartSelected(profile, profile.OpenGameGlass, "gameGlass", "GameGlass", report);
                StartSelected(profile, profile.StartVoiceAttack, "voiceAttack", "VoiceAttack", report);
                StartSelected(profile, profile.StartWingmanAi, "wingmanAi", "WingmanAI", report);
                StartSelected(profile, profile.OpenBlueprintTracker, "blueprintTracker", "SC Overlay/SC Blueprint Tracker", report);
                // Custom apps are not checked for existence before Process.Start. Cancellation is
                // checked between entries, so a stop lands between two starts.
                foreach (var entry in profile.CustomEntries.Where(entry => entry.Enabled && entry.Group == "App" && !entry.RunAsAdministrator))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    Process.Start(new ProcessStartInfo(entry.Url) { UseShellExecute = true });
                    report("Started " + entry.Name + ".");
                }
            }, false)) return result;

            // OpenKeybindChart returns without error when no chart path is set, so this step can
            // complete without opening anything.
            if (!RunStep(plan["keybind"], profile.OpenKeybindChart, completed, result, stepUpdate, cancellationToken, () => OpenKeybindChart(profile, report), false)) return result;
            if (!RunStep(plan["references"], HasReferences(profile), completed, result, stepUpdate, cancellationToken, () =>
            {
                // Only checked keys with a non-blank built-in link survive. Enabled custom
                // Reference entries are then appended, and all of them open in one window with the
                // saved "references" placement, or none.
                var urls = SelectedUrls(profile, Pair(profile.OpenToolsSheet, "toolsSheet"), Pair(profile.OpenMissionsSheet, "missionsSheet"));
                urls = urls.Concat(profile.CustomEntries.Where(entry => entry.Enabled && entry.Group == "Reference").Select(entry => entry.Url));
                _browser.OpenWindow(urls, profile.ReferenceBrowserPath, Placement(profile, "references"));
            }, false)) return result;
            if (!RunStep(plan["websites"], HasWebsites(profile), completed, result, stepUpdate, cancellationToken, () =>
            {
                // URLs keep this argument order, followed by the custom Website entries.
                var urls = SelectedUrls(profile,
                    Pair(profile.OpenRsiWebsite, "rsiWebsite"), Pair(profile.OpenSpectrum, "spectrum"),
                    Pair(profile.OpenMissionDatabase, "missionDatabase"), Pair(profile.OpenErkul, "erkul"),
                    Pair(profile.OpenShipsPerformance, "shipsPerformance"), Pair(profile.OpenScMarketplace, "scMarketplace"),
                    Pair(profile.OpenUexCorp, "uexCorp"), Pair(profile.OpenSubliminalKeybinds, "subliminalKeybinds"), Pair(profile.OpenHangarLink, "hangarLink"));
                urls = urls.Concat(profile.CustomEntries.Where(entry => entry.Enabled && entry.Group == "Website").Select(entry => entry.Url));
                _browser.OpenWindow(urls, profile.WebsiteBrowserPath, Placement(profile, "websites"));
            }, false)) return result;
            // Passing true makes any failure here NeedsAttention instead of Failed. A missing
            // launcher path throws, and only the game launch receives the cancellation token.
            if (!RunStep(plan["rsi"], profile.OpenRsiLauncher || profile.LaunchStarCitizen, completed, result, stepUpdate, cancellationToken, () =>
            {
                string launcherPath;
                if (!profile.Paths.TryGetValue("rsiLauncher", out launcherPath)) throw new InvalidOperationException("RSI Launcher path is not configured.");
                if (profile.LaunchStarCitizen) _rsiLauncher.UpdateAndLaunch(launcherPath, report, cancellationToken);
                else _rsiLauncher.OpenOrFocus(launcherPath, report);
            }, true)) return result;
            // Reached only when every step returned true, whether completed, skipped or already
            // done.
            result.Outcome = LaunchOutcome.Completed;
            result.Message = "Launch sequence completed.";
            result.CompletedStepIds = completed.ToList();
            // The final update uses the synthetic id "complete" at 100 percent.
            if (stepUpdate != null) stepUpdate(new LaunchStepUpdate { StepId = "complete", Title = "Complete", State = LaunchStepState.Completed, ProgressPercent = 100, Message = result.Message });
            report(result.Message);
            return result;
        }

        /// <summary>
        /// The already-completed check comes before the selection check, so a step finished earlier
        /// reports Completed even if it is now deselected. Returns false after writing the outcome
        /// into result.
        /// </summary>
        private static bool RunStep(LaunchStepPlan plan, bool selected, ISet<string> completed, LaunchExecutionResult result,
            Action<LaunchStepUpdate> update, System.Threading.CancellationToken cancellationToken, Action action, bool externalAttentionOnFailure = false)
        {
            if (completed.Contains(plan.Id))
            {
                Update(update, plan, LaunchStepState.Completed, "Already completed; not repeated.");
                return true;
            }
            if (!selected)
            {
                Update(update, plan, LaunchStepState.Skipped, "Not selected for this profile.");
                return true;
            }
            Update(update, plan, LaunchStepState.Running, "In progress...");
            try
            {
                // Cancellation is checked before the action and again after it.
                cancellationToken.ThrowIfCancellationRequested();
                action();
                // The id is recorded before the second cancellation check. An action that finished
                // while a stop was requested therefore counts as completed and is not repeated on
                // resume, even though the outcome is Canceled.
                completed.Add(plan.Id);
                cancellationToken.ThrowIfCancellationRequested();
                Update(update, plan, LaunchStepState.Completed, "Completed.");
                return true;
            }
            catch (OperationCanceledException)
            {
                Update(update, plan, LaunchStepState.Canceled, "Stopped. Actions already completed were left in place.");
                SetResult(result, LaunchOutcome.Canceled, plan, "Stopped during " + plan.Title + ". Actions already completed were left in place.", false, completed);
                return false;
            }
            catch (Exception ex)
            {
                // Example: a failure in the RSI step, or a failed pre-flight check, becomes
                // NeedsAttention. An IOException in the references step becomes Failed.
                var attention = externalAttentionOnFailure || ex is LaunchNeedsAttentionException;
                var state = attention ? LaunchStepState.NeedsAttention : LaunchStepState.Failed;
                // A blank exception message falls back to the step title, e.g. "Websites failed.".
                var message = string.IsNullOrWhiteSpace(ex.Message) ? plan.Title + " failed." : ex.Message;
                Update(update, plan, state, message);
                // The retry flag comes from the plan, so with the current plan only the RSI step
                // can report a safe retry.
                SetResult(result, attention ? LaunchOutcome.NeedsAttention : LaunchOutcome.Failed, plan, message, plan.CanRetrySafely, completed);
                return false;
            }
        }
        /// <summary>
        /// Marks a failure the user must resolve, currently only failed pre-flight issues.
        /// </summary>
        private sealed class LaunchNeedsAttentionException : Exception
        {
            public LaunchNeedsAttentionException(string message) : base(message) { }
        }
        /// <summary>
        /// The completed ids are copied into a list so the result does not change if the set is
        /// modified later.
        /// </summary>
        private static void SetResult(LaunchExecutionResult result, LaunchOutcome outcome, LaunchStepPlan plan, string message, bool canRetry, IEnumerable<string> completed)
        {
            result.Outcome = outcome; result.Message = message; result.FailedStepId = plan.Id;
            result.CanRetrySafely = canRetry; result.CompletedStepIds = completed.ToList();
        }
        /// <summary>
        /// Every update carries the plan's fixed percent and retry flag, and nothing is sent when
        /// no callback was given.
        /// </summary>
        private static void Update(Action<LaunchStepUpdate> update, LaunchStepPlan plan, LaunchStepState state, string message)
        {
            if (update != null) update(new LaunchStepUpdate { StepId = plan.Id, Title = plan.Title, State = state, ProgressPercent = plan.ProgressPercent, Message = message, CanRetrySafely = plan.CanRetrySafely });
        }
        private static LaunchStepPlan Plan(string id, string title, int progress, bool retry)
        {
            return new LaunchStepPlan { Id = id, Title = title, ProgressPercent = progress, CanRetrySafely = retry };
        }

        /// <summary>
        /// Uses the same app selection as the preparation step. Custom admin entries count here
        /// even if their file is missing.
        /// </summary>
        private static bool HasElevatedApplications(LaunchProfile profile)
        {
            return SelectedApplications(profile).Any(item => IsAdministrator(profile, item.Key)) ||
                profile.CustomEntries.Any(entry => entry.Enabled && entry.Group == "App" && entry.RunAsAdministrator);
        }
        /// <summary>
        /// True from the flags alone, even when a flagged app is admin-marked or has no path and
        /// StartSelected will start nothing.
        /// </summary>
        private static bool HasNormalApplications(LaunchProfile profile)
        {
            return profile.StartTrackIr || profile.StartTobii || profile.StartOpenTrack || profile.OpenBlueprintTracker ||
                profile.OpenGameGlass || profile.StartVoiceAttack || profile.StartWingmanAi ||
                profile.CustomEntries.Any(entry => entry.Enabled && entry.Group == "App" && !entry.RunAsAdministrator);
        }
        /// <summary>
        /// Selected from flags alone, though SelectedUrls may still drop a key whose built-in link
        /// is blank.
        /// </summary>
        private static bool HasReferences(LaunchProfile profile)
        {
            return profile.OpenToolsSheet || profile.OpenMissionsSheet || profile.CustomEntries.Any(entry => entry.Enabled && entry.Group == "Reference");
        }
        private static bool HasWebsites(LaunchProfile profile)
        {
            return profile.OpenRsiWebsite || profile.OpenSpectrum || profile.OpenMissionDatabase || profile.OpenErkul
                || profile.OpenShipsPerformance || profile.OpenUexCorp || profile.OpenScMarketplace
                || profile.OpenSubliminalKeybinds || profile.OpenHangarLink
                || profile.CustomEntries.Any(entry => entry.Enabled && entry.Group == "Website");
        }
        /// <summary>
        /// Does the same preset lookup as the preparation step, but without additional elevated
        /// apps, without cancellation and outside the step sequence.
        /// </summary>
        public void PrepareControllers(LaunchProfile profile, Action<string> report)
        {
            var preset = new ControllerPresetStore().Load().FirstOrDefault(p => string.Equals(p.Name, profile.ControllerPresetName, StringComparison.CurrentCultureIgnoreCase));
            if (preset == null) throw new InvalidOperationException("Choose a valid controller preset first.");
            ControllerToolPathStore.Apply(new ControllerToolPathStore().LoadAndMigrate(profile, new[] { preset }), preset);
            _controllers.Apply(preset, report);
        }

        /// <summary>
        /// The path must be configured and exist. An administrator flag adds the "runas" verb, and
        /// OpenTrack also gets tracking started with no reporting and no cancellation.
        /// </summary>
        public void OpenApplication(LaunchProfile profile, string key)
        {
            string path;
            if (profile.Paths == null || !profile.Paths.TryGetValue(key, out path) || !File.Exists(path))
                throw new InvalidOperationException("The application path is not configured.");
            var info = new ProcessStartInfo(path) { UseShellExecute = true };
            if (IsAdministrator(profile, key)) info.Verb = "runas";
            Process.Start(info);
            if (string.Equals(key, "openTrack", StringComparison.OrdinalIgnoreCase))
                _openTrack.StartTracking(path, delegate { }, System.Threading.CancellationToken.None);
        }

        public void OpenCustom(LaunchProfile profile, CustomLaunchEntry entry)
        {
            // A null entry is ignored.
            if (entry == null) return;
            if (entry.Group == "App")
            {
                if (!File.Exists(entry.Url))
                    throw new InvalidOperationException("The application path is not configured.");
                var info = new ProcessStartInfo(entry.Url) { UseShellExecute = true };
                if (entry.RunAsAdministrator) info.Verb = "runas";
                Process.Start(info);
                return;
            }
            // Any group other than "Reference" uses the website browser, and custom entries open
            // without a saved placement.
            string browserPath = entry.Group == "Reference" ? profile.ReferenceBrowserPath : profile.WebsiteBrowserPath;
            _browser.OpenWindow(new[] { entry.Url }, browserPath, null);
        }

        /// <summary>
        /// The group names are matched exactly and with case, so "keybind" and "reference" here
        /// differ from the "Reference" group used by custom entries.
        /// </summary>
        public void OpenLink(LaunchProfile profile, string group, string key)
        {
            // Reuses the launch step's chart logic, so an unset chart path is silently ignored.
            if (group == "keybind") { OpenKeybindChart(profile, delegate { }); return; }
            string url = BuiltInLinks.Get(key);
            if (string.IsNullOrWhiteSpace(url)) throw new InvalidOperationException("The external link is not configured.");
            string browserPath = group == "reference" ? profile.ReferenceBrowserPath : profile.WebsiteBrowserPath;
            _browser.OpenWindow(new[] { url }, browserPath, null);
        }

        private static void Report(Action<int, string> progress, int value, string message)
        {
            if (progress != null) progress(value, message);
        }

        /// <summary>
        /// Any value other than a web address or Internet Shortcut reports as a local chart. An
        /// invalid location throws InvalidDataException, which RunStep reports as Failed rather
        /// than NeedsAttention.
        /// </summary>
        private void OpenKeybindChart(LaunchProfile profile, Action<string> report)
        {
            string path;
            if (!profile.Paths.TryGetValue("keybindChart", out path) || string.IsNullOrWhiteSpace(path))
                return;
            var keybindLocation = _keybindLocations.Validate(path);
            if (!keybindLocation.IsValid)
                throw new InvalidDataException("Keybind reference: " + keybindLocation.Error + ".");
            if (keybindLocation.Kind == KeybindLocationKind.WebAddress)
            {
                // A null browser path is passed for web addresses, so unlike references and
                // websites this window does not use a profile browser setting.
                _browser.OpenWindow(new[] { keybindLocation.TargetUrl }, null, Placement(profile, "keybind"));
                report("Opened keybind chart in its own browser window.");
                return;
            }
            var placement = Placement(profile, "keybind");
            // Existing windows of the placement's process are captured before starting, so
            // PlaceNewWindow can tell the new window from older ones. Without a saved placement,
            // no snapshot is taken and nothing is moved.
            var beforeHandles = placement == null ? null : _placement.Snapshot(placement.ProcessName);
            Process.Start(_keybindLocations.CreateShellStartInfo(path));
            if (placement != null) _placement.PlaceNewWindow(placement.ProcessName, beforeHandles, placement, 12);
            report(keybindLocation.Kind == KeybindLocationKind.InternetShortcut
                ? "Opened keybind Internet Shortcut through Windows."
                : "Opened local keybind chart.");
        }
        /// <summary>
        /// Returns null when the profile has no placement map or no entry for the key, and callers
        /// pass that null on.
        /// </summary>
        private static CapturedWindowPlacement Placement(LaunchProfile profile, string key)
        {
            CapturedWindowPlacement placement;
            return profile.WindowPlacements != null && profile.WindowPlacements.TryGetValue(key, out placement)
                ? placement : null;
        }

        /// <summary>
        /// Key holds the selection flag and Value holds the built-in link key.
        /// </summary>
        private static KeyValuePair<bool,string> Pair(bool selected, string key) { return new KeyValuePair<bool, string>(selected, key); }

        /// <summary>
        /// A lazy iterator: BuiltInLinks.Get runs only when the browser service enumerates the
        /// URLs. Example: Pair(true, "spectrum") and Pair(false, "erkul") yield at most Spectrum's
        /// link.
        /// </summary>
        private static IEnumerable<string> SelectedUrls(LaunchProfile profile, params KeyValuePair<bool,string>[] selections)
        {
            foreach (var selection in selections)
            {
                if (!selection.Key) continue;
                string url = BuiltInLinks.Get(selection.Value);
                if (!string.IsNullOrWhiteSpace(url)) yield return url;
            }
        }
        /// <summary>
        /// Skips quietly when the app is unselected, admin-marked or has no path entry. A path to a
        /// missing file still reaches Process.Start.
        /// </summary>
        private static void StartSelected(LaunchProfile profile, bool selected, string key, string displayName, Action<string> report)
        {
            if (!selected) return;
            if (IsAdministrator(profile, key)) return;
            string path;
            if (!profile.Paths.TryGetValue(key, out path)) return;
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            report("Started " + displayName + ".");
        }
        /// <summary>
        /// False when the map is absent or lacks the key. Key matching follows the dictionary's own
        /// comparer.
        /// </summary>
        private static bool IsAdministrator(LaunchProfile profile, string key)
        {
            bool enabled;
            return profile.RunAsAdministrator != null && profile.RunAsAdministrator.TryGetValue(key, out enabled) && enabled;
        }
        /// <summary>
        /// Yields key and path pairs only for selected apps whose file exists. The RSI Launcher
        /// counts as selected when either opening it or starting the game is chosen.
        /// </summary>
        private static IEnumerable<KeyValuePair<string,string>> SelectedApplications(LaunchProfile profile)
        {
            foreach (var selection in new[] {
                new KeyValuePair<bool,string>(profile.StartTrackIr, "trackir"),
                new KeyValuePair<bool,string>(profile.StartTobii, "tobii"),
                new KeyValuePair<bool,string>(profile.StartOpenTrack, "openTrack"),
                new KeyValuePair<bool,string>(profile.OpenBlueprintTracker, "blueprintTracker"),
                new KeyValuePair<bool,string>(profile.OpenGameGlass, "gameGlass"),
                new KeyValuePair<bool,string>(profile.StartVoiceAttack, "voiceAttack"),
                new KeyValuePair<bool,string>(profile.StartWingmanAi, "wingmanAi"),
                new KeyValuePair<bool,string>(profile.OpenRsiLauncher || profile.LaunchStarCitizen, "rsiLauncher")})
            {
                string path;
                if (selection.Key && profile.Paths.TryGetValue(selection.Value, out path) && File.Exists(path))
                    yield return new KeyValuePair<string,string>(selection.Value, path);
            }
        }
    }

    /// <summary>
    /// Carries a validated keybind location, and IsValid is derived from Kind alone, so an Invalid
    /// kind is the only failure signal.
    /// </summary>
    public sealed class KeybindLocationResult
    {
        public KeybindLocationKind Kind { get; set; }
        public string TargetUrl { get; set; }
        public string Error { get; set; }
        public bool IsValid { get { return Kind != KeybindLocationKind.Invalid; } }
    }
}
