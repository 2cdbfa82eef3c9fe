/*
 * Detects, captures, checks and applies a controller setup built from three external tools:
 * vJoyConfig.exe for virtual devices, HidHideCLI.exe for device hiding and joystick_gremlin.exe
 * for remapping. Capture runs each tool's query commands and writes the results into a
 * ControllerPreset. Compare runs the same queries again and returns the differences as readable
 * issue strings. ApplyCombined validates the preset and compares it with the live state, then
 * writes one temporary .cmd script with only the needed changes and any elevated launches, and
 * runs it behind a single UAC prompt. It then verifies the result, restarts Gremlin and presses
 * its Toggle Gremlin button through UI Automation, with most waits polling against deadlines and a
 * cancellation token.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Automation;
using StarLauncher.Models;

namespace StarLauncher.Services
{
    /// <summary>
    /// Keeps no fields of its own; the ControllerPreset passed in is the only state carried between
    /// calls. Capture methods write into it, and Compare and ApplyCombined read from it and may add
    /// to it.
    /// </summary>
    public sealed class ControllerService
    {
        /// <summary>
        /// Checks the same x64 subfolder under both Program Files roots and returns the first path
        /// that exists. It returns an empty string when neither exists, and callers test the result
        /// with File.Exists rather than for null.
        /// </summary>
        public string DetectVJoy()
        {
            return FirstExisting(
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "vJoy", "x64", "vJoyConfig.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "vJoy", "x64", "vJoyConfig.exe"));
        }

        /// <summary>
        /// Returns the CLI path at one fixed install location, or an empty string when it is
        /// absent. Capture and apply use it to fill a blank preset path.
        /// </summary>
        public string DetectHidHide()
        {
            return FirstExisting(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Nefarius Software Solutions", "HidHide", "x64", "HidHideCLI.exe"));
        }

        /// <summary>
        /// Finds the windowed configuration client. QueryHidHide closes this client before querying
        /// and may reopen it afterwards.
        /// </summary>
        public string DetectHidHideClient()
        {
            return FirstExisting(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Nefarius Software Solutions", "HidHide", "x64", "HidHideClient.exe"));
        }

        /// <summary>
        /// Returns the most recently written installation, because FindGremlinInstallations sorts
        /// newest first; returns an empty string when nothing is found.
        /// </summary>
        public string DetectGremlin()
        {
            return FindGremlinInstallations().FirstOrDefault() ?? string.Empty;
        }

        public IList<string> FindGremlinInstallations()
        {
            // Collects candidates from three fixed install locations and then from bounded
            // recursive searches. The same file can be added twice, which the Distinct below
            // removes.
            var candidates = new List<string>();
            AddIfFile(candidates, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "H2ik", "Joystick Gremlin", "joystick_gremlin.exe"));
            AddIfFile(candidates, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Joystick Gremlin", "joystick_gremlin.exe"));
            AddIfFile(candidates, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Joystick Gremlin", "joystick_gremlin.exe"));

            string user = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            // SearchForGremlin lowers the depth by one per level and stops below zero. A depth of
            // 4 therefore scans the folder plus four nested levels, and Downloads gets one level
            // fewer.
            SearchForGremlin(candidates, Path.Combine(user, "Joystick Gremlin"), 4);
            SearchForGremlin(candidates, Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), 4);
            SearchForGremlin(candidates, Path.Combine(user, "Downloads"), 3);

            // Duplicates are removed case-insensitively before sorting by last write time, newest
            // first. A file whose timestamp cannot be read sorts last as DateTime.MinValue instead
            // of ending the listing.
            return candidates
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderByDescending(path => { try { return File.GetLastWriteTimeUtc(path); } catch { return DateTime.MinValue; } })
                .ToList();
        }

        public void Capture(ControllerPreset preset)
        {
            // vJoy is captured before HidHide, so if vJoy capture throws, HidHide is not captured.
            // A vJoy path that was auto-detected before the failure stays written to the preset.
            CaptureVJoy(preset);
            CaptureHidHide(preset);
            // Replaces the per-tool time that each capture copied into CapturedAt with one time
            // taken after both have succeeded.
            preset.CapturedAt = DateTime.Now;
        }

        public void CaptureVJoy(ControllerPreset preset)
        {
            // The path is detected only when blank; a stale non-empty path is kept and then fails
            // the existence check on the next line.
            if (string.IsNullOrWhiteSpace(preset.VJoyConfigPath)) preset.VJoyConfigPath = DetectVJoy();
            if (!File.Exists(preset.VJoyConfigPath)) throw new InvalidOperationException("vJoyConfig.exe was not found.");
            // Queries devices 1 through 16. Run joins stdout and stderr, so the text checks below
            // see both streams.
            string output = Run(preset.VJoyConfigPath, "-t -c 1 2 3 4 5 6 7 8 9 10 11 12 13 14 15 16");
            // This is a case-insensitive substring test, so the word 'disabled' anywhere in either
            // stream stops the capture.
            if (output.IndexOf("disabled", StringComparison.OrdinalIgnoreCase) >= 0) throw new InvalidOperationException("vJoy is disabled. Open Configure vJoy, enable and configure it, then capture again.");
            // Keeps only trimmed lines that begin with 'vJoyConfig '. ApplyCombinedCore later
            // strips that word and replays the rest as arguments, and CompareVJoy searches fresh
            // output for each stored line word for word.
            preset.VJoyCommands = output.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(line => line.Trim()).Where(line => line.StartsWith("vJoyConfig ", StringComparison.OrdinalIgnoreCase)).ToList();
            // A capture that finds no devices throws instead of storing an empty list, so a
            // successful capture never leaves VJoyCommands empty.
            if (preset.VJoyCommands.Count == 0) throw new InvalidOperationException("No configured vJoy devices were detected.");
            // The tool is switched on in the preset and the timestamps are set only after every
            // check above has passed.
            preset.UseVJoy = true;
            preset.VJoyCapturedAt = DateTime.Now;
            preset.CapturedAt = preset.VJoyCapturedAt;
        }

        public void CaptureHidHide(ControllerPreset preset)
        {
            // Both paths are auto-detected when blank, but only the CLI is required. Without a
            // client path, the client simply cannot be reopened after the query.
            if (string.IsNullOrWhiteSpace(preset.HidHideCliPath)) preset.HidHideCliPath = DetectHidHide();
            if (string.IsNullOrWhiteSpace(preset.HidHideClientPath)) preset.HidHideClientPath = DetectHidHideClient();
            if (!File.Exists(preset.HidHideCliPath)) throw new InvalidOperationException("HidHideCLI.exe was not found.");
            // ShowHidHideDuringPreparation is passed as showClientAfterQuery. This 3-argument
            // overload also restores a client window that the query had to close.
            var snapshot = QueryHidHide(preset.HidHideCliPath, preset.HidHideClientPath, preset.ShowHidHideDuringPreparation);
            preset.HidHideCloakingEnabled = snapshot.CloakingEnabled;
            preset.HidHideInverseEnabled = snapshot.InverseEnabled;
            // The lists are replaced wholesale rather than merged, so entries that were removed in
            // HidHide also disappear from the preset.
            preset.HidHideApplications = snapshot.Applications;
            preset.HidHideDevices = snapshot.Devices;
            preset.UseHidHide = true;
            // ApplyCombinedCore treats a non-default HidHideCapturedAt as proof that HidHide was
            // captured.
            preset.HidHideCapturedAt = DateTime.Now;
            preset.CapturedAt = preset.HidHideCapturedAt;
        }

        public IList<string> Compare(ControllerPreset preset)
        {
            // CompareVJoy returns a new list that the HidHide and local checks append to. When
            // vJoy is off, an empty list starts the collection.
            var issues = preset.IsVJoyEnabled() ? CompareVJoy(preset) : new List<string>();
            if (preset.IsHidHideEnabled())
            {
                // A missing CLI is recorded as an issue instead of letting QueryHidHide throw.
                // Querying an existing CLI may close and reopen the client window and may raise a
                // UAC prompt.
                if (!File.Exists(preset.HidHideCliPath)) issues.Add("HidHideCLI.exe is missing.");
                else issues.AddRange(CompareHidHide(preset, QueryHidHide(preset.HidHideCliPath, preset.HidHideClientPath, preset.ShowHidHideDuringPreparation)));
            }
            // The Gremlin and visible-client checks run whatever the tool comparisons found.
            AddLocalControllerIssues(preset, issues);
            return issues;
        }

        private static List<string> CompareVJoy(ControllerPreset preset)
        {
            return CompareVJoy(preset, CancellationToken.None);
        }

        /// <summary>
        /// Looks up each captured command as a substring of the current output. A captured device
        /// that changed is reported, but devices added later are not. Every issue here starts with
        /// 'vJoy', and ApplyCombinedCore relies on that prefix.
        /// </summary>
        private static List<string> CompareVJoy(ControllerPreset preset, CancellationToken cancellationToken)
        {
            var issues = new List<string>();
            if (!File.Exists(preset.VJoyConfigPath)) issues.Add("vJoyConfig.exe is missing.");
            else
            {
                // The same 16-device query as capture, so the output can be compared line for
                // line; the token lets a cancel kill vJoyConfig mid-query.
                string current = Run(preset.VJoyConfigPath, "-t -c 1 2 3 4 5 6 7 8 9 10 11 12 13 14 15 16", cancellationToken);
                // When the output mentions 'disabled', the per-device checks are skipped and this
                // one issue stands in for all of them.
                if (current.IndexOf("disabled", StringComparison.OrdinalIgnoreCase) >= 0) issues.Add("vJoy is disabled.");
                else foreach (string command in preset.VJoyCommands) if (current.IndexOf(command, StringComparison.OrdinalIgnoreCase) < 0)
                            issues.Add("vJoy device differs: " + command);
            }
            return issues;
        }

        /// <summary>
        /// Compares in one direction only: preset entries missing from the snapshot are issues, and
        /// extra live entries are not. Inverse mode is an issue whenever it is on, matching the
        /// apply script, which always sends --inv-off. Every message begins with 'HidHide', which
        /// ApplyCombinedCore uses to decide whether HidHide needs changes.
        /// </summary>
        private static List<string> CompareHidHide(ControllerPreset preset, HidHideSnapshot snapshot)
        {
            var issues = new List<string>();
            if (snapshot.CloakingEnabled != preset.HidHideCloakingEnabled) issues.Add("HidHide cloaking state differs.");
            if (snapshot.InverseEnabled) issues.Add("HidHide inverse application mode is enabled.");
            // Contains resolves both sides to full paths, so quoted or differently written forms
            // of the same path still match.
            foreach (string app in preset.HidHideApplications.Where(a => !Contains(snapshot.Applications, a))) issues.Add("HidHide allowed application is missing: " + app);
            foreach (string device in preset.HidHideDevices.Where(d => !Contains(snapshot.Devices, d))) issues.Add("HidHide hidden device is missing: " + device);
            return issues;
        }

        /// <summary>
        /// The messages here start with 'Joystick' or 'Visible', so they never match the vJoy or
        /// HidHide prefix tests in ApplyCombinedCore. They are reported but never cause
        /// reconfiguration.
        /// </summary>
        private static void AddLocalControllerIssues(ControllerPreset preset, IList<string> issues)
        {
            if (preset.IsGremlinEnabled())
            {
                if (!File.Exists(preset.GremlinPath)) issues.Add("Joystick Gremlin is missing.");
                if (!File.Exists(preset.GremlinProfilePath)) issues.Add("Joystick Gremlin profile is missing.");
            }
            // Checked only when the client is to be shown and a path is set; a blank client path
            // is not counted as an issue here.
            if (preset.IsHidHideEnabled() && preset.ShowHidHideDuringPreparation && !string.IsNullOrWhiteSpace(preset.HidHideClientPath) && !File.Exists(preset.HidHideClientPath))
                issues.Add("Visible HidHide client is missing.");
        }

        public void Apply(ControllerPreset preset, Action<string> report)
        {
            // Runs the combined flow with no elevated applications to launch and no way to cancel.
            ApplyCombined(preset, Enumerable.Empty<string>(), report, CancellationToken.None);
        }

        public void ApplyCombined(ControllerPreset preset, IEnumerable<string> elevatedApplications, Action<string> report)
        {
            // Same as the four-argument form but not cancellable.
            ApplyCombined(preset, elevatedApplications, report, CancellationToken.None);
        }

        public void ApplyCombined(ControllerPreset preset, IEnumerable<string> elevatedApplications, Action<string> report, CancellationToken cancellationToken)
        {
            // Decides before any work whether the client window should exist afterwards. That is
            // the case when the preset asks to show it, or when a client is already running,
            // because the HidHide queries inside apply close it.
            bool restoreHidHideClient = preset != null && preset.IsHidHideEnabled() && (preset.ShowHidHideDuringPreparation || Process.GetProcessesByName("HidHideClient").Length > 0);
            try
            {
                ApplyCombinedCore(preset, elevatedApplications, report, cancellationToken);
            }
            finally
            {
                // Reopens the client even when apply threw or was canceled, unless a client is
                // already running again. Reopen errors are swallowed so they cannot replace the
                // original exception.
                if (restoreHidHideClient && preset != null && File.Exists(preset.HidHideClientPath) && Process.GetProcessesByName("HidHideClient").Length == 0)
                {
                    try { OpenOrFocus(preset.HidHideClientPath, "HidHideClient"); } catch { }
                }
            }
        }

        private void ApplyCombinedCore(ControllerPreset preset, IEnumerable<string> elevatedApplications, Action<string> report, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Elevated launch targets are limited to existing files and de-duplicated
            // case-insensitively. Missing files are dropped without a message, and a null sequence
            // counts as empty.
            var targets = (elevatedApplications ?? Enumerable.Empty<string>()).Where(File.Exists).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // preset may be null. In that case all three tools count as disabled and only the
            // elevated launches are run.
            bool vJoyEnabled = preset != null && preset.IsVJoyEnabled();
            bool hidHideEnabled = preset != null && preset.IsHidHideEnabled();
            bool gremlinEnabled = preset != null && preset.IsGremlinEnabled();
            // An enabled tool must have been captured and its executables must still exist.
            // Otherwise the method throws before it changes anything.
            if (vJoyEnabled && (!File.Exists(preset.VJoyConfigPath) || preset.VJoyCommands == null || preset.VJoyCommands.Count == 0))
                throw new InvalidOperationException("vJoy is enabled for this preset, but its configuration has not been captured.");
            if (hidHideEnabled && (!File.Exists(preset.HidHideCliPath) || preset.HidHideCapturedAt == default(DateTime)))
                throw new InvalidOperationException("HidHide is enabled for this preset, but its configuration has not been captured.");
            if (gremlinEnabled && (!File.Exists(preset.GremlinPath) || !File.Exists(preset.GremlinProfilePath)))
                throw new InvalidOperationException("Joystick Gremlin is enabled for this preset, but its executable or XML profile is missing.");

            // Only the client path is filled in here; a blank CLI path has already failed the
            // File.Exists precondition above.
            if (hidHideEnabled && string.IsNullOrWhiteSpace(preset.HidHideClientPath))
                preset.HidHideClientPath = DetectHidHideClient();
            List<string> existingApps = new List<string>();
            List<string> existingDevices = new List<string>();
            HidHideSnapshot beforeSnapshot = null;
            if (hidHideEnabled && File.Exists(preset.HidHideCliPath))
            {
                // Queries without showing or restoring the client, so a client closed here stays
                // closed until the finally block in ApplyCombined.
                beforeSnapshot = QueryHidHide(preset.HidHideCliPath, preset.HidHideClientPath, false, false, cancellationToken);
                existingApps = beforeSnapshot.Applications;
                existingDevices = beforeSnapshot.Devices;
                // Adds Gremlin's executable to the caller's preset list of allowed applications.
                // If HidHide does not yet allow it, CompareHidHide reports it missing, and HidHide
                // is then marked as needing changes.
                if (gremlinEnabled && File.Exists(preset.GremlinPath) && !Contains(preset.HidHideApplications, preset.GremlinPath))
                    preset.HidHideApplications.Add(preset.GremlinPath);
            }

            // Runs the vJoy query again for a fresh issue list. The HidHide part reuses
            // beforeSnapshot instead of querying a second time.
            var initialIssues = vJoyEnabled ? CompareVJoy(preset, cancellationToken) : new List<string>();
            if (preset != null)
            {
                if (hidHideEnabled)
                {
                    if (beforeSnapshot == null) initialIssues.Add("HidHideCLI.exe is missing.");
                    else initialIssues.AddRange(CompareHidHide(preset, beforeSnapshot));
                }
                AddLocalControllerIssues(preset, initialIssues);
            }
            // A tool counts as already correct when no issue starts with its name, and a disabled
            // tool always counts as correct so it adds no script steps. Example: the issues ['vJoy
            // device differs: X'] make vJoyAlreadyCorrect false and leave hidHideAlreadyCorrect
            // true.
            bool vJoyAlreadyCorrect = !vJoyEnabled || !initialIssues.Any(issue => issue.StartsWith("vJoy", StringComparison.OrdinalIgnoreCase));
            bool hidHideAlreadyCorrect = !hidHideEnabled || !initialIssues.Any(issue => issue.StartsWith("HidHide", StringComparison.OrdinalIgnoreCase));

            if (preset != null)
            {
                // Reports the plan for each enabled tool before any elevation, so the caller sees
                // why a UAC prompt may follow.
                if (vJoyEnabled) report(vJoyAlreadyCorrect ? "vJoy is already configured correctly; skipping device reconfiguration." : "vJoy requires configuration and will be updated.");
                if (hidHideEnabled) report(hidHideAlreadyCorrect ? "HidHide is already configured correctly; skipping configuration changes." : "HidHide requires configuration and will be updated.");
                if (!vJoyEnabled && !hidHideEnabled && !gremlinEnabled) report("No controller tools are enabled in this preset.");
            }

            cancellationToken.ThrowIfCancellationRequested();
            // The file name carries a new GUID, so parallel runs do not share a script.
            string scriptPath = Path.Combine(Path.GetTempPath(), "Star-Launcher-controller-" + Guid.NewGuid().ToString("N") + ".cmd");
            // Switches the console code page to UTF-8, matching the UTF-8 that File.WriteAllLines
            // writes by default, so non-ASCII paths are read back intact.
            var script = new List<string> { "@echo off", "chcp 65001 >nul" };
            if (preset != null)
            {
                if (vJoyEnabled && !vJoyAlreadyCorrect)
                {
                    // Turns vJoy on before replaying the devices. Each command is followed by an
                    // errorlevel test, so the script stops at the first failure and exits with
                    // that code, and ApplyCombinedCore sees it as a non-zero ExitCode.
                    script.Add(Quote(preset.VJoyConfigPath) + " enable on");
                    script.Add("if errorlevel 1 exit /b %errorlevel%");
                    foreach (string command in preset.VJoyCommands)
                    {
                        // Removes the leading 'vJoyConfig' that capture required. For example,
                        // 'vJoyConfig 2 ...' becomes '2 ...' and is run with the preset's
                        // executable path.
                        string arguments = command.Substring("vJoyConfig".Length).Trim();
                        script.Add(Quote(preset.VJoyConfigPath) + " " + arguments);
                        script.Add("if errorlevel 1 exit /b %errorlevel%");
                    }
                }
                if (hidHideEnabled && !hidHideAlreadyCorrect && File.Exists(preset.HidHideCliPath))
                {
                    // Registers only applications that the before-snapshot lacks. Nothing is ever
                    // unregistered, so live entries outside the preset survive.
                    foreach (string app in preset.HidHideApplications.Where(app => !Contains(existingApps, app)))
                    {
                        script.Add(Quote(preset.HidHideCliPath) + " --app-reg " + Quote(app));
                        script.Add("if errorlevel 1 exit /b %errorlevel%");
                    }
                    // Devices are hidden the same way: only instance paths missing from the
                    // before-snapshot get a --dev-hide line.
                    foreach (string device in preset.HidHideDevices.Where(device => !Contains(existingDevices, device)))
                    {
                        script.Add(Quote(preset.HidHideCliPath) + " --dev-hide " + Quote(device));
                        script.Add("if errorlevel 1 exit /b %errorlevel%");
                    }
                    // Inverse mode is forced off and cloaking is set to the captured state after
                    // the lists are in place.
                    script.Add(Quote(preset.HidHideCliPath) + " --inv-off");
                    script.Add("if errorlevel 1 exit /b %errorlevel%");
                    script.Add(Quote(preset.HidHideCliPath) + (preset.HidHideCloakingEnabled ? " --cloak-on" : " --cloak-off"));
                    script.Add("if errorlevel 1 exit /b %errorlevel%");
                }
            }
            // The empty "" is the window title argument to start, so the quoted path is not taken
            // as a title. These applications start from the elevated script and inherit its token.
            foreach (string application in targets) { script.Add("start \"\" " + Quote(application)); script.Add("if errorlevel 1 exit /b %errorlevel%"); }
            script.Add("exit /b %errorlevel%");
            // UAC is requested only when something has to change or launch. Otherwise the script
            // is built but never written to disk.
            bool needsAdministrator = (vJoyEnabled && !vJoyAlreadyCorrect) || (hidHideEnabled && !hidHideAlreadyCorrect) || targets.Count > 0;
            if (needsAdministrator)
            {
                // The script is written only here, and the finally block deletes it whatever the
                // outcome.
                File.WriteAllLines(scriptPath, script);
                try
                {
                    var missing = new List<string>();
                    if (vJoyEnabled && !vJoyAlreadyCorrect) missing.Add("vJoy configuration");
                    if (hidHideEnabled && !hidHideAlreadyCorrect) missing.Add("HidHide configuration");
                    missing.AddRange(targets.Select(application => Path.GetFileNameWithoutExtension(application) + " (Run as administrator)"));
                    // Lists every reason for the UAC prompt in one message. For example, vJoy
                    // changes plus one target 'game.exe' give 'vJoy configuration, game (Run as
                    // administrator)'.
                    report("Administrator approval is required for: " + string.Join(", ", missing) + ".");
                    // runas with UseShellExecute raises the single UAC prompt. This mode cannot
                    // redirect output, so success is judged by the exit code alone, and a declined
                    // prompt surfaces as an exception from Process.Start.
                    var info = new ProcessStartInfo("cmd.exe", "/c " + Quote(scriptPath)) { UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden };
                    var started = Process.Start(info);
                    if (started == null) throw new InvalidOperationException("The elevated launch sequence did not start.");
                    // Waits up to 90 seconds. On timeout or cancellation, WaitForExit kills
                    // cmd.exe and throws.
                    WaitForExit(started, 90000, cancellationToken, "The elevated controller sequence");
                    if (started.ExitCode != 0) throw new InvalidOperationException("The elevated launch sequence did not complete successfully.");
                }
                finally
                {
                    try { File.Delete(scriptPath); } catch {}
                }
            }
            else if (vJoyEnabled || hidHideEnabled)
            {
                report("The enabled vJoy/HidHide tools already match this preset; no administrator reconfiguration was needed.");
            }
            // With no preset there is nothing to verify or start, so only the elevated launches
            // have happened.
            if (preset == null) return;
            cancellationToken.ThrowIfCancellationRequested();

            // Looks for vJoyConf.exe in the folder of vJoyConfig.exe. vJoyEnabled means that path
            // already passed the existence check at the start.
            string vJoyConfExecutable = vJoyEnabled ? Path.Combine(Path.GetDirectoryName(preset.VJoyConfigPath ?? string.Empty) ?? string.Empty, "vJoyConf.exe") : string.Empty;
            if (vJoyEnabled && preset.ShowVJoyDuringPreparation && File.Exists(vJoyConfExecutable))
            {
                OpenOrFocus(vJoyConfExecutable, "vJoyConf");
                // If the window does not appear within 15 seconds, the launch fails, unlike
                // HidHide below, where a missing window only produces a message.
                if (!WaitForVisibleWindow("vJoyConf", 15, cancellationToken)) throw new InvalidOperationException("vJoy was configured, but its configuration window could not be displayed.");
                report("vJoy is verified and its configuration window is visible.");
            }
            else if (vJoyEnabled && preset.ShowVJoyDuringPreparation) throw new InvalidOperationException("vJoy was configured, but vJoyConf.exe could not be found beside vJoyConfig.exe.");
            else if (vJoyEnabled) report("vJoy configuration was verified in the background.");

            // Verifies after the changes by running the same comparisons against fresh queries.
            // Any remaining vJoy or HidHide difference stops the launch before Gremlin starts, and
            // the local Gremlin and client issues are left out of this check.
            List<string> finalIssues = vJoyEnabled ? CompareVJoy(preset, cancellationToken) : new List<string>();
            if (hidHideEnabled && File.Exists(preset.HidHideCliPath))
            {
                beforeSnapshot = QueryHidHide(preset.HidHideCliPath, preset.HidHideClientPath, false, false, cancellationToken);
                finalIssues.AddRange(CompareHidHide(preset, beforeSnapshot));
            }
            else if (hidHideEnabled) finalIssues.Add("HidHideCLI.exe is missing.");
            // Issues are joined with bullets into one exception message, for example 'Controller
            // readiness check failed: vJoy is disabled. • HidHide cloaking state differs.'.
            if (finalIssues.Count > 0) throw new InvalidOperationException("Controller readiness check failed: " + string.Join(" • ", finalIssues));

            if (hidHideEnabled && preset.ShowHidHideDuringPreparation && File.Exists(preset.HidHideClientPath))
            {
                OpenOrFocus(preset.HidHideClientPath, "HidHideClient");
                // A client window that fails to appear within 10 seconds is only reported, and
                // preparation continues.
                if (!WaitForVisibleWindow("HidHideClient", 10, cancellationToken)) report("HidHide is verified, but its configuration window could not be displayed. Continuing.");
                else report("HidHide is verified and its configuration window is visible.");
            }
            else if (hidHideEnabled && preset.ShowHidHideDuringPreparation) report("HidHide configuration was verified; its visible client path is not configured.");
            else if (hidHideEnabled) report("HidHide configuration was verified in the background.");

            if (gremlinEnabled && File.Exists(preset.GremlinPath) && File.Exists(preset.GremlinProfilePath))
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Closes any Gremlin already running so the new instance loads the preset's
                // profile, then waits two more seconds before starting it.
                CloseRunningGremlin(report, cancellationToken);
                Delay(2000, cancellationToken);
                // This local time is compared with the log's local last-write time so that log
                // content from earlier runs is ignored.
                DateTime gremlinStarted = DateTime.Now;
                string arguments = File.Exists(preset.GremlinProfilePath) ? Quote(preset.GremlinProfilePath) : string.Empty;
                // The profile path is passed as the single quoted argument, so Gremlin opens with
                // that XML profile loaded.
                if (Process.Start(new ProcessStartInfo(preset.GremlinPath, arguments) { UseShellExecute = true }) == null) throw new InvalidOperationException("Joystick Gremlin did not start.");
                report("Joystick Gremlin opened. Waiting for physical-controller detection...");
                var deviceScan = WaitForGremlinPhysicalDevices(preset, gremlinStarted, 20, cancellationToken);
                // Only a conclusive count no higher than the number of vJoy devices stops the
                // launch. An inconclusive log lets it continue.
                if (deviceScan == GremlinDeviceScanResult.OnlyVirtualDevicesDetected) throw new InvalidOperationException("Joystick Gremlin started, but its latest device scan found only the configured vJoy devices. Check the selected profile and any HidHide configuration you use.");
                report(deviceScan == GremlinDeviceScanResult.PhysicalDevicesDetected ? "Gremlin detected the physical controllers and configured vJoy devices." : "Gremlin's log did not provide a conclusive device count; continuing with visible-interface activation.");
                report("Waiting for the Gremlin interface to finish loading...");
                // A missing UI-ready marker is not fatal; activation below waits for the window on
                // its own.
                if (!WaitForGremlinUiReady(gremlinStarted, 15, cancellationToken)) report("Gremlin did not write its UI-ready marker; checking the visible window directly.");
                report("Locating and pressing Toggle Gremlin...");
                string gremlinMessage;
                bool gremlinActivated = TryActivateGremlin(preset.GremlinPath, cancellationToken, out gremlinMessage);
                report(gremlinMessage);
                // A failed activation is reported, and the method still returns normally.
                if (!gremlinActivated) report("Confirm the selected Joystick Gremlin profile and use Toggle Gremlin manually.");
                else if (preset.MinimizeGremlinAfterPreparation)
                {
                    // Minimizes only after confirmed activation, so a failed toggle leaves the
                    // window visible for the manual step.
                    MinimizeGremlin(preset.GremlinPath);
                    report("Joystick Gremlin was minimized after its profile was activated.");
                }
                // Reads the log again after activation; this only warns and never throws.
                WarnIfGremlinSeesOnlyVJoy(preset, report);
            }
        }

        /// <summary>
        /// Minimizes only the process started from this exact executable. Nothing happens if that
        /// process has no main window yet.
        /// </summary>
        private static void MinimizeGremlin(string executable)
        {
            var process = FindProcessByExecutable("joystick_gremlin", executable);
            const int SwMinimize = 6;
            if (process != null && process.MainWindowHandle != IntPtr.Zero) ShowWindow(process.MainWindowHandle, SwMinimize);
        }

        /// <summary>
        /// Asks each running Gremlin to close its window, then polls every 250 ms for up to 8
        /// seconds. It never kills the process, so an instance that ignores the request ends the
        /// launch with an exception.
        /// </summary>
        private static void CloseRunningGremlin(Action<string> report, CancellationToken cancellationToken)
        {
            var existing = Process.GetProcessesByName("joystick_gremlin");
            if (existing.Length == 0) return;
            report("Closing the running Joystick Gremlin instance before controller preparation...");
            foreach (var process in existing)
            {
                try { process.CloseMainWindow(); } catch { }
            }

            DateTime deadline = DateTime.UtcNow.AddSeconds(8);
            while (DateTime.UtcNow < deadline)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (Process.GetProcessesByName("joystick_gremlin").Length == 0) return;
                Delay(250, cancellationToken);
            }

            throw new InvalidOperationException("Joystick Gremlin is still running. Close it completely, then launch again.");
        }

        /// <summary>
        /// Reads Gremlin's system.log in the user profile, using only the newest scan block that
        /// starts with 'Initializing joystick devices'. Physical devices count as present when
        /// either the 'N joysticks detected' number or the count of 'Added: name=' lines is larger
        /// than the number of captured vJoy commands. Example: with 2 vJoy commands, '3 joysticks
        /// detected' returns PhysicalDevicesDetected at once, while '2 joysticks detected' marks
        /// the count conclusive and keeps polling until the deadline, then returns
        /// OnlyVirtualDevicesDetected.
        /// </summary>
        private static GremlinDeviceScanResult WaitForGremlinPhysicalDevices(ControllerPreset preset, DateTime startedAt, int timeoutSeconds, CancellationToken cancellationToken)
        {
            string log = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Joystick Gremlin", "system.log");
            DateTime deadline = DateTime.UtcNow.AddSeconds(timeoutSeconds);
            bool sawConclusiveDeviceCount = false;
            while (DateTime.UtcNow < deadline)
            {
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    // Skips a log not written since one second before launch, so a stale log from
                    // an earlier run cannot decide the result.
                    if (File.Exists(log) && File.GetLastWriteTime(log) >= startedAt.AddSeconds(-1))
                    {
                        string[] lines = ReadSharedLines(log);
                        int scanStart = -1;
                        // Scans from the end so that the latest scan block is used when the log
                        // holds several runs.
                        for (int i = lines.Length - 1; i >= 0; i--)
                        {
                            if (lines[i].IndexOf("Initializing joystick devices", StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                scanStart = i;
                                break;
                            }
                        }

                        if (scanStart >= 0)
                        {
                            // Parses only the first 'joysticks detected' line after the scan
                            // start. If there is none, an empty string is matched and the match
                            // fails.
                            var detection = System.Text.RegularExpressions.Regex.Match((lines.Skip(scanStart + 1).FirstOrDefault(line => line.IndexOf("joysticks detected", StringComparison.OrdinalIgnoreCase) >= 0) ?? string.Empty), @"(\d+)\s+joysticks detected", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                            // With vJoy off the expected virtual count is 0, so any detected
                            // device counts as physical.
                            int expectedVirtualDevices = preset.IsVJoyEnabled() ? preset.VJoyCommands.Count : 0;
                            int detectedDevices;
                            if (detection.Success && int.TryParse(detection.Groups[1].Value, out detectedDevices))
                            {
                                if (detectedDevices > expectedVirtualDevices) return GremlinDeviceScanResult.PhysicalDevicesDetected;
                                sawConclusiveDeviceCount = true;
                            }

                            // Counts per-device 'Added' lines as a second signal, for logs whose
                            // summary count is missing or lower.
                            int addedDevices = lines.Skip(scanStart + 1).Count(line => line.IndexOf("Added: name=", StringComparison.OrdinalIgnoreCase) >= 0);
                            if (addedDevices > expectedVirtualDevices) return GremlinDeviceScanResult.PhysicalDevicesDetected;
                            if (addedDevices > 0) sawConclusiveDeviceCount = true;
                        }
                    }
                }
                catch { }
                // Polls twice a second. Read or parse errors in the try above, such as the log
                // being rotated, count as no result for that round.
                Delay(500, cancellationToken);
            }
            // Returns OnlyVirtualDevicesDetected only if some poll saw a real count; otherwise the
            // log gave no usable data and the result is Inconclusive.
            return sawConclusiveDeviceCount ? GremlinDeviceScanResult.OnlyVirtualDevicesDetected : GremlinDeviceScanResult.Inconclusive;
        }

        /// <summary>
        /// Finds the newest 'Starting Joystick Gremlin' line and returns true once a 'Gremlin UI
        /// launching' line follows it. It returns false after the timeout, which the caller treats
        /// as a soft failure.
        /// </summary>
        private static bool WaitForGremlinUiReady(DateTime startedAt, int timeoutSeconds, CancellationToken cancellationToken)
        {
            string log = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Joystick Gremlin", "system.log");
            DateTime deadline = DateTime.UtcNow.AddSeconds(timeoutSeconds);
            while (DateTime.UtcNow < deadline)
            {
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    if (File.Exists(log) && File.GetLastWriteTime(log) >= startedAt.AddSeconds(-1))
                    {
                        string[] lines = ReadSharedLines(log);
                        int runStart = -1;
                        for (int i = lines.Length - 1; i >= 0; i--)
                        {
                            if (lines[i].IndexOf("Starting Joystick Gremlin", StringComparison.OrdinalIgnoreCase) >= 0) { runStart = i; break; }
                        }
                        if (runStart >= 0 && lines.Skip(runStart + 1).Any(line => line.IndexOf("Gremlin UI launching", StringComparison.OrdinalIgnoreCase) >= 0)) return true;
                    }
                }
                catch { }
                Delay(250, cancellationToken);
            }
            return false;
        }

        /// <summary>
        /// Unlike the wait method, this reads the last 'joysticks detected' line in the whole log
        /// rather than the newest scan block. It stays silent when the log or the line is missing,
        /// or on any error.
        /// </summary>
        private static void WarnIfGremlinSeesOnlyVJoy(ControllerPreset preset, Action<string> report)
        {
            try
            {
                string log = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Joystick Gremlin", "system.log");
                if (!File.Exists(log)) return;
                string detection = ReadSharedLines(log).Reverse().FirstOrDefault(line => line.IndexOf("joysticks detected", StringComparison.OrdinalIgnoreCase) >= 0);
                if (string.IsNullOrWhiteSpace(detection)) return;
                var match = System.Text.RegularExpressions.Regex.Match(detection, @"(\d+)\s+joysticks detected", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                int detectedDevices;
                int expected = preset.IsVJoyEnabled() ? preset.VJoyCommands.Count : 0;
                if (match.Success && int.TryParse(match.Groups[1].Value, out detectedDevices) && detectedDevices <= expected)
                    report("Warning: Gremlin appears to see only vJoy devices. Check HidHide compatibility and its allowed-application entry.");
            }
            catch { }
        }

        /// <summary>
        /// Returns true as soon as any process with this name has a main window, and focuses that
        /// window first. It polls every 250 ms until the deadline.
        /// </summary>
        private static bool WaitForVisibleWindow(string processName, int timeoutSeconds, CancellationToken cancellationToken)
        {
            DateTime deadline = DateTime.UtcNow.AddSeconds(timeoutSeconds);
            while (DateTime.UtcNow < deadline)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var process = Process.GetProcessesByName(processName).FirstOrDefault(item => item.MainWindowHandle != IntPtr.Zero);
                if (process != null) { Focus(process); return true; }
                Delay(250, cancellationToken);
            }
            return false;
        }

        /// <summary>
        /// Waits up to 20 seconds for a Gremlin process from this exact executable to show a
        /// window, then up to 15 seconds for a toggle button. After a one-second pause it finds the
        /// button again and makes at most two attempts. Each attempt confirms an On state, toggles
        /// from Off and polls for On, or falls back to Invoke when no toggle pattern exists. Only
        /// OperationCanceledException escapes; every other error becomes a false result with a
        /// message.
        /// </summary>
        private static bool TryActivateGremlin(string executable, CancellationToken cancellationToken, out string message)
        {
            DateTime deadline = DateTime.UtcNow.AddSeconds(20);
            Process gremlin = null;
            while (DateTime.UtcNow < deadline)
            {
                cancellationToken.ThrowIfCancellationRequested();
                gremlin = FindProcessByExecutable("joystick_gremlin", executable);
                if (gremlin != null && gremlin.MainWindowHandle != IntPtr.Zero) break;
                Delay(250, cancellationToken);
            }
            if (gremlin == null || gremlin.MainWindowHandle == IntPtr.Zero)
            {
                message = "Gremlin opened, but its window was not available for verified activation.";
                return false;
            }

            try
            {
                Focus(gremlin);
                AutomationElement toggle = null;
                deadline = DateTime.UtcNow.AddSeconds(15);
                while (DateTime.UtcNow < deadline && toggle == null)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // The element tree is read again from the window handle on each pass, because
                    // elements found earlier can belong to controls that have since been replaced.
                    toggle = FindGremlinToggleButton(AutomationElement.FromHandle(gremlin.MainWindowHandle));
                    if (toggle == null) Delay(500, cancellationToken);
                }
                if (toggle == null)
                {
                    message = "Gremlin does not expose the named Toggle Gremlin button to Windows UI Automation.";
                    return false;
                }
                Delay(1000, cancellationToken);

                // Re-locate after a brief stabilization delay to avoid acting on an
                // element replaced while the modeless Gremlin window finished loading.
                for (int attempt = 1; attempt <= 2; attempt++)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    toggle = FindGremlinToggleButton(AutomationElement.FromHandle(gremlin.MainWindowHandle));
                    if (toggle == null)
                    {
                        if (attempt == 1) { Delay(750, cancellationToken); continue; }
                        message = "Toggle Gremlin disappeared before activation could be verified.";
                        return false;
                    }

                    object patternObject;
                    // Without a toggle pattern, the button is invoked once and success is assumed,
                    // because no state can be read back to confirm it.
                    if (!toggle.TryGetCurrentPattern(TogglePattern.Pattern, out patternObject))
                    {
                        object invokeObject;
                        if (!toggle.TryGetCurrentPattern(InvokePattern.Pattern, out invokeObject))
                        {
                            message = "Toggle Gremlin was found, but it did not expose a supported press action.";
                            return false;
                        }
                        ((InvokePattern)invokeObject).Invoke();
                        Delay(1500, cancellationToken);
                        message = "Toggle Gremlin was pressed after the interface stabilized; this Gremlin build does not expose its active state for confirmation.";
                        return true;
                    }

                    var togglePattern = (TogglePattern)patternObject;
                    // A button already On counts as success and is never toggled, so running
                    // preparation twice does not switch the profile off.
                    if (togglePattern.Current.ToggleState == ToggleState.On)
                    {
                        message = attempt == 1 ? "Joystick Gremlin reports that the profile is already active." : "Joystick Gremlin profile activation was confirmed on retry.";
                        return true;
                    }
                    // Any state other than On or Off is left alone, because toggling from an
                    // unknown state could turn the profile off.
                    if (togglePattern.Current.ToggleState != ToggleState.Off)
                    {
                        message = "Toggle Gremlin reported an indeterminate state and was left unchanged.";
                        return false;
                    }

                    togglePattern.Toggle();
                    deadline = DateTime.UtcNow.AddSeconds(5);
                    // After toggling, waits up to 5 seconds, polling every 250 ms, for a newly
                    // found button to report On. If it does not, the loop tries once more after
                    // 750 ms.
                    while (DateTime.UtcNow < deadline)
                    {
                        Delay(250, cancellationToken);
                        var refreshed = FindGremlinToggleButton(AutomationElement.FromHandle(gremlin.MainWindowHandle));
                        object refreshedPattern;
                        if (refreshed != null && refreshed.TryGetCurrentPattern(TogglePattern.Pattern, out refreshedPattern) && ((TogglePattern)refreshedPattern).Current.ToggleState == ToggleState.On)
                        {
                            message = attempt == 1 ? "Joystick Gremlin profile activation was verified." : "Joystick Gremlin profile activation was verified after one retry.";
                            return true;
                        }
                    }
                    if (attempt == 1) Delay(750, cancellationToken);
                }

                message = "Toggle Gremlin was attempted twice, but activation could not be verified.";
                return false;
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                message = "Gremlin activation could not be verified: " + ex.Message;
                return false;
            }
        }

        private static AutomationElement FindGremlinToggleButton(AutomationElement root)
        {
            return GremlinToggleSearch.FindGremlinToggleButton(root);
        }

        // Its own class: the lambdas over UI Automation types below are cached in their class's compiler-generated
        // closure class, which Mono (the test runtime, without UIAutomationClient) loads for any lambda of that class.
        private static class GremlinToggleSearch
        {
            /// <summary>
            /// First looks for a button whose name, help text and automation id, joined with
            /// spaces, contain 'Toggle Gremlin', or contain both 'Gremlin' and 'Toggle'. Example:
            /// the name 'Toggle' with the help text 'Gremlin on/off' matches, because the joined
            /// text is searched.
            /// </summary>
            internal static AutomationElement FindGremlinToggleButton(AutomationElement root)
            {
                var buttons = root.FindAll(TreeScope.Descendants, new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Button));
                foreach (AutomationElement candidate in buttons)
                {
                    string text = string.Join(" ", new[] { candidate.Current.Name, candidate.Current.HelpText, candidate.Current.AutomationId }.Where(value => !string.IsNullOrWhiteSpace(value)));
                    if (text.IndexOf("Toggle Gremlin", StringComparison.OrdinalIgnoreCase) >= 0 || (text.IndexOf("Gremlin", StringComparison.OrdinalIgnoreCase) >= 0 && text.IndexOf("Toggle", StringComparison.OrdinalIgnoreCase) >= 0)) return candidate;
                }

                // Geometric fallback: take the fourth button of the compact action
                // strip near the top left of the window. The caller still requires
                // a toggle or invoke pattern before pressing it.
                var rootBounds = root.Current.BoundingRectangle;
                // A candidate must be wider than 15 and narrower than 110, taller than 15 and
                // shorter than 90. It must start within the left 65% of the window, capped at 650
                // units, and lie 35 to 175 units below the window top. Example: a window 1000 wide
                // allows X up to 650, and one 800 wide up to 520.
                var actionButtons = buttons.Cast<AutomationElement>()
                    .Where(candidate =>
                    {
                        var bounds = candidate.Current.BoundingRectangle;
                        return !bounds.IsEmpty && bounds.Width > 15 && bounds.Width < 110 && bounds.Height > 15 && bounds.Height < 90 &&
                            bounds.X >= rootBounds.X && bounds.X < rootBounds.X + Math.Min(650, rootBounds.Width * 0.65) &&
                            bounds.Y >= rootBounds.Y + 35 && bounds.Y < rootBounds.Y + 175;
                    })
                    .OrderBy(candidate => candidate.Current.BoundingRectangle.X)
                    .ToList();

                // Fewer than four such buttons gives no guess. The list is sorted by X, so index 3
                // is the fourth button from the left.
                if (actionButtons.Count < 4) return null;
                return actionButtons[3];
            }
        }

        /// <summary>
        /// Compares full paths of the process's main module with the given executable, so another
        /// copy with the same process name is ignored. Processes whose module cannot be read are
        /// skipped.
        /// </summary>
        private static Process FindProcessByExecutable(string processName, string executable)
        {
            foreach (var process in Process.GetProcessesByName(processName))
            {
                try { if (string.Equals(Path.GetFullPath(process.MainModule.FileName), Path.GetFullPath(executable), StringComparison.OrdinalIgnoreCase)) return process; }
                catch {}
            }
            return null;
        }

        /// <summary>
        /// Starts a new instance only when none is running or none of the running ones has a main
        /// window. Otherwise it focuses the first process found.
        /// </summary>
        private static void OpenOrFocus(string executable, string processName)
        {
            var running = Process.GetProcessesByName(processName);
            if (running.Length == 0 || running.All(process => process.MainWindowHandle == IntPtr.Zero)) Process.Start(new ProcessStartInfo(executable) { UseShellExecute = true });
            else Focus(running[0]);
        }

        private static void FocusProcess(string processName)
        {
            var process = Process.GetProcessesByName(processName).FirstOrDefault();
            if (process != null) Focus(process);
        }

        /// <summary>
        /// Restores the window before bringing it to the foreground. Errors, such as the process
        /// exiting in between, are ignored.
        /// </summary>
        private static void Focus(Process process) { try { if (process.MainWindowHandle != IntPtr.Zero) { ShowWindow(process.MainWindowHandle, 9); SetForegroundWindow(process.MainWindowHandle); } } catch {} }

        private static string FindRunningExecutable(string processName)
        {
            foreach (var process in Process.GetProcessesByName(processName)) { try { return process.MainModule.FileName; } catch {} }
            return string.Empty;
        }

        private static string Run(string path, string arguments) { return Run(path, arguments, CancellationToken.None); }

        /// <summary>
        /// Starts reading both streams before waiting, so a child that fills one pipe cannot stall
        /// while the other is read. The result is stdout, a newline, then stderr, with a 10-second
        /// limit.
        /// </summary>
        private static string Run(string path, string arguments, CancellationToken cancellationToken)
        {
            var psi = new ProcessStartInfo(path, arguments) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
            var process = Process.Start(psi);
            if (process == null) throw new InvalidOperationException(Path.GetFileName(path) + " did not start.");
            using (process) { var output = process.StandardOutput.ReadToEndAsync(); var error = process.StandardError.ReadToEndAsync(); WaitForExit(process, 10000, cancellationToken, Path.GetFileName(path)); return output.GetAwaiter().GetResult() + Environment.NewLine + error.GetAwaiter().GetResult(); }
        }

        /// <summary>
        /// Posted to the HidHide client next to CloseMainWindow when closing it for a query.
        /// </summary>
        private const uint WmClose = 0x0010;
        [DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr hWnd);
        [DllImport("user32.dll")] private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
        [DllImport("user32.dll")] private static extern bool PostMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

        private static HidHideSnapshot QueryHidHide(string cliPath, string clientPath, bool showClientAfterQuery)
        {
            // Defaults to restoring a client that the query had to close.
            return QueryHidHide(cliPath, clientPath, showClientAfterQuery, true);
        }

        private static HidHideSnapshot QueryHidHide(string cliPath, string clientPath, bool showClientAfterQuery, bool restoreClientAfterQuery)
        {
            return QueryHidHide(cliPath, clientPath, showClientAfterQuery, restoreClientAfterQuery, CancellationToken.None);
        }

        /// <summary>
        /// Closes the HidHide client, runs the four CLI queries without elevation, and if they fail
        /// repeats them once through an elevated script. The finally block reopens the client when
        /// asked to show it, or when asked to restore it and it was closed here, and this also
        /// happens when the query throws.
        /// </summary>
        private static HidHideSnapshot QueryHidHide(string cliPath, string clientPath, bool showClientAfterQuery, bool restoreClientAfterQuery, CancellationToken cancellationToken)
        {
            if (!File.Exists(cliPath))
                throw new InvalidOperationException("HidHideCLI.exe was not found.");

            // Throws if the client cannot be closed. That happens before the try, so the reopen
            // logic in the finally block does not run in that case.
            bool closedClient = CloseHidHideClientForQuery();
            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                string normalFailure;
                HidHideSnapshot normalSnapshot;
                if (TryQueryHidHideNormally(cliPath, cancellationToken, out normalSnapshot, out normalFailure))
                    return normalSnapshot;

                // Retry the same read-only commands through one UAC prompt and
                // parse their output normally.
                try { return QueryHidHideElevated(cliPath, cancellationToken); }
                catch (System.ComponentModel.Win32Exception cancelled)
                {
                    // Native error 1223 from the elevated start is turned into the canceled-UAC
                    // message; other Win32 errors propagate unchanged.
                    if (cancelled.NativeErrorCode == 1223) throw new InvalidOperationException("HidHide needs administrator access and the UAC request was canceled. The previous capture was preserved.");
                    throw;
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception elevatedFailure) { throw new InvalidOperationException("HidHide could not be read normally (" + normalFailure + "). The administrator retry also failed: " + elevatedFailure.Message + " The previous capture was preserved.", elevatedFailure); }
            }
            finally
            {
                if (showClientAfterQuery || (restoreClientAfterQuery && closedClient))
                {
                    if (File.Exists(clientPath))
                    {
                        try { OpenOrFocus(clientPath, "HidHideClient"); } catch { }
                    }
                }
            }
        }

        /// <summary>
        /// Escalates in three stages: close requests, then pressing a 'Close' button through UI
        /// Automation, then Kill. After each stage it waits up to 2.5, 2 and 3 seconds for every
        /// client process to be gone. It returns false when no client was running and true after a
        /// close plus a short settling sleep, and it throws if the client survives even Kill.
        /// </summary>
        private static bool CloseHidHideClientForQuery()
        {
            var existing = Process.GetProcessesByName("HidHideClient");
            if (existing.Length == 0) return false;

            foreach (var process in existing)
            {
                try
                {
                    if (!process.HasExited && process.MainWindowHandle != IntPtr.Zero)
                    {
                        // Sends both CloseMainWindow and a posted WmClose to the same window
                        // handle.
                        process.CloseMainWindow();
                        PostMessage(process.MainWindowHandle, WmClose, IntPtr.Zero, IntPtr.Zero);
                    }
                }
                catch { }
            }

            if (WaitForProcessExit("HidHideClient", 2500))
            {
                // The settling sleeps here do not check the cancellation token.
                Thread.Sleep(350);
                return true;
            }

            foreach (var process in Process.GetProcessesByName("HidHideClient")) TryInvokeCloseControl(process);
            if (WaitForProcessExit("HidHideClient", 2000))
            {
                Thread.Sleep(350);
                return true;
            }

            foreach (var process in Process.GetProcessesByName("HidHideClient"))
            {
                try { if (!process.HasExited) process.Kill(); }
                catch { }
            }

            if (WaitForProcessExit("HidHideClient", 3000))
            {
                Thread.Sleep(500);
                return true;
            }

            throw new InvalidOperationException("Star-Launcher could not close HidHide Configuration Client, which is blocking its driver interface. Close HidHide manually, then try again.");
        }

        /// <summary>
        /// Polls every 100 ms and checks once more after the deadline, so a process that exits
        /// during the last sleep still counts as gone.
        /// </summary>
        private static bool WaitForProcessExit(string processName, int timeoutMilliseconds)
        {
            DateTime deadline = DateTime.UtcNow.AddMilliseconds(timeoutMilliseconds);
            while (DateTime.UtcNow < deadline)
            {
                if (Process.GetProcessesByName(processName).Length == 0) return true;
                Thread.Sleep(100);
            }
            return Process.GetProcessesByName(processName).Length == 0;
        }

        /// <summary>
        /// Presses the first button whose name or automation id is exactly 'Close', ignoring case,
        /// and that supports Invoke. Any failure is ignored, because the caller checks for exit
        /// afterwards.
        /// </summary>
        private static void TryInvokeCloseControl(Process process)
        {
            try
            {
                if (process.HasExited || process.MainWindowHandle == IntPtr.Zero) return;
                var root = AutomationElement.FromHandle(process.MainWindowHandle);
                if (root == null) return;
                foreach (AutomationElement control in root.FindAll(TreeScope.Descendants, new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Button)))
                {
                    string name = control.Current.Name ?? string.Empty;
                    string automationId = control.Current.AutomationId ?? string.Empty;
                    if (!name.Equals("Close", StringComparison.OrdinalIgnoreCase) && !automationId.Equals("Close", StringComparison.OrdinalIgnoreCase)) continue;

                    object pattern;
                    if (control.TryGetCurrentPattern(InvokePattern.Pattern, out pattern))
                    {
                        ((InvokePattern)pattern).Invoke();
                        return;
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Runs the four state commands in order and stops at the first failure, recording which
        /// command failed and why. A non-zero exit code or access-denied text counts as a failure
        /// even when the process ran. Cancellation is rethrown rather than recorded.
        /// </summary>
        private static bool TryQueryHidHideNormally(string cliPath, CancellationToken cancellationToken, out HidHideSnapshot snapshot, out string failure)
        {
            snapshot = null;
            failure = string.Empty;
            var commands = new[] { "--cloak-state", "--inv-state", "--app-list", "--dev-list" };
            var outputs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string command in commands)
            {
                CommandResult result;
                try { result = RunDetailed(cliPath, command, 10000, cancellationToken); }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex) { failure = command + " did not complete: " + ex.Message; return false; }

                if (result.ExitCode != 0 || IsAccessDenied(result.Output))
                {
                    failure = command + " returned exit code " + result.ExitCode + FormatCommandDetail(result.Output);
                    return false;
                }
                outputs[command] = result.Output ?? string.Empty;
            }

            try
            {
                // A state output without a recognizable on/off word makes the parser throw, and
                // that is reported as an ordinary failure so the elevated retry runs.
                snapshot = ParseHidHideSnapshot(outputs["--cloak-state"], outputs["--inv-state"], outputs["--app-list"], outputs["--dev-list"]);
                return true;
            }
            catch (Exception ex)
            {
                failure = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Writes a script into a new temp folder that runs each query with its output sent to
        /// '&lt;name&gt;.txt' and its errorlevel to '&lt;name&gt;.status'. This is needed because
        /// an elevated, shell-executed process cannot have its streams redirected. The script
        /// always exits 0, so each per-query status is judged here, and the folder is deleted
        /// afterwards whatever the result.
        /// </summary>
        private static HidHideSnapshot QueryHidHideElevated(string cliPath, CancellationToken cancellationToken)
        {
            string folder = Path.Combine(Path.GetTempPath(), "Star-Launcher", "HidHideQuery-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            string script = Path.Combine(folder, "query.cmd");
            var queries = new[] {
                new { Command = "--cloak-state", Name = "cloak" },
                new { Command = "--inv-state", Name = "inverse" },
                new { Command = "--app-list", Name = "apps" },
                new { Command = "--dev-list", Name = "devices" }
            };
            var lines = new List<string> { "@echo off", "chcp 65001 >nul", "setlocal" };
            foreach (var query in queries)
            {
                string output = Path.Combine(folder, query.Name + ".txt");
                string status = Path.Combine(folder, query.Name + ".status");
                // 'call' with '2>&1' puts both streams in one file. Placing the redirection before
                // 'echo %errorlevel%' keeps a trailing digit from being read as a handle number.
                lines.Add("call " + Quote(cliPath) + " " + query.Command + " > " + Quote(output) + " 2>&1");
                lines.Add("> " + Quote(status) + " echo %errorlevel%");
            }
            lines.Add("exit /b 0");
            File.WriteAllLines(script, lines);

            try
            {
                // /d skips cmd's AutoRun commands, so registry-configured startup commands cannot
                // add to the output.
                var info = new ProcessStartInfo("cmd.exe", "/d /c call " + Quote(script)) { UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden };
                var process = Process.Start(info);
                if (process == null) throw new InvalidOperationException("The elevated HidHide query did not start.");
                WaitForExit(process, 30000, cancellationToken, "The elevated HidHide query");
                // The script itself always exits 0, so a non-zero code here comes from the cmd
                // process rather than from a query.
                if (process.ExitCode != 0) throw new InvalidOperationException("the elevated query process returned exit code " + process.ExitCode + ".");

                var captured = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var query in queries)
                {
                    string output = Path.Combine(folder, query.Name + ".txt");
                    string status = Path.Combine(folder, query.Name + ".status");
                    // Each query needs both files and a numeric status. The first gap or failure
                    // throws, naming the command.
                    if (!File.Exists(output) || !File.Exists(status)) throw new InvalidOperationException(query.Command + " did not return a complete result.");
                    int exit;
                    if (!int.TryParse(ReadIfExists(status).Trim(), out exit)) throw new InvalidOperationException(query.Command + " returned an unreadable status.");
                    string body = ReadIfExists(output);
                    if (exit != 0 || IsAccessDenied(body)) throw new InvalidOperationException(query.Command + " returned exit code " + exit + FormatCommandDetail(body) + ".");
                    captured[query.Command] = body;
                }
                return ParseHidHideSnapshot(captured["--cloak-state"], captured["--inv-state"], captured["--app-list"], captured["--dev-list"]);
            }
            finally
            {
                try { Directory.Delete(folder, true); } catch { }
            }
        }

        private static CommandResult RunDetailed(string path, string arguments, int timeout)
        {
            return RunDetailed(path, arguments, timeout, CancellationToken.None);
        }

        /// <summary>
        /// Same as Run, but keeps the exit code and trims the combined output for parsing.
        /// </summary>
        private static CommandResult RunDetailed(string path, string arguments, int timeout, CancellationToken cancellationToken)
        {
            var psi = new ProcessStartInfo(path, arguments) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
            var process = Process.Start(psi);
            if (process == null) throw new InvalidOperationException(Path.GetFileName(path) + " did not start.");
            using (process)
            {
                var output = process.StandardOutput.ReadToEndAsync();
                var error = process.StandardError.ReadToEndAsync();
                WaitForExit(process, timeout, cancellationToken, Path.GetFileName(path));
                return new CommandResult { ExitCode = process.ExitCode, Output = (output.GetAwaiter().GetResult() + Environment.NewLine + error.GetAwaiter().GetResult()).Trim() };
            }
        }

        /// <summary>
        /// Each state output must contain an on/off word, or the snapshot is rejected. The lists
        /// keep only lines that start with --app-reg or --dev-hide, the same switches the apply
        /// script writes.
        /// </summary>
        private static HidHideSnapshot ParseHidHideSnapshot(string cloak, string inverse, string apps, string devices)
        {
            if (!HasOnOffState(cloak)) throw new InvalidOperationException("--cloak-state returned an unrecognized state.");
            if (!HasOnOffState(inverse)) throw new InvalidOperationException("--inv-state returned an unrecognized state.");
            return new HidHideSnapshot { CloakingEnabled = IsOn(cloak), InverseEnabled = IsOn(inverse), Applications = CommandValues(apps, "--app-reg"), Devices = CommandValues(devices, "--dev-hide") };
        }

        private static bool HasOnOffState(string value)
        {
            // Word boundaries keep partial words out; for example, 'online' alone does not count
            // as a state.
            return System.Text.RegularExpressions.Regex.IsMatch(value ?? string.Empty, @"\b(true|false|on|off|active|inactive|enabled|disabled)\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        }

        private static bool IsAccessDenied(string value)
        {
            // Two case-insensitive substring tests; a null value is treated as empty.
            return (value ?? string.Empty).IndexOf("access is denied", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   (value ?? string.Empty).IndexOf("0x0005", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static string FormatCommandDetail(string output)
        {
            // Takes the first non-empty trimmed line and cuts it to 180 characters plus '...'. For
            // example, a 200-character line keeps its first 180 characters.
            string first = Lines(output ?? string.Empty).FirstOrDefault();
            if (string.IsNullOrWhiteSpace(first)) return string.Empty;
            if (first.Length > 180) first = first.Substring(0, 180) + "...";
            return ": " + first;
        }

        private static string ReadIfExists(string path)
        {
            // Any read error gives an empty string, which then fails the status parse and is
            // reported.
            try { return File.Exists(path) ? File.ReadAllText(path) : string.Empty; }
            catch { return string.Empty; }
        }

        /// <summary>
        /// Splits on CR and LF, trims each line and drops blank ones.
        /// </summary>
        private static List<string> Lines(string value) { return value.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(l=>l.Trim()).Where(l=>l.Length>0).ToList(); }
        /// <summary>
        /// Example: the line '--app-reg "D:\Tools\x.exe"' gives D:\Tools\x.exe. Only one pair of
        /// outer quotes is removed, empty values are dropped, and path-equal duplicates are kept
        /// once.
        /// </summary>
        private static List<string> CommandValues(string output, string command)
        {
            var values = new List<string>();
            foreach (string line in Lines(output))
                if (line.StartsWith(command, StringComparison.OrdinalIgnoreCase)) { string value = line.Substring(command.Length).Trim(); if (value.Length >= 2 && value[0] == '"' && value[value.Length - 1] == '"') value = value.Substring(1, value.Length - 2); if (value.Length > 0 && !Contains(values, value)) values.Add(value); }
            return values;
        }
        /// <summary>
        /// Negative words are checked first, so text containing both 'on' and 'off' counts as off.
        /// Word boundaries keep 'active' from matching inside 'inactive'.
        /// </summary>
        private static bool IsOn(string value)
        {
            if (System.Text.RegularExpressions.Regex.IsMatch(value ?? string.Empty, @"\b(false|off|inactive|disabled)\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase)) return false;
            return System.Text.RegularExpressions.Regex.IsMatch(value ?? string.Empty, @"\b(true|on|active|enabled)\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        }
        private static bool SameValues(IEnumerable<string> left, IEnumerable<string> right) { var l=new HashSet<string>(left ?? Enumerable.Empty<string>(),StringComparer.OrdinalIgnoreCase); var r=new HashSet<string>(right ?? Enumerable.Empty<string>(),StringComparer.OrdinalIgnoreCase); return l.SetEquals(r); }
        /// <summary>
        /// Normalizes both sides with NormalizePath and compares them case-insensitively; null
        /// entries become empty strings.
        /// </summary>
        private static bool Contains(IEnumerable<string> values, string target) { string normalizedTarget=NormalizePath(target); return values.Any(value => string.Equals(NormalizePath(value), normalizedTarget, StringComparison.OrdinalIgnoreCase)); }
        /// <summary>
        /// Trims spaces and quotes, resolves to a full path and drops trailing separators, so
        /// 'C:\x\' and '"C:\x"' compare equal. Relative values resolve against the current
        /// directory, and values that cannot be resolved fall back to the trimmed text.
        /// </summary>
        private static string NormalizePath(string value) { if(string.IsNullOrWhiteSpace(value)) return string.Empty; try{ return Path.GetFullPath(value.Trim().Trim('"')).TrimEnd(Path.DirectorySeparatorChar,Path.AltDirectorySeparatorChar);}catch{ return value.Trim().Trim('"'); } }
        /// <summary>
        /// Opens with ReadWrite and Delete sharing, so the log can be read while Gremlin is still
        /// writing or rotating it.
        /// </summary>
        private static string[] ReadSharedLines(string path) { using(var stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.ReadWrite|FileShare.Delete)) using(var reader=new StreamReader(stream)) { var lines=new List<string>(); string line; while((line=reader.ReadLine())!=null) lines.Add(line); return lines.ToArray(); } }
        /// <summary>
        /// Polls in 100 ms steps. On cancellation or timeout it kills the process and throws
        /// OperationCanceledException or TimeoutException. The seconds in the message round down
        /// with a floor of 1, so 2500 ms reads '2 seconds'.
        /// </summary>
        private static void WaitForExit(Process process, int timeoutMilliseconds, CancellationToken cancellationToken, string operation)
        {
            DateTime deadline = DateTime.UtcNow.AddMilliseconds(timeoutMilliseconds);
            while (!process.HasExited && DateTime.UtcNow < deadline)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    try { process.Kill(); } catch { }
                    cancellationToken.ThrowIfCancellationRequested();
                }
                process.WaitForExit(100);
            }
            if (process.HasExited) return;

            try { process.Kill(); } catch { }
            throw new TimeoutException(operation + " did not finish within " + Math.Max(1, timeoutMilliseconds / 1000) + " seconds.");
        }
        private static void Delay(int milliseconds, CancellationToken cancellationToken)
        {
            // Waits on the token's handle, so a cancel ends the sleep at once and throws; a full
            // wait returns normally.
            if (cancellationToken.WaitHandle.WaitOne(milliseconds)) cancellationToken.ThrowIfCancellationRequested();
        }
        /// <summary>
        /// Returns the first path that exists, in argument order, or an empty string.
        /// </summary>
        private static string FirstExisting(params string[] paths) { return paths.FirstOrDefault(File.Exists) ?? string.Empty; }
        private static void AddIfFile(ICollection<string> values, string path) { if (File.Exists(path)) values.Add(path); }
        /// <summary>
        /// Adds matches in a folder before going deeper. An access error silently ends the search
        /// of that folder and its remaining subfolders.
        /// </summary>
        private static void SearchForGremlin(ICollection<string> values, string folder, int depth)
        { if (depth < 0 || string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder)) return; try { foreach (string match in Directory.EnumerateFiles(folder, "joystick_gremlin.exe")) values.Add(match); foreach (string child in Directory.EnumerateDirectories(folder)) SearchForGremlin(values, child, depth - 1); } catch { } }
        /// <summary>
        /// Wraps the value in double quotes and doubles any inner quotes; null becomes "".
        /// </summary>
        private static string Quote(string value) { return "\"" + (value ?? string.Empty).Replace("\"", "\"\"") + "\""; }
    }
}
