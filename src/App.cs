/*
 * Starts the WPF application. Helper-mode arguments divert straight into an update helper run.
 * Otherwise two named mutexes keep a second copy from running, then the saved theme and text size
 * are applied, a notice for a finished or recovered update is queued, and the main window is
 * shown. Both mutexes are held for the life of the process and released in OnExit, which also
 * relaunches the executable if RestartAfterExit was called first.
 */
using System;
using System.Threading;
using System.Windows;

namespace StarLauncher
{
    public partial class App : Application
    {
        /// <summary>
        /// The two names differ only by a hyphen; holding both means an instance that holds either
        /// name blocks startup here.
        /// </summary>
        private const string SingleInstanceName = "Local\\Star-Launcher-7DA273A4-AB23-471A-9209-851FB6201C49";
        private const string LegacySingleInstanceName = "Local\\StarLauncher-7DA273A4-AB23-471A-9209-851FB6201C49";
        private Mutex _singleInstance;
        private Mutex _legacySingleInstance;
        /// <summary>
        /// OnExit releases only the mutexes this process actually acquired, because releasing one
        /// it does not own throws.
        /// </summary>
        private bool _ownsSingleInstance;
        private bool _ownsLegacySingleInstance;
        private bool _restartAfterExit;

        protected override void OnStartup(System.Windows.StartupEventArgs e)
        {
            if (Services.SelfUpdateInstaller.IsHelperMode(e.Args))
            {
                // Explicit shutdown keeps the process alive until Shutdown passes the helper's
                // result out as the exit code.
                ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown;
                int helperCode = Services.SelfUpdateInstaller.RunHelper(e.Args);
                Shutdown(helperCode);
                return;
            }

            // For example, "--update-complete 2.1" shows "2.1". A blank value or one over 64
            // characters falls back to the generic wording.
            bool updateComplete = e.Args != null && e.Args.Length == 2 && string.Equals(e.Args[0], "--update-complete", StringComparison.Ordinal);
            bool updateRecovery = e.Args != null && e.Args.Length == 1 && string.Equals(e.Args[0], "--update-recovery", StringComparison.Ordinal);
            string updatedDisplayVersion = updateComplete && !string.IsNullOrWhiteSpace(e.Args[1]) && e.Args[1].Length <= 64
                ? e.Args[1] : "the latest stable version";

            _singleInstance = new Mutex(true, SingleInstanceName, out _ownsSingleInstance);
            _legacySingleInstance = new Mutex(true, LegacySingleInstanceName, out _ownsLegacySingleInstance);
            // If either name already existed, another instance holds it, so this copy shuts down
            // without a window.
            if (!_ownsSingleInstance || !_ownsLegacySingleInstance)
            {
                MessageBox.Show("Star-Launcher is already running. Check the taskbar or system tray.", "Star-Launcher", MessageBoxButton.OK, MessageBoxImage.Information);
                Shutdown();
                return;
            }

            base.OnStartup(e);
            // Closing the last window does not end the process; Shutdown must be called
            // explicitly.
            ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown;

            new Services.StartupService().MigrateLegacyRegistration();

            var store = new Services.ProfileStore();
            Services.ThemeService.Apply(store.LoadTheme());
            Services.ThemeService.ApplyTextSize(store.LoadTextSize());
            ThreadPool.QueueUserWorkItem(delegate { Services.SelfUpdateService.CleanupStaleDownloads(); });
            SystemParameters.StaticPropertyChanged += SystemParameters_StaticPropertyChanged;
            if (updateComplete || updateRecovery)
            {
                // ApplicationIdle defers the dialog until after the window created below is shown,
                // so MainWindow is set when the dialog opens.
                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle, new Action(delegate
                {
                    Services.ThemedDialog.Show(
                        Application.Current.MainWindow,
                        updateComplete
                            ? "Star-Launcher was updated successfully to " + updatedDisplayVersion + "."
                            : "Star-Launcher restarted after an update problem. The previous portable application files were kept or restored where possible.",
                        "Star-Launcher update",
                        MessageBoxButton.OK,
                        updateComplete ? MessageBoxImage.Information : MessageBoxImage.Warning);
                }));
            }
            new MainWindow().Show();
        }

        private void SystemParameters_StaticPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (!string.Equals(e.PropertyName, "HighContrast", StringComparison.OrdinalIgnoreCase)) return;
            // Queued on the dispatcher so the saved theme is reapplied on the UI thread after a
            // high-contrast change.
            Dispatcher.BeginInvoke(new Action(delegate
            {
                var store = new Services.ProfileStore();
                Services.ThemeService.Apply(store.LoadTheme());
            }));
        }

        public void RestartAfterExit()
        {
            // Only records the request; OnExit starts the new process once the mutexes are
            // released.
            _restartAfterExit = true;
        }

        protected override void OnExit(System.Windows.ExitEventArgs e)
        {
            SystemParameters.StaticPropertyChanged -= SystemParameters_StaticPropertyChanged;
            // The restart flag and executable path are read before the mutexes are disposed.
            bool restart = _restartAfterExit;
            string executablePath = System.Reflection.Assembly.GetExecutingAssembly().Location;

            if (_ownsSingleInstance && _singleInstance != null)
            {
                try { _singleInstance.ReleaseMutex(); } catch { }
            }
            if (_ownsLegacySingleInstance && _legacySingleInstance != null)
            {
                try { _legacySingleInstance.ReleaseMutex(); } catch { }
            }
            if (_singleInstance != null) _singleInstance.Dispose();
            if (_legacySingleInstance != null) _legacySingleInstance.Dispose();
            base.OnExit(e);

            if (restart)
            {
                // The launch comes after both mutexes are released, so the new instance can
                // acquire them. A failed launch is ignored.
                try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(executablePath) { UseShellExecute = true }); }
                catch { }
            }
        }
    }
}
