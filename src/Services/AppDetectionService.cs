/*
 * Finds installed copies of helper programs by lookup key, from three sources: fixed install
 * paths, Windows uninstall registry entries, and a bounded crawl of common folders. Every
 * candidate passes through Add, which keeps only existing files, de-duplicates by full path so the
 * first source to report a path wins, and reads the file version. Detect sorts the results by
 * source rank, then by newest write time, and DetectAll runs Detect once per distinct key,
 * ignoring case.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace StarLauncher.Services
{
    public sealed class AppDetectionService
    {
        /// <summary>
        /// Maps each supported key to the executable names that identify it; lookups ignore case,
        /// and a key not listed makes Detect return an empty list.
        /// </summary>
        private static readonly IDictionary<string, string[]> FileNames =
            new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
            {
                ["vjoy"] = new[] { "vJoyConfig.exe" },
                ["hidhide"] = new[] { "HidHideClient.exe", "HidHideCLI.exe" },
                ["joystickGremlin"] = new[] { "joystick_gremlin.exe" },
                ["trackir"] = new[] { "TrackIR5.exe", "TrackIR.exe" },
                ["tobii"] = new[] { "Tobii.GameHub.exe", "TobiiGhost.exe" },
                ["openTrack"] = new[] { "opentrack.exe" },
                ["blueprintTracker"] = new[] { "SCBlueprintTracker.exe", "SC Blueprint Tracker.exe" },
                ["gameGlass"] = new[] { "GameGlass.exe" },
                ["voiceAttack"] = new[] { "VoiceAttack.exe" },
                ["wingmanAi"] = new[] { "WingmanAI.exe", "Wingman AI.exe" },
                ["rsiLauncher"] = new[] { "RSI Launcher.exe" }
            };

        public IList<DetectedApplication> Detect(string key)
        {
            string[] names;
            if (!FileNames.TryGetValue(key, out names)) return new List<DetectedApplication>();
            var found = new Dictionary<string, DetectedApplication>(StringComparer.OrdinalIgnoreCase);
            // Sources run in rank order, so a path found by several of them keeps its
            // highest-ranked Source label, because Add ignores paths already present.
            foreach (var path in KnownPaths(key)) Add(found, key, path, "Known location");
            foreach (var path in InstalledApplicationPaths(names)) Add(found, key, path, "Windows installed applications");
            // One budget is shared across all roots and decremented by reference inside Search;
            // once it reaches zero, the remaining roots are skipped.
            var budget = 5000;
            foreach (var root in SearchRoots())
            {
                if (budget <= 0) break;
                Search(root, key, names, found, 4, ref budget);
            }
            // Known locations rank 3, registry hits 2 and folder-search hits 1, so a registry hit
            // always precedes a folder hit; within a rank, newer files come first, and unreadable
            // ones sort last via DateTime.MinValue.
            return found.Values.OrderByDescending(item => SourceRank(item.Source)).ThenByDescending(item => SafeWriteTime(item.Path)).ToList();
        }

        public IDictionary<string, IList<DetectedApplication>> DetectAll(IEnumerable<string> keys)
        {
            // A null sequence gives an empty dictionary; Distinct uses the same comparer as the
            // dictionary, so keys differing only by case cannot make ToDictionary throw.
            return (keys ?? Enumerable.Empty<string>()).Distinct(StringComparer.OrdinalIgnoreCase)
                .ToDictionary(key => key, Detect, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Only some keys have fixed paths, and the rest return an empty list; existence is not
        /// checked here because Add filters out missing files.
        /// </summary>
        private static IEnumerable<string> KnownPaths(string key)
        {
            var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            var programFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
            var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var paths = new List<string>();
            if (key == "vjoy")
            {
                paths.Add(Path.Combine(programFiles, "vJoy", "x64", "vJoyConfig.exe"));
                paths.Add(Path.Combine(programFilesX86, "vJoy", "x64", "vJoyConfig.exe"));
            }
            else if (key == "hidhide") paths.Add(Path.Combine(programFiles, "Nefarius Software Solutions", "HidHide", "x64", "HidHideClient.exe"));
            else if (key == "joystickGremlin")
            {
                paths.Add(Path.Combine(programFilesX86, "H2ik", "Joystick Gremlin", "joystick_gremlin.exe"));
                paths.Add(Path.Combine(programFiles, "Joystick Gremlin", "joystick_gremlin.exe"));
                paths.Add(Path.Combine(localAppData, "Programs", "Joystick Gremlin", "joystick_gremlin.exe"));
            }
            else if (key == "rsiLauncher") paths.Add(Path.Combine(programFiles, "Roberts Space Industries", "RSI Launcher", "RSI Launcher.exe"));
            return paths;
        }

        /// <summary>
        /// Reads uninstall entries in both registry views of the current-user and local-machine
        /// hives. An entry adds its DisplayIcon path when that file exists and has a wanted name,
        /// and adds each wanted name joined to its InstallLocation when that file exists.
        /// </summary>
        private static IEnumerable<string> InstalledApplicationPaths(IEnumerable<string> names)
        {
            var executableNames = new HashSet<string>(names, StringComparer.OrdinalIgnoreCase);
            var paths = new List<string>();
            foreach (var hive in new[] { Registry.CurrentUser, Registry.LocalMachine })
            {
                foreach (var subKeyPath in new[] { @"Software\Microsoft\Windows\CurrentVersion\Uninstall", @"Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall" })
                {
                    // If an uninstall root cannot be opened or read, the empty catch abandons the
                    // rest of that root and moves on to the next one.
                    try
                    {
                        using (var root = hive.OpenSubKey(subKeyPath))
                        {
                            if (root == null) continue;
                            foreach (var item in root.GetSubKeyNames())
                            using (var key = root.OpenSubKey(item))
                            {
                                if (key == null) continue;
                                // Example: a DisplayIcon of "C:\App\a.exe",0 is reduced by
                                // CleanPath to C:\App\a.exe before the existence and name checks.
                                var display = CleanPath(Convert.ToString(key.GetValue("DisplayIcon")));
                                if (File.Exists(display) && executableNames.Contains(Path.GetFileName(display))) paths.Add(display);
                                var installLocation = Convert.ToString(key.GetValue("InstallLocation"));
                                // Values with invalid path characters are skipped before
                                // Path.Combine, which throws on them.
                                if (string.IsNullOrWhiteSpace(installLocation) || installLocation.IndexOfAny(Path.GetInvalidPathChars()) >= 0) continue;
                                foreach (var executableName in executableNames)
                                {
                                    var candidate = Path.Combine(installLocation, executableName);
                                    if (File.Exists(candidate)) paths.Add(candidate);
                                }
                            }
                        }
                    }
                    catch { }
                }
            }
            return paths;
        }

        /// <summary>
        /// Searches Program Files, Program Files (x86), Games and Apps on each ready fixed drive,
        /// plus the user's desktop, Downloads and Documents; only existing folders are kept, and
        /// the case-insensitive set drops repeated paths.
        /// </summary>
        private static IEnumerable<string> SearchRoots()
        {
            var roots = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var drive in DriveInfo.GetDrives().Where(drive => drive.DriveType == DriveType.Fixed && drive.IsReady))
            {
                AddRoot(roots, Path.Combine(drive.RootDirectory.FullName, "Program Files"));
                AddRoot(roots, Path.Combine(drive.RootDirectory.FullName, "Program Files (x86)"));
                AddRoot(roots, Path.Combine(drive.RootDirectory.FullName, "Games"));
                AddRoot(roots, Path.Combine(drive.RootDirectory.FullName, "Apps"));
            }
            var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            AddRoot(roots, Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
            AddRoot(roots, Path.Combine(userProfile, "Downloads"));
            AddRoot(roots, Path.Combine(userProfile, "Documents"));
            return roots;
        }

        private static void AddRoot(ISet<string> roots, string path)
        {
            if (!string.IsNullOrWhiteSpace(path) && Directory.Exists(path)) roots.Add(path);
        }

        /// <summary>
        /// Depth-first search: in each folder it checks for every wanted file directly inside, then
        /// recurses into up to min(budget, 500) children with depth reduced by one. Example: from a
        /// root at depth 4, files are found at most four levels below it.
        /// </summary>
        private static void Search(string root, string key, IEnumerable<string> names, IDictionary<string, DetectedApplication> found, int depth, ref int budget)
        {
            if (depth < 0 || budget <= 0) return;
            // An access or I/O error in a folder silently abandons that folder and its remaining
            // children.
            try
            {
                foreach (var name in names)
                {
                    var file = Path.Combine(root, name);
                    if (File.Exists(file)) Add(found, key, file, "Folder search");
                }
                if (depth == 0) return;
                foreach (var child in Directory.EnumerateDirectories(root).Take(Math.Min(budget, 500)))
                {
                    budget--;
                    if (budget <= 0) return;
                    var name = Path.GetFileName(child);
                    // Children starting with $, and Windows or WinSxS folders, are skipped but
                    // have already cost one unit of budget.
                    if (name.StartsWith("$") || name.Equals("Windows", StringComparison.OrdinalIgnoreCase) || name.Equals("WinSxS", StringComparison.OrdinalIgnoreCase)) continue;
                    Search(child, key, names, found, depth - 1, ref budget);
                }
            }
            catch { }
        }

        private static void Add(IDictionary<string, DetectedApplication> found, string key, string path, string source)
        {
            if (!File.Exists(path)) return;
            // Keying by full path lets the same file reached through two spellings count once.
            var normalized = Path.GetFullPath(path);
            if (found.ContainsKey(normalized)) return;
            var version = string.Empty;
            // Version stays empty when the file has no version resource or cannot be read.
            try { version = FileVersionInfo.GetVersionInfo(normalized).FileVersion ?? string.Empty; }
            catch { }
            found[normalized] = new DetectedApplication { Key = key, Path = normalized, Version = version, Source = source };
        }

        private static string CleanPath(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return string.Empty;
            return value.Trim().Trim('"').Split(',')[0].Trim().Trim('"');
        }

        /// <summary>
        /// Labels must match the strings passed to Add exactly; any other label ranks lowest.
        /// </summary>
        private static int SourceRank(string source)
        {
            if (source == "Known location") return 3;
            if (source == "Windows installed applications") return 2;
            return 1;
        }

        private static DateTime SafeWriteTime(string path)
        {
            try { return File.GetLastWriteTimeUtc(path); }
            catch { return DateTime.MinValue; }
        }
    }
}
