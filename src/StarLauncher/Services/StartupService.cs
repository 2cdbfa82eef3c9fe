using System;

namespace StarLauncher.Services
{
    public sealed class StartupService
    {
        public void MigrateLegacyRegistration() { throw new NotImplementedException("Theme, themed dialogs and start with Windows: ThemeService, ThemedDialog, StartupService"); }
        public bool IsEnabled() { throw new NotImplementedException("Theme, themed dialogs and start with Windows: ThemeService, ThemedDialog, StartupService"); }
        public void SetEnabled(bool enabled) { throw new NotImplementedException("Theme, themed dialogs and start with Windows: ThemeService, ThemedDialog, StartupService"); }
    }
}
