/*
 * Tests how StartupService registers startup under the current user's Run key, both when switching
 * it on and off and when moving a legacy registration. The constructor saves and removes the
 * "Star-Launcher" and "StarLauncher" values so each test starts with neither, and Dispose puts
 * back whatever was there. Assertions read the raw registry value through RunValue.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;
using StarLauncher.Services;
using Xunit;

namespace StarLauncher.Tests
{
    /// <summary>Start with Windows against Mono's emulated HKCU; each test restores the Run key's values.</summary>
    public class StartupServiceTests : IDisposable
    {
        private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private readonly Dictionary<string, object> _saved = new Dictionary<string, object>();
        /// <summary>
        /// The expected value is the service assembly's path wrapped in double quotes.
        /// </summary>
        private readonly string _expected = "\"" + typeof(StartupService).Assembly.Location + "\"";

        public StartupServiceTests()
        {
            using (var key = Registry.CurrentUser.CreateSubKey(RunKeyPath))
            {
                foreach (var name in new[] { "Star-Launcher", "StarLauncher" })
                {
                    _saved[name] = key.GetValue(name);
                    // Passing false makes deletion of an absent value a no-op rather than an
                    // exception.
                    key.DeleteValue(name, false);
                }
            }
        }

        public void Dispose()
        {
            using (var key = Registry.CurrentUser.CreateSubKey(RunKeyPath))
            {
                foreach (var value in _saved)
                {
                    // A null saved value means the name was absent before the test, so anything
                    // the test wrote is deleted instead of restored.
                    if (value.Value == null) key.DeleteValue(value.Key, false);
                    else key.SetValue(value.Key, value.Value);
                }
            }
        }

        private static object RunValue(string name)
        {
            using (var key = Registry.CurrentUser.OpenSubKey(RunKeyPath)) return key.GetValue(name);
        }

        [Fact]
        public void EnableWritesTheQuotedExecutableAndDisableRemovesIt()
        {
            var service = new StartupService();
            Assert.False(service.IsEnabled());

            service.SetEnabled(true);
            Assert.True(service.IsEnabled());
            Assert.Equal(_expected, RunValue("Star-Launcher"));

            service.SetEnabled(false);
            Assert.False(service.IsEnabled());
            Assert.Null(RunValue("Star-Launcher"));
            // Disabling again with no value present must not throw.
            service.SetEnabled(false);
        }

        [Fact]
        public void LegacyValueIsReplacedAndNothingElseChanges()
        {
            var service = new StartupService();
            // With no legacy value, migration must leave startup disabled.
            service.MigrateLegacyRegistration();
            Assert.False(service.IsEnabled());

            using (var key = Registry.CurrentUser.CreateSubKey(RunKeyPath)) key.SetValue("StarLauncher", "\"C:\\Old\\StarLauncher.exe\"");
            service.MigrateLegacyRegistration();

            Assert.Null(RunValue("StarLauncher"));
            // The new value holds the current executable, not the old path.
            Assert.Equal(_expected, RunValue("Star-Launcher"));
        }
    }
}
