using System;
using System.Windows;

namespace StarLauncher.Services
{
    public static class ThemeService
    {
        public static void Apply(string theme) { throw new NotImplementedException("Theme, themed dialogs and start with Windows: ThemeService, ThemedDialog, StartupService"); }
        public static void ApplyTextSize(string size) { throw new NotImplementedException("Theme, themed dialogs and start with Windows: ThemeService, ThemedDialog, StartupService"); }
        public static void ApplyToWindow(Window window) { throw new NotImplementedException("Theme, themed dialogs and start with Windows: ThemeService, ThemedDialog, StartupService"); }
    }
}
