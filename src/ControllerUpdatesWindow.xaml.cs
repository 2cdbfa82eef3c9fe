using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using StarLauncher.Models;
using StarLauncher.Services;

namespace StarLauncher
{
    /// <summary>Checks, downloads and installs updates of the controller tools through ControllerUpdateService.</summary>
    public partial class ControllerUpdatesWindow : Window
    {
        private readonly ControllerUpdateService _service = new ControllerUpdateService();
        private readonly LaunchProfile _profile;
        private IList<ControllerToolUpdate> _items = new List<ControllerToolUpdate>();
        private bool _busy;

        public ControllerUpdatesWindow(LaunchProfile profile)
        {
            InitializeComponent();
            SourceInitialized += delegate { ThemeService.ApplyToWindow(this); };
            _profile = profile;
            // The first check runs as soon as the window is shown.
            Loaded += async delegate { await CheckAsync(); };
            Closing += ControllerUpdatesWindow_Closing;
        }

        private async Task CheckAsync()
        {
            SetBusy(true, "Checking the latest releases of vJoy, Joystick Gremlin and HidHide...");
            try
            {
                // The service call runs off the UI thread. The grid is rebound to the new list on
                // every check.
                _items = await Task.Run(() => _service.Check(_profile));
                UpdatesGrid.ItemsSource = _items;
                // Selected comes preset from the service result; only that count drives the status
                // text.
                int available = _items.Count(item => item.Selected);
                StatusText.Text = available == 0
                    ? "No updates are selected. Select a tool to install its latest release."
                    : available + " update(s) selected. Review them, then choose Install selected.";
            }
            catch (Exception ex)
            {
                StatusText.Text = "The update check could not finish: " + ex.Message;
                ThemedDialog.Show(this, "The update check could not finish: " + ex.Message, "Controller tool updates", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally { SetBusy(false, null); }
        }

        private async void Check_Click(object sender, RoutedEventArgs e)
        {
            if (!_busy) await CheckAsync();
        }

        private async void Install_Click(object sender, RoutedEventArgs e)
        {
            if (_busy) return;
            // Commits any check box edit still open in the grid, so the Selected filter below sees
            // it.
            UpdatesGrid.CommitEdit();
            // Selected tools with no download URL are skipped silently.
            var selected = _items.Where(item => item.Selected && !string.IsNullOrWhiteSpace(item.DownloadUrl)).ToList();
            if (selected.Count == 0)
            {
                StatusText.Text = "Select at least one tool that has an installer to download.";
                return;
            }
            SetBusy(true, "Installing the selected controller tools...");
            var failures = new List<string>();
            // Tools install one at a time in selection order. A failure is recorded and the loop
            // continues with the next tool.
            foreach (var item in selected)
            {
                try
                {
                    Log("Downloading " + item.AssetName + " for " + item.Name + "...");
                    // The progress callback fires on the worker thread and is posted to the UI
                    // without blocking the download.
                    var path = await Task.Run(() => _service.Download(item, percent => Dispatcher.BeginInvoke(new Action(() =>
                    {
                        DownloadProgress.IsIndeterminate = false;
                        DownloadProgress.Value = percent;
                        ProgressText.Text = item.Name + ": " + percent + "% downloaded";
                    }))));
                    // The SHA-256 is computed after the download and written to the log for the
                    // user.
                    var hash = await Task.Run(() => _service.Sha256(path));
                    Log(item.Name + ": " + Path.GetFileName(path) + " downloaded, SHA-256 " + hash + ".");
                    // While the installer runs, only its own UI reports progress, so the bar goes
                    // indeterminate.
                    DownloadProgress.IsIndeterminate = true;
                    ProgressText.Text = "Installing " + item.Name + ". Follow the installer's own prompts.";
                    await Task.Run(() => _service.Install(path));
                    Log(item.Name + " was installed." + (string.IsNullOrWhiteSpace(item.RestartNotice) ? string.Empty : " " + item.RestartNotice + "."));
                }
                catch (Exception ex)
                {
                    failures.Add(item.Name + ": " + ex.Message);
                    Log(item.Name + " was not installed: " + ex.Message);
                }
            }
            // Paths are refreshed once after all tools, even when some failed; a refresh error is
            // only logged.
            try { await Task.Run(() => _service.RefreshDetectedPaths(_profile)); }
            catch (Exception ex) { Log("The installed tools' paths could not be refreshed: " + ex.Message); }
            SetBusy(false, null);
            // Re-checking reloads the grid so the selections reflect what is now installed.
            await CheckAsync();
            if (failures.Count > 0)
                ThemedDialog.Show(this, "These controller tools were not updated:\n\n" + string.Join("\n", failures), "Controller tool updates", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        /// <summary>
        /// While busy, all buttons are disabled and the grid is read-only. A null status keeps the
        /// current progress text while busy and clears it when idle.
        /// </summary>
        private void SetBusy(bool busy, string status)
        {
            _busy = busy;
            CheckButton.IsEnabled = !busy;
            InstallButton.IsEnabled = !busy;
            CloseButton.IsEnabled = !busy;
            UpdatesGrid.IsReadOnly = busy;
            DownloadProgress.IsIndeterminate = busy;
            if (!busy) DownloadProgress.Value = 0;
            if (status != null) ProgressText.Text = status;
            else if (!busy) ProgressText.Text = string.Empty;
        }

        private void Log(string message)
        {
            LogText.AppendText((LogText.Text.Length == 0 ? string.Empty : Environment.NewLine) + message);
            LogText.ScrollToEnd();
        }

        private void Close_Click(object sender, RoutedEventArgs e) { Close(); }

        private void ControllerUpdatesWindow_Closing(object sender, CancelEventArgs e)
        {
            // Closing is blocked while a check or install is in progress, including from the title
            // bar; background work keeps running.
            if (!_busy) return;
            e.Cancel = true;
            StatusText.Text = "Wait until the current check or installation finishes, then close this window.";
        }
    }
}
