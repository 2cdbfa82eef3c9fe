/*
 * Tests the self-update path end to end against LocalServer. Check reads a JSON feed and compares
 * its version with the running build. Download fetches the ZIP and verifies its SHA-256.
 * ApplyVerifiedPackage installs a staged ZIP into a folder only after its file set, version and
 * hashes check out. SemanticVersion parsing and ordering are tested last. Packages are built from
 * the real Star-Launcher.exe next to the tests, so their hashes and version are genuine; tests
 * break one piece at a time to reach each refusal.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Web.Script.Serialization;
using StarLauncher.Services;
using Xunit;

namespace StarLauncher.Tests
{
    public class SelfUpdateTests
    {
        private readonly string _work;
        private readonly string _executable = typeof(SelfUpdateInstaller).Assembly.Location;

        public SelfUpdateTests() { _work = TestEnvironment.Reset(); }

        /// <summary>A release ZIP as the project publishes it, built from the test's own Star-Launcher.exe (version 2.6.0).</summary>
        private byte[] ReleaseZip(string manifestVersion, string manifestHash = null, bool extraFile = false)
        {
            var exe = File.ReadAllBytes(_executable);
            var hash = SelfUpdateInstaller.HashFile(_executable);
            // manifestHash replaces only the manifest's hash; SHA256SUMS.txt always keeps the real
            // one, so the two can be made to disagree.
            var manifest = new SelfUpdateReleaseManifest
            {
                product = "Star-Launcher", channel = "Stable", version = manifestVersion,
                files = new List<SelfUpdateReleaseFile> { new SelfUpdateReleaseFile { name = "Star-Launcher.exe", size = exe.Length, sha256 = manifestHash ?? hash } }
            };
            var files = new Dictionary<string, byte[]>
            {
                { "README.md", new byte[] { 35, 10 } },
                { "release-manifest.json", System.Text.Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(manifest)) },
                { "SHA256SUMS.txt", System.Text.Encoding.UTF8.GetBytes(hash + "  Star-Launcher.exe\n") },
                { "Star-Launcher.exe", exe }
            };
            // An optional fifth entry, so the package no longer has the expected file set.
            if (extraFile) files.Add("extra.dll", new byte[] { 1 });
            using (var buffer = new MemoryStream())
            {
                // Every entry goes under one top folder, "Star-Launcher-<version>/". Disposing the
                // archive before ToArray writes the end of the ZIP; without that the bytes would
                // be incomplete.
                using (var archive = new ZipArchive(buffer, ZipArchiveMode.Create, true))
                    foreach (var file in files)
                        using (var entry = archive.CreateEntry("Star-Launcher-" + manifestVersion + "/" + file.Key).Open())
                            entry.Write(file.Value, 0, file.Value.Length);
                return buffer.ToArray();
            }
        }

        private static string Feed(string version, byte[] zip, string hash = null)
        {
            return new JavaScriptSerializer().Serialize(new SelfUpdateMetadata
            {
                version = version, displayVersion = "Star-Launcher " + version, url = LocalServer.Address + "star-launcher/update.zip",
                size = zip.Length, sha256 = hash ?? BitConverter.ToString(System.Security.Cryptography.SHA256.Create().ComputeHash(zip)).Replace("-", string.Empty)
            });
        }

        [Fact]
        public void CheckOffersANewerFeedVersionAndDownloadVerifiesIt()
        {
            var zip = ReleaseZip("2.7.0");
            using (var server = new LocalServer())
            {
                server.Add("star-launcher/update.zip", zip);
                // "v2.7" parses as 2.7.0, newer than the running 2.6.0, so Check offers the update
                // and passes the display text through unchanged.
                server.Add("star-launcher/feed.json", Feed("v2.7", zip));

                var check = SelfUpdateService.Check();
                Assert.Equal(SelfUpdateState.UpdateAvailable, check.State);
                Assert.Equal("Star-Launcher v2.7", check.Metadata.displayVersion);

                var path = SelfUpdateService.Download(check.Metadata, null);
                Assert.Equal(zip, File.ReadAllBytes(path));
                // Removes the per-download folder; its parent stays and is listed below.
                SelfUpdateService.TryDeleteDirectory(Path.GetDirectoryName(path));

                server.Add("star-launcher/feed.json", Feed("2.6.0", zip));
                // An equal feed version, 2.6.0, counts as current rather than as an update.
                Assert.Equal(SelfUpdateState.Current, SelfUpdateService.Check().State);

                // 64 hex characters of the right length that do not match: Check still returns
                // metadata, and only Download notices.
                server.Add("star-launcher/feed.json", Feed("2.7.0", zip, new string('a', 64)));
                var mismatched = SelfUpdateService.Check().Metadata;
                var downloads = Path.Combine(Path.GetTempPath(), "Star-Launcher", "SelfUpdate");
                var before = Directory.GetDirectories(downloads);
                var error = Assert.Throws<SelfUpdateException>(() => SelfUpdateService.Download(mismatched, null));
                Assert.Contains("did not match", error.Message);
                // The failed download must leave no new folder behind under the temp SelfUpdate
                // folder.
                Assert.Equal(before, Directory.GetDirectories(downloads));
            }
            // With the server gone, Check throws SelfUpdateException instead of returning a state.
            Assert.Throws<SelfUpdateException>(() => SelfUpdateService.Check());
        }

        private SelfUpdateCommand Stage(byte[] zip, string expectedVersion, out string install)
        {
            // The install folder gets four placeholder files reading "old <name>", so any
            // overwrite or leftover is visible afterwards.
            install = Path.Combine(_work, "install");
            Directory.CreateDirectory(install);
            foreach (var name in new[] { "README.md", "release-manifest.json", "SHA256SUMS.txt", "Star-Launcher.exe" })
                File.WriteAllText(Path.Combine(install, name), "old " + name);
            var updateFolder = Path.Combine(_work, "update");
            Directory.CreateDirectory(updateFolder);
            var zipPath = Path.Combine(updateFolder, "update.zip");
            File.WriteAllBytes(zipPath, zip);
            return new SelfUpdateCommand { ParentProcessId = 1, InstallDirectory = install, ZipPath = zipPath, ExpectedVersion = expectedVersion };
        }

        [Fact]
        public void TheHelperInstallsAVerifiedPackage()
        {
            string install;
            // The expected version 2.6.0 matches the packaged executable, so every check passes.
            SelfUpdateInstaller.ApplyVerifiedPackage(Stage(ReleaseZip("2.6.0"), "2.6.0", out install));

            Assert.Equal(File.ReadAllBytes(_executable), File.ReadAllBytes(Path.Combine(install, "Star-Launcher.exe")));
            Assert.StartsWith(SelfUpdateInstaller.HashFile(_executable), File.ReadAllText(Path.Combine(install, "SHA256SUMS.txt")));
            // Exactly the four package files remain; they replaced the placeholders, and nothing
            // was added.
            Assert.Equal(4, Directory.GetFiles(install).Length);
        }

        [Fact]
        public void TheHelperRefusesPackagesThatDoNotMatchAndKeepsTheInstalledFiles()
        {
            // Each case breaks one check: an extra file, a 2.7.0 expectation for a 2.6.0
            // executable, and a manifest hash of zeros that the executable cannot match.
            var refusals = new[]
            {
                new { Zip = ReleaseZip("2.6.0", extraFile: true), Expected = "2.6.0", Message = "The staged package contained an unexpected file set." },
                new { Zip = ReleaseZip("2.7.0"), Expected = "2.7.0", Message = "The staged executable version did not match the release feed." },
                new { Zip = ReleaseZip("2.6.0", new string('0', 64)), Expected = "2.6.0", Message = "The staged executable did not match its release manifest." }
            };
            foreach (var refusal in refusals)
            {
                string install;
                var command = Stage(refusal.Zip, refusal.Expected, out install);
                var error = Assert.Throws<SelfUpdateException>(() => SelfUpdateInstaller.ApplyVerifiedPackage(command));
                Assert.Equal(refusal.Message, error.Message);
                // A refused package leaves the installed files as they were.
                Assert.Equal("old Star-Launcher.exe", File.ReadAllText(Path.Combine(install, "Star-Launcher.exe")));
                Assert.Equal("old README.md", File.ReadAllText(Path.Combine(install, "README.md")));
                // Both folders are deleted so the next case's Stage starts from empty folders.
                Directory.Delete(Path.Combine(_work, "install"), true);
                Directory.Delete(Path.Combine(_work, "update"), true);
            }
        }

        [Fact]
        public void SemanticVersionsOrderByPartsAndRefuseOtherText()
        {
            SemanticVersion a, b, c, d;
            // "v2.10" is accepted with the patch taken as 0, as the next assertions show.
            Assert.True(SemanticVersion.TryParse("v2.10", out a));
            Assert.True(SemanticVersion.TryParse("2.9.12", out b));
            Assert.True(SemanticVersion.TryParse(" V2.10.0 ", out c));
            Assert.True(SemanticVersion.TryParse("3.0.1", out d));
            Assert.Equal(new[] { 2, 10, 0 }, new[] { a.Major, a.Minor, a.Patch });
            // Parts compare as numbers, so 2.10.0 is newer than 2.9.12; the padded "V2.10.0"
            // equals "v2.10", and any version ranks above null.
            Assert.True(a.CompareTo(b) > 0);
            Assert.Equal(0, a.CompareTo(c));
            Assert.True(d.CompareTo(a) > 0);
            Assert.True(b.CompareTo(null) > 0);
            // Refused: null, empty, one part, four parts, a non-numeric part, a negative sign, an
            // empty part, a prerelease suffix and a doubled prefix; each failure leaves the out
            // value null.
            foreach (var text in new[] { null, "", "2", "2.6.0.1", "2.x.0", "-1.2.3", "2..3", "2.6.0-beta", "vv2.6" })
            {
                SemanticVersion refused;
                Assert.False(SemanticVersion.TryParse(text, out refused), text);
                Assert.Null(refused);
            }
        }
    }
}
