/*
 * Tests ControllerUpdateService against LocalServer, which serves release JSON and files at fixed
 * routes. Check reads each tool's installed version from the paths in ControllerToolPathStore,
 * compares it with the latest release tag and picks an installer asset. Download fetches an asset
 * into a temp folder, then refuses empty or unsigned files. Leaving a using block stops the
 * server, which the offline check relies on.
 */
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using StarLauncher.Services;
using Xunit;

namespace StarLauncher.Tests
{
    public class ControllerUpdateServiceTests
    {
        private readonly string _work;

        public ControllerUpdateServiceTests() { _work = TestEnvironment.Reset(); }

        /// <summary>
        /// Builds a release body with tag_name and an assets array whose download addresses point
        /// back at LocalServer's files/ route.
        /// </summary>
        private static string Release(string tag, params string[] assets)
        {
            return new JavaScriptSerializer().Serialize(new
            {
                tag_name = tag,
                assets = assets.Select(name => new { name, browser_download_url = LocalServer.Address + "files/" + name })
            });
        }

        /// <summary>vJoy and Joystick Gremlin "installed" as copies of Star-Launcher.exe, whose file version is 2.6.0.</summary>
        private void InstallTools()
        {
            // Only the two copied paths are saved, so HidHide has no installed path.
            var exe = typeof(ControllerUpdateService).Assembly.Location;
            var vJoy = Path.Combine(_work, "vJoyConfig.exe");
            var gremlin = Path.Combine(_work, "joystick_gremlin.exe");
            File.Copy(exe, vJoy);
            File.Copy(exe, gremlin);
            new ControllerToolPathStore().Save(new ControllerToolPaths { VJoyConfigPath = vJoy, GremlinPath = gremlin });
        }

        [Fact]
        public void CheckComparesInstalledVersionsWithTheLatestReleases()
        {
            InstallTools();
            using (var server = new LocalServer())
            {
                // The vJoy release lists five assets, of which the service must pick one.
                // HidHide's release has no installer.
                server.Add("github/repos/jshafer817/vJoy/releases/latest", Release("v2.6.0", "vJoy-sources-installer.msi", "vJoySetup.exe", "vJoy.msi", "vJoyInstaller.msi", "vJoy.zip"));
                server.Add("github/repos/WhiteMagic/JoystickGremlin/releases/latest", Release("R14", "joystick-gremlin.msi"));
                server.Add("github/repos/nefarius/HidHide/releases/latest", Release("v1.5.0", "HidHide-source.zip", "README.md"));

                var items = new ControllerUpdateService().Check(null);

                var vJoy = items.Single(item => item.Key == "vjoy");
                // Tag v2.6.0 matches the installed 2.6.0 once the v is set aside, so vJoy is
                // current and left unselected.
                Assert.Equal("Current", vJoy.Status);
                Assert.False(vJoy.Selected);
                // Only the first five characters are compared, so the read file version may have
                // further parts.
                Assert.Equal("2.6.0", vJoy.InstalledVersion.Substring(0, 5));
                Assert.Equal("2.6.0", vJoy.AvailableVersion);
                Assert.Equal("vJoyInstaller.msi", vJoy.AssetName);
                Assert.Equal(LocalServer.Address + "files/vJoyInstaller.msi", vJoy.DownloadUrl);
                var gremlin = items.Single(item => item.Key == "joystickGremlin");
                // R14 does not match the installed version, so an update is offered and
                // preselected.
                Assert.Equal("Update available", gremlin.Status);
                Assert.True(gremlin.Selected);
                var hidHide = items.Single(item => item.Key == "hidhide");
                // Without an installer asset the item offers only a manual download, with no URL,
                // and is not selected.
                Assert.Equal("Manual download only", hidHide.ActionLabel);
                Assert.Null(hidHide.DownloadUrl);
                Assert.False(hidHide.Selected);
            }

            // With the server stopped, each item reports a failed check in its Status instead of
            // Check throwing.
            var offline = new ControllerUpdateService().Check(null);
            Assert.All(offline, item => Assert.StartsWith("Check failed: ", item.Status));
        }

        [Fact]
        public void DownloadWritesTheAssetAndRefusesAnEmptyOrUnsignedOne()
        {
            // 70000 bytes counting 0 to 255 over and over, so the written file can be compared
            // byte for byte.
            var installer = Enumerable.Range(0, 70000).Select(value => (byte)value).ToArray();
            var service = new ControllerUpdateService();
            using (var server = new LocalServer())
            {
                server.Add("files/vJoyInstaller.msi", installer);
                server.Add("files/empty.msi", new byte[0]);
                server.Add("files/HidHideSetup.exe", File.ReadAllBytes(Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "self-signed-installer.exe")));
                var update = new ControllerToolUpdate { Name = "vJoy", AssetName = "vJoyInstaller.msi", DownloadUrl = LocalServer.Address + "files/vJoyInstaller.msi" };

                // An installer without an Authenticode signature, .msi included, is written but refused before anything runs it.
                Assert.Equal("The downloaded installer has no readable embedded signature. It was not run.",
                    Assert.Throws<System.InvalidOperationException>(() => service.Download(update, null)).Message);

                // A tiny program signed with a self-signed certificate that no trusted authority issued.
                var selfSigned = new ControllerToolUpdate { Name = "HidHide", AssetName = "HidHideSetup.exe", DownloadUrl = LocalServer.Address + "files/HidHideSetup.exe" };
                // Although signed, this file gets the same refusal as an unsigned one.
                Assert.Equal("The downloaded installer has no readable embedded signature. It was not run.",
                    Assert.Throws<System.InvalidOperationException>(() => service.Download(selfSigned, null)).Message);

                // The first download was refused but still written in full to this temp path
                // before the signature check.
                var path = Path.Combine(Path.GetTempPath(), "Star-Launcher", "ControllerUpdates", "vJoyInstaller.msi");
                Assert.Equal(installer, File.ReadAllBytes(path));
                string expected;
                // Expected digest in uppercase hex, two digits per byte and no separators; Sha256
                // must return the same string.
                using (var sha = SHA256.Create()) expected = string.Concat(sha.ComputeHash(installer).Select(value => value.ToString("X2")));
                Assert.Equal(expected, service.Sha256(path));

                var empty = new ControllerToolUpdate { Name = "HidHide", AssetName = "empty.msi", DownloadUrl = LocalServer.Address + "files/empty.msi" };
                // A zero-byte body fails with the update's Name in the message, not with the
                // signature refusal.
                Assert.Equal("HidHide download was empty.", Assert.Throws<System.InvalidOperationException>(() => service.Download(empty, null)).Message);
            }
        }
    }
}
