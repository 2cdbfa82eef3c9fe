/*
 * Checks three controller tools, keyed vjoy, joystickGremlin and hidhide, against their latest
 * published releases, then downloads a chosen installer, verifies its Authenticode signature and
 * runs it elevated. Check loads the stored tool paths and replaces any that no longer name an
 * existing file with detection results. It saves them, queries the release API once per tool and
 * ranks each tool's installer assets. Download writes the chosen asset to a temp folder and
 * rejects an empty or unsigned file, and Install runs the path that Download returned and waits
 * for it. Version text from file metadata, install-directory names and release tags is reduced to
 * numeric form before it is compared.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Security.Cryptography;
using StarLauncher.Models;

namespace StarLauncher.Services
{
    /// <summary>
    /// One row of update state per tool: ReadRelease fills it, Check sets Selected, and Download
    /// and Install read Name, AssetName and DownloadUrl.
    /// </summary>
    public sealed class ControllerToolUpdate
    {
        public string Key { get; set; }
        public string Name { get; set; }
        public string InstalledVersion { get; set; }
        public string InstalledPath { get; set; }
        public string AvailableVersion { get; set; }
        public string DownloadUrl { get; set; }
        public string AssetName { get; set; }
        /// <summary>
        /// Holds display text, but Check compares it against the exact string "Update available" to
        /// preselect rows, so rewording that status in ReadRelease changes which rows are selected.
        /// </summary>
        public string Status { get; set; }
        public string RestartNotice { get; set; }
        public bool Selected { get; set; }
        public string ActionLabel { get; set; }
    }

    public sealed class ControllerUpdateService
    {
        /// <summary>
        /// JavaScriptSerializer turns JSON objects into Dictionary&lt;string, object&gt; and arrays
        /// into object arrays, and the casts in ReadRelease depend on those shapes.
        /// </summary>
        private readonly JavaScriptSerializer _serializer = new JavaScriptSerializer();

        public IList<ControllerToolUpdate> Check(LaunchProfile profile)
        {
            // Sets the process-wide protocol to TLS 1.2 alone before any request is made, which
            // also applies to every other ServicePointManager connection in the process.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            var store = new ControllerPresetStore();
            var presets = store.Load();
            var pathStore = new ControllerToolPathStore();
            var paths = pathStore.LoadAndMigrate(profile, presets);
            var detection = new AppDetectionService();

            foreach (var key in new[] { "vjoy", "joystickGremlin", "hidhide" })
            {
                // A stored path that still names an existing file is kept. Only a missing or stale
                // path is replaced by the first detection hit, and a miss leaves the stored value
                // untouched.
                if (File.Exists(GetPath(paths, key)))
                    continue;

                var detected = detection.Detect(key).FirstOrDefault();
                if (detected != null)
                    SetPath(paths, key, detected.Path);
            }

            // Saved before any network call, so corrected paths persist even when every release
            // check fails.
            pathStore.Save(paths);

            // Extension order only filters assets here, because Any ignores order; the choice
            // among matching assets comes from AssetRank.
            var items = new List<ControllerToolUpdate>
            {
                ReadRelease("vjoy", "vJoy", "jshafer817/vJoy", GetPath(paths, "vjoy"), new[] { ".exe", ".msi" }, "Restart may be required"),
                ReadRelease("joystickGremlin", "Joystick Gremlin", "WhiteMagic/JoystickGremlin", GetPath(paths, "joystickGremlin"), new[] { ".msi", ".exe" }, ""),
                ReadRelease("hidhide", "HidHide", "nefarius/HidHide", GetPath(paths, "hidhide"), new[] { ".exe", ".msi" }, "Restart likely")
            };

            // Only rows that are strictly newer are preselected. Rows with an unknown version and
            // rows for tools that were not detected stay unselected, even though they offer an
            // install.
            foreach (var item in items)
                item.Selected = item.Status == "Update available";
            return items;
        }

        /// <summary>
        /// Blocks until the whole file is fetched. A null progress callback is allowed, and a
        /// non-null one receives WebClient percentages on whichever thread raises the event.
        /// </summary>
        public string Download(ControllerToolUpdate update, Action<int> progress)
        {
            var folder = Path.Combine(Path.GetTempPath(), "Star-Launcher", "ControllerUpdates");
            Directory.CreateDirectory(folder);
            // SafeFileName drops any directory part of the asset name, so the file always lands
            // inside this temp folder.
            var path = Path.Combine(folder, SafeFileName(update.AssetName));

            using (var client = CreateClient())
            {
                client.DownloadProgressChanged += (sender, e) =>
                {
                    if (progress != null)
                        progress(e.ProgressPercentage);
                };
                // GetResult rethrows the original exception instead of an AggregateException, so
                // callers see the WebException directly.
                client.DownloadFileTaskAsync(new Uri(update.DownloadUrl), path).GetAwaiter().GetResult();
            }

            // An empty or missing file is rejected here, before the signature check would report
            // it as merely unsigned.
            if (!File.Exists(path) || new FileInfo(path).Length == 0)
                throw new InvalidOperationException(update.Name + " download was empty.");
            EnsureSigned(path);
            return path;
        }

        /// <summary>
        /// Returns the hash as 64 uppercase hex characters, two per byte through X2. Neither
        /// Download nor Install calls it.
        /// </summary>
        public string Sha256(string path)
        {
            using (var stream = File.OpenRead(path))
            using (var sha = SHA256.Create())
                return string.Concat(sha.ComputeHash(stream).Select(value => value.ToString("X2")));
        }

        public void Install(string path)
        {
            var start = new ProcessStartInfo();
            // An MSI package is handed to msiexec /i with its path quoted so that spaces survive;
            // any other file is executed as it is.
            if (string.Equals(Path.GetExtension(path), ".msi", StringComparison.OrdinalIgnoreCase))
            {
                start.FileName = "msiexec.exe";
                start.Arguments = "/i \"" + path + "\"";
            }
            else
            {
                start.FileName = path;
            }
            start.UseShellExecute = true;
            // The runas verb needs UseShellExecute set to true and raises an elevation prompt. If
            // the user declines the prompt, Process.Start throws a Win32Exception rather than
            // returning null.
            start.Verb = "runas";

            var process = Process.Start(start);
            if (process == null)
                throw new InvalidOperationException("The installer did not start.");
            process.WaitForExit();
            // Zero means success, and 3010 and 1641 are the Windows Installer codes for success
            // with a restart required or already initiated, so all three are accepted.
            if (process.ExitCode != 0 && process.ExitCode != 3010 && process.ExitCode != 1641)
                throw new InvalidOperationException("Installer exited with code " + process.ExitCode + ".");
        }

        /// <summary>
        /// Unlike Check, this overwrites each path with any fresh detection hit even when the
        /// stored file still exists. It then applies the ControllerService results, each one only
        /// if it names an existing file.
        /// </summary>
        public void RefreshDetectedPaths(LaunchProfile profile)
        {
            var detection = new AppDetectionService();
            var presets = new ControllerPresetStore().Load();
            var pathStore = new ControllerToolPathStore();
            var paths = pathStore.LoadAndMigrate(profile, presets);
            foreach (var key in new[] { "vjoy", "joystickGremlin", "hidhide" })
            {
                var detected = detection.Detect(key).FirstOrDefault();
                if (detected != null)
                    SetPath(paths, key, detected.Path);
            }
            var service = new ControllerService();
            var vjoy = service.DetectVJoy();
            var hide = service.DetectHidHide();
            var client = service.DetectHidHideClient();
            var gremlin = service.DetectGremlin();
            // These assignments run after the detection loop, so a ControllerService result
            // replaces the AppDetectionService value for the same field, including a CLI path that
            // SetPath set for hidhide.
            if (File.Exists(vjoy)) paths.VJoyConfigPath = vjoy;
            if (File.Exists(hide)) paths.HidHideCliPath = hide;
            if (File.Exists(client)) paths.HidHideClientPath = client;
            if (File.Exists(gremlin)) paths.GremlinPath = gremlin;
            pathStore.Save(paths);
        }

        /// <summary>
        /// Does not throw: the row starts as "Unable to check", and any failure in the request or
        /// in parsing ends in the catch as "Check failed".
        /// </summary>
        private ControllerToolUpdate ReadRelease(string key, string name, string repository, string installedPath, string[] extensions, string restart)
        {
            var item = new ControllerToolUpdate
            {
                Key = key,
                Name = name,
                InstalledVersion = VersionOf(installedPath),
                InstalledPath = File.Exists(installedPath) ? installedPath : "Not detected",
                RestartNotice = restart,
                Status = "Unable to check"
            };

            try
            {
                string json;
                using (var client = CreateClient())
                    json = client.DownloadString(ReleaseApiBaseAddress() + "repos/" + repository + "/releases/latest");
                var release = _serializer.DeserializeObject(json) as Dictionary<string, object>;
                // A tag such as "v2.2.1" becomes "2.2.1". A missing tag gives an empty string,
                // which NumericVersion turns into 0.0.
                item.AvailableVersion = CleanVersion(GetString(release, "tag_name"));
                var assetsValue = release != null && release.ContainsKey("assets")
                    ? release["assets"] as System.Collections.IEnumerable
                    : null;
                var candidates = new List<Dictionary<string, object>>();
                if (assetsValue != null)
                    candidates.AddRange(assetsValue.Cast<object>().OfType<Dictionary<string, object>>());

                // Keeps assets whose name ends with one of the tool's extensions and does not
                // contain the lowercase word source (the check is case-sensitive), then takes the
                // highest AssetRank. Ties keep the API's order because OrderByDescending is
                // stable.
                var asset = candidates
                    .Where(candidate => extensions.Any(extension => GetString(candidate, "name").EndsWith(extension, StringComparison.OrdinalIgnoreCase)))
                    .Where(candidate => !GetString(candidate, "name").Contains("source"))
                    .OrderByDescending(candidate => AssetRank(key, GetString(candidate, "name")))
                    .FirstOrDefault();
                if (asset == null)
                {
                    item.Status = "Latest release found, but no supported Windows installer is available";
                    item.ActionLabel = "Manual download only";
                    if (string.IsNullOrWhiteSpace(item.InstalledVersion))
                        item.InstalledVersion = File.Exists(installedPath) ? "Version unknown" : "Not detected";
                    return item;
                }
                item.AssetName = GetString(asset, "name");
                item.DownloadUrl = GetString(asset, "browser_download_url");

                // An empty installed version means VersionOf found no usable version: either the
                // file is absent, or neither its metadata nor its path gave one.
                if (string.IsNullOrWhiteSpace(item.InstalledVersion))
                {
                    var present = File.Exists(installedPath);
                    item.Status = present ? "Version unknown — latest can be installed" : "Not detected — latest can be installed";
                    item.InstalledVersion = present ? "Unknown" : "Not detected";
                    item.ActionLabel = present ? "Install latest" : "Install";
                }
                else if (IsNewer(item.AvailableVersion, item.InstalledVersion))
                {
                    item.Status = "Update available";
                    item.ActionLabel = "Update";
                }
                else
                {
                    item.Status = "Current";
                    item.ActionLabel = "Up to date";
                }
            }
            catch (Exception ex)
            {
                // Only the message is kept. AvailableVersion may already be set if the failure
                // happened after the tag was read.
                item.Status = "Check failed: " + ex.Message;
            }
            return item;
        }

        private static string ReleaseApiBaseAddress()
        {
            var configured = System.Configuration.ConfigurationManager.AppSettings["ControllerReleaseApiBaseUrl"];
            // A configured base has whitespace and trailing slashes trimmed and then exactly one
            // slash appended, so it works with or without a trailing slash. An empty or missing
            // setting falls back to the public GitHub API.
            return string.IsNullOrWhiteSpace(configured) ? "https://api.github.com/" : configured.Trim().TrimEnd('/') + "/";
        }

        private static WebClient CreateClient()
        {
            var client = new WebClient();
            var version = Assembly.GetExecutingAssembly().GetName().Version;
            // The GitHub API rejects requests that lack a User-Agent, so one is always sent, built
            // from the assembly's major and minor version.
            client.Headers[HttpRequestHeader.UserAgent] = "Star-Launcher/" + (version == null ? "2.6" : version.Major + "." + version.Minor);
            client.Headers[HttpRequestHeader.Accept] = "application/vnd.github+json";
            return client;
        }

        [DllImport("wintrust.dll")]
        private static extern int WinVerifyTrust(IntPtr window, ref Guid action, ref TrustData data);

        /// <summary>WINTRUST_FILE_INFO.</summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct TrustFileInfo { public int Size; public IntPtr FilePath, File, KnownSubject; }

        /// <summary>WINTRUST_DATA.</summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct TrustData
        {
            public int Size;
            public IntPtr PolicyCallbackData, SipClientData;
            public int UiChoice, RevocationChecks, UnionChoice;
            public IntPtr FileInfo;
            public int StateAction;
            public IntPtr StateData, UrlReference;
            public int ProvFlags, UiContext;
            public IntPtr SignatureSettings;
        }

        /// <summary>Authenticode check of an .exe or .msi: a signature that covers the file as downloaded, from a trusted publisher chain.</summary>
        private static void EnsureSigned(string path)
        {
            // Both unmanaged buffers are freed in finally only after WinVerifyTrust has returned,
            // because TrustFileInfo holds just a pointer to the path string.
            var name = Marshal.StringToHGlobalUni(path);
            var file = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(TrustFileInfo)));
            try
            {
                Marshal.StructureToPtr(new TrustFileInfo { Size = Marshal.SizeOf(typeof(TrustFileInfo)), FilePath = name }, file, false);
                // WINTRUST_ACTION_GENERIC_VERIFY_V2, WTD_UI_NONE, WTD_CHOICE_FILE.
                var action = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
                // Fields left unset stay zero, which means no state action and no revocation
                // checks, so no verification state handle is left to close. Any nonzero result
                // counts as a trust failure.
                var data = new TrustData { Size = Marshal.SizeOf(typeof(TrustData)), UiChoice = 2, UnionChoice = 1, FileInfo = file };
                if (WinVerifyTrust(IntPtr.Zero, ref action, ref data) != 0)
                    throw new InvalidOperationException();
            }
            catch
            {
                // Every failure, including the call's own nonzero result, becomes this single
                // message, and the original error code is not kept.
                throw new InvalidOperationException("The downloaded installer has no readable embedded signature. It was not run.");
            }
            finally
            {
                Marshal.FreeHGlobal(file);
                Marshal.FreeHGlobal(name);
            }
        }

        /// <summary>
        /// For hidhide the client executable stands for the tool, and for vjoy the config
        /// executable does. Unknown keys and null paths give an empty string, for which File.Exists
        /// is false.
        /// </summary>
        private static string GetPath(ControllerToolPaths paths, string key)
        {
            if (paths == null) return string.Empty;
            if (string.Equals(key, "vjoy", StringComparison.OrdinalIgnoreCase)) return paths.VJoyConfigPath;
            if (string.Equals(key, "hidhide", StringComparison.OrdinalIgnoreCase)) return paths.HidHideClientPath;
            if (string.Equals(key, "joystickGremlin", StringComparison.OrdinalIgnoreCase)) return paths.GremlinPath;
            return string.Empty;
        }

        private static void SetPath(ControllerToolPaths paths, string key, string value)
        {
            if (paths == null) return;
            if (string.Equals(key, "vjoy", StringComparison.OrdinalIgnoreCase)) { paths.VJoyConfigPath = value; return; }
            if (string.Equals(key, "hidhide", StringComparison.OrdinalIgnoreCase))
            {
                paths.HidHideClientPath = value;
                // GetDirectoryName returns null for a root path, hence the empty fallback. The CLI
                // path changes only when HidHideCLI.exe sits beside the client.
                var cli = Path.Combine(Path.GetDirectoryName(value) ?? string.Empty, "HidHideCLI.exe");
                if (File.Exists(cli)) paths.HidHideCliPath = cli;
                return;
            }
            if (string.Equals(key, "joystickGremlin", StringComparison.OrdinalIgnoreCase)) paths.GremlinPath = value;
        }

        /// <summary>
        /// Tries the product version, then the file version, then a release number in the path, and
        /// returns empty on any failure. Callers treat empty as no usable version.
        /// </summary>
        private static string VersionOf(string path)
        {
            try
            {
                if (!File.Exists(path))
                    return string.Empty;

                var info = FileVersionInfo.GetVersionInfo(path);
                var productVersion = CleanVersion(info.ProductVersion);
                var fileVersion = CleanVersion(info.FileVersion);

                if (!IsZeroVersion(productVersion))
                    return productVersion;
                if (!IsZeroVersion(fileVersion))
                    return fileVersion;

                // Several vendors publish the real application version in the
                // install directory (e.g. vJoy\Release_2.2.2.0) while embedding
                // an empty/zero version in the executable metadata.
                var match = Regex.Match(path, @"(?:^|[\\\._ -])R(?:elease[_ -]?)?(\d+(?:\.\d+)+)", RegexOptions.IgnoreCase);
                if (match.Success)
                    return "R" + match.Groups[1].Value;

                return string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        private static bool IsZeroVersion(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return true;
            Version parsed;
            return Version.TryParse(NumericVersion(value), out parsed) && parsed.Major == 0 && parsed.Minor == 0 && parsed.Build <= 0 && parsed.Revision <= 0;
        }

        private static string GetString(IDictionary<string, object> values, string key)
        {
            object value;
            // Convert.ToString gives an empty string for a null JSON value, so callers can use
            // EndsWith and Contains without null checks.
            return values != null && values.TryGetValue(key, out value) ? Convert.ToString(value) : string.Empty;
        }

        private static int AssetRank(string key, string name)
        {
            var lower = (name ?? string.Empty).ToLowerInvariant();
            // An .msi scores 20 and anything else 10, plus 10 for setup or installer and plus 5
            // for the tool's own word. For example, hidhide_1.5.exe scores 15 under hidhide and
            // vjoysetup.exe scores 25 under vjoy.
            var rank = lower.EndsWith(".msi") ? 20 : 10;
            if (lower.Contains("setup") || lower.Contains("installer")) rank += 10;
            if (key == "hidhide" && lower.Contains("hidhide")) rank += 5;
            if (key == "vjoy" && lower.Contains("vjoy")) rank += 5;
            if (key == "joystickGremlin" && lower.Contains("gremlin")) rank += 5;
            return rank;
        }

        private static string CleanVersion(string value)
        {
            return (value ?? string.Empty).Trim().TrimStart('v', 'V').Replace("Release_", string.Empty).Replace("Release ", string.Empty);
        }

        private static bool IsNewer(string available, string installed)
        {
            Version a;
            Version b;
            // Returns true only when available is strictly greater. Version treats missing parts
            // as lower, so 2.2 is less than 2.2.0.
            return Version.TryParse(NumericVersion(available), out a) && Version.TryParse(NumericVersion(installed), out b) && a > b;
        }

        private static string NumericVersion(string value)
        {
            var text = new string((value ?? string.Empty).SkipWhile(character => !char.IsDigit(character)).TakeWhile(character => char.IsDigit(character) || character == '.').ToArray()).Trim('.');
            return string.IsNullOrWhiteSpace(text) ? "0.0" : text.Contains(".") ? text : text + ".0";
        }

        private static string SafeFileName(string value)
        {
            var name = Path.GetFileName(value);
            // A name that is empty or ends in a directory separator falls back to the fixed .exe
            // name, which Install then runs directly rather than through msiexec.
            return string.IsNullOrWhiteSpace(name) ? "controller-update.exe" : name;
        }
    }
}
