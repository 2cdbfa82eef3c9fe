using System.IO;
using System.Linq;
using Microsoft.Win32;
using StarLauncher.Services;
using Xunit;

namespace StarLauncher.Tests
{
    /// <summary>Auto-detect against Mono's emulated HKCU uninstall entries; the test removes the entries it writes.</summary>
    public class AppDetectionServiceTests
    {
        private const string UninstallPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";

        [Fact]
        public void InstalledApplicationsAreFoundPastEntriesWithUnusableInstallLocations()
        {
            var work = TestEnvironment.Reset();
            var names = Enumerable.Range(0, 16).Select(number => "Star-Launcher test " + number).ToList();
            // Only even-numbered entries get a real folder: entry 2k points at the folder of
            // expected[k], so entry 6 uses work\3.
            var expected = Enumerable.Range(0, 8).Select(number => Path.Combine(work, number.ToString(), "TrackIR5.exe")).ToList();
            using (var uninstall = Registry.CurrentUser.CreateSubKey(UninstallPath))
            {
                try
                {
                    // Entries alternate between a real install folder and a location with a character no path may hold;
                    // the order in which the registry lists them is not fixed, so some usable ones follow an unusable one.
                    for (var number = 0; number < 16; number++)
                        using (var entry = uninstall.CreateSubKey(names[number]))
                            entry.SetValue("InstallLocation", number % 2 == 0 ? Path.GetDirectoryName(expected[number / 2]) : "C:\\Games\0");
                    foreach (var path in expected)
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(path));
                        File.WriteAllText(path, string.Empty);
                    }

                    var found = new AppDetectionService().Detect("trackir");

                    // Both sides are sorted because results follow the registry's listing order,
                    // which is not fixed.
                    Assert.Equal(expected.OrderBy(path => path), found.Select(item => item.Path).OrderBy(path => path));
                    Assert.All(found, item => Assert.Equal("Windows installed applications", item.Source));
                }
                finally
                {
                    // Passing false stops the delete from throwing for an entry that was never
                    // created, so cleanup still runs after setup fails partway.
                    foreach (var name in names) uninstall.DeleteSubKeyTree(name, false);
                }
            }
        }
    }
}
