using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using StarLauncher.Models;

namespace StarLauncher.Services
{
    /// <summary>Opens a set of addresses together in one new browser window.</summary>
    public sealed class BrowserLauncher
    {
        private static readonly string[] BrowserExecutables = { "msedge.exe", "chrome.exe", "firefox.exe", "brave.exe", "opera.exe", "launcher.exe", "vivaldi.exe" };
        private readonly WindowPlacementService _placement = new WindowPlacementService();

        public void OpenWindow(IEnumerable<string> urls, string browserPath, CapturedWindowPlacement placement)
        {
            var addresses = (urls ?? Enumerable.Empty<string>()).Where(url => !string.IsNullOrWhiteSpace(url)).Select(url => url.Trim()).ToList();
            if (addresses.Count == 0) return;
            bool useDefault = string.IsNullOrWhiteSpace(browserPath);
            if (!useDefault && !File.Exists(browserPath)) throw new InvalidOperationException("The browser was not found at " + browserPath + ".");
            var processName = useDefault ? placement == null ? null : placement.ProcessName : Path.GetFileNameWithoutExtension(browserPath);
            var before = placement == null ? null : _placement.Snapshot(processName);
            if (useDefault)
            {
                foreach (var url in addresses) Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            else
            {
                Process.Start(new ProcessStartInfo(browserPath, Arguments(browserPath, addresses)) { UseShellExecute = false });
            }
            if (placement != null) _placement.PlaceNewWindow(processName, before, placement, 15);
        }

        public IList<string> FindInstalledBrowsers()
        {
            var found = new List<string>();
            foreach (var hive in new[] { Registry.CurrentUser, Registry.LocalMachine })
            {
                foreach (var clientsPath in new[] { @"SOFTWARE\Clients\StartMenuInternet", @"SOFTWARE\WOW6432Node\Clients\StartMenuInternet" })
                {
                    try
                    {
                        using (var clients = hive.OpenSubKey(clientsPath))
                        {
                            if (clients == null) continue;
                            foreach (var name in clients.GetSubKeyNames())
                            using (var command = clients.OpenSubKey(name + @"\shell\open\command"))
                            {
                                if (command != null) found.Add(ExecutableOf(Convert.ToString(command.GetValue(string.Empty))));
                            }
                        }
                    }
                    catch { }
                }
            }
            var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            var programFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
            var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            foreach (var root in new[] { programFiles, programFilesX86, localAppData })
            {
                found.Add(Path.Combine(root, "Microsoft", "Edge", "Application", "msedge.exe"));
                found.Add(Path.Combine(root, "Google", "Chrome", "Application", "chrome.exe"));
                found.Add(Path.Combine(root, "Mozilla Firefox", "firefox.exe"));
                found.Add(Path.Combine(root, "BraveSoftware", "Brave-Browser", "Application", "brave.exe"));
                found.Add(Path.Combine(root, "Vivaldi", "Application", "vivaldi.exe"));
                found.Add(Path.Combine(root, "Opera", "launcher.exe"));
            }
            found.Add(Path.Combine(localAppData, "Programs", "Opera", "launcher.exe"));
            return found
                .Where(path => !string.IsNullOrWhiteSpace(path) && BrowserExecutables.Contains(Path.GetFileName(path), StringComparer.OrdinalIgnoreCase) && File.Exists(path))
                .Select(Path.GetFullPath)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        private static string Arguments(string browserPath, IList<string> urls)
        {
            if (Path.GetFileNameWithoutExtension(browserPath).IndexOf("firefox", StringComparison.OrdinalIgnoreCase) >= 0)
                return string.Join(" ", urls.Select((url, index) => (index == 0 ? "-new-window " : "-new-tab ") + Quote(url)));
            return "--new-window " + string.Join(" ", urls.Select(Quote));
        }

        private static string ExecutableOf(string command)
        {
            var value = (command ?? string.Empty).Trim();
            if (value.StartsWith("\"", StringComparison.Ordinal))
            {
                var end = value.IndexOf('"', 1);
                return end > 0 ? value.Substring(1, end - 1) : value.Trim('"');
            }
            var exe = value.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
            return exe > 0 ? value.Substring(0, exe + 4) : value;
        }

        private static string Quote(string value)
        {
            return "\"" + value.Replace("\"", "%22") + "\"";
        }
    }
}
