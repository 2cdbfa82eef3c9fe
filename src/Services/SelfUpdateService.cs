using System;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace StarLauncher.Services
{
    public sealed class SelfUpdateCheckResult
    {
        public SelfUpdateState State { get; set; }
        public SelfUpdateMetadata Metadata { get; set; }
        public string Message { get; set; }
    }

    /// <summary>Checks Star-Launcher's update feed and downloads a verified release ZIP for SelfUpdateInstaller.</summary>
    public static class SelfUpdateService
    {
        private const string DefaultFeedUrl = "https://github.com/EXAMPLE_OWNER/Star-Launcher/releases/latest/download/star-launcher-feed.json";

        private static string DownloadsFolder
        {
            get { return Path.Combine(Path.GetTempPath(), "Star-Launcher", "SelfUpdate"); }
        }

        public static SemanticVersion RunningVersion
        {
            get
            {
                var version = Assembly.GetExecutingAssembly().GetName().Version;
                SemanticVersion running;
                SemanticVersion.TryParse(version.Major + "." + version.Minor + "." + Math.Max(0, version.Build), out running);
                return running;
            }
        }

        public static SelfUpdateCheckResult Check()
        {
            var metadata = ReadFeed();
            SemanticVersion offered;
            SemanticVersion.TryParse(metadata.version, out offered);
            if (offered.CompareTo(RunningVersion) <= 0)
                return new SelfUpdateCheckResult { State = SelfUpdateState.Current, Metadata = metadata, Message = "Star-Launcher " + RunningVersion + " is the latest version." };
            string message;
            var executable = Assembly.GetExecutingAssembly().Location;
            if (!string.Equals(Path.GetFileName(executable), "Star-Launcher.exe", StringComparison.OrdinalIgnoreCase))
                message = "Automatic update requires the portable executable to be named Star-Launcher.exe.";
            else if (CanWriteInstallDirectory(Path.GetDirectoryName(executable), out message))
                return new SelfUpdateCheckResult { State = SelfUpdateState.UpdateAvailable, Metadata = metadata, Message = (metadata.displayVersion ?? metadata.version) + " is available." };
            return new SelfUpdateCheckResult { State = SelfUpdateState.UnsupportedInstalledVersion, Metadata = metadata, Message = message };
        }

        /// <summary>Downloads the feed's ZIP into a new work folder and returns its path once its size and SHA-256 match the feed.</summary>
        public static string Download(SelfUpdateMetadata metadata, Action<int> progress)
        {
            if (metadata == null) throw new ArgumentNullException("metadata");
            var folder = Path.Combine(DownloadsFolder, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            var zip = Path.Combine(folder, "Star-Launcher-" + metadata.version + ".zip");
            try
            {
                using (var client = new WebClient())
                {
                    client.DownloadProgressChanged += (sender, e) => { if (progress != null) progress(e.ProgressPercentage); };
                    client.DownloadFileTaskAsync(new Uri(metadata.url), zip).GetAwaiter().GetResult();
                }
            }
            catch (Exception ex)
            {
                TryDeleteDirectory(folder);
                throw new SelfUpdateException("The update could not be downloaded: " + ex.Message, ex);
            }
            if (new FileInfo(zip).Length != metadata.size || !string.Equals(SelfUpdateInstaller.HashFile(zip), metadata.sha256, StringComparison.OrdinalIgnoreCase))
            {
                TryDeleteDirectory(folder);
                throw new SelfUpdateException("The downloaded update did not match the size and SHA-256 that the release feed gives, so it was deleted.");
            }
            return zip;
        }

        public static void CleanupStaleDownloads()
        {
            try
            {
                if (!Directory.Exists(DownloadsFolder)) return;
                foreach (var folder in Directory.GetDirectories(DownloadsFolder)) TryDeleteDirectory(folder);
            }
            catch { }
        }

        public static bool CanWriteInstallDirectory(string directory, out string message)
        {
            message = string.Empty;
            var probe = Path.Combine(directory ?? string.Empty, ".star-launcher-write-test-" + Guid.NewGuid().ToString("N"));
            try
            {
                File.WriteAllText(probe, "update check");
                File.Delete(probe);
                return true;
            }
            catch (Exception ex)
            {
                message = "Star-Launcher cannot write to its folder (" + directory + "), so it cannot update itself there: " + ex.Message
                    + " Move Star-Launcher to a folder you can write to, or install the update by hand.";
                return false;
            }
        }

        public static void TryDeleteDirectory(string path)
        {
            try { if (Directory.Exists(path)) Directory.Delete(path, true); }
            catch { }
        }

        private static SelfUpdateMetadata ReadFeed()
        {
            var address = ConfigurationManager.AppSettings["SelfUpdateFeedUrl"];
            if (string.IsNullOrWhiteSpace(address)) address = DefaultFeedUrl;
            SelfUpdateMetadata metadata;
            try
            {
                using (var client = new WebClient())
                {
                    client.Headers[HttpRequestHeader.UserAgent] = "Star-Launcher/" + RunningVersion;
                    metadata = new JavaScriptSerializer().Deserialize<SelfUpdateMetadata>(client.DownloadString(address));
                }
            }
            catch (Exception ex)
            {
                throw new SelfUpdateException("The update feed could not be read: " + ex.Message, ex);
            }
            SemanticVersion offered;
            Uri url;
            if (metadata == null || !SemanticVersion.TryParse(metadata.version, out offered) || !Uri.TryCreate(metadata.url, UriKind.Absolute, out url)
                || metadata.size <= 0 || !Regex.IsMatch(metadata.sha256 ?? string.Empty, "^[0-9a-fA-F]{64}$"))
                throw new SelfUpdateException("The update feed did not describe a valid release.");
            return metadata;
        }
    }
}
