using System;
using System.IO;
using System.Reflection;
using System.Security;
using Microsoft.Win32;

namespace StarLauncher.Services
{
    /// <summary>Start with Windows through the current user's Run key.</summary>
    public sealed class StartupService
    {
        private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string ValueName = "Star-Launcher";
        private const string LegacyValueName = "StarLauncher";

        public bool IsEnabled()
        {
            using (var key = Registry.CurrentUser.OpenSubKey(RunKeyPath))
                return key != null && key.GetValue(ValueName) != null;
        }

        public void SetEnabled(bool enabled)
        {
            try
            {
                using (var key = Registry.CurrentUser.CreateSubKey(RunKeyPath))
                {
                    if (enabled) key.SetValue(ValueName, StartCommand());
                    else key.DeleteValue(ValueName, false);
                }
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException || ex is SecurityException || ex is IOException)
            {
                throw new InvalidOperationException("Windows did not allow Star-Launcher to " + (enabled ? "register" : "remove") + " its start-up entry: " + ex.Message, ex);
            }
        }

        public void MigrateLegacyRegistration()
        {
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, true))
                {
                    if (key == null || key.GetValue(LegacyValueName) == null) return;
                    key.DeleteValue(LegacyValueName, false);
                    key.SetValue(ValueName, StartCommand());
                }
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException || ex is SecurityException || ex is IOException) { }
        }

        private static string StartCommand()
        {
            return "\"" + Assembly.GetExecutingAssembly().Location + "\"";
        }
    }
}
