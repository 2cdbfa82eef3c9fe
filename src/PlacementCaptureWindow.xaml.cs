/*
 * Lets the user move and resize this window to the place a target should occupy. It shows the live
 * bounds read from its native handle through WindowPlacementService. Use validates those bounds
 * and returns them as CapturedPlacement with DialogResult true. An unusable placement shows the
 * service's reason and keeps the window open for adjustment.
 */
using System.Windows;
using System.Windows.Interop;
using StarLauncher.Services;
using StarLauncher.Models;

namespace StarLauncher
{
    public partial class PlacementCaptureWindow : Window
    {
        private readonly WindowPlacementService _placementService = new WindowPlacementService();

        public CapturedWindowPlacement CapturedPlacement { get; private set; }

        public PlacementCaptureWindow(string targetName)
        {
            InitializeComponent();
            TargetText.Text = targetName;
            SourceInitialized += delegate { ThemeService.ApplyToWindow(this); };
            Loaded += delegate { UpdateBoundsText(); };
            LocationChanged += delegate { UpdateBoundsText(); };
            SizeChanged += delegate { UpdateBoundsText(); };
        }

        private void UpdateBoundsText()
        {
            // Skips updates until the bounds element exists and WPF has assigned a position, since
            // Left and Top are NaN while unset.
            if (BoundsText == null || double.IsNaN(Left) || double.IsNaN(Top)) return;
            // Reads bounds from the native window handle instead of the WPF Left, Top, Width and
            // Height properties.
            var captured = _placementService.CaptureBounds(new WindowInteropHelper(this).Handle);
            // A failed capture leaves the previous text in place.
            if (captured == null) return;
            BoundsText.Text = string.Format("Position: {0}, {1}    Size: {2} × {3}", captured.Left, captured.Top, captured.Width, captured.Height);
        }

        private void Use_Click(object sender, RoutedEventArgs e)
        {
            var captured = _placementService.CaptureBounds(new WindowInteropHelper(this).Handle);
            string reason;
            // On failure the window stays open, so the user can adjust it and press Use again.
            if (!_placementService.IsUsable(captured, out reason))
            {
                ThemedDialog.Show(this, reason, "Window placement", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            CapturedPlacement = captured;
            DialogResult = true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e) { DialogResult = false; }
    }
}
