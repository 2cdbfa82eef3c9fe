using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

namespace StarLauncher.Services
{
    /// <summary>Puts the theme's brushes into the application resources and applies the text size to windows.</summary>
    public static class ThemeService
    {
        private const int DwmUseImmersiveDarkMode = 20;
        private const int DwmUseImmersiveDarkModeBefore20H1 = 19;
        private const double StandardFontSize = 12;
        private const double LargerFontSize = 14.5;
        private static string _theme = "Dark";
        private static double _fontSize = StandardFontSize;

        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);

        public static void Apply(string theme)
        {
            _theme = theme == "Light" ? "Light" : "Dark";
            if (Application.Current == null) return;
            var resources = Application.Current.Resources;
            if (SystemParameters.HighContrast)
            {
                resources["PanelBrush"] = SystemColors.WindowBrush;
                resources["TextBrush"] = SystemColors.WindowTextBrush;
                resources["MutedBrush"] = SystemColors.GrayTextBrush;
                resources["WarningBrush"] = SystemColors.HotTrackBrush;
            }
            else if (_theme == "Light")
            {
                resources["PanelBrush"] = Frozen(0xF6, 0xF7, 0xF9);
                resources["TextBrush"] = Frozen(0x1B, 0x1D, 0x22);
                resources["MutedBrush"] = Frozen(0x57, 0x5E, 0x6B);
                resources["WarningBrush"] = Frozen(0xA3, 0x4A, 0x00);
            }
            else
            {
                resources["PanelBrush"] = Frozen(0x1E, 0x20, 0x26);
                resources["TextBrush"] = Frozen(0xEE, 0xF0, 0xF4);
                resources["MutedBrush"] = Frozen(0xA7, 0xAE, 0xBA);
                resources["WarningBrush"] = Frozen(0xFF, 0xB3, 0x4D);
            }
            foreach (Window window in Application.Current.Windows) ApplyTitleBar(window);
        }

        public static void ApplyTextSize(string size)
        {
            _fontSize = size == "Larger" ? LargerFontSize : StandardFontSize;
            if (Application.Current == null) return;
            foreach (Window window in Application.Current.Windows) window.FontSize = _fontSize;
        }

        public static void ApplyToWindow(Window window)
        {
            if (window == null) return;
            window.FontSize = _fontSize;
            ApplyTitleBar(window);
        }

        private static void ApplyTitleBar(Window window)
        {
            var handle = new WindowInteropHelper(window).Handle;
            if (handle == IntPtr.Zero) return;
            int dark = _theme == "Dark" && !SystemParameters.HighContrast ? 1 : 0;
            try
            {
                if (DwmSetWindowAttribute(handle, DwmUseImmersiveDarkMode, ref dark, sizeof(int)) != 0)
                    DwmSetWindowAttribute(handle, DwmUseImmersiveDarkModeBefore20H1, ref dark, sizeof(int));
            }
            catch (DllNotFoundException) { }
            catch (EntryPointNotFoundException) { }
        }

        private static SolidColorBrush Frozen(byte red, byte green, byte blue)
        {
            var brush = new SolidColorBrush(Color.FromRgb(red, green, blue));
            brush.Freeze();
            return brush;
        }
    }
}
