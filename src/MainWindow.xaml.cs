/*
 * Runs the launcher's main window: it loads saved launch profiles, shows the selected one as a set
 * of checkboxes, writes edits back to the profile and launches, prepares or opens items through
 * helper services and windows. ApplyProfile copies a profile into the controls and CaptureProfile
 * copies the controls back, and most actions call CaptureProfile first so they see on-screen
 * choices that have not been saved. The _loading and _applyingProfile flags tell programmatic
 * control updates apart from user edits, so event handlers return early while the window fills
 * itself. Every change to the profile list is followed by saving the whole list through _store. A
 * tray icon, close-to-tray handling and a one-time automatic launch on first load share the
 * _explicitExit and _automaticLaunchChecked flags.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using StarLauncher.Models;
using StarLauncher.Services;
using Brush = System.Windows.Media.Brush;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using ComboBox = System.Windows.Controls.ComboBox;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;
using Orientation = System.Windows.Controls.Orientation;
using SaveFileDialog = Microsoft.Win32.SaveFileDialog;
using TextBox = System.Windows.Controls.TextBox;

namespace StarLauncher
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Single store used for profiles, the last selected profile name, automatic-launch
        /// settings, window placement and the close-to-tray choice; saves always pass the whole
        /// _profiles list.
        /// </summary>
        private readonly ProfileStore _store = new ProfileStore();
        private readonly PreflightService _preflight = new PreflightService();
        /// <summary>
        /// Does the controller preparation and the one-off opening of single apps, links and custom
        /// entries.
        /// </summary>
        private readonly LaunchCoordinator _coordinator = new LaunchCoordinator();
        /// <summary>
        /// The list bound to ProfileCombo. GetProfilesForSettings hands out this same instance, so
        /// changes made in Settings act on these profile objects directly.
        /// </summary>
        private IList<LaunchProfile> _profiles;
        /// <summary>
        /// True only while RefreshProfiles rebinds the combo, so the SelectionChanged events raised
        /// by rebinding are ignored and ApplyProfile runs once afterwards.
        /// </summary>
        private bool _loading;
        /// <summary>
        /// True while ApplyProfile writes values into the controls; the checkbox, preset combo and
        /// select-all handlers return early so those writes are not treated as user edits.
        /// </summary>
        private bool _applyingProfile;
        private NotifyIcon _trayIcon;
        /// <summary>
        /// Marks a real exit, as opposed to a close that should only hide to the tray; it is set by
        /// the tray Exit item, by BeginFactoryReset, and by MainWindow_Closing itself before it
        /// calls Shutdown.
        /// </summary>
        private bool _explicitExit;
        private bool _factoryResetInProgress;
        /// <summary>
        /// Guards the automatic launch so it is queued at most once, even if Loaded fires again.
        /// </summary>
        private bool _automaticLaunchChecked;

        public MainWindow()
        {
            InitializeComponent();
            // The theme is applied once the native window handle exists, which is when
            // SourceInitialized fires.
            SourceInitialized += delegate { ThemeService.ApplyToWindow(this); };
            Closing += MainWindow_Closing;
            // Placement is restored before the window is first shown, so the saved size and
            // position are used from the start.
            RestoreWindowPlacement();
            _profiles = _store.Load();
            string lastName = _store.LoadLastProfileName();
            // The last profile is matched by name, ignoring case under the current culture. When
            // nothing matches, because it was renamed or deleted or no name was saved, the first
            // profile is selected instead.
            LaunchProfile selectedProfile = _profiles.FirstOrDefault(
                p => string.Equals(p.Name, lastName, StringComparison.CurrentCultureIgnoreCase));
            RefreshProfiles(selectedProfile ?? _profiles.FirstOrDefault());
            // The tray icon is created in the constructor, so it exists even while the window is
            // hidden to the tray.
            InitializeTrayIcon();
            // RestoreWindowPlacement may already have added a Loaded handler that maximizes the
            // window; handlers run in the order they were added, so maximizing happens before the
            // automatic-launch check.
            Loaded += MainWindow_Loaded;
        }

        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            if (_automaticLaunchChecked)
            {
                return;
            }

            // Set before queuing, so a second Loaded cannot queue another automatic launch.
            _automaticLaunchChecked = true;
            // ContextIdle runs after layout, rendering and the Loaded work have finished, so the
            // window is drawn before the modal countdown appears over it.
            Dispatcher.BeginInvoke(new Action(BeginAutomaticLaunch),
                System.Windows.Threading.DispatcherPriority.ContextIdle);
        }

        private void BeginAutomaticLaunch()
        {
            var settings = _store.LoadAutoLaunch();
            // Disabled settings end here silently; no status message is shown.
            if (!settings.Enabled)
            {
                return;
            }

            // The profile is found by Id, ignoring case, not by name, so renaming a profile keeps
            // its automatic-launch link.
            LaunchProfile configuredProfile = _profiles.FirstOrDefault(
                value => string.Equals(value.Id, settings.ProfileId, StringComparison.OrdinalIgnoreCase));
            if (configuredProfile == null)
            {
                // Automatic launch is switched off and saved, so the warning appears only once.
                // ShowFromTray brings the window up, so the message can be seen even if the window
                // was hidden.
                settings.Enabled = false;
                _store.SaveAutoLaunch(settings);
                StatusText.SetResourceReference(TextBlock.ForegroundProperty, "WarningBrush");
                StatusText.Text = "Automatic launch was disabled because its saved profile no longer exists. Choose a profile again in Settings.";
                ShowFromTray();
                return;
            }

            LaunchProfile profile = configuredProfile;
            // Describes the controller step for the countdown dialog: "<preset> (profile setting)"
            // when the profile prepares controllers and names a preset, otherwise a generic line.
            // An override below replaces this text.
            string controllerDescription = configuredProfile.PrepareControllers && !string.IsNullOrWhiteSpace(configuredProfile.ControllerPresetName)
                ? configuredProfile.ControllerPresetName + " (profile setting)"
                : "Use launch profile setting";
            // An override preset is checked against the stored preset list, ignoring case. A
            // missing preset stops this launch but, unlike a missing profile, leaves automatic
            // launch enabled.
            if (!string.IsNullOrWhiteSpace(settings.ControllerPresetName))
            {
                IList<ControllerPreset> presets = new ControllerPresetStore().Load();
                bool presetExists = presets.Any(preset => string.Equals(
                    preset.Name, settings.ControllerPresetName, StringComparison.CurrentCultureIgnoreCase));
                if (!presetExists)
                {
                    StatusText.SetResourceReference(TextBlock.ForegroundProperty, "WarningBrush");
                    StatusText.Text = "Automatic launch stopped because controller preset \"" +
                        settings.ControllerPresetName + "\" no longer exists. Choose another preset in Settings.";
                    ShowFromTray();
                    return;
                }

                // The override is applied to a copy, so the profile in _profiles keeps its own
                // controller settings, and nothing here is saved.
                profile = CloneLaunchProfile(configuredProfile);
                profile.PrepareControllers = true;
                profile.ControllerPresetName = settings.ControllerPresetName;
                controllerDescription = settings.ControllerPresetName + " (automatic-launch override)";
            }

            // The UI selects and shows the stored profile; the launch itself uses the possibly
            // modified copy held in profile.
            RefreshProfiles(configuredProfile);
            ShowFromTray();

            var dialog = new AutoLaunchCountdownWindow(
                configuredProfile.Name, controllerDescription, settings.CountdownSeconds) { Owner = this };
            dialog.ShowDialog();
            // ShouldLaunch false means the countdown was canceled; only this opening is skipped
            // and the settings are kept.
            if (!dialog.ShouldLaunch)
            {
                StatusText.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
                StatusText.Text = "Automatic launch canceled for this opening.";
                return;
            }

            // false skips CaptureProfile: capturing would overwrite the copy's override with
            // checkbox values, because the UI shows the stored profile.
            RunLaunch(profile, false);
        }

        private static LaunchProfile CloneLaunchProfile(LaunchProfile source)
        {
            // A JSON serialize and deserialize round trip produces a separate object graph for the
            // serialized properties. The ?? fallback returns an empty profile if deserialization
            // yields null.
            var serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
            string json = serializer.Serialize(source);
            return serializer.Deserialize<LaunchProfile>(json) ?? new LaunchProfile();
        }

        private void RestoreWindowPlacement()
        {
            WindowPlacementSettings placement = _store.LoadWindowPlacement();
            if (placement == null)
            {
                // With no saved placement the window gets a default size limited to the work area
                // minus 40. Example: a 1366×728 work area gives Width 760 and Height min(980, 688)
                // = 688.
                Width = Math.Min(760, SystemParameters.WorkArea.Width - 40);
                Height = Math.Min(980, SystemParameters.WorkArea.Height - 40);
                return;
            }

            var bounds = new Rect(placement.Left, placement.Top, placement.Width, placement.Height);
            var virtualScreen = new Rect(SystemParameters.VirtualScreenLeft,
                SystemParameters.VirtualScreenTop,
                SystemParameters.VirtualScreenWidth,
                SystemParameters.VirtualScreenHeight);
            // Placements smaller than the window's minimum size, or lying wholly outside the
            // virtual screen (for example on a monitor that is no longer attached), are ignored.
            // The window then keeps its XAML size and startup location.
            if (placement.Width < MinWidth || placement.Height < MinHeight ||
                !bounds.IntersectsWith(virtualScreen))
            {
                return;
            }

            // Manual startup location is required, otherwise WPF would reposition the window and
            // ignore Left and Top.
            WindowStartupLocation = WindowStartupLocation.Manual;
            Left = placement.Left;
            Top = placement.Top;
            Width = placement.Width;
            Height = placement.Height;
            if (placement.Maximized)
            {
                // Maximizing waits for Loaded, so the saved normal bounds set above remain the
                // size the window restores to.
                Loaded += delegate { WindowState = WindowState.Maximized; };
            }
        }

        private void MainWindow_Closing(object sender, CancelEventArgs e)
        {
            // No placement is written while a factory reset is closing the window.
            if (!_factoryResetInProgress)
            {
                // When maximized or minimized, RestoreBounds gives the normal-state rectangle, so
                // the saved size is the one the window restores to rather than the maximized size.
                Rect rememberedBounds = WindowState == WindowState.Normal
                    ? new Rect(Left, Top, ActualWidth, ActualHeight) : RestoreBounds;
                _store.SaveWindowPlacement(new WindowPlacementSettings {
                    Left = rememberedBounds.Left,
                    Top = rememberedBounds.Top,
                    Width = rememberedBounds.Width,
                    Height = rememberedBounds.Height,
                    Maximized = WindowState == WindowState.Maximized
                });
            }

            // Close-to-tray cancels the close and only hides the window; the tray icon stays. An
            // explicit exit skips this branch.
            if (!_explicitExit && _store.LoadCloseToTray())
            {
                e.Cancel = true;
                Hide();
                return;
            }

            // From here on the window really closes. A plain close with close-to-tray turned off
            // sets _explicitExit before Shutdown, so any re-entry during shutdown takes the plain
            // path.
            DisposeTrayIcon();
            if (!_explicitExit)
            {
                _explicitExit = true;
                System.Windows.Application.Current.Shutdown();
            }
        }

        /// <summary>
        /// Allows the factory-reset confirmation to close the main window
        /// without restoring or recreating the profile saved before the reset.
        /// </summary>
        public void BeginFactoryReset()
        {
            // Both flags are set so a following Close neither saves placement nor hides to the
            // tray. This method does not close the window itself; the caller has to do that.
            _factoryResetInProgress = true;
            _explicitExit = true;
            DisposeTrayIcon();
        }

        private void InitializeTrayIcon()
        {
            // Each menu handler goes through Dispatcher.Invoke before touching WPF elements from
            // the WinForms menu callbacks.
            var menu = new ContextMenuStrip();
            menu.Items.Add("Show Star-Launcher", null, delegate { Dispatcher.Invoke(ShowFromTray); });
            menu.Items.Add("Launch with all selected", null, delegate
            {
                Dispatcher.Invoke(delegate
                {
                    ShowFromTray();
                    // Raising ClickEvent runs the button's own Click handlers, just as a real
                    // click on it would.
                    LaunchButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                });
            });
            menu.Items.Add("Prepare controllers now", null, delegate
            {
                Dispatcher.Invoke(delegate
                {
                    ShowFromTray();
                    // Calls the button handler directly; it is async void, so this returns once
                    // that handler reaches its first await.
                    PrepareControllers_Click(this, new RoutedEventArgs());
                });
            });
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("Exit", null, delegate { Dispatcher.Invoke(ExitFromTray); });

            _trayIcon = new NotifyIcon {
                Text = "Star-Launcher",
                Icon = System.Drawing.Icon.ExtractAssociatedIcon(
                    Process.GetCurrentProcess().MainModule.FileName),
                ContextMenuStrip = menu,
                Visible = true
            };
            _trayIcon.DoubleClick += delegate { Dispatcher.Invoke(ShowFromTray); };
        }

        private void ShowFromTray()
        {
            Show();
            if (WindowState == WindowState.Minimized)
            {
                WindowState = WindowState.Normal;
            }
            Activate();
            // Toggling Topmost forces the window above other applications when Activate alone may
            // not do so; clearing it again keeps the window from staying on top.
            Topmost = true;
            Topmost = false;
            Focus();
        }

        private void ExitFromTray()
        {
            _explicitExit = true;
            DisposeTrayIcon();
            Close();
            // _explicitExit is already true, so Close neither hides to the tray nor calls Shutdown
            // itself; Shutdown is called here instead.
            System.Windows.Application.Current.Shutdown();
        }

        private void DisposeTrayIcon()
        {
            // Safe to call repeatedly; Closing, ExitFromTray and BeginFactoryReset can all reach
            // it.
            if (_trayIcon == null)
            {
                return;
            }
            // Hiding before disposing takes the icon out of the notification area at once.
            _trayIcon.Visible = false;
            _trayIcon.Dispose();
            _trayIcon = null;
        }

        private LaunchProfile SelectedProfile
        {
            // Null when nothing is selected or the list is empty; callers check for null before
            // using it.
            get { return ProfileCombo.SelectedItem as LaunchProfile; }
        }

        private void RefreshProfiles(LaunchProfile selected)
        {
            // Suppresses the SelectionChanged events raised by the rebinding. ItemsSource is
            // cleared first because the same list instance is reassigned after adds, removes and
            // renames, and setting it to null forces the combo to rebuild its items and display
            // names.
            _loading = true;
            ProfileCombo.ItemsSource = null;
            ProfileCombo.ItemsSource = _profiles;
            ProfileCombo.DisplayMemberPath = "Name";
            // A null selection falls back to the first profile; with an empty list it stays null
            // and ApplyProfile does nothing.
            ProfileCombo.SelectedItem = selected ?? _profiles.FirstOrDefault();
            _loading = false;
            // Called explicitly because the selection events were suppressed while rebinding.
            ApplyProfile(SelectedProfile);
            if (SelectedProfile != null)
            {
                // The name is remembered every time the list is refreshed, so after a rename the
                // new name is the one stored.
                _store.SaveLastProfileName(SelectedProfile.Name);
            }
        }

        private void ProfileCombo_SelectionChanged(object sender,
            System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (_loading)
            {
                return;
            }
            // Switching profiles does not capture the previous profile, so checkbox changes that
            // were never saved with Update are dropped from the screen.
            ApplyProfile(SelectedProfile);
            if (SelectedProfile != null)
            {
                _store.SaveLastProfileName(SelectedProfile.Name);
            }
        }

        private void ApplyProfile(LaunchProfile profile)
        {
            if (profile == null)
            {
                return;
            }
            _applyingProfile = true;
            ControllersCheck.IsChecked = profile.PrepareControllers;
            // This can also write a corrected preset name back into the selected profile, so the
            // profile always names a preset that exists in the list.
            RefreshControllerPresetChoices(profile.ControllerPresetName);
            TrackIrCheck.IsChecked = profile.StartTrackIr;
            TobiiCheck.IsChecked = profile.StartTobii;
            OpenTrackCheck.IsChecked = profile.StartOpenTrack;
            BlueprintCheck.IsChecked = profile.OpenBlueprintTracker;
            GameGlassCheck.IsChecked = profile.OpenGameGlass;
            VoiceAttackCheck.IsChecked = profile.StartVoiceAttack;
            WingmanCheck.IsChecked = profile.StartWingmanAi;
            RsiLauncherCheck.IsChecked = profile.OpenRsiLauncher;
            LaunchGameCheck.IsChecked = profile.LaunchStarCitizen;
            KeybindCheck.IsChecked = profile.OpenKeybindChart;
            ToolsSheetCheck.IsChecked = profile.OpenToolsSheet;
            MissionsSheetCheck.IsChecked = profile.OpenMissionsSheet;
            RsiWebsiteCheck.IsChecked = profile.OpenRsiWebsite;
            SpectrumCheck.IsChecked = profile.OpenSpectrum;
            MissionDatabaseCheck.IsChecked = profile.OpenMissionDatabase;
            ErkulCheck.IsChecked = profile.OpenErkul;
            ShipsPerformanceCheck.IsChecked = profile.OpenShipsPerformance;
            UexCorpCheck.IsChecked = profile.OpenUexCorp;
            ScMarketplaceCheck.IsChecked = profile.OpenScMarketplace;
            SubliminalCheck.IsChecked = profile.OpenSubliminalKeybinds;
            HangarLinkCheck.IsChecked = profile.OpenHangarLink;
            CloseAfterCheck.IsChecked = profile.CloseAfterLaunch;
            // Custom entries are split by Group into three lists; entries with any other group are
            // not shown. The lists are new, but the entries are the profile's own objects.
            CustomAppsItems.ItemsSource = profile.CustomEntries.Where(e => e.Group == "App").ToList();
            CustomReferencesItems.ItemsSource = profile.CustomEntries.Where(e => e.Group == "Reference").ToList();
            CustomWebsitesItems.ItemsSource = profile.CustomEntries.Where(e => e.Group == "Website").ToList();
            UpdatePathStatusLabels(profile);
            // The select-all box is ticked only when both built-in sheets and every Reference
            // entry are enabled. All() is true on an empty set, so with no custom references only
            // the two sheets decide it.
            ReferencesSelectAllCheck.IsChecked = profile.OpenToolsSheet && profile.OpenMissionsSheet &&
                profile.CustomEntries.Where(e => e.Group == "Reference").All(e => e.Enabled);
            WebsitesSelectAllCheck.IsChecked = profile.OpenRsiWebsite && profile.OpenSpectrum &&
                profile.OpenMissionDatabase && profile.OpenErkul && profile.OpenShipsPerformance &&
                profile.OpenUexCorp && profile.OpenScMarketplace && profile.OpenSubliminalKeybinds &&
                profile.OpenHangarLink && profile.CustomEntries.Where(e => e.Group == "Website").All(e => e.Enabled);
            // Cleared before UpdateUacNotice and the status text, which do not raise handlers that
            // check this flag.
            _applyingProfile = false;
            UpdateUacNotice(profile);
            StatusText.Text = "Loaded profile “" + profile.Name + "”.";
        }

        private void UpdatePathStatusLabels(LaunchProfile profile)
        {
            // Each key must match the key used in profile.Paths; a visible button offers to open
            // Settings at that field.
            SetPathStatus(TrackIrMissingButton, profile, "trackir");
            SetPathStatus(TobiiMissingButton, profile, "tobii");
            SetPathStatus(OpenTrackMissingButton, profile, "openTrack");
            SetPathStatus(BlueprintMissingButton, profile, "blueprintTracker");
            SetPathStatus(GameGlassMissingButton, profile, "gameGlass");
            SetPathStatus(VoiceAttackMissingButton, profile, "voiceAttack");
            SetPathStatus(WingmanMissingButton, profile, "wingmanAi");
            SetPathStatus(RsiLauncherMissingButton, profile, "rsiLauncher");
            SetPathStatus(KeybindMissingButton, profile, "keybindChart");
        }

        private static void SetPathStatus(Button button, LaunchProfile profile, string key)
        {
            string path;
            // Only a non-blank entry is checked, not whether the file exists, so a path to a
            // deleted file still hides the button.
            bool exists = profile != null && profile.Paths != null &&
                profile.Paths.TryGetValue(key, out path) && !string.IsNullOrWhiteSpace(path);
            button.Visibility = exists ? Visibility.Collapsed : Visibility.Visible;
        }

        private void RefreshControllerPresetChoices(string selectedName)
        {
            var store = new ControllerPresetStore();
            IList<ControllerPreset> presets = store.Load();
            // With no presets stored, a "Default" preset is created, filled by
            // ControllerToolPathStore from the selected profile and the empty preset list, then
            // saved, so the list has at least one entry afterwards.
            if (presets.Count == 0)
            {
                var defaultPreset = new ControllerPreset { Name = "Default" };
                ControllerToolPathStore.Apply(
                    new ControllerToolPathStore().LoadAndMigrate(SelectedProfile, presets),
                    defaultPreset);
                presets.Add(defaultPreset);
                store.Save(presets);
            }

            var names = presets.Select(p => p.Name).ToList();
            ControllerPresetCombo.ItemsSource = names;
            // Selection order: the requested name, ignoring case, then "Default", then index 0.
            // Example: requesting "racing" with presets ["Default", "Racing"] selects index 1;
            // requesting "Old" selects "Default" at index 0.
            int selectedIndex = names.FindIndex(
                name => string.Equals(name, selectedName, StringComparison.CurrentCultureIgnoreCase));
            if (selectedIndex < 0)
            {
                selectedIndex = names.FindIndex(
                    name => string.Equals(name, "Default", StringComparison.CurrentCultureIgnoreCase));
            }
            ControllerPresetCombo.SelectedIndex = selectedIndex < 0 ? 0 : selectedIndex;
            // Copies the name actually selected back into the selected profile in memory only; it
            // is saved later with the profile.
            if (SelectedProfile != null && ControllerPresetCombo.SelectedItem != null)
            {
                SelectedProfile.ControllerPresetName = Convert.ToString(ControllerPresetCombo.SelectedItem);
            }
        }

        private void ControllerPresetCombo_SelectionChanged(object sender,
            SelectionChangedEventArgs e)
        {
            if (_applyingProfile || _loading)
            {
                return;
            }
            LaunchProfile profile = SelectedProfile;
            if (profile == null)
            {
                return;
            }
            // Changes the profile in memory only; the status tells the user that Update is needed
            // to save it.
            profile.ControllerPresetName = Convert.ToString(ControllerPresetCombo.SelectedItem);
            StatusText.Text = string.IsNullOrWhiteSpace(profile.ControllerPresetName)
                ? "No controller preset selected."
                : "Selected controller preset “" + profile.ControllerPresetName + "”. Update the launch profile to save.";
        }

        private void ManageControllerPresets_Click(object sender, RoutedEventArgs e)
        {
            LaunchProfile profile = SelectedProfile;
            if (profile == null)
            {
                return;
            }
            // Settings opens at its controller section; the preset list is reloaded afterwards
            // because presets may have been added, renamed or removed there.
            var settings = new SettingsWindow(profile, "controllerSetup") { Owner = this };
            settings.ShowDialog();
            RefreshControllerPresetChoices(profile == null ? null : profile.ControllerPresetName);
        }

        /// <summary>
        /// Handles the option checkboxes whose Tag holds a path key. Turning on an option with no
        /// usable path asks for one, and the box is turned back off if none is given.
        /// </summary>
        private void PathOption_Checked(object sender, RoutedEventArgs e)
        {
            if (_applyingProfile || _loading)
            {
                return;
            }
            LaunchProfile profile = SelectedProfile;
            var checkBox = sender as CheckBox;
            string key = checkBox == null ? null : checkBox.Tag as string;
            if (profile == null || string.IsNullOrWhiteSpace(key))
            {
                return;
            }
            // The controller option counts as ready when the profile names a preset that exists,
            // ignoring case. Otherwise Settings opens; if it was not saved, or still leaves no
            // valid preset, the box is turned off.
            if (key == "controllers")
            {
                IList<ControllerPreset> presets = new ControllerPresetStore().Load();
                if (!string.IsNullOrWhiteSpace(profile.ControllerPresetName) &&
                    presets.Any(p => string.Equals(p.Name, profile.ControllerPresetName,
                        StringComparison.CurrentCultureIgnoreCase)))
                {
                    return;
                }
                StatusText.Text = "Choose or capture a controller preset.";
                var settings = new SettingsWindow(profile, "controllerSetup") { Owner = this };
                settings.ShowDialog();
                if (settings.Saved)
                {
                    // The profile list is saved because Settings edited this profile object
                    // directly.
                    _store.Save(_profiles);
                    presets = new ControllerPresetStore().Load();
                    if (!string.IsNullOrWhiteSpace(profile.ControllerPresetName) &&
                        presets.Any(p => string.Equals(p.Name, profile.ControllerPresetName,
                            StringComparison.CurrentCultureIgnoreCase)))
                    {
                        return;
                    }
                }
                checkBox.IsChecked = false;
                return;
            }
            string path;
            // A stored keybind path is accepted if KeybindLocationService validates it; any key is
            // also accepted if the path is an existing file. Otherwise the user is asked to pick a
            // file.
            if (profile.Paths.TryGetValue(key, out path))
            {
                if (key == "keybindChart" &&
                    new KeybindLocationService().Validate(path).IsValid)
                {
                    return;
                }
                if (File.Exists(path))
                {
                    return;
                }
            }
            var dialog = new OpenFileDialog {
                Title = key == "keybindChart" ? "Select keybind chart" : "Select application",
                Filter = key == "keybindChart"
                    ? "Keybind references (*.png;*.jpg;*.jpeg;*.webp;*.gif;*.pdf;*.url)|*.png;*.jpg;*.jpeg;*.webp;*.gif;*.pdf;*.url|" +
                      "Internet shortcuts (*.url)|*.url|" +
                      "Images and PDF files (*.png;*.jpg;*.jpeg;*.webp;*.gif;*.pdf)|*.png;*.jpg;*.jpeg;*.webp;*.gif;*.pdf|" +
                      "All files (*.*)|*.*"
                    : "Applications (*.exe)|*.exe|All files (*.*)|*.*",
                CheckFileExists = true
            };
            if (dialog.ShowDialog(this) == true)
            {
                // The new path is saved at once by saving the whole list; the checkbox state
                // itself is saved only by a later capture and save.
                profile.Paths[key] = dialog.FileName;
                _store.Save(_profiles);
                StatusText.Text = "Saved path for " + Convert.ToString(checkBox.Content) + ".";
            }
            else
            {
                // Cancelling the dialog turns the option off, so it is never on without a path.
                checkBox.IsChecked = false;
                StatusText.Text = "No path selected; option remains off.";
            }
        }

        /// <summary>
        /// The reverse of ApplyProfile for the built-in options. IsChecked == true turns an unset
        /// (null) state into false. Paths, URLs and custom entries are not touched here.
        /// </summary>
        private void CaptureProfile(LaunchProfile profile)
        {
            profile.PrepareControllers = ControllersCheck.IsChecked == true;
            // A null selected item becomes an empty string, since Convert.ToString returns
            // string.Empty for a null object.
            profile.ControllerPresetName = Convert.ToString(ControllerPresetCombo.SelectedItem);
            profile.StartTrackIr = TrackIrCheck.IsChecked == true;
            profile.StartTobii = TobiiCheck.IsChecked == true;
            profile.StartOpenTrack = OpenTrackCheck.IsChecked == true;
            profile.OpenBlueprintTracker = BlueprintCheck.IsChecked == true;
            profile.OpenGameGlass = GameGlassCheck.IsChecked == true;
            profile.StartVoiceAttack = VoiceAttackCheck.IsChecked == true;
            profile.StartWingmanAi = WingmanCheck.IsChecked == true;
            profile.OpenRsiLauncher = RsiLauncherCheck.IsChecked == true;
            profile.LaunchStarCitizen = LaunchGameCheck.IsChecked == true;
            profile.OpenKeybindChart = KeybindCheck.IsChecked == true;
            profile.OpenToolsSheet = ToolsSheetCheck.IsChecked == true;
            profile.OpenMissionsSheet = MissionsSheetCheck.IsChecked == true;
            profile.OpenRsiWebsite = RsiWebsiteCheck.IsChecked == true;
            profile.OpenSpectrum = SpectrumCheck.IsChecked == true;
            profile.OpenMissionDatabase = MissionDatabaseCheck.IsChecked == true;
            profile.OpenErkul = ErkulCheck.IsChecked == true;
            profile.OpenShipsPerformance = ShipsPerformanceCheck.IsChecked == true;
            profile.OpenUexCorp = UexCorpCheck.IsChecked == true;
            profile.OpenScMarketplace = ScMarketplaceCheck.IsChecked == true;
            profile.OpenSubliminalKeybinds = SubliminalCheck.IsChecked == true;
            profile.OpenHangarLink = HangarLinkCheck.IsChecked == true;
            profile.CloseAfterLaunch = CloseAfterCheck.IsChecked == true;
            UpdateUacNotice(profile);
        }

        private void ReferencesSelectAll_Changed(object sender, RoutedEventArgs e)
        {
            if (_applyingProfile || SelectedProfile == null)
            {
                return;
            }

            // Sets both built-in reference boxes and every custom Reference entry. Entries are
            // changed on the profile directly, and Items.Refresh redraws the list so it shows the
            // new Enabled values.
            bool enabled = ReferencesSelectAllCheck.IsChecked == true;
            ToolsSheetCheck.IsChecked = enabled;
            MissionsSheetCheck.IsChecked = enabled;
            foreach (CustomLaunchEntry entry in SelectedProfile.CustomEntries.Where(item => item.Group == "Reference"))
            {
                entry.Enabled = enabled;
            }
            CustomReferencesItems.Items.Refresh();
        }

        private void WebsitesSelectAll_Changed(object sender, RoutedEventArgs e)
        {
            if (_applyingProfile || SelectedProfile == null)
            {
                return;
            }

            // Same pattern as the references: all nine built-in website boxes plus every custom
            // Website entry.
            bool enabled = WebsitesSelectAllCheck.IsChecked == true;
            RsiWebsiteCheck.IsChecked = enabled;
            SpectrumCheck.IsChecked = enabled;
            MissionDatabaseCheck.IsChecked = enabled;
            ErkulCheck.IsChecked = enabled;
            ShipsPerformanceCheck.IsChecked = enabled;
            ScMarketplaceCheck.IsChecked = enabled;
            UexCorpCheck.IsChecked = enabled;
            SubliminalCheck.IsChecked = enabled;
            HangarLinkCheck.IsChecked = enabled;
            foreach (CustomLaunchEntry entry in SelectedProfile.CustomEntries.Where(item => item.Group == "Website"))
            {
                entry.Enabled = enabled;
            }
            CustomWebsitesItems.Items.Refresh();
        }

        private void UpdateUacNotice(LaunchProfile profile)
        {
            if (profile == null)
            {
                UacNoticeText.Visibility = Visibility.Collapsed;
                return;
            }

            // The launcher key covers two options: the notice counts it when either opening the
            // launcher or launching the game is selected. Example: StartTobii on with
            // RunAsAdministrator["tobii"] true shows the notice; the same flag with the option off
            // does not.
            bool selectedElevatedAction =
                IsElevatedAndSelected(profile, "trackir", profile.StartTrackIr) ||
                IsElevatedAndSelected(profile, "tobii", profile.StartTobii) ||
                IsElevatedAndSelected(profile, "openTrack", profile.StartOpenTrack) ||
                IsElevatedAndSelected(profile, "blueprintTracker", profile.OpenBlueprintTracker) ||
                IsElevatedAndSelected(profile, "gameGlass", profile.OpenGameGlass) ||
                IsElevatedAndSelected(profile, "voiceAttack", profile.StartVoiceAttack) ||
                IsElevatedAndSelected(profile, "wingmanAi", profile.StartWingmanAi) ||
                IsElevatedAndSelected(profile, "rsiLauncher", profile.OpenRsiLauncher || profile.LaunchStarCitizen);
            bool selectedElevatedCustomApp = profile.CustomEntries != null &&
                profile.CustomEntries.Any(entry => entry.Enabled && entry.Group == "App" && entry.RunAsAdministrator);
            // Controller preparation alone is enough to show the notice.
            UacNoticeText.Visibility = profile.PrepareControllers || selectedElevatedAction || selectedElevatedCustomApp
                ? Visibility.Visible : Visibility.Collapsed;
        }

        private static bool IsElevatedAndSelected(LaunchProfile profile, string key, bool selected)
        {
            bool elevated;
            // Returns false when the option is off, the dictionary is null, the key is missing or
            // the stored flag is false.
            return selected && profile.RunAsAdministrator != null &&
                profile.RunAsAdministrator.TryGetValue(key, out elevated) && elevated;
        }

        private void NewProfile_Click(object sender, RoutedEventArgs e)
        {
            string name = PromptForName("New profile", "Profile name", "New profile");
            // PromptForName returns null on cancel; blank names are rejected as well.
            if (string.IsNullOrWhiteSpace(name))
            {
                return;
            }
            if (NameExists(name, null))
            {
                ThemedDialog.Show(this, "A profile with that name already exists.",
                    "Profile name", MessageBoxButton.OK, MessageBoxImage.None);
                return;
            }
            // A new profile starts with the current on-screen choices rather than defaults; its
            // paths and other settings come from a new LaunchProfile.
            LaunchProfile profile = new LaunchProfile { Name = name.Trim() };
            CaptureProfile(profile);
            _profiles.Add(profile);
            _store.Save(_profiles);
            RefreshProfiles(profile);
        }

        private void UpdateProfile_Click(object sender, RoutedEventArgs e)
        {
            LaunchProfile profile = SelectedProfile;
            if (profile == null)
            {
                return;
            }
            CaptureProfile(profile);
            _store.Save(_profiles);
            StatusText.Text = "Updated “" + profile.Name + "”.";
        }

        private void RenameProfile_Click(object sender, RoutedEventArgs e)
        {
            LaunchProfile profile = SelectedProfile;
            if (profile == null)
            {
                return;
            }
            string name = PromptForName("Rename profile", "New profile name", profile.Name);
            // An unchanged name, compared after trimming, does nothing. A change of case only,
            // such as "Main" to "main", passes because NameExists skips the profile being renamed.
            if (string.IsNullOrWhiteSpace(name) || name.Trim() == profile.Name)
            {
                return;
            }
            if (NameExists(name, profile))
            {
                ThemedDialog.Show(this, "A profile with that name already exists.",
                    "Profile name", MessageBoxButton.OK, MessageBoxImage.None);
                return;
            }
            profile.Name = name.Trim();
            _store.Save(_profiles);
            RefreshProfiles(profile);
        }

        private bool NameExists(string name, LaunchProfile except)
        {
            // The except profile is compared by reference, so a renamed profile does not clash
            // with itself; names are trimmed and compared ignoring case.
            return _profiles.Any(p => !ReferenceEquals(p, except) &&
                string.Equals(p.Name, name.Trim(), StringComparison.CurrentCultureIgnoreCase));
        }

        private void MoreProfiles_Click(object sender, RoutedEventArgs e)
        {
            var button = (Button)sender;
            // The menu is rebuilt on every click and attached to the button, so PlacementTarget
            // opens it next to that button.
            var menu = new System.Windows.Controls.ContextMenu();
            AddMenuItem(menu, "Duplicate", delegate { DuplicateProfile(); });
            AddMenuItem(menu, "Delete", delegate { DeleteProfile(); });
            AddMenuItem(menu, "Import…", ImportProfile);
            AddMenuItem(menu, "Export…", ExportProfile);
            button.ContextMenu = menu;
            menu.PlacementTarget = button;
            menu.IsOpen = true;
        }

        private static void AddMenuItem(System.Windows.Controls.ContextMenu menu,
            string header, Action action)
        {
            var item = new System.Windows.Controls.MenuItem { Header = header };
            item.Click += delegate { action(); };
            menu.Items.Add(item);
        }

        private void DuplicateProfile()
        {
            LaunchProfile source = SelectedProfile;
            if (source == null)
            {
                return;
            }
            // The copy takes its toggles from the screen through CaptureProfile, not from the
            // source fields. It gets a new Id, so it is not linked to the source's automatic
            // launch.
            LaunchProfile duplicate = new LaunchProfile();
            CaptureProfile(duplicate);
            duplicate.Name = UniqueCopyName(source.Name);
            duplicate.Id = Guid.NewGuid().ToString("N");
            // Dictionaries, placements and custom entries are copied into new collections, so
            // later edits to the copy leave the source unchanged.
            duplicate.Paths = new Dictionary<string, string>(source.Paths, StringComparer.OrdinalIgnoreCase);
            duplicate.RunAsAdministrator = new Dictionary<string, bool>(
                source.RunAsAdministrator, StringComparer.OrdinalIgnoreCase);
            duplicate.ReferenceBrowserPath = source.ReferenceBrowserPath;
            duplicate.WebsiteBrowserPath = source.WebsiteBrowserPath;
            duplicate.WindowPlacements = source.WindowPlacements.ToDictionary(
                entry => entry.Key,
                entry => new CapturedWindowPlacement {
                    Left = entry.Value.Left,
                    Top = entry.Value.Top,
                    Width = entry.Value.Width,
                    Height = entry.Value.Height,
                    ProcessName = entry.Value.ProcessName,
                    WindowTitle = entry.Value.WindowTitle
                }, StringComparer.OrdinalIgnoreCase);
            duplicate.Urls = new Dictionary<string, string>(source.Urls, StringComparer.OrdinalIgnoreCase);
            // Custom entries are rebuilt field by field; only these five fields are carried over.
            duplicate.CustomEntries = source.CustomEntries
                .Select(e => new CustomLaunchEntry {
                    Enabled = e.Enabled,
                    Name = e.Name,
                    Url = e.Url,
                    Group = e.Group,
                    RunAsAdministrator = e.RunAsAdministrator
                })
                .ToList();
            _profiles.Add(duplicate);
            _store.Save(_profiles);
            RefreshProfiles(duplicate);
        }

        private string UniqueCopyName(string source)
        {
            // Example: "Main" gives "Main copy"; if that is taken, "Main copy 2", then "Main copy
            // 3", and so on, using the post-increment.
            string candidate = source + " copy";
            int suffix = 2;
            while (NameExists(candidate, null))
            {
                candidate = source + " copy " + suffix++;
            }
            return candidate;
        }

        private void DeleteProfile()
        {
            LaunchProfile profile = SelectedProfile;
            if (profile == null)
            {
                return;
            }
            // Deleting the last profile needs its own confirmation, because a new Default profile
            // will replace it.
            if (_profiles.Count == 1)
            {
                if (ThemedDialog.Show(this,
                    "No profiles will remain. A new Default profile will be created. Proceed?",
                    "Delete profile",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning) != MessageBoxResult.Yes)
                {
                    return;
                }
            }
            else if (ThemedDialog.Show(this, "Delete “" + profile.Name + "”?", "Delete profile",
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            {
                return;
            }
            _profiles.Remove(profile);
            if (_profiles.Count == 0)
            {
                // Keeps the list from becoming empty; the new Default profile has default
                // settings.
                _profiles.Add(new LaunchProfile { Name = "Default" });
            }
            _store.Save(_profiles);
            RefreshProfiles(_profiles.FirstOrDefault());
        }

        private void ImportProfile()
        {
            var dialog = new OpenFileDialog {
                Title = "Import launch profile",
                Filter = "Star-Launcher profile (*.json)|*.json|All files (*.*)|*.*",
                CheckFileExists = true
            };
            if (dialog.ShowDialog(this) != true)
            {
                return;
            }
            try
            {
                // Import may throw. The message is shown, and nothing is added or saved in that
                // case. Only a clashing name is changed here.
                LaunchProfile imported = _store.Import(dialog.FileName);
                if (NameExists(imported.Name, null))
                {
                    imported.Name = UniqueCopyName(imported.Name);
                }
                _profiles.Add(imported);
                _store.Save(_profiles);
                RefreshProfiles(imported);
                StatusText.Text = "Imported “" + imported.Name + "”.";
            }
            catch (Exception ex)
            {
                ThemedDialog.Show(this, ex.Message, "Import profile",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void ExportProfile()
        {
            LaunchProfile profile = SelectedProfile;
            if (profile == null)
            {
                return;
            }
            // Captures first so the exported file matches the screen; this also changes the
            // in-memory profile, without saving it.
            CaptureProfile(profile);
            var dialog = new SaveFileDialog {
                Title = "Export launch profile",
                Filter = "Star-Launcher profile (*.json)|*.json",
                FileName = SanitizeFileName(profile.Name) + ".json",
                AddExtension = true,
                DefaultExt = ".json"
            };
            if (dialog.ShowDialog(this) != true)
            {
                return;
            }
            _store.Export(profile, dialog.FileName);
            StatusText.Text = "Exported “" + profile.Name + "”.";
        }

        private static string SanitizeFileName(string value)
        {
            foreach (char invalid in Path.GetInvalidFileNameChars())
            {
                // Each character that is not allowed in a file name becomes an underscore.
                // Example: "A/B" exports as "A_B.json".
                value = value.Replace(invalid, '_');
            }
            return value;
        }

        private void Preflight_Click(object sender, RoutedEventArgs e)
        {
            LaunchProfile profile = SelectedProfile;
            if (profile == null)
            {
                return;
            }
            CaptureProfile(profile);
            // Runs on the captured profile; the issues are joined with bullet separators into one
            // status line.
            PreflightResult result = _preflight.Check(profile);
            StatusText.Text = result.IsReady
                ? "Pre-flight complete: selected items are ready."
                : "Pre-flight needs attention: " + string.Join(" • ", result.Issues);
        }

        private void Launch_Click(object sender, RoutedEventArgs e)
        {
            LaunchProfile profile = SelectedProfile;
            if (profile == null)
            {
                return;
            }
            RunLaunch(profile, true);
        }

        private void RunLaunch(LaunchProfile profile, bool captureCurrentSelections)
        {
            // Manual launches capture the screen first; the automatic launch passes false so its
            // override copy is kept as it is.
            if (captureCurrentSelections)
            {
                CaptureProfile(profile);
            }

            var progress = new LaunchProgressWindow(profile) { Owner = this };
            progress.ShowDialog();
            LaunchExecutionResult result = progress.Result;
            // A null result leaves the status unchanged.
            if (result == null)
            {
                return;
            }

            if (result.Outcome == LaunchOutcome.Completed)
            {
                StatusText.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
                StatusText.Text = result.Message;
                // Close goes through MainWindow_Closing, so with close-to-tray on this hides the
                // window instead of exiting.
                if (profile.CloseAfterLaunch)
                {
                    Close();
                }
            }
            else
            {
                StatusText.SetResourceReference(TextBlock.ForegroundProperty, "WarningBrush");
                // Any outcome other than Canceled or Failed falls through to "needs attention".
                StatusText.Text = result.Outcome == LaunchOutcome.Canceled
                    ? "Launch stopped: " + result.Message
                    : result.Outcome == LaunchOutcome.Failed
                        ? "Launch error: " + result.Message
                        : "Launch needs attention: " + result.Message;
            }
        }

        private async void PrepareControllers_Click(object sender, RoutedEventArgs e)
        {
            LaunchProfile profile = SelectedProfile;
            if (profile == null)
            {
                return;
            }
            // Capture runs on the UI thread before the background work, which reads the profile.
            CaptureProfile(profile);
            try
            {
                StatusText.SetResourceReference(TextBlock.ForegroundProperty, "WarningBrush");
                StatusText.Text = "Preparing the selected controller preset...";
                // Preparation runs on a thread-pool thread. Progress messages are marshalled back
                // with Dispatcher.Invoke, and after the await the code continues on the UI thread,
                // where exceptions from the task are caught below.
                await System.Threading.Tasks.Task.Run(() =>
                    _coordinator.PrepareControllers(profile, message =>
                        Dispatcher.Invoke(() => StatusText.Text = message)));
                StatusText.Text = "Controller preset prepared. Full launch is not required.";
                StatusText.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
            }
            catch (Exception ex)
            {
                StatusText.SetResourceReference(TextBlock.ForegroundProperty, "WarningBrush");
                StatusText.Text = "Controller preparation stopped: " + ex.Message;
            }
        }

        private void ManualOpen_Click(object sender, RoutedEventArgs e)
        {
            LaunchProfile profile = SelectedProfile;
            var button = sender as Button;
            string tag = button == null ? string.Empty : Convert.ToString(button.Tag);
            if (profile == null || string.IsNullOrWhiteSpace(tag))
            {
                return;
            }
            CaptureProfile(profile);
            try
            {
                // Tag has the form "kind:key" and is split at the first colon only. "app:x" opens
                // an application by path key; anything else, such as "website:y", goes to OpenLink
                // with the kind and key.
                string[] parts = tag.Split(new[] { ':' }, 2);
                if (parts.Length != 2)
                {
                    return;
                }
                if (parts[0] == "app")
                {
                    _coordinator.OpenApplication(profile, parts[1]);
                }
                else
                {
                    _coordinator.OpenLink(profile, parts[0], parts[1]);
                }
                StatusText.Text = "Opened the selected item manually.";
            }
            catch (Exception ex)
            {
                StatusText.Text = "Could not open item: " + ex.Message;
            }
        }

        private void ManualCustomOpen_Click(object sender, RoutedEventArgs e)
        {
            LaunchProfile profile = SelectedProfile;
            var button = sender as Button;
            // The custom entry object itself is stored in the button's Tag. Unlike
            // ManualOpen_Click, this does not capture the screen first.
            var entry = button == null ? null : button.Tag as CustomLaunchEntry;
            if (profile == null || entry == null)
            {
                return;
            }
            try
            {
                _coordinator.OpenCustom(profile, entry);
                StatusText.Text = "Opened “" + entry.Name + "” manually.";
            }
            catch (Exception ex)
            {
                StatusText.Text = "Could not open “" + entry.Name + "”: " + ex.Message;
            }
        }

        /// <summary>
        /// The tooltip is built each time it opens, so it shows the current path or link rather
        /// than one computed when the button was created.
        /// </summary>
        private void ManualOpen_ToolTipOpening(object sender, ToolTipEventArgs e)
        {
            var button = sender as Button;
            LaunchProfile profile = SelectedProfile;
            string tag = button == null ? string.Empty : Convert.ToString(button.Tag);
            if (button == null || profile == null || string.IsNullOrWhiteSpace(tag))
            {
                return;
            }
            string[] parts = tag.Split(new[] { ':' }, 2);
            if (parts.Length != 2)
            {
                return;
            }
            string target = string.Empty;
            if (parts[0] == "app" || parts[0] == "keybind")
            {
                // For app and keybind buttons the target comes from profile.Paths; TryGetValue
                // sets it to null when the key is missing, which the blank check below handles.
                profile.Paths.TryGetValue(parts[1], out target);
            }
            else
            {
                target = BuiltInLinks.Get(parts[1]);
            }

            // Only reference and website items show a browser, and only its file name is shown.
            string browser = parts[0] == "reference" ? profile.ReferenceBrowserPath :
                parts[0] == "website" ? profile.WebsiteBrowserPath : string.Empty;
            string action = parts[0] == "app" ? "Launch individually" : "Open individually";
            button.ToolTip = string.IsNullOrWhiteSpace(target)
                ? action + " — no path set. Use (No Path Set) to open the correct Settings field."
                : action + ":\n" + target + (string.IsNullOrWhiteSpace(browser)
                    ? string.Empty : "\nBrowser: " + Path.GetFileName(browser));
            // Sets the accessible name so screen readers announce the action and key.
            System.Windows.Automation.AutomationProperties.SetName(button, action + " " + parts[1]);
        }

        private void ManualCustom_ToolTipOpening(object sender, ToolTipEventArgs e)
        {
            var button = sender as Button;
            var entry = button == null ? null : button.Tag as CustomLaunchEntry;
            LaunchProfile profile = SelectedProfile;
            if (button == null || entry == null || profile == null)
            {
                return;
            }
            // For custom entries, Url holds either a path or a URL, and the browser is chosen by
            // the entry's group.
            string browser = entry.Group == "Reference" ? profile.ReferenceBrowserPath :
                entry.Group == "Website" ? profile.WebsiteBrowserPath : string.Empty;
            string actionPrefix = entry.Group == "App" ? "Launch individually:\n" : "Open individually:\n";
            button.ToolTip = actionPrefix +
                (string.IsNullOrWhiteSpace(entry.Url) ? "No path or URL set. Use (No Path Set) to open Settings." : entry.Url) +
                (string.IsNullOrWhiteSpace(browser) ? string.Empty : "\nBrowser: " + Path.GetFileName(browser));
            button.SetValue(System.Windows.Automation.AutomationProperties.NameProperty,
                (entry.Group == "App" ? "Launch " : "Open ") + (string.IsNullOrWhiteSpace(entry.Name) ? "custom item" : entry.Name));
        }

        private void Settings_Click(object sender, RoutedEventArgs e)
        {
            LaunchProfile profile = SelectedProfile;
            if (profile == null)
            {
                return;
            }
            // Captures first so Settings starts from the on-screen choices.
            CaptureProfile(profile);
            var settings = new SettingsWindow(profile) { Owner = this };
            settings.ShowDialog();
            if (settings.Saved)
            {
                _store.Save(_profiles);
                // Settings may have changed the selection through SelectProfileFromSettings, so
                // the current selection is preferred and the original profile is the fallback.
                LaunchProfile current = SelectedProfile ?? profile;
                ApplyProfile(current);
                StatusText.Text = "Saved paths and URLs for “" + current.Name + "”.";
            }
        }

        /// <summary>
        /// Lets Settings apply changed applications/links to the launch profile
        /// without closing Settings or losing the launch preview.
        /// </summary>
        public void RefreshAfterSettingsSave(LaunchProfile profile)
        {
            if (profile == null)
            {
                return;
            }
            // Called while Settings stays open; saves the list and rebinds the combo so the new
            // values show at once.
            _store.Save(_profiles);
            RefreshProfiles(profile);
            StatusText.Text = "Settings saved for \"" + profile.Name + "\".";
        }

        public IList<LaunchProfile> GetProfilesForSettings()
        {
            // Returns the live list, not a copy.
            return _profiles;
        }

        public void SelectProfileFromSettings(LaunchProfile profile)
        {
            // Only profiles already in the list can be selected; any other profile is ignored.
            if (profile != null && _profiles.Contains(profile))
            {
                RefreshProfiles(profile);
            }
        }

        private void MissingPath_Click(object sender, RoutedEventArgs e)
        {
            string key = Convert.ToString(((Button)sender).Tag);
            // The keybind key opens the keybind section; every other key opens the applications
            // section at that path field.
            OpenSettingsAt(key == "keybindChart" ? "keybind" : "applications", key, null);
        }

        private void MissingCustomPath_Click(object sender, RoutedEventArgs e)
        {
            OpenSettingsAt("custom", null, null);
        }

        private void AddEntry_Click(object sender, RoutedEventArgs e)
        {
            string group = Convert.ToString(((Button)sender).Tag);
            // The button's Tag names the custom group that Settings should open for the new entry.
            OpenSettingsAt("custom", null, group);
        }

        private void OpenSettingsAt(string section, string pathKey, string customGroup)
        {
            LaunchProfile profile = SelectedProfile;
            if (profile == null)
            {
                return;
            }
            CaptureProfile(profile);
            // Shared by the missing-path and add-entry buttons; on save it follows the same
            // save-and-reapply steps as Settings_Click.
            var settings = new SettingsWindow(profile, section, pathKey, customGroup) { Owner = this };
            settings.ShowDialog();
            if (settings.Saved)
            {
                _store.Save(_profiles);
                LaunchProfile current = SelectedProfile ?? profile;
                ApplyProfile(current);
                StatusText.Text = "Saved settings for “" + current.Name + "”.";
            }
        }

        private string PromptForName(string title, string label, string value)
        {
            // The dialog is built in code and uses the app's theme brushes; FindResource throws if
            // a brush is missing.
            Window dialog = new Window {
                Title = title,
                Owner = this,
                Width = 410,
                MinHeight = 195,
                SizeToContent = SizeToContent.Height,
                ResizeMode = ResizeMode.NoResize,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Background = (Brush)FindResource("PanelBrush"),
                Foreground = (Brush)FindResource("TextBrush")
            };
            dialog.SourceInitialized += delegate { ThemeService.ApplyToWindow(dialog); };
            var panel = new System.Windows.Controls.StackPanel { Margin = new Thickness(16) };
            panel.Children.Add(new TextBlock { Text = label });
            var box = new TextBox { Text = value, Margin = new Thickness(0, 8, 0, 12), Padding = new Thickness(7) };
            panel.Children.Add(box);
            var buttons = new System.Windows.Controls.StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
            Button cancel = new Button { Content = "Cancel", IsCancel = true };
            Button save = new Button { Content = "Save", IsDefault = true };
            // Only Save sets DialogResult to true. Cancel (IsCancel) closes the dialog with a
            // false result, Enter triggers Save, and Esc triggers Cancel.
            save.Click += delegate { dialog.DialogResult = true; };
            buttons.Children.Add(cancel);
            buttons.Children.Add(save);
            panel.Children.Add(buttons);
            dialog.Content = panel;
            // The suggested text is preselected, so typing replaces it.
            box.SelectAll();
            box.Focus();
            // Returns the text untrimmed, or null on cancel; callers trim and check for blanks.
            return dialog.ShowDialog() == true ? box.Text : null;
        }
    }
}
