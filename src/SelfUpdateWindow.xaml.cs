using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using StarLauncher.Services;

namespace StarLauncher
{
    /// <summary>Checks the update feed and hands a verified release ZIP to the update helper.</summary>
    public partial class SelfUpdateWindow : Window
    {
        private SelfUpdateCheckResult _check;
        private bool _busy;

        public SelfUpdateWindow()
        {
            InitializeComponent();
            SourceInitialized += delegate { ThemeService.ApplyToWindow(this); };
            RunningVersionText.Text = "Installed version: " + SelfUpdateService.RunningVersion;
            StateText.Text = "Choose Check to look for a newer version.";
            Closing += SelfUpdateWindow_Closing;
        }

        private async void Check_Click(object sender, RoutedEventArgs e)
        {
            if (_busy) return;
            SetBusy(true);
            InstallButton.IsEnabled = false;
            StateText.Text = "Checking for updates...";
            DetailText.Text = string.Empty;
            try
            {
                _check = await Task.Run(() => SelfUpdateService.Check());
                StateText.Text = _check.State == SelfUpdateState.UpdateAvailable
                    ? "Update available: " + (_check.Metadata.displayVersion ?? _check.Metadata.version) + "."
                    : _check.State == SelfUpdateState.Current ? "Star-Launcher is up to date." : "This copy of Star-Launcher cannot update itself.";
                DetailText.Text = _check.Message;
            }
            catch (Exception ex)
            {
                _check = null;
                StateText.Text = "The update check did not finish.";
                ThemedDialog.Show(this, ex.Message, "Star-Launcher updates", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                SetBusy(false);
                InstallButton.IsEnabled = _check != null && _check.State == SelfUpdateState.UpdateAvailable;
            }
        }

        private async void Install_Click(object sender, RoutedEventArgs e)
        {
            if (_busy || _check == null || _check.State != SelfUpdateState.UpdateAvailable) return;
            var metadata = _check.Metadata;
            SetBusy(true);
            InstallButton.IsEnabled = false;
            DownloadProgress.Visibility = Visibility.Visible;
            StateText.Text = "Downloading " + (metadata.displayVersion ?? metadata.version) + "...";
            try
            {
                var zip = await Task.Run(() => SelfUpdateService.Download(metadata, percent =>
                    Dispatcher.BeginInvoke(new Action(() => DownloadProgress.Value = percent))));
                StateText.Text = "The download was verified. Star-Launcher closes now and restarts when the update is installed.";
                SelfUpdateInstaller.BeginInstall(zip, metadata);
                Application.Current.Shutdown();
            }
            catch (Exception ex)
            {
                SetBusy(false);
                InstallButton.IsEnabled = true;
                DownloadProgress.Visibility = Visibility.Collapsed;
                StateText.Text = "The update was not installed.";
                ThemedDialog.Show(this, ex.Message, "Star-Launcher updates", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void SetBusy(bool busy)
        {
            _busy = busy;
            CheckButton.IsEnabled = !busy;
            CloseButton.IsEnabled = !busy;
        }

        private void Close_Click(object sender, RoutedEventArgs e) { Close(); }

        private void SelfUpdateWindow_Closing(object sender, CancelEventArgs e)
        {
            if (_busy) e.Cancel = true;
        }
    }
}
