/*
 * Edits one launch profile at a time, some app-wide preferences, and a shared list of controller
 * presets. The constructor copies the profile's window placements and custom entries into working
 * collections and fills the controls through LoadValues. Routed handlers registered on the window
 * then set one of two dirty flags: one for profile settings and one for the selected controller
 * preset. Save_Click writes the profile, tool paths, theme and startup choices back to their
 * stores, while controller presets are saved through their own buttons and capture actions. Guard
 * flags such as _loadingControllerPresets and _refreshingAutoLaunch mute handlers while code fills
 * controls. When the owner is a MainWindow, profile list changes and saves are reported back to
 * it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using StarLauncher.Models;
using StarLauncher.Services;

namespace StarLauncher
{
    public partial class SettingsWindow : Window
    {
        /// <summary>
        /// Persists launch profiles and window-wide preferences: theme, text size, last tab,
        /// close-to-tray and auto-launch. Controller presets and machine-level tool paths live in
        /// the two stores below it.
        /// </summary>
        private readonly ProfileStore _store = new ProfileStore();
        private readonly ControllerPresetStore _controllerPresetStore = new ControllerPresetStore();
        private readonly ControllerPresetTransferService _controllerPresetTransfer = new ControllerPresetTransferService();
        private readonly ControllerService _controllerService = new ControllerService();
        private readonly WindowPlacementService _placementService = new WindowPlacementService();
        private readonly ControllerToolPathStore _controllerToolPathStore = new ControllerToolPathStore();
        /// <summary>
        /// Holds each detection button's label while a search runs, so SetDetectionBusy can put it
        /// back. It is cleared at the start and end of every search.
        /// </summary>
        private readonly Dictionary<Button, object> _detectionButtonLabels = new Dictionary<Button, object>();
        /// <summary>
        /// Maps a path key to its text box. The keys match the Tag values on the Browse and Detect
        /// buttons, and they compare case-insensitively, so "VJOY" and "vjoy" reach the same box.
        /// </summary>
        private readonly Dictionary<string, TextBox> _pathBoxes;
        /// <summary>
        /// Only eight of the path keys have an administrator checkbox. Loading and saving loop over
        /// this map rather than _pathBoxes so that keys without a box are skipped.
        /// </summary>
        private readonly Dictionary<string, CheckBox> _adminBoxes;
        /// <summary>
        /// Working copies of the profile's custom entries, bound to the grid. Edits reach the
        /// profile only when Save_Click assigns this list back to it.
        /// </summary>
        private readonly ObservableCollection<CustomLaunchEntry> _customEntries;
        /// <summary>
        /// Working copies of captured placements, keyed case-insensitively. Values are cloned on
        /// the way in and on save, so capturing or clearing does not touch the profile until it is
        /// saved.
        /// </summary>
        private readonly Dictionary<string, CapturedWindowPlacement> _placements;
        /// <summary>
        /// Index 0 is the "Windows default" choice, whose Path is empty. SelectBrowser falls back
        /// to it whenever a stored path is not in the list.
        /// </summary>
        private readonly IList<BrowserChoice> _browserChoices;
        /// <summary>
        /// Navigation request from the caller: a section name, an optional path key and an optional
        /// custom group. SettingsWindow_Loaded reads them once.
        /// </summary>
        private readonly string _requestedSection;
        private readonly string _requestedPathKey;
        private readonly string _requestedCustomGroup;
        /// <summary>
        /// The profile under edit. LoadLaunchProfile replaces it when another profile is chosen,
        /// and every save writes into this object.
        /// </summary>
        private LaunchProfile _profile;
        /// <summary>
        /// Theme and text size as last saved. Closing reapplies them, so live previews from the
        /// combos are undone unless Save_Click has refreshed these two values.
        /// </summary>
        private string _originalTheme;
        private string _originalTextSize;
        /// <summary>
        /// True while an auto-detect search runs. It blocks new searches and makes
        /// SettingsInputChanged ignore input events.
        /// </summary>
        private bool _detecting;
        /// <summary>
        /// Set while ControllerPresetCombo is refilled or reset, so its SelectionChanged handler
        /// neither prompts nor reloads.
        /// </summary>
        private bool _loadingControllerPresets;
        /// <summary>
        /// Set while code writes the controller-setup fields, so those writes are not taken as user
        /// edits of the preset.
        /// </summary>
        private bool _loadingControllerFields;
        /// <summary>
        /// Stays false until Loaded, so the values the constructor loads do not count as unsaved
        /// changes.
        /// </summary>
        private bool _trackChanges;
        /// <summary>
        /// Stops the saved tab index, restored in the constructor, from being written straight back
        /// to the store.
        /// </summary>
        private bool _loadingSettingsTab;
        private bool _loadingLaunchProfiles;
        private bool _refreshingAutoLaunch;
        private bool _refreshingAutoLaunchPreset;
        /// <summary>
        /// The two dirty flags are kept separate because profile settings and controller presets
        /// are saved by different buttons.
        /// </summary>
        private bool _profileDirty;
        private bool _controllerPresetDirty;
        /// <summary>
        /// Name of the preset whose values the editor currently shows. When the user declines to
        /// discard edits, the combo is reset to this name.
        /// </summary>
        private string _loadedControllerPresetName;
        /// <summary>
        /// Profiles offered in the profile combos. New, duplicate, import and delete change this
        /// list, and the whole list is then saved.
        /// </summary>
        private IList<LaunchProfile> _launchProfiles;
        /// <summary>
        /// Stays null until Loaded runs InitializeLaunchProfileControls. Several refresh methods
        /// return early while it is null.
        /// </summary>
        private AutoLaunchSettings _autoLaunchSettings;
        /// <summary>
        /// Becomes true once anything has been persisted from this window, including new, renamed
        /// or deleted profiles.
        /// </summary>
        public bool Saved { get; private set; }

        /// <summary>
        /// The optional section, pathKey and customGroup arguments choose where the window scrolls
        /// and what it focuses once it has loaded.
        /// </summary>
        public SettingsWindow(LaunchProfile profile, string section = null, string pathKey = null, string customGroup = null)
        {
            InitializeComponent();
            // The theme is applied in SourceInitialized, which runs after the native window handle
            // exists.
            SourceInitialized += (s, e) => ThemeService.ApplyToWindow(this);
            _profile = profile;
            _requestedSection = section;
            _requestedPathKey = pathKey;
            _requestedCustomGroup = customGroup;
            // A null placement map becomes empty. Each entry is cloned into a case-insensitive
            // dictionary, so later captures and clears edit copies only.
            _placements = (profile.WindowPlacements ?? new Dictionary<string, CapturedWindowPlacement>())
                .ToDictionary(entry => entry.Key, entry => Clone(entry.Value), StringComparer.OrdinalIgnoreCase);
            ProfileNameText.Text = profile.Name;
            // These keys are the same strings used as button Tags and as the keys of
            // _profile.Paths.
            _pathBoxes = new Dictionary<string, TextBox>(StringComparer.OrdinalIgnoreCase)
            {
                { "vjoy", VJoyPath}, {"hidhide", HidHidePath}, {"joystickGremlin", GremlinPath}, {"gremlinProfile", GremlinProfilePath},
                {"trackir", TrackIrPath}, {"tobii", TobiiPath}, {"openTrack", OpenTrackPath}, {"blueprintTracker", BlueprintPath},
                {"gameGlass", GameGlassPath}, {"voiceAttack", VoiceAttackPath}, {"wingmanAi", WingmanPath}, {"rsiLauncher", RsiLauncherPath}, {"keybindChart", KeybindChartLocation}
            };
            _adminBoxes = new Dictionary<string, CheckBox>(StringComparer.OrdinalIgnoreCase)
            {
                {"trackir", TrackIrAdminCheck}, {"tobii", TobiiAdminCheck}, {"openTrack", OpenTrackAdminCheck}, {"blueprintTracker", BlueprintAdminCheck},
                {"gameGlass", GameGlassAdminCheck}, {"voiceAttack", VoiceAttackAdminCheck}, {"wingmanAi", WingmanAdminCheck}, {"rsiLauncher", RsiLauncherAdminCheck}
            };
            // Copies each entry so that grid edits stay off the profile until Save_Click assigns
            // the list back.
            _customEntries = new ObservableCollection<CustomLaunchEntry>(profile.CustomEntries.Select(e => new CustomLaunchEntry{
                Enabled=e.Enabled,Name=e.Name,Url=e.Url,Group=e.Group,RunAsAdministrator=e.RunAsAdministrator}));
            CustomLinksGrid.ItemsSource = _customEntries;
            GroupColumn.ItemsSource = new[] { "App", "Reference", "Website" };
            // Each installed browser is shown as its file name and full path. For example,
            // "C:\Apps\Web\browse.exe" is listed as "browse — C:\Apps\Web\browse.exe".
            _browserChoices = new List<BrowserChoice> { new BrowserChoice { Name = "Use Windows default browser", Path = string.Empty } };
            foreach (var browser in new BrowserLauncher().FindInstalledBrowsers())
                _browserChoices.Add(new BrowserChoice { Name = Path.GetFileNameWithoutExtension(browser) + " — " + browser, Path = browser });
            ReferenceBrowserCombo.ItemsSource = _browserChoices;
            WebsiteBrowserCombo.ItemsSource = _browserChoices;
            _originalTheme = _store.LoadTheme();
            _originalTextSize = _store.LoadTextSize();
            // Any stored theme other than "Light" selects index 0 (dark). The same rule applies to
            // the text size: only "Larger" selects index 1.
            ThemeCombo.SelectedIndex = _originalTheme == "Light" ? 1 : 0;
            TextSizeCombo.SelectedIndex = _originalTextSize == "Larger" ? 1 : 0;
            // The preview handlers are attached after the initial selection, so loading the stored
            // values does not trigger a preview.
            ThemeCombo.SelectionChanged += ThemeCombo_SelectionChanged;
            TextSizeCombo.SelectionChanged += TextSizeCombo_SelectionChanged;
            Closing += SettingsWindow_Closing;
            // Presets are loaded first because LoadValues reads the selected preset to fill the
            // Gremlin profile box and the setup checkboxes.
            LoadControllerPresets();
            LoadValues();
            // The guard stops SettingsTabs_SelectionChanged from saving the index that is being
            // restored.
            _loadingSettingsTab = true;
            SettingsTabs.SelectedIndex = _store.LoadSettingsTab();
            _loadingSettingsTab = false;
            UpdateControllerPathStatus();
            // Work that depends on Owner waits for Loaded, because Owner is normally assigned
            // after the constructor returns.
            Loaded += SettingsWindow_Loaded;
            // These window-level handlers see text, selection and check events from every child
            // control, and SettingsInputChanged sorts them into the two dirty flags.
            AddHandler(System.Windows.Controls.Primitives.TextBoxBase.TextChangedEvent, new TextChangedEventHandler(SettingsInputChanged));
            AddHandler(System.Windows.Controls.Primitives.Selector.SelectionChangedEvent, new SelectionChangedEventHandler(SettingsInputChanged));
            AddHandler(System.Windows.Controls.Primitives.ToggleButton.CheckedEvent, new RoutedEventHandler(SettingsInputChanged));
            AddHandler(System.Windows.Controls.Primitives.ToggleButton.UncheckedEvent, new RoutedEventHandler(SettingsInputChanged));
        }
        /// <summary>
        /// Copies profile paths into the boxes, then overwrites the controller-tool boxes with
        /// values from the tool-path store. Afterwards it restores admin flags, browsers,
        /// placements, startup and tray options, and the preset-driven fields.
        /// </summary>
        private void LoadValues()
        {
            foreach (var box in _pathBoxes)
            {
                // The Gremlin profile path belongs to the selected controller preset, not to the
                // profile's Paths, so it is skipped here.
                if (!string.Equals(box.Key, "gremlinProfile", StringComparison.OrdinalIgnoreCase))
                    box.Value.Text = Get(_profile.Paths, box.Key);
            }
            // The three controller-tool boxes come from the tool-path store, which is handed the
            // profile and the current presets, so the loop above has no effect on them.
            var controllerTools = _controllerToolPathStore.LoadAndMigrate(_profile, _controllerPresetStore.Load());
            VJoyPath.Text = controllerTools.VJoyConfigPath;
            HidHidePath.Text = controllerTools.HidHideClientPath;
            GremlinPath.Text = controllerTools.GremlinPath;
            UpdateGremlinInstallations(controllerTools.GremlinPath);
            foreach (var box in _adminBoxes) box.Value.IsChecked = GetBool(_profile.RunAsAdministrator, box.Key);
            SelectBrowser(ReferenceBrowserCombo, _profile.ReferenceBrowserPath);
            SelectBrowser(WebsiteBrowserCombo, _profile.WebsiteBrowserPath);
            UpdatePlacementLabels();
            // Startup is read from the system through StartupService, not from the profile, so it
            // shows the real current state.
            StartWithWindowsCheck.IsChecked = new StartupService().IsEnabled();
            CloseToTrayCheck.IsChecked = _store.LoadCloseToTray();
            // Passing false keeps a Gremlin profile path that is already in the box.
            // LoadLaunchProfile empties the box first so the new preset's path can come through.
            LoadGremlinProfileFromSelectedPreset(false);
            LoadControllerSetupFields();
        }
        /// <summary>
        /// Sets up the profile controls, turns on change tracking, and then carries out the
        /// navigation request the constructor stored.
        /// </summary>
        private void SettingsWindow_Loaded(object sender, RoutedEventArgs e)
        {
            InitializeLaunchProfileControls();
            // Tracking starts only now, so nothing loaded before this point counts as an unsaved
            // change.
            _trackChanges = true;
            // The navigation is posted at Loaded priority so the selected tab has laid out its
            // content before BringIntoView and Focus run.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (string.Equals(_requestedSection, "keybind", StringComparison.OrdinalIgnoreCase))
                {
                    SettingsTabs.SelectedItem = SetupTab;
                    KeybindSectionHeading.BringIntoView();
                }
                else if (string.Equals(_requestedSection, "controllerSetup", StringComparison.OrdinalIgnoreCase))
                {
                    SettingsTabs.SelectedItem = ControllerTab;
                    ControllerWorkflowTabs.SelectedItem = ControllerSetupSubTab;
                    ControllerScroll.ScrollToTop();
                }
                else if (string.Equals(_requestedSection, "custom", StringComparison.OrdinalIgnoreCase))
                {
                    SettingsTabs.SelectedItem = LaunchOptionsTab;
                    CustomEntriesHeading.BringIntoView();
                    AddRequestedCustomEntry();
                }
                else if (string.Equals(_requestedSection, "applications", StringComparison.OrdinalIgnoreCase))
                {
                    // The four controller keys live on the controller tab; every other path key
                    // lives on the setup tab.
                    SettingsTabs.SelectedItem = IsControllerPathKey(_requestedPathKey) ? ControllerTab : SetupTab;
                    if (IsControllerPathKey(_requestedPathKey))
                    {
                        // The Gremlin profile box sits on the setup sub-tab because it belongs to
                        // a preset. The three tool paths sit on the tools sub-tab.
                        if (string.Equals(_requestedPathKey, "gremlinProfile", StringComparison.OrdinalIgnoreCase))
                        {
                            ControllerWorkflowTabs.SelectedItem = ControllerSetupSubTab;
                            GremlinProfilePath.BringIntoView();
                        }
                        else
                        {
                            ControllerWorkflowTabs.SelectedItem = ControllerToolsSubTab;
                            ControllerToolsHeading.BringIntoView();
                        }
                    }
                    else ApplicationPathsHeading.BringIntoView();
                }
                TextBox requested;
                // Runs for any section. If the requested key has a box, that box is scrolled into
                // view, focused and fully selected.
                if (!string.IsNullOrWhiteSpace(_requestedPathKey) && _pathBoxes.TryGetValue(_requestedPathKey, out requested))
                {
                    requested.BringIntoView();
                    requested.Focus();
                    requested.SelectAll();
                }
            }), System.Windows.Threading.DispatcherPriority.Loaded);
        }
        /// <summary>
        /// Builds the profile list, binds both profile combos and loads the auto-launch settings.
        /// It runs from Loaded because the profile list comes from Owner.
        /// </summary>
        private void InitializeLaunchProfileControls()
        {
            var owner = Owner as MainWindow;
            // Without a MainWindow owner, the list holds only the profile being edited, so new,
            // duplicate and delete still have a list to change.
            _launchProfiles = owner == null
                ? new List<LaunchProfile> { _profile }
                : owner.GetProfilesForSettings();
            RefreshLaunchProfileChoices(_profile);
            // Auto-launch settings are loaded after _launchProfiles exists, because the refresh
            // below searches that list for the saved profile id.
            _autoLaunchSettings = _store.LoadAutoLaunch();
            RefreshAutoLaunchProfileChoices();
            RefreshAutoLaunchControllerPresetChoices();
            SettingsProfileStatusText.Text = "Loaded profile \"" + _profile.Name + "\".";
        }
        /// <summary>
        /// Rebinds the profile combo, with the loading guard set so the handler does not treat the
        /// change as a user choice.
        /// </summary>
        private void RefreshLaunchProfileChoices(LaunchProfile selected)
        {
            _loadingLaunchProfiles = true;
            // Setting ItemsSource to null first forces a full rebind, so a renamed profile shows
            // its new Name.
            SettingsProfileCombo.ItemsSource = null;
            SettingsProfileCombo.ItemsSource = _launchProfiles;
            SettingsProfileCombo.DisplayMemberPath = "Name";
            SettingsProfileCombo.SelectedItem = selected;
            _loadingLaunchProfiles = false;
            // The auto-launch combo shows the same list, so it is refreshed too once auto-launch
            // settings exist.
            if (_autoLaunchSettings != null) RefreshAutoLaunchProfileChoices();
        }
        /// <summary>
        /// Chooses which profile the auto-launch combo selects. The order is: the current selection
        /// if it is still in the list, then the profile with the saved ProfileId, then the edited
        /// profile, then the first profile.
        /// </summary>
        private void RefreshAutoLaunchProfileChoices()
        {
            _refreshingAutoLaunch = true;
            try
            {
                var selected = AutoLaunchProfileCombo.SelectedItem as LaunchProfile;
                if (selected != null && !_launchProfiles.Contains(selected)) selected = null;
                if (selected == null && _autoLaunchSettings != null)
                    selected = _launchProfiles.FirstOrDefault(profile => string.Equals(profile.Id, _autoLaunchSettings.ProfileId, StringComparison.OrdinalIgnoreCase));
                if (selected == null) selected = _profile ?? _launchProfiles.FirstOrDefault();
                AutoLaunchProfileCombo.ItemsSource = null;
                AutoLaunchProfileCombo.ItemsSource = _launchProfiles;
                AutoLaunchProfileCombo.DisplayMemberPath = "Name";
                AutoLaunchProfileCombo.SelectedItem = selected;
                // Checked only when auto-launch is enabled and the selected profile's Id equals
                // the saved ProfileId. For example, after the fallback picks the edited profile
                // because the saved id is gone, the box shows unchecked.
                AutoLaunchCheck.IsChecked = _autoLaunchSettings != null && _autoLaunchSettings.Enabled && selected != null && string.Equals(selected.Id, _autoLaunchSettings.ProfileId, StringComparison.OrdinalIgnoreCase);
                AutoLaunchProfileCombo.IsEnabled = AutoLaunchCheck.IsChecked == true;
            }
            finally { _refreshingAutoLaunch = false; }
        }
        /// <summary>
        /// Copies the checkbox state onto both auto-launch combos and, unless a refresh is running,
        /// into the in-memory settings that Save_Click persists.
        /// </summary>
        private void AutoLaunchCheck_Changed(object sender, RoutedEventArgs e)
        {
            // The null check is there because the check event can fire while InitializeComponent
            // is still running, before the combo field has been assigned.
            if (AutoLaunchProfileCombo == null) return;
            var enabled = AutoLaunchCheck.IsChecked == true;
            AutoLaunchProfileCombo.IsEnabled = enabled;
            if (AutoLaunchControllerPresetCombo != null) AutoLaunchControllerPresetCombo.IsEnabled = enabled;
            if (!_refreshingAutoLaunch && _autoLaunchSettings != null) _autoLaunchSettings.Enabled = enabled;
        }
        /// <summary>
        /// Records the chosen profile's Id in memory only; nothing is stored until Save_Click.
        /// </summary>
        private void AutoLaunchProfileCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_refreshingAutoLaunch || _autoLaunchSettings == null) return;
            var selected = AutoLaunchProfileCombo.SelectedItem as LaunchProfile;
            if (selected != null) _autoLaunchSettings.ProfileId = selected.Id;
        }
        /// <summary>
        /// Rebuilds the preset choices for auto-launch. The first entry has an empty PresetName,
        /// meaning "use the launch profile's own preset".
        /// </summary>
        private void RefreshAutoLaunchControllerPresetChoices()
        {
            if (_autoLaunchSettings == null) return;
            _refreshingAutoLaunchPreset = true;
            try
            {
                var choices = new List<AutoLaunchPresetChoice>{new AutoLaunchPresetChoice{DisplayName="Use launch profile setting",PresetName=string.Empty}};
                choices.AddRange(_controllerPresetStore.Load().Select(preset=>new AutoLaunchPresetChoice{DisplayName=preset.Name,PresetName=preset.Name}));
                // A saved preset name that no longer exists is kept as an extra entry. For
                // example, a saved "Race" with no such preset is added as "Race (missing)", so the
                // setting is not silently dropped.
                if(!string.IsNullOrWhiteSpace(_autoLaunchSettings.ControllerPresetName)&&!choices.Any(choice=>string.Equals(choice.PresetName,_autoLaunchSettings.ControllerPresetName,StringComparison.CurrentCultureIgnoreCase)))
                    choices.Add(new AutoLaunchPresetChoice{DisplayName=_autoLaunchSettings.ControllerPresetName+" (missing)",PresetName=_autoLaunchSettings.ControllerPresetName});
                AutoLaunchControllerPresetCombo.ItemsSource=choices;
                // Selects the saved preset name using a case-insensitive match, or falls back to
                // the first entry.
                AutoLaunchControllerPresetCombo.SelectedItem=choices.FirstOrDefault(choice=>string.Equals(choice.PresetName,_autoLaunchSettings.ControllerPresetName,StringComparison.CurrentCultureIgnoreCase))??choices[0];
                AutoLaunchControllerPresetCombo.IsEnabled=AutoLaunchCheck.IsChecked==true;
            }
            finally{_refreshingAutoLaunchPreset=false;}
        }
        /// <summary>
        /// Writes the chosen preset name into the in-memory settings; no selection stores an empty
        /// string.
        /// </summary>
        private void AutoLaunchControllerPresetCombo_SelectionChanged(object sender,SelectionChangedEventArgs e)
        {
            if(_refreshingAutoLaunchPreset||_autoLaunchSettings==null)return;
            var choice=AutoLaunchControllerPresetCombo.SelectedItem as AutoLaunchPresetChoice;
            _autoLaunchSettings.ControllerPresetName=choice==null?string.Empty:choice.PresetName;
        }
        /// <summary>
        /// Switches the edited profile when the user picks another one, unless unsaved edits are
        /// kept.
        /// </summary>
        private void SettingsProfileCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_loadingLaunchProfiles) return;
            var selected = SettingsProfileCombo.SelectedItem as LaunchProfile;
            // The comparison is by reference, so the reselection that happens during a rebind of
            // the same profile does nothing.
            if (selected == null || ReferenceEquals(selected, _profile)) return;
            if (!ConfirmDiscardProfileEdits())
            {
                // When the user declines, the combo is rebound to the current profile so it goes
                // back to showing that profile.
                RefreshLaunchProfileChoices(_profile);
                return;
            }
            LoadLaunchProfile(selected);
        }
        /// <summary>
        /// Returns true straight away when neither dirty flag is set. Otherwise it asks the user
        /// and returns true only on Yes.
        /// </summary>
        private bool ConfirmDiscardProfileEdits()
        {
            if (!_profileDirty && !_controllerPresetDirty) return true;
            return ThemedDialog.Show(this, "Discard unsaved changes and load another launch profile?",
                    "Load launch profile", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes;
        }
        /// <summary>
        /// Loads another profile into every control with tracking off. The finally block restores
        /// the previous tracking state even if a load step throws.
        /// </summary>
        private void LoadLaunchProfile(LaunchProfile profile)
        {
            if (profile == null) return;
            var originalTracking = _trackChanges;
            _trackChanges = false;
            try
            {
                _profile = profile;
                ProfileNameText.Text = profile.Name;
                // The dictionary field is readonly, so it is cleared and refilled in place rather
                // than replaced.
                _placements.Clear();
                foreach (var placement in profile.WindowPlacements ?? new Dictionary<string, CapturedWindowPlacement>())
                    _placements[placement.Key] = Clone(placement.Value);
                _customEntries.Clear();
                foreach (var entry in profile.CustomEntries ?? new List<CustomLaunchEntry>())
                    _customEntries.Add(new CustomLaunchEntry
                    {
                        Enabled = entry.Enabled,
                        Name = entry.Name,
                        Url = entry.Url,
                        Group = entry.Group,
                        RunAsAdministrator = entry.RunAsAdministrator
                    });
                // Emptying the box lets LoadValues take the Gremlin profile path from the new
                // profile's preset.
                GremlinProfilePath.Text = string.Empty;
                // Stored theme values are reloaded, which also cancels any unsaved preview.
                _originalTheme = _store.LoadTheme();
                _originalTextSize = _store.LoadTextSize();
                ThemeCombo.SelectedIndex = _originalTheme == "Light" ? 1 : 0;
                TextSizeCombo.SelectedIndex = _originalTextSize == "Larger" ? 1 : 0;
                // Presets are reloaded before LoadValues because the preset selection follows the
                // new profile's ControllerPresetName.
                LoadControllerPresets();
                LoadValues();
                UpdateControllerPathStatus();
                RefreshLaunchProfileChoices(profile);
                // Both flags are cleared after the fills, so the loaded state counts as clean.
                _profileDirty = false; _controllerPresetDirty = false;
                CancelCloseButton.Content = "Cancel"; ControllerPresetCancelCloseButton.Content = "Revert preset changes";
                SaveStatusText.Text = string.Empty; ControllerPresetSaveStatusText.Text = string.Empty;
                SettingsProfileStatusText.Text = "Loaded profile \"" + profile.Name + "\".";
            }
            finally { _trackChanges = originalTracking; }
            // The owner is told only after tracking has been restored, so it sees the fully loaded
            // profile.
            var owner = Owner as MainWindow;
            if (owner != null) owner.SelectProfileFromSettings(profile);
        }
        /// <summary>
        /// Reuses Save_Click, then replaces its status line and rebinds the combo so a changed name
        /// is shown.
        /// </summary>
        private void SettingsSaveProfile_Click(object sender, RoutedEventArgs e)
        {
            Save_Click(sender, e);
            SettingsProfileStatusText.Text = "Saved/updated profile \"" + _profile.Name + "\".";
            RefreshLaunchProfileChoices(_profile);
        }
        /// <summary>
        /// Creates an empty profile with a name that is trimmed and unique ignoring case. The whole
        /// profile list is saved at once, and then the new profile is loaded.
        /// </summary>
        private void SettingsNewProfile_Click(object sender, RoutedEventArgs e)
        {
            if (!ConfirmDiscardProfileEdits()) return;
            // The suggested name skips taken ones: if "New profile" exists, "New profile 2" is
            // offered.
            string name = PromptName("New launch profile", "Profile name", UniqueLaunchProfileName("New profile"));
            if (string.IsNullOrWhiteSpace(name)) return;
            name = name.Trim();
            if (LaunchProfileNameExists(name))
            {
                ThemedDialog.Show(this, "A launch profile with that name already exists.", "Launch profile", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            var profile = new LaunchProfile { Name = name };
            _launchProfiles.Add(profile);
            _store.Save(_launchProfiles);
            Saved = true;
            LoadLaunchProfile(profile);
            SettingsProfileStatusText.Text = "Created profile \"" + profile.Name + "\".";
        }
        /// <summary>
        /// Renames the edited profile and saves the list at once. No discard prompt is needed
        /// because only the name changes.
        /// </summary>
        private void SettingsRenameProfile_Click(object sender, RoutedEventArgs e)
        {
            var name = PromptName("Rename launch profile", "New profile name", _profile.Name);
            if (string.IsNullOrWhiteSpace(name)) return;
            name = name.Trim();
            // The exact-match check is case-sensitive, so changing only the case ("default" to
            // "Default") passes through. The uniqueness check below ignores the profile itself.
            if (string.Equals(name, _profile.Name, StringComparison.CurrentCulture)) return;
            if (LaunchProfileNameExists(name, _profile))
            {
                ThemedDialog.Show(this, "A launch profile with that name already exists.", "Launch profile", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            _profile.Name = name;
            ProfileNameText.Text = name;
            _store.Save(_launchProfiles);
            Saved = true;
            RefreshLaunchProfileChoices(_profile);
            var owner = Owner as MainWindow;
            if (owner != null) owner.SelectProfileFromSettings(_profile);
            SettingsProfileStatusText.Text = "Renamed profile to \"" + name + "\".";
        }
        /// <summary>
        /// Builds the menu on every click and opens it against the button that was clicked.
        /// </summary>
        private void SettingsMoreProfiles_Click(object sender, RoutedEventArgs e)
        {
            var button = (Button)sender;
            var menu = new ContextMenu();
            AddProfileMenuItem(menu, "Duplicate", DuplicateLaunchProfile);
            AddProfileMenuItem(menu, "Delete", DeleteLaunchProfile);
            AddProfileMenuItem(menu, "Import…", ImportLaunchProfile);
            AddProfileMenuItem(menu, "Export…", ExportLaunchProfile);
            button.ContextMenu = menu; menu.PlacementTarget = button; menu.IsOpen = true;
        }
        /// <summary>
        /// Wraps an action in a menu item that runs it on Click.
        /// </summary>
        private static void AddProfileMenuItem(ContextMenu menu, string header, Action action)
        {
            var item = new MenuItem { Header = header };
            item.Click += (s, e) => action();
            menu.Items.Add(item);
        }
        /// <summary>
        /// Copies the edited profile as it stands in memory, so pending UI edits would be missing
        /// from the copy. For that reason it is refused while either dirty flag is set.
        /// </summary>
        private void DuplicateLaunchProfile()
        {
            if (_profileDirty || _controllerPresetDirty)
            {
                ThemedDialog.Show(this, "Save/update or cancel the current changes before duplicating this profile.",
                    "Duplicate launch profile", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            var copy = CloneLaunchProfile(_profile);
            // The copy is named after the source, for example "Main copy", or "Main copy 2" if
            // that name is taken.
            copy.Name = UniqueLaunchProfileName(_profile.Name + " copy");
            _launchProfiles.Add(copy);
            _store.Save(_launchProfiles);
            Saved = true;
            LoadLaunchProfile(copy);
            SettingsProfileStatusText.Text = "Duplicated profile as \"" + copy.Name + "\".";
        }
        /// <summary>
        /// Removes the edited profile. If none remain, a new "Default" profile is created so the
        /// list is never empty, and the first profile is then loaded.
        /// </summary>
        private void DeleteLaunchProfile()
        {
            if (!ConfirmDiscardProfileEdits()) return;
            // This is computed before the removal because the question and the status text both
            // depend on it.
            bool willBeEmpty = _launchProfiles.Count == 1;
            string question = willBeEmpty
                ? "No profiles will remain. A new Default profile will be created. Proceed?"
                : "Delete launch profile \"" + _profile.Name + "\"?";
            if (ThemedDialog.Show(this, question, "Delete launch profile", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
            _launchProfiles.Remove(_profile);
            if (_launchProfiles.Count == 0) _launchProfiles.Add(new LaunchProfile { Name = "Default" });
            _store.Save(_launchProfiles);
            Saved = true;
            LoadLaunchProfile(_launchProfiles[0]);
            SettingsProfileStatusText.Text = willBeEmpty ? "Created a new Default profile." : "Launch profile deleted.";
        }
        /// <summary>
        /// Adds a profile read from a JSON file and loads it. A name clash gets " copy" and, if
        /// needed, a number added.
        /// </summary>
        private void ImportLaunchProfile()
        {
            if (!ConfirmDiscardProfileEdits()) return;
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Import launch profile",
                Filter = "Star-Launcher profile (*.json)|*.json|All files (*.*)|*.*",
                CheckFileExists = true
            };
            if (dialog.ShowDialog(this) != true) return;
            try
            {
                var imported = _store.Import(dialog.FileName);
                if (LaunchProfileNameExists(imported.Name))
                    imported.Name = UniqueLaunchProfileName(imported.Name + " copy");
                _launchProfiles.Add(imported);
                _store.Save(_launchProfiles);
                Saved = true;
                LoadLaunchProfile(imported);
                SettingsProfileStatusText.Text = "Imported profile \"" + imported.Name + "\".";
            }
            catch (Exception ex)
            {
                ThemedDialog.Show(this, ex.Message, "Import launch profile", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        /// <summary>
        /// Writes the in-memory profile to a chosen file. It is refused while either dirty flag is
        /// set, because unsaved UI edits would not be included.
        /// </summary>
        private void ExportLaunchProfile()
        {
            if (_profileDirty || _controllerPresetDirty)
            {
                ThemedDialog.Show(this, "Save/update or cancel the current changes before exporting this profile.",
                    "Export launch profile", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Title = "Export launch profile",
                Filter = "Star-Launcher profile (*.json)|*.json",
                FileName = SafeFileName(_profile.Name) + ".json",
                AddExtension = true,
                DefaultExt = ".json"
            };
            if (dialog.ShowDialog(this) != true) return;
            _store.Export(_profile, dialog.FileName);
            SettingsProfileStatusText.Text = "Exported profile \"" + _profile.Name + "\".";
        }
        /// <summary>
        /// Compares the trimmed name case-insensitively in the current culture. The except
        /// parameter leaves out one profile by reference, so a rename can keep its own name.
        /// </summary>
        private bool LaunchProfileNameExists(string name, LaunchProfile except = null)
        {
            return _launchProfiles.Any(profile => !ReferenceEquals(profile, except)
                && string.Equals(profile.Name, name.Trim(), StringComparison.CurrentCultureIgnoreCase));
        }
        /// <summary>
        /// Tries the base name, then adds " 2", " 3" and so on. For example, with "New profile" and
        /// "New profile 2" taken, the result is "New profile 3".
        /// </summary>
        private string UniqueLaunchProfileName(string baseName)
        {
            string name = baseName; int index = 2;
            while (LaunchProfileNameExists(name)) name = baseName + " " + index++;
            return name;
        }
        /// <summary>
        /// Makes a deep copy through a JSON round trip, then gives it a new Id so the copy is a
        /// separate profile.
        /// </summary>
        private static LaunchProfile CloneLaunchProfile(LaunchProfile source)
        {
            var serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
            var json = serializer.Serialize(source);
            var copy = serializer.Deserialize<LaunchProfile>(json) ?? new LaunchProfile();
            copy.Id = Guid.NewGuid().ToString("N");
            // The dictionaries are rebuilt with OrdinalIgnoreCase comparers to match the
            // case-insensitive lookups used elsewhere, and null collections become empty.
            copy.Paths = new Dictionary<string, string>(copy.Paths ?? new Dictionary<string, string>(), StringComparer.OrdinalIgnoreCase);
            copy.RunAsAdministrator = new Dictionary<string, bool>(copy.RunAsAdministrator ?? new Dictionary<string, bool>(), StringComparer.OrdinalIgnoreCase);
            copy.WindowPlacements = new Dictionary<string, CapturedWindowPlacement>(copy.WindowPlacements ?? new Dictionary<string, CapturedWindowPlacement>(), StringComparer.OrdinalIgnoreCase);
            copy.Urls = new Dictionary<string, string>(copy.Urls ?? new Dictionary<string, string>(), StringComparer.OrdinalIgnoreCase);
            copy.CustomEntries = copy.CustomEntries ?? new List<CustomLaunchEntry>();
            return copy;
        }
        /// <summary>
        /// Replaces each character that Windows does not allow in file names with '_'. For example,
        /// "A/B: test" becomes "A_B_ test".
        /// </summary>
        private static string SafeFileName(string value)
        {
            foreach (var invalid in Path.GetInvalidFileNameChars()) value = value.Replace(invalid, '_');
            return value;
        }
        /// <summary>
        /// Public entry point: brings this window to the front and scrolls to the controller-tool
        /// paths.
        /// </summary>
        public void ShowApplicationPaths()
        {
            Activate(); SettingsTabs.SelectedItem = ControllerTab;
            ControllerWorkflowTabs.SelectedItem = ControllerToolsSubTab;
            ControllerToolsHeading.BringIntoView();
        }
        private void OpenControllerSetup_Click(object sender, RoutedEventArgs e)
        {
            SettingsTabs.SelectedItem = ControllerTab;
            ControllerWorkflowTabs.SelectedItem = ControllerSetupSubTab;
            ControllerScroll.ScrollToTop();
        }
        /// <summary>
        /// These four keys are stored in the tool-path store or in presets rather than in
        /// _profile.Paths.
        /// </summary>
        private static bool IsControllerPathKey(string key)
        {
            return string.Equals(key, "vjoy", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(key, "hidhide", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(key, "joystickGremlin", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(key, "gremlinProfile", StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// A missing key returns an empty string, so the box is cleared rather than left showing an
        /// older value.
        /// </summary>
        private static string Get(IDictionary<string, string> values, string key) { string v; return values.TryGetValue(key, out v) ? v : string.Empty; }
        /// <summary>
        /// A null map or a missing key both count as false.
        /// </summary>
        private static bool GetBool(IDictionary<string, bool> values, string key) { bool v; return values != null && values.TryGetValue(key, out v) && v; }
        /// <summary>
        /// Fills a notice only when more than one installation is found; with zero or one it clears
        /// the notice.
        /// </summary>
        private void UpdateGremlinInstallations(string selectedPath)
        {
            var installations = new ControllerService().FindGremlinInstallations();
            if (installations.Count <= 1)
            {
                GremlinInstallationsText.Text = string.Empty;
                return;
            }

            var entries = installations.Select(path =>
            {
                string version = string.Empty;
                // Any failure to read the file version is ignored, and the path-based fallback
                // below is used instead.
                try { version = System.Diagnostics.FileVersionInfo.GetVersionInfo(path).FileVersion; }
                catch { }
                if (string.IsNullOrWhiteSpace(version))
                {
                    // For example, the path "D:\Tools\R13.3\app.exe" yields "R13.3". If nothing
                    // matches, the text says "version unknown".
                    var match = System.Text.RegularExpressions.Regex.Match(path, @"R\d+(?:\.\d+)+", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                    version = match.Success ? match.Value : "version unknown";
                }
                // Both paths go through GetFullPath so that relative segments compare equal. The
                // installation that matches is marked "— selected".
                string selected = !string.IsNullOrWhiteSpace(selectedPath) && string.Equals(Path.GetFullPath(path), Path.GetFullPath(selectedPath), StringComparison.OrdinalIgnoreCase) ? " — selected" : string.Empty;
                return "• " + version + ": " + path + selected;
            });
            GremlinInstallationsText.Text = "Multiple Joystick Gremlin installations were found. Verify the selected path:\n" + string.Join(Environment.NewLine, entries);
        }
        /// <summary>
        /// The button's Tag chooses the dialog title, file filter and starting folder, and also the
        /// box that receives the chosen file.
        /// </summary>
        private void Browse_Click(object sender, RoutedEventArgs e)
        {
            var key = (string)((Button)sender).Tag;
            var dialog = new Microsoft.Win32.OpenFileDialog {
                Title = key == "gremlinProfile" ? "Select Joystick Gremlin profile" : key == "keybindChart" ? "Select keybind chart" : "Select application",
                Filter = key == "gremlinProfile" ? "Gremlin profiles (*.xml)|*.xml|All files (*.*)|*.*" : key == "keybindChart" ? "Keybind references (*.png;*.jpg;*.jpeg;*.webp;*.gif;*.pdf;*.url)|*.png;*.jpg;*.jpeg;*.webp;*.gif;*.pdf;*.url|Internet shortcuts (*.url)|*.url|Images and PDF files (*.png;*.jpg;*.jpeg;*.webp;*.gif;*.pdf)|*.png;*.jpg;*.jpeg;*.webp;*.gif;*.pdf|All files (*.*)|*.*" : "Applications (*.exe)|*.exe|All files (*.*)|*.*",
                CheckFileExists = true };
            // The Gremlin profile dialog opens in the folder last used for Gremlin profiles; the
            // keybind dialog opens on the desktop.
            if (key == "gremlinProfile") dialog.InitialDirectory = _controllerPresetStore.LoadGremlinProfileFolder();
            else if (key == "keybindChart") dialog.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            if (dialog.ShowDialog(this) == true)
            {
                _pathBoxes[key].Text = dialog.FileName;
                if (key == "gremlinProfile")
                {
                    // The folder is remembered for next time. Ticking UseGremlinCheck raises
                    // Checked, which marks the preset dirty.
                    _controllerPresetStore.SaveGremlinProfileFolder(Path.GetDirectoryName(dialog.FileName));
                    UseGremlinCheck.IsChecked = true;
                }
            }
        }
        /// <summary>
        /// Writes every profile-level setting. Profile paths, admin flags, browsers, placements and
        /// custom entries go into _profile, and tool paths go to their own store. Theme, text size,
        /// tray, startup and auto-launch are saved separately, and the profile itself is saved
        /// last.
        /// </summary>
        private void Save_Click(object sender, RoutedEventArgs e)
        {
            // Put trims each value and removes empty ones, so a cleared box deletes its key rather
            // than storing "".
            foreach (var box in _pathBoxes) if (!IsControllerPathKey(box.Key)) Put(_profile.Paths, box.Key, box.Value.Text);
            var controllerTools = _controllerToolPathStore.LoadAndMigrate(_profile, _controllerPresetStore.Load());
            controllerTools.VJoyConfigPath = VJoyPath.Text.Trim();
            controllerTools.HidHideClientPath = HidHidePath.Text.Trim();
            controllerTools.GremlinPath = GremlinPath.Text.Trim();
            // The CLI path is looked up again only when the stored one no longer exists. The CLI
            // next to the client is tried first, then automatic detection.
            if (!File.Exists(controllerTools.HidHideCliPath))
            {
                var colocated = controllerTools.HidHideClientPath.Length == 0 ? string.Empty : Path.Combine(Path.GetDirectoryName(controllerTools.HidHideClientPath) ?? string.Empty, "HidHideCLI.exe");
                controllerTools.HidHideCliPath = File.Exists(colocated) ? colocated : new ControllerService().DetectHidHide();
            }
            _controllerToolPathStore.Save(controllerTools);
            // The controller keys are removed from the profile's Paths because they are held in
            // the tool-path store and in presets.
            foreach (var key in new[] { "vjoy", "hidhide", "joystickGremlin", "gremlinProfile" })
                _profile.Paths.Remove(key);
            foreach (var box in _adminBoxes) _profile.RunAsAdministrator[box.Key] = box.Value.IsChecked == true;
            _profile.ReferenceBrowserPath = SelectedBrowserPath(ReferenceBrowserCombo); _profile.WebsiteBrowserPath = SelectedBrowserPath(WebsiteBrowserCombo);
            _profile.WindowPlacements = _placements.ToDictionary(entry => entry.Key, entry => Clone(entry.Value), StringComparer.OrdinalIgnoreCase);
            // CommitEdit ends an edit still open in the grid, so the value being typed is included
            // in the saved list.
            CustomLinksGrid.CommitEdit(); _profile.CustomEntries = _customEntries.ToList();
            var chosenTheme = ThemeCombo.SelectedIndex == 1 ? "Light" : "Dark";
            _store.SaveTheme(chosenTheme);
            var chosenTextSize = TextSizeCombo.SelectedIndex == 1 ? "Larger" : "Standard";
            _store.SaveTextSize(chosenTextSize);
            ThemeService.ApplyTextSize(chosenTextSize);
            _store.SaveCloseToTray(CloseToTrayCheck.IsChecked == true);
            ThemeService.Apply(chosenTheme);
            bool chosenAutoLaunch = AutoLaunchCheck.IsChecked == true;
            string startupWarning = null;
            // A startup failure does not stop the save. The checkbox is reset to the real state,
            // and the message is shown after everything else has been saved.
            try { new StartupService().SetEnabled(StartWithWindowsCheck.IsChecked == true); }
            catch (Exception ex)
            {
                startupWarning = ex.Message;
                StartWithWindowsCheck.IsChecked = new StartupService().IsEnabled();
            }
            // Falls back to the edited profile when nothing is selected. Every save writes
            // CountdownSeconds as 10.
            var selectedAutoProfile = AutoLaunchProfileCombo.SelectedItem as LaunchProfile ?? _profile;
            _autoLaunchSettings = new AutoLaunchSettings
            {
                Enabled = chosenAutoLaunch && selectedAutoProfile != null,
                ProfileId = selectedAutoProfile == null ? string.Empty : selectedAutoProfile.Id,
                ControllerPresetName=(AutoLaunchControllerPresetCombo.SelectedItem as AutoLaunchPresetChoice)?.PresetName??string.Empty,
                CountdownSeconds = 10
            };
            _store.SaveAutoLaunch(_autoLaunchSettings);
            // If auto-launch ended up disabled, the checkbox is cleared to match what was stored.
            if (!_autoLaunchSettings.Enabled) AutoLaunchCheck.IsChecked = false;
            // Updating the originals means the Closing handler keeps the newly saved theme instead
            // of reverting it.
            _originalTheme = ThemeCombo.SelectedIndex == 1 ? "Light" : "Dark";
            _originalTextSize = TextSizeCombo.SelectedIndex == 1 ? "Larger" : "Standard";
            _store.SaveProfile(_profile);
            Saved = true; _profileDirty = false;
            CancelCloseButton.Content = "Close";
            SaveStatusText.Text = "Profile settings saved to \"" + _profile.Name + "\".";
            var owner=Owner as MainWindow;
            if(owner!=null)owner.RefreshAfterSettingsSave(_profile);
            if (!string.IsNullOrWhiteSpace(startupWarning))
                ThemedDialog.Show(this, "The profile settings were saved, but Windows startup behavior could not be changed: " + startupWarning,
                    "Startup behavior", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        /// <summary>
        /// Receives every bubbled text, selection and check event. Preset controls mark the preset
        /// dirty; all other inputs mark the profile dirty.
        /// </summary>
        private void SettingsInputChanged(object sender, RoutedEventArgs e)
        {
            if (!_trackChanges || _detecting || _loadingControllerFields) return;
            // The tab control and the two selector combos are used for navigation, not editing, so
            // their events are ignored.
            if (ReferenceEquals(e.OriginalSource, SettingsTabs)) return;
            if (ReferenceEquals(e.OriginalSource, SettingsProfileCombo)) return;
            if (ReferenceEquals(e.OriginalSource, ControllerPresetCombo)) return;
            // GremlinProfilePath is in _pathBoxes, but its value belongs to the preset, so it is
            // grouped with the preset checkboxes here.
            if (ReferenceEquals(e.OriginalSource, UseVJoyCheck) || ReferenceEquals(e.OriginalSource, UseHidHideCheck) ||
                ReferenceEquals(e.OriginalSource, UseGremlinCheck) || ReferenceEquals(e.OriginalSource, ShowVJoyCheck) ||
                ReferenceEquals(e.OriginalSource, ShowHidHideCheck) || ReferenceEquals(e.OriginalSource, MinimizeGremlinCheck) ||
                ReferenceEquals(e.OriginalSource, GremlinProfilePath))
            {
                MarkControllerPresetDirty();
                UpdateControllerPathStatus();
                return;
            }
            UpdateControllerPathStatus();
            MarkSettingsDirty();
        }
        /// <summary>
        /// SelectionChanged from nested tabs and combos bubbles up to this handler. The
        /// OriginalSource check keeps only changes of the top-level tab, whose index is saved.
        /// </summary>
        private void SettingsTabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!ReferenceEquals(e.OriginalSource, SettingsTabs)) return;
            if (!_loadingSettingsTab && SettingsTabs.SelectedIndex >= 0) _store.SaveSettingsTab(SettingsTabs.SelectedIndex);
        }
        /// <summary>
        /// The "Unsaved changes." text appears only after something has been saved in this session,
        /// so it does not show on a fresh window.
        /// </summary>
        private void MarkSettingsDirty()
        {
            if (!_trackChanges) return;
            _profileDirty = true; CancelCloseButton.Content = "Cancel";
            if (Saved) SaveStatusText.Text = "Unsaved changes.";
        }
        /// <summary>
        /// The null check covers events that arrive before the named button has been assigned.
        /// </summary>
        private void MarkControllerPresetDirty()
        {
            if (!_trackChanges || ControllerPresetCancelCloseButton == null) return;
            _controllerPresetDirty = true; ControllerPresetCancelCloseButton.Content = "Revert preset changes";
            ControllerPresetSaveStatusText.Text = "Unsaved controller preset changes.";
        }
        /// <summary>
        /// Text size and theme are previewed at once. Closing reverts the preview unless Save_Click
        /// updated the stored originals.
        /// </summary>
        private void TextSizeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e) { ThemeService.ApplyTextSize(TextSizeCombo.SelectedIndex == 1 ? "Larger" : "Standard"); }
        private void ThemeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e) { ThemeService.Apply(ThemeCombo.SelectedIndex == 1 ? "Light" : "Dark"); }
        private void StarLauncherUpdates_Click(object sender, RoutedEventArgs e)
        {
            var window = new SelfUpdateWindow { Owner = this }; window.ShowDialog();
        }
        /// <summary>
        /// After confirmation it runs these steps in order: turn off Windows startup, notify the
        /// owner, delete all data, arrange a restart, and shut down. Any exception shows an error
        /// and leaves the app running.
        /// </summary>
        private void ResetAllData_Click(object sender, RoutedEventArgs e)
        {
            string message = "Delete all saved Star-Launcher app data?\n\nThis removes every launch profile, "
                + "controller preset, application path, theme/startup preference, and captured window position. "
                + "Star-Launcher will restart with a new Default profile.\n\nThis cannot be undone.";
            if (ThemedDialog.Show(this, message, "Reset Star-Launcher", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;
            try
            {
                new StartupService().SetEnabled(false);
                var owner = Owner as MainWindow;
                if (owner != null) owner.BeginFactoryReset();
                _store.DeleteAllSavedData();
                var app = Application.Current as App;
                if (app != null) app.RestartAfterExit();
                Application.Current.Shutdown();
            }
            catch (Exception ex)
            {
                ThemedDialog.Show(this, "Star-Launcher could not reset its saved data: " + ex.Message,
                    "Reset Star-Launcher", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        /// <summary>
        /// Reapplies the stored theme and text size, which drops any unsaved preview.
        /// </summary>
        private void SettingsWindow_Closing(object sender, CancelEventArgs e) { ThemeService.Apply(_originalTheme); ThemeService.ApplyTextSize(_originalTextSize); }
        /// <summary>
        /// Runs detection for one key on a worker thread while the UI shows busy. It then offers
        /// only the first match, with its version, source and the number of other matches.
        /// </summary>
        private async void Detect_Click(object sender, RoutedEventArgs e)
        {
            // A second click during a search is ignored; an unknown Tag returns without doing
            // anything.
            if (_detecting) return; var key = Convert.ToString(((Button)sender).Tag); TextBox box;
            if (!_pathBoxes.TryGetValue(key, out box)) return; var originalPath = box.Text;
            SetDetectionBusy(true, "Searching for " + FriendlyName(key) + " in installed-app records, common locations, and fixed drives...");
            IList<DetectedApplication> matches;
            try
            {
                matches = await Task.Run(() => new AppDetectionService().Detect(key));
            }
            finally { SetDetectionBusy(false, "Search for " + FriendlyName(key) + " complete."); }
            if (matches.Count == 0) { ThemedDialog.Show(this, "No installation was detected. Browse for the executable or paste its path manually.", "Auto-detect", MessageBoxButton.OK, MessageBoxImage.Information); return; }
            var found = matches[0];
            var result = ThemedDialog.Show(this, "Suggested path:\n" + found.Path +
                (string.IsNullOrWhiteSpace(found.Version) ? "" : "\nVersion: " + found.Version) + "\nSource: " + found.Source +
                (matches.Count > 1 ? "\n\n" + (matches.Count - 1).ToString() + " other possible match(es) were found." : "") + "\n\nUse this path? Verify it before saving.",
                "Auto-detect " + FriendlyName(key),
                MessageBoxButton.YesNo, MessageBoxImage.Warning);
            // On No, the text is set back to the value from before the search.
            if (result == MessageBoxResult.Yes) box.Text = found.Path; else box.Text = originalPath;
        }
        /// <summary>
        /// Detects every application key except the two file-type keys. Results are offered only
        /// for boxes that are still empty.
        /// </summary>
        private async void DetectAll_Click(object sender, RoutedEventArgs e)
        {
            if (_detecting) return;
            var warning = ThemedDialog.Show(this, "Auto-detect may find the wrong installation or none at all. Existing paths will not be overwritten. Review every suggested path before saving.\n\nContinue?",
                "Auto-detect application paths", MessageBoxButton.OKCancel, MessageBoxImage.Warning);
            if (warning != MessageBoxResult.OK) return;
            var keys = _pathBoxes.Keys.Where(key => key != "gremlinProfile" && key != "keybindChart").ToList();
            SetDetectionBusy(true, "Searching common locations, installed-app records, and fixed drives...");
            IDictionary<string, IList<DetectedApplication>> detected;
            try
            {
                detected = await Task.Run(() => new AppDetectionService().DetectAll(keys));
            }
            finally { SetDetectionBusy(false, "Install-path search complete."); }
            // Boxes the user has already filled are skipped, and only the first match per key is
            // kept.
            var found = detected.Where(entry => entry.Value.Count > 0 && string.IsNullOrWhiteSpace(_pathBoxes[entry.Key].Text))
                .Select(entry => new { Key = entry.Key, Match = entry.Value[0] }).ToList();
            if (found.Count == 0)
            {
                ThemedDialog.Show(this, "No new paths were detected. Existing paths were left unchanged. Browse or paste paths manually where needed.",
                    "Auto-detect", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            var summary = string.Join("\n\n", found.Select(item => FriendlyName(item.Key) + ":\n" + item.Match.Path + (string.IsNullOrWhiteSpace(item.Match.Version) ? "" : "\nVersion: " + item.Match.Version)));
            var answer = ThemedDialog.Show(this, "Suggested paths:\n\n" + summary + "\n\nApply these suggestions to currently empty fields? Verify them before saving.",
                "Auto-detect results", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (answer != MessageBoxResult.Yes) return;
            foreach (var item in found) _pathBoxes[item.Key].Text = item.Match.Path;
            UpdateControllerPathStatus();
        }
        /// <summary>
        /// The same flow as DetectAll_Click, limited to the three controller-tool keys.
        /// </summary>
        private async void DetectControllerTools_Click(object sender, RoutedEventArgs e)
        {
            if (_detecting) return;
            var warning = ThemedDialog.Show(this,
                "Star-Launcher will search for vJoy, HidHide, and Joystick Gremlin. Detection may be incomplete or select the wrong installation. Existing paths will not be overwritten.\n\nContinue?",
                "Auto-detect controller tools", MessageBoxButton.OKCancel, MessageBoxImage.Warning);
            if (warning != MessageBoxResult.OK) return;
            var keys = new[] { "vjoy", "hidhide", "joystickGremlin" };
            SetDetectionBusy(true, "Searching for vJoy, HidHide, and Joystick Gremlin...");
            IDictionary<string, IList<DetectedApplication>> detected;
            try
            {
                detected = await Task.Run(() => new AppDetectionService().DetectAll(keys));
            }
            finally { SetDetectionBusy(false, "Controller-tool search complete."); }
            var found = detected.Where(entry => entry.Value.Count > 0 && string.IsNullOrWhiteSpace(_pathBoxes[entry.Key].Text))
                .Select(entry => new { Key = entry.Key, Match = entry.Value[0] }).ToList();
            if (found.Count == 0)
            {
                UpdateControllerPathStatus();
                ThemedDialog.Show(this, "No new controller-tool paths were detected. Existing paths were left unchanged. Use Browse or paste paths manually where needed.",
                    "Auto-detect controller tools", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            var summary = string.Join("\n\n", found.Select(item => FriendlyName(item.Key) + ":\n" + item.Match.Path + (string.IsNullOrWhiteSpace(item.Match.Version) ? "" : "\nVersion: " + item.Match.Version)));
            var answer = ThemedDialog.Show(this, "Suggested controller-tool paths:\n\n" + summary + "\n\nApply these suggestions to currently empty fields? Verify them before saving.",
                "Controller-tool results", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (answer != MessageBoxResult.Yes) return;
            foreach (var item in found) _pathBoxes[item.Key].Text = item.Match.Path;
            UpdateControllerPathStatus();
        }
        private void UpdateControllerPathStatus() { UpdateControllerPathStatusCore(); }
        /// <summary>
        /// Returns early if any control it uses is not assigned yet. Each tool counts as configured
        /// only if its file exists.
        /// </summary>
        private void UpdateControllerPathStatusCore()
        {
            if (VJoyPath == null || HidHidePath == null || GremlinPath == null || ControllerPathStatusText == null || ControllerTab == null)
                return;
            var configured = new List<string>();
            var missing = new List<string>();
            if (File.Exists(VJoyPath.Text.Trim())) configured.Add("vJoy");
            else missing.Add("vJoy");
            var hidClient = HidHidePath.Text.Trim();
            // A client path counts for the HidHide tool only when a CLI exists beside it or at the
            // stored CLI path. For example, a client whose folder has no CLI still counts if the
            // stored CLI file exists.
            var hidCli = hidClient.Length == 0 ? string.Empty : Path.Combine(Path.GetDirectoryName(hidClient) ?? string.Empty, "HidHideCLI.exe");
            var storedCli = _controllerToolPathStore.Load().HidHideCliPath;
            if (File.Exists(hidClient) && (File.Exists(hidCli) || File.Exists(storedCli))) configured.Add("HidHide");
            else missing.Add("HidHide");
            if (File.Exists(GremlinPath.Text.Trim())) configured.Add("Joystick Gremlin");
            else missing.Add("Joystick Gremlin");
            // The text lists configured tools and then missing ones; with nothing missing, it is a
            // single "all configured" line.
            ControllerPathStatusText.Text = missing.Count == 0 ? "All controller-tool paths are configured."
                : (configured.Count == 0 ? "No controller-tool paths are configured. " : "Configured: " + string.Join(", ", configured) + ". ")
                + "Not configured: " + string.Join(", ", missing) + ". Only tools enabled in a preset need valid paths.";
            ControllerPathStatusText.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush"); ControllerTab.Header = "Controller presets";
        }
        /// <summary>
        /// Sets the busy flag, progress bar and status colour. When busy, it swaps the labels of
        /// the per-field Detect buttons and the two bulk buttons for search markers; when done, it
        /// restores every saved label.
        /// </summary>
        private void SetDetectionBusy(bool busy, string status)
        {
            _detecting = busy;
            DetectionProgress.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
            DetectionProgress.IsIndeterminate = busy;
            DetectionStatusText.Text = status;
            DetectionStatusText.SetResourceReference(TextBlock.ForegroundProperty, busy ? "WarningBrush" : "MutedBrush");
            if (busy)
            {
                _detectionButtonLabels.Clear();
                SetDetectionButtonsLoading(this, true);
                _detectionButtonLabels[DetectAllButton] = DetectAllButton.Content;
                DetectAllButton.Content = "◌ Searching...";
                _detectionButtonLabels[DetectControllerToolsButton] = DetectControllerToolsButton.Content;
                DetectControllerToolsButton.Content = "◌ Searching...";
            }
            else
            {
                foreach (var entry in _detectionButtonLabels)
                    entry.Key.Content = entry.Value;
                _detectionButtonLabels.Clear();
            }
        }
        /// <summary>
        /// Walks the visual tree recursively. It marks buttons whose content is exactly "Detect"
        /// and whose Tag is a non-empty key other than the two file keys, saving each original
        /// label first.
        /// </summary>
        private void SetDetectionButtonsLoading(DependencyObject parent, bool loading)
        {
            for (int index = 0; index < System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent); index++)
            {
                var child = System.Windows.Media.VisualTreeHelper.GetChild(parent, index);
                var button = child as Button;
                if (button != null)
                {
                    var tag = Convert.ToString(button.Tag);
                    var content = Convert.ToString(button.Content);
                    if (!string.IsNullOrWhiteSpace(tag) && content == "Detect" &&
                        tag != "gremlinProfile" && tag != "keybindChart")
                    {
                        _detectionButtonLabels[button] = button.Content;
                        button.Content = "◌";
                    }
                }
                SetDetectionButtonsLoading(child, loading);
            }
        }
        /// <summary>
        /// Saves the current box values to the tool-path store before opening the updates window,
        /// then reloads the three boxes from the store afterwards. Paths stored while the window
        /// was open therefore show up.
        /// </summary>
        private void ControllerUpdates_Click(object sender, RoutedEventArgs e)
        {
            CurrentControllerToolPaths(_controllerPresetStore.Load());
            var window = new ControllerUpdatesWindow(_profile) { Owner = this }; window.ShowDialog();
            var controllerTools = _controllerToolPathStore.LoadAndMigrate(_profile, _controllerPresetStore.Load());
            VJoyPath.Text = controllerTools.VJoyConfigPath; HidHidePath.Text = controllerTools.HidHideClientPath; GremlinPath.Text = controllerTools.GremlinPath;
            UpdateGremlinInstallations(controllerTools.GremlinPath); UpdateControllerPathStatus();
        }
        /// <summary>
        /// The button's Tag is the placement key. Unknown keys are labelled "External window" in
        /// the capture dialog.
        /// </summary>
        private void CapturePlacement_Click(object sender, RoutedEventArgs e)
        {
            var key = Convert.ToString(((Button)sender).Tag);
            var labels = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) {
                { "references", "Reference sheets window" }, { "websites", "Websites window" }, { "keybind", "Keybind window" } };
            string app; if (!labels.TryGetValue(key, out app)) app = "External window";
            var dialog = new PlacementCaptureWindow(app) { Owner = this };
            // Cancelling, or a dialog with no captured placement, keeps the previous entry for
            // this key.
            if (dialog.ShowDialog() != true || dialog.CapturedPlacement == null)
            {
                PlacementInstructionText.Text = "Window-position capture canceled; the previous setting was kept.";
                return;
            }
            // The placement is changed only in memory until Save_Click clones the dictionary into
            // the profile.
            _placements[key] = dialog.CapturedPlacement; MarkSettingsDirty();
            PlacementInstructionText.Text = string.Format("Captured {0} × {1} at {2}, {3}. Save profile settings to keep it.",
                dialog.CapturedPlacement.Width, dialog.CapturedPlacement.Height, dialog.CapturedPlacement.Left, dialog.CapturedPlacement.Top);
            PlacementInstructionText.SetResourceReference(TextBlock.ForegroundProperty, "WarningBrush"); UpdatePlacementLabels();
        }
        /// <summary>
        /// Removing a key that is not present does nothing, but the profile is still marked dirty.
        /// </summary>
        private void ClearPlacement_Click(object sender, RoutedEventArgs e)
        {
            _placements.Remove(Convert.ToString(((Button)sender).Tag)); MarkSettingsDirty();
            PlacementInstructionText.Text = "Normal application window placement will be used.";
            PlacementInstructionText.SetResourceReference(TextBlock.ForegroundProperty, "WarningBrush"); UpdatePlacementLabels();
        }
        private void UpdatePlacementLabels()
        {
            ReferencePlacementText.Text = PlacementLabel("references");
            WebsitePlacementText.Text = PlacementLabel("websites");
            KeybindPlacementText.Text = PlacementLabel("keybind");
        }
        /// <summary>
        /// For example, a captured 800 by 600 window at 100, 50 reads "Captured: 800 × 600 at 100,
        /// 50".
        /// </summary>
        private string PlacementLabel(string key)
        {
            CapturedWindowPlacement value;
            return _placements.TryGetValue(key, out value)
                ? string.Format("Captured: {0} × {1} at {2}, {3}", value.Width, value.Height, value.Left, value.Top)
                : "Using normal window position.";
        }
        /// <summary>
        /// A null path is treated as empty, which selects the default choice. An unknown path also
        /// falls back to the default.
        /// </summary>
        private void SelectBrowser(ComboBox combo, string path)
        {
            combo.SelectedItem = _browserChoices.FirstOrDefault(choice => string.Equals(choice.Path, path ?? string.Empty, StringComparison.OrdinalIgnoreCase)) ?? _browserChoices[0];
        }
        private static string SelectedBrowserPath(ComboBox combo) { var choice = combo.SelectedItem as BrowserChoice; return choice == null ? string.Empty : choice.Path; }
        /// <summary>
        /// Copies field by field so the working dictionary and the profile never share placement
        /// objects. Null stays null.
        /// </summary>
        private static CapturedWindowPlacement Clone(CapturedWindowPlacement value)
        {
            if (value == null) return null;
            return new CapturedWindowPlacement { Left=value.Left, Top=value.Top, Width=value.Width, Height=value.Height, ProcessName=value.ProcessName, WindowTitle=value.WindowTitle };
        }
        /// <summary>
        /// Refills the preset combo from the store. It prefers editorSelection, then the profile's
        /// preset, then "Default", then the first entry.
        /// </summary>
        private void LoadControllerPresets(string editorSelection = null)
        {
            _loadingControllerPresets = true;
            var presets = _controllerPresetStore.Load();
            // An empty store gets a "Default" preset built from the current tool paths and saved,
            // so the combo always has at least one entry.
            if (presets.Count == 0)
            {
                var created = new ControllerPreset { Name = "Default" };
                ControllerToolPathStore.Apply(_controllerToolPathStore.LoadAndMigrate(_profile, presets), created);
                presets.Add(created);
                _controllerPresetStore.Save(presets);
            }
            var names = presets.Select(p => p.Name).ToList();
            ControllerPresetCombo.ItemsSource = names;
            var preferred = string.IsNullOrWhiteSpace(editorSelection) ? _profile.ControllerPresetName : editorSelection;
            var index = names.FindIndex(name => string.Equals(name, preferred, StringComparison.CurrentCultureIgnoreCase));
            if (index < 0) index = names.FindIndex(name => string.Equals(name, "Default", StringComparison.CurrentCultureIgnoreCase));
            ControllerPresetCombo.SelectedIndex = index < 0 ? 0 : index;
            // Remembers which preset the editor shows, so a declined switch can return to it.
            _loadedControllerPresetName = ControllerPresetCombo.SelectedIndex < 0 ? string.Empty : Convert.ToString(ControllerPresetCombo.SelectedItem);
            _loadingControllerPresets = false;
            if (_autoLaunchSettings != null) RefreshAutoLaunchControllerPresetChoices();
        }
        /// <summary>
        /// Loads another preset into the editor. If edits are pending and the name actually
        /// changed, it first asks whether to discard them.
        /// </summary>
        private void ControllerPresetCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_loadingControllerPresets || GremlinProfilePath == null) return;
            var selected = ControllerPresetCombo.SelectedIndex < 0 ? string.Empty : Convert.ToString(ControllerPresetCombo.SelectedItem);
            if (_controllerPresetDirty && !string.Equals(selected, _loadedControllerPresetName, StringComparison.CurrentCultureIgnoreCase))
            {
                var answer = ThemedDialog.Show(this, "Discard unsaved changes to controller preset \"" + _loadedControllerPresetName + "\"?",
                    "Unsaved controller preset", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                if (answer != MessageBoxResult.Yes)
                {
                    // The old name is reselected under the loading guard, so this handler does not
                    // run again and prompt twice.
                    _loadingControllerPresets = true;
                    ControllerPresetCombo.SelectedItem = _loadedControllerPresetName;
                    _loadingControllerPresets = false;
                    return;
                }
                _controllerPresetDirty = false;
                ControllerPresetSaveStatusText.Text = "Unsaved controller preset changes were discarded.";
            }
            _loadedControllerPresetName = selected;
            // Passing true replaces the Gremlin profile box even when it is filled, since it now
            // belongs to another preset.
            LoadGremlinProfileFromSelectedPreset(true);
            LoadControllerSetupFields();
            UpdateControllerPathStatus();
        }
        /// <summary>
        /// Finds the selected preset by name, ignoring case. Callers that change and save a preset
        /// pass in their own list, so the object they edit is the one that gets saved.
        /// </summary>
        private ControllerPreset SelectedControllerPreset(IList<ControllerPreset> presets = null)
        {
            var name = ControllerPresetCombo.SelectedIndex < 0 ? string.Empty : Convert.ToString(ControllerPresetCombo.SelectedItem);
            if (string.IsNullOrWhiteSpace(name)) return null;
            return (presets ?? _controllerPresetStore.Load())
                .FirstOrDefault(value => string.Equals(value.Name, name, StringComparison.CurrentCultureIgnoreCase));
        }
        /// <summary>
        /// Copies the selected preset's flags into the checkboxes. It returns early while any of
        /// those controls is unassigned.
        /// </summary>
        private void LoadControllerSetupFields()
        {
            if (UseVJoyCheck == null || UseHidHideCheck == null || UseGremlinCheck == null || ShowVJoyCheck == null ||
                ShowHidHideCheck == null || MinimizeGremlinCheck == null || ControllerSummaryText == null)
                return;
            // The previous guard value is restored rather than cleared, so a nested call cannot
            // switch tracking back on too early.
            var originalTracking = _loadingControllerFields;
            _loadingControllerFields = true;
            try
            {
                var preset = SelectedControllerPreset();
                // With no preset, every tool is unticked and the two "show" boxes are ticked.
                if (preset == null)
                {
                    UseVJoyCheck.IsChecked = false;
                    UseHidHideCheck.IsChecked = false;
                    UseGremlinCheck.IsChecked = false;
                    ShowVJoyCheck.IsChecked = true;
                    ShowHidHideCheck.IsChecked = true;
                    MinimizeGremlinCheck.IsChecked = false;
                    ControllerSummaryText.Text = "No controller preset selected.";
                    return;
                }
                UseVJoyCheck.IsChecked = preset.IsVJoyEnabled();
                UseHidHideCheck.IsChecked = preset.IsHidHideEnabled();
                UseGremlinCheck.IsChecked = preset.IsGremlinEnabled();
                ShowVJoyCheck.IsChecked = preset.ShowVJoyDuringPreparation;
                ShowHidHideCheck.IsChecked = preset.ShowHidHideDuringPreparation;
                MinimizeGremlinCheck.IsChecked = preset.MinimizeGremlinAfterPreparation;
                UpdateControllerSummary(preset);
            }
            finally { _loadingControllerFields = originalTracking; }
        }
        /// <summary>
        /// Builds a multi-line summary of the preset: enabled tools, configuration and application
        /// counts, the Gremlin profile file name and capture times.
        /// </summary>
        private void UpdateControllerSummary(ControllerPreset preset)
        {
            if (ControllerSummaryText == null || preset == null) return;
            var hiddenDeviceIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            int nonDeviceReferences = 0;
            // Entries with a VID_xxxx&PID_xxxx pair count once per distinct pair; any other entry
            // counts separately. For example, two entries sharing one pair plus one entry without
            // a pair count as 2.
            foreach (var entry in preset.HidHideDevices ?? Enumerable.Empty<string>())
            {
                var text = entry ?? string.Empty;
                var match = System.Text.RegularExpressions.Regex.Match(text, @"VID_[0-9A-F]{4}&PID_[0-9A-F]{4}", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                if (match.Success) hiddenDeviceIds.Add(match.Value);
                else nonDeviceReferences++;
            }
            var lines = new List<string>
            {
                "Enabled tools: " + EnabledControllerTools(preset),
                (preset.VJoyCommands == null ? 0 : preset.VJoyCommands.Count) + " vJoy device configuration(s)",
                "HidHide cloaking: " + (preset.HidHideCloakingEnabled ? "On" : "Off"),
                (hiddenDeviceIds.Count + nonDeviceReferences) + " hidden controller(s)",
                (preset.HidHideApplications == null ? 0 : preset.HidHideApplications.Count) + " allowed application(s)",
                "Gremlin profile: " + (string.IsNullOrWhiteSpace(preset.GremlinProfilePath) ? "Not selected" : Path.GetFileName(preset.GremlinProfilePath))
            };
            // A default DateTime means no capture has been done, so the line is left out.
            if (preset.VJoyCapturedAt != default(DateTime)) lines.Add("vJoy captured: " + preset.VJoyCapturedAt.ToString("g"));
            if (preset.HidHideCapturedAt != default(DateTime)) lines.Add("HidHide captured: " + preset.HidHideCapturedAt.ToString("g"));
            ControllerSummaryText.Text = string.Join(Environment.NewLine, lines);
        }
        private static string EnabledControllerTools(ControllerPreset preset)
        {
            var tools = new List<string>();
            if (preset.IsVJoyEnabled()) tools.Add("vJoy");
            if (preset.IsHidHideEnabled()) tools.Add("HidHide");
            if (preset.IsGremlinEnabled()) tools.Add("Joystick Gremlin");
            return tools.Count == 0 ? "None" : string.Join(", ", tools);
        }
        /// <summary>
        /// With replaceExisting false, a filled box is kept. With true, a preset without a Gremlin
        /// profile path clears the box.
        /// </summary>
        private void LoadGremlinProfileFromSelectedPreset(bool replaceExisting)
        {
            if (!replaceExisting && !string.IsNullOrWhiteSpace(GremlinProfilePath.Text)) return;
            var name = ControllerPresetCombo.SelectedIndex < 0 ? string.Empty : Convert.ToString(ControllerPresetCombo.SelectedItem);
            if (string.IsNullOrWhiteSpace(name)) return;
            var preset = _controllerPresetStore.Load()
                .FirstOrDefault(value => string.Equals(value.Name, name, StringComparison.CurrentCultureIgnoreCase));
            // The guard stops this write from marking the preset dirty.
            var originalTracking = _loadingControllerFields;
            _loadingControllerFields = true;
            try
            {
                if (preset != null && !string.IsNullOrWhiteSpace(preset.GremlinProfilePath))
                    GremlinProfilePath.Text = preset.GremlinProfilePath;
                else if (replaceExisting)
                    GremlinProfilePath.Text = string.Empty;
            }
            finally { _loadingControllerFields = originalTracking; }
        }
        /// <summary>
        /// Loads the preset list, writes the editor's values into the selected preset and saves the
        /// whole list. Tool paths come from the tool-path store, not directly from the boxes.
        /// </summary>
        private void SaveSetupFieldsToSelectedPreset()
        {
            var presets = _controllerPresetStore.Load();
            var preset = SelectedControllerPreset(presets);
            if (preset == null) return;
            ControllerToolPathStore.Apply(_controllerToolPathStore.LoadAndMigrate(_profile, presets), preset);
            preset.GremlinProfilePath = GremlinProfilePath.Text.Trim();
            preset.UseVJoy = UseVJoyCheck.IsChecked == true; preset.UseHidHide = UseHidHideCheck.IsChecked == true; preset.UseGremlin = UseGremlinCheck.IsChecked == true;
            // Start and auto-activate always follow UseGremlin, so the editor has no separate
            // controls for them.
            preset.StartGremlin = preset.UseGremlin == true; preset.AutoActivateGremlin = preset.UseGremlin == true;
            preset.ShowVJoyDuringPreparation = ShowVJoyCheck.IsChecked == true;
            preset.ShowHidHideDuringPreparation = ShowHidHideCheck.IsChecked == true;
            preset.MinimizeGremlinAfterPreparation = MinimizeGremlinCheck.IsChecked == true;
            _controllerPresetStore.Save(presets);
        }
        /// <summary>
        /// Saves the editor into the selected preset, clears the preset dirty flag and reloads the
        /// fields from what was saved.
        /// </summary>
        private void SaveControllerPreset_Click(object sender, RoutedEventArgs e)
        {
            var selected = ControllerPresetCombo.SelectedIndex < 0 ? string.Empty : Convert.ToString(ControllerPresetCombo.SelectedItem);
            if (string.IsNullOrWhiteSpace(selected)) { SetControllerActionStatus("Select or create a controller preset first.", true); return; }
            SaveSetupFieldsToSelectedPreset();
            _controllerPresetDirty = false;
            ControllerPresetCancelCloseButton.Content = "Revert preset changes";
            ControllerPresetSaveStatusText.Text = "Controller preset saved: \"" + selected + "\".";
            LoadControllerSetupFields(); UpdateControllerPathStatus();
        }
        /// <summary>
        /// Reloads the selected preset from the store, which drops unsaved checkbox and Gremlin
        /// profile edits.
        /// </summary>
        private void ControllerPresetCancelClose_Click(object sender, RoutedEventArgs e)
        {
            LoadGremlinProfileFromSelectedPreset(true); LoadControllerSetupFields();
            _controllerPresetDirty = false; ControllerPresetSaveStatusText.Text = "Controller preset changes reverted."; ControllerPresetCancelCloseButton.Content = "Revert preset changes";
        }
        /// <summary>
        /// Creates a preset with all tools disabled and the current tool paths, saves it and
        /// selects it.
        /// </summary>
        private void NewControllerPreset_Click(object sender, RoutedEventArgs e)
        {
            if (!ConfirmDiscardControllerPresetChanges("create another controller preset")) return;
            var presets = _controllerPresetStore.Load();
            var name = PromptControllerPresetName("New controller preset", UniqueControllerPresetName(presets, "New controller preset"));
            if (string.IsNullOrWhiteSpace(name)) return;
            if (presets.Any(value => string.Equals(value.Name, name, StringComparison.CurrentCultureIgnoreCase)))
            {
                SetControllerActionStatus("Controller preset names must be unique.", true);
                return;
            }
            var preset = new ControllerPreset
            {
                Name = name.Trim(),
                UseVJoy = false,
                UseHidHide = false,
                UseGremlin = false
            };
            // CurrentControllerToolPaths also saves the box values to the tool-path store before
            // they are copied into the preset.
            ControllerToolPathStore.Apply(CurrentControllerToolPaths(presets), preset);
            presets.Add(preset);
            _controllerPresetStore.Save(presets);
            SelectControllerPreset(preset.Name);
            SetControllerActionStatus("Controller preset created.", false);
        }
        /// <summary>
        /// Renames the selected preset, with a uniqueness check that ignores case and skips the
        /// preset itself.
        /// </summary>
        private void RenameControllerPreset_Click(object sender, RoutedEventArgs e)
        {
            if (!ConfirmDiscardControllerPresetChanges("rename this controller preset")) return;
            var presets = _controllerPresetStore.Load();
            var preset = SelectedControllerPreset(presets);
            if (preset == null) return;
            var originalName = preset.Name;
            var name = PromptControllerPresetName("Rename controller preset", originalName);
            if (string.IsNullOrWhiteSpace(name)) return;
            name = name.Trim();
            if (presets.Any(value => !ReferenceEquals(value, preset) && string.Equals(value.Name, name, StringComparison.CurrentCultureIgnoreCase)))
            {
                SetControllerActionStatus("Controller preset names must be unique.", true);
                return;
            }
            preset.Name = name;
            // The profile refers to its preset by name, so it is updated and marked dirty to keep
            // the reference valid.
            if (string.Equals(_profile.ControllerPresetName, originalName, StringComparison.CurrentCultureIgnoreCase))
            {
                _profile.ControllerPresetName = name;
                MarkSettingsDirty();
            }
            _controllerPresetStore.Save(presets);
            SelectControllerPreset(name);
            SetControllerActionStatus("Controller preset renamed.", false);
        }
        /// <summary>
        /// Copies the selected preset under a unique name such as "Race copy", then selects the
        /// copy.
        /// </summary>
        private void DuplicateControllerPreset_Click(object sender, RoutedEventArgs e)
        {
            if (!ConfirmDiscardControllerPresetChanges("duplicate this controller preset")) return;
            var presets = _controllerPresetStore.Load();
            var source = SelectedControllerPreset(presets);
            if (source == null) return;
            var copy = CloneControllerPreset(source);
            copy.Name = UniqueControllerPresetName(presets, source.Name + " copy");
            presets.Add(copy);
            _controllerPresetStore.Save(presets);
            SelectControllerPreset(copy.Name);
            SetControllerActionStatus("Controller preset duplicated.", false);
        }
        /// <summary>
        /// Reads a preset file, gives it a unique name and fills its machine-specific tool paths
        /// from the current boxes. It then saves the list and selects the new preset.
        /// </summary>
        private void ImportControllerPreset_Click(object sender,RoutedEventArgs e)
        {
            if(!ConfirmDiscardControllerPresetChanges("import another controller preset"))return;
            var dialog=new Microsoft.Win32.OpenFileDialog{Title="Import controller preset",Filter="Star-Launcher controller preset (*.json)|*.json|All files (*.*)|*.*",CheckFileExists=true};
            if(dialog.ShowDialog(this)!=true)return;
            try
            {
                var result=_controllerPresetTransfer.Import(dialog.FileName);
                var presets=_controllerPresetStore.Load();
                var imported=result.Preset;
                imported.Name=UniqueControllerPresetName(presets,imported.Name);
                ControllerToolPathStore.Apply(CurrentControllerToolPaths(presets),imported);
                presets.Add(imported);
                _controllerPresetStore.Save(presets);
                SelectControllerPreset(imported.Name);
                _controllerPresetDirty=false;
                string warning=result.ImportedLegacyFormat?" Legacy preset data was converted to the current portable format.":string.Empty;
                // The export message says Gremlin profile paths are not included, so an enabled
                // Gremlin import asks for a local profile, naming the file when one is known.
                if(imported.IsGremlinEnabled())warning+=string.IsNullOrWhiteSpace(result.GremlinProfileFileName)
                    ?" Select a local Joystick Gremlin profile before using this preset."
                    :" Select the local Joystick Gremlin profile \""+result.GremlinProfileFileName+"\" before using this preset.";
                SetControllerActionStatus("Controller preset imported as \""+imported.Name+"\"."+warning,false);
            }
            catch(Exception ex){ThemedDialog.Show(this,ex.Message,"Import controller preset",MessageBoxButton.OK,MessageBoxImage.Error);}
        }
        /// <summary>
        /// Writes the selected preset to a file. It is refused while edits are pending, because the
        /// export comes from the stored preset.
        /// </summary>
        private void ExportControllerPreset_Click(object sender,RoutedEventArgs e)
        {
            if(_controllerPresetDirty)
            {
                ThemedDialog.Show(this,"Save or revert the current controller preset changes before exporting.","Export controller preset",MessageBoxButton.OK,MessageBoxImage.Warning);
                return;
            }
            var preset=SelectedControllerPreset();
            if(preset==null){SetControllerActionStatus("Select a controller preset to export.",true);return;}
            var dialog=new Microsoft.Win32.SaveFileDialog
            {
                Title="Export controller preset",
                Filter="Star-Launcher controller preset (*.json)|*.json",
                FileName=SafeFileName(preset.Name)+".controller-preset.json",
                AddExtension=true,DefaultExt=".json"
            };
            if(dialog.ShowDialog(this)!=true)return;
            try
            {
                _controllerPresetTransfer.Export(preset,dialog.FileName);
                SetControllerActionStatus("Controller preset exported. Machine-specific tool and Gremlin profile paths were not included.",false);
            }
            catch(Exception ex){ThemedDialog.Show(this,ex.Message,"Export controller preset",MessageBoxButton.OK,MessageBoxImage.Error);}
        }
        /// <summary>
        /// Deletes the selected preset. An empty list gets a new "Default", and a profile that
        /// pointed at the deleted name is moved to the first remaining preset.
        /// </summary>
        private void DeleteControllerPreset_Click(object sender, RoutedEventArgs e)
        {
            if (!ConfirmDiscardControllerPresetChanges("delete this controller preset")) return;
            var presets = _controllerPresetStore.Load();
            var selected = SelectedControllerPreset(presets);
            if (selected == null) return;
            var question = presets.Count == 1
                ? "No controller presets will remain and a new Default preset will be created. Proceed?"
                : "Delete controller preset \"" + selected.Name + "\"?";
            if (ThemedDialog.Show(this, question, "Delete controller preset", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;
            presets.Remove(selected);
            if (presets.Count == 0)
            {
                var replacement = new ControllerPreset { Name = "Default" };
                ControllerToolPathStore.Apply(CurrentControllerToolPaths(presets), replacement);
                presets.Add(replacement);
            }
            _controllerPresetStore.Save(presets);
            var fallbackName = presets[0].Name;
            if (string.Equals(_profile.ControllerPresetName, selected.Name, StringComparison.CurrentCultureIgnoreCase))
            {
                _profile.ControllerPresetName = fallbackName;
                MarkSettingsDirty();
            }
            SelectControllerPreset(fallbackName);
            SetControllerActionStatus("Controller preset deleted.", false);
        }
        /// <summary>
        /// Asks only when the preset is dirty. On Yes it clears the flag, so the caller's reload
        /// does not prompt again.
        /// </summary>
        private bool ConfirmDiscardControllerPresetChanges(string action)
        {
            if (!_controllerPresetDirty) return true;
            if (ThemedDialog.Show(this, "Discard unsaved controller preset changes and " + action + "?",
                "Unsaved controller preset", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return false;
            _controllerPresetDirty = false;
            return true;
        }
        /// <summary>
        /// Reloads the combo with name preferred, then replaces the Gremlin profile box, the
        /// checkboxes and the status, in that order.
        /// </summary>
        private void SelectControllerPreset(string name)
        {
            LoadControllerPresets(name);
            LoadGremlinProfileFromSelectedPreset(true);
            LoadControllerSetupFields();
            UpdateControllerPathStatus();
        }
        /// <summary>
        /// Writes the three box values into the tool-path store and returns them. The CLI path
        /// changes only when a CLI exists next to the client.
        /// </summary>
        private ControllerToolPaths CurrentControllerToolPaths(IList<ControllerPreset> presets)
        {
            var tools = _controllerToolPathStore.LoadAndMigrate(_profile, presets);
            tools.VJoyConfigPath = VJoyPath.Text.Trim();
            tools.HidHideClientPath = HidHidePath.Text.Trim();
            tools.GremlinPath = GremlinPath.Text.Trim();
            var colocated = tools.HidHideClientPath.Length == 0 ? string.Empty : Path.Combine(Path.GetDirectoryName(tools.HidHideClientPath) ?? string.Empty, "HidHideCLI.exe");
            if (File.Exists(colocated)) tools.HidHideCliPath = colocated;
            _controllerToolPathStore.Save(tools);
            return tools;
        }
        /// <summary>
        /// Returns baseName if it is free; otherwise it adds the lowest free number from 2 up. For
        /// example, with "Race" and "Race 2" taken, the result is "Race 3".
        /// </summary>
        private static string UniqueControllerPresetName(IEnumerable<ControllerPreset> presets, string baseName)
        {
            var names = new HashSet<string>(presets.Select(value => value.Name), StringComparer.CurrentCultureIgnoreCase);
            if (!names.Contains(baseName)) return baseName;
            int index = 2;
            while (names.Contains(baseName + " " + index)) index++;
            return baseName + " " + index;
        }
        private string PromptControllerPresetName(string title, string current)
        {
            return PromptName(title, "Preset name", current);
        }
        /// <summary>
        /// Builds a small themed input dialog in code. It returns the text untrimmed on Save, or
        /// null on Cancel or close.
        /// </summary>
        private string PromptName(string title, string label, string current)
        {
            var dialog = new Window
            {
                Title = title,
                Owner = this,
                Width = 410,
                MinHeight = 205,
                SizeToContent = SizeToContent.Height,
                ResizeMode = ResizeMode.NoResize,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Background = (System.Windows.Media.Brush)FindResource("PanelBrush"),
                Foreground = (System.Windows.Media.Brush)FindResource("TextBrush")
            };
            dialog.SourceInitialized += (s, e) => ThemeService.ApplyToWindow(dialog);
            var content = new StackPanel { Margin = new Thickness(16) };
            content.Children.Add(new TextBlock { Text = label });
            var box = new TextBox { Text = current, Padding = new Thickness(7), Margin = new Thickness(0, 7, 0, 10) };
            content.Children.Add(box);
            var buttons = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
            // IsCancel lets Escape or the Cancel button close the dialog with a non-true result,
            // so the prompt returns null.
            buttons.Children.Add(new Button { Content = "Cancel", IsCancel = true });
            var save = new Button { Content = "Save", IsDefault = true };
            save.Click += (s, e) => dialog.DialogResult = true;
            buttons.Children.Add(save);
            content.Children.Add(buttons);
            dialog.Content = content;
            // The text is focused and selected on load, so typing replaces the suggested name.
            dialog.Loaded += (s, e) => { box.Focus(); box.SelectAll(); };
            return dialog.ShowDialog() == true ? box.Text : null;
        }
        /// <summary>
        /// Deep-copies the preset's lists so the copy's later edits do not change the source. The
        /// Use flags are normalised through the Is*Enabled methods.
        /// </summary>
        private static ControllerPreset CloneControllerPreset(ControllerPreset source)
        {
            return new ControllerPreset
            {
                Name = source.Name,
                VJoyConfigPath = source.VJoyConfigPath,
                VJoyCommands = new List<string>(source.VJoyCommands ?? new List<string>()),
                HidHideCliPath = source.HidHideCliPath,
                HidHideClientPath = source.HidHideClientPath,
                HidHideCloakingEnabled = source.HidHideCloakingEnabled,
                HidHideInverseEnabled = source.HidHideInverseEnabled,
                HidHideApplications = new List<string>(source.HidHideApplications ?? new List<string>()),
                HidHideDevices = new List<string>(source.HidHideDevices ?? new List<string>()),
                GremlinPath = source.GremlinPath,
                GremlinProfilePath = source.GremlinProfilePath,
                UseVJoy = source.IsVJoyEnabled(),
                UseHidHide = source.IsHidHideEnabled(),
                UseGremlin = source.IsGremlinEnabled(),
                StartGremlin = source.IsGremlinEnabled(),
                AutoActivateGremlin = source.IsGremlinEnabled(),
                AskToEnableGremlin = source.AskToEnableGremlin,
                ShowVJoyDuringPreparation = source.ShowVJoyDuringPreparation,
                ShowHidHideDuringPreparation = source.ShowHidHideDuringPreparation,
                MinimizeGremlinAfterPreparation = source.MinimizeGremlinAfterPreparation,
                VJoyCapturedAt = source.VJoyCapturedAt,
                HidHideCapturedAt = source.HidHideCapturedAt,
                CapturedAt = source.CapturedAt
            };
        }
        /// <summary>
        /// Applies the current boxes and checkboxes to the selected preset in memory and saves only
        /// the tool paths. It returns null, after showing a warning, when the preset or a needed
        /// file is missing.
        /// </summary>
        private ControllerPreset PrepareSelectedPresetForAction(bool needVJoy, bool needHidHide, bool needGremlin, out IList<ControllerPreset> presets)
        {
            presets = _controllerPresetStore.Load();
            var preset = SelectedControllerPreset(presets);
            if (preset == null) { SetControllerActionStatus("Select or create a controller preset first.", true); return null; }
            var tools = _controllerToolPathStore.LoadAndMigrate(_profile, presets);
            tools.VJoyConfigPath = VJoyPath.Text.Trim(); tools.HidHideClientPath = HidHidePath.Text.Trim(); tools.GremlinPath = GremlinPath.Text.Trim();
            var colocatedCli = tools.HidHideClientPath.Length == 0 ? string.Empty : Path.Combine(Path.GetDirectoryName(tools.HidHideClientPath) ?? string.Empty, "HidHideCLI.exe");
            if (File.Exists(colocatedCli)) tools.HidHideCliPath = colocatedCli;
            _controllerToolPathStore.Save(tools);
            ControllerToolPathStore.Apply(tools, preset);
            preset.GremlinProfilePath = GremlinProfilePath.Text.Trim();
            preset.UseVJoy = UseVJoyCheck.IsChecked == true; preset.UseHidHide = UseHidHideCheck.IsChecked == true; preset.UseGremlin = UseGremlinCheck.IsChecked == true;
            preset.StartGremlin = preset.UseGremlin == true; preset.AutoActivateGremlin = preset.UseGremlin == true;
            preset.ShowVJoyDuringPreparation = ShowVJoyCheck.IsChecked == true;
            preset.ShowHidHideDuringPreparation = ShowHidHideCheck.IsChecked == true;
            preset.MinimizeGremlinAfterPreparation = MinimizeGremlinCheck.IsChecked == true;
            var missing = new List<string>();
            if (needVJoy && !File.Exists(preset.VJoyConfigPath)) missing.Add("vJoy");
            // This tool needs both the client and the CLI to exist.
            if (needHidHide && (!File.Exists(preset.HidHideClientPath) || !File.Exists(preset.HidHideCliPath))) missing.Add("HidHide");
            if (needGremlin && !File.Exists(preset.GremlinPath)) missing.Add("Joystick Gremlin");
            if (needGremlin && !File.Exists(preset.GremlinProfilePath)) missing.Add("Gremlin XML profile");
            // On failure it switches to the tools sub-tab, where the missing paths are entered.
            if (missing.Count > 0) { SetControllerActionStatus("Missing or invalid: " + string.Join(", ", missing) + ".", true); ControllerWorkflowTabs.SelectedItem = ControllerToolsSubTab; return null; }
            return preset;
        }
        private void SettingsCaptureVJoy_Click(object sender,RoutedEventArgs e)
        {
            RunControllerCapture("vJoy",true,false,preset=>_controllerService.CaptureVJoy(preset));
        }
        private void SettingsCaptureHidHide_Click(object sender,RoutedEventArgs e)
        {
            RunControllerCapture("HidHide",false,true,preset=>_controllerService.CaptureHidHide(preset));
        }
        private void SettingsCaptureBoth_Click(object sender,RoutedEventArgs e)
        {
            RunControllerCapture("vJoy and HidHide",true,true,preset=>_controllerService.Capture(preset));
        }
        /// <summary>
        /// Runs a capture against the prepared preset and saves the whole list, which includes the
        /// editor's pending values, so the preset is no longer dirty.
        /// </summary>
        private void RunControllerCapture(string label,bool needVJoy,bool needHidHide,Action<ControllerPreset> capture)
        {
            IList<ControllerPreset> presets;
            var preset=PrepareSelectedPresetForAction(needVJoy,needHidHide,false,out presets);
            if(preset==null)return;
            try
            {
                // Waiting on the HidHide configuration is shown in warning colour, since that step
                // waits before it captures.
                SetControllerActionStatus(needHidHide?"Waiting for HidHide configuration to stabilize...":"Capturing "+label+"...",needHidHide);
                // The empty call at Render priority lets the new status text paint before the
                // capture blocks the UI thread.
                Dispatcher.Invoke(new Action(()=>{}),System.Windows.Threading.DispatcherPriority.Render);
                capture(preset);
                if(needVJoy)preset.UseVJoy=true;
                if(needHidHide)preset.UseHidHide=true;
                _controllerPresetStore.Save(presets);
                var originalTracking=_loadingControllerFields;
                // The checkboxes are ticked under the guard, so they match the saved preset
                // without marking it dirty again.
                _loadingControllerFields=true;
                try
                {
                    if(needVJoy)UseVJoyCheck.IsChecked=true;
                    if(needHidHide)UseHidHideCheck.IsChecked=true;
                }
                finally{_loadingControllerFields=originalTracking;}
                _controllerPresetDirty=false;
                ControllerPresetSaveStatusText.Text="Controller preset updated by capture.";
                UpdateControllerSummary(preset);
                UpdateControllerPathStatus();SetControllerActionStatus(label+" settings captured.",false);
            }
            catch(Exception ex){SetControllerActionStatus(label+" capture stopped: "+ex.Message,true);}
        }
        /// <summary>
        /// Compares the live controller state with the editor's values without saving the preset,
        /// and lists any differences.
        /// </summary>
        private void SettingsCompareControllers_Click(object sender,RoutedEventArgs e)
        {
            IList<ControllerPreset> presets;
            var preset=PrepareSelectedPresetForAction(false,false,false,out presets);
            if(preset==null)return;
            try
            {
                var differences=_controllerService.Compare(preset);
                SetControllerActionStatus(differences.Count==0?"Current controller state matches this preset.":"Needs attention: "+string.Join(" • ",differences),differences.Count>0);
            }
            catch(Exception ex){SetControllerActionStatus("Comparison stopped: "+ex.Message,true);}
        }
        /// <summary>
        /// Requires valid paths only for the tools ticked in the editor. It saves the preset,
        /// applies it while reporting progress, then compares to report anything left over.
        /// </summary>
        private void SettingsPrepareControllers_Click(object sender,RoutedEventArgs e)
        {
            IList<ControllerPreset> presets;
            var preset=PrepareSelectedPresetForAction(UseVJoyCheck.IsChecked==true,UseHidHideCheck.IsChecked==true,UseGremlinCheck.IsChecked==true,out presets);
            if(preset==null)return;
            try
            {
                _controllerPresetStore.Save(presets);
                _controllerService.Apply(preset,message=>SetControllerActionStatus(message,false));
                var remaining=_controllerService.Compare(preset);
                SetControllerActionStatus(remaining.Count==0?"Controller preset applied successfully.":"Applied with follow-up needed: "+string.Join(" • ",remaining),remaining.Count>0);
            }
            catch(System.ComponentModel.Win32Exception ex){SetControllerActionStatus(ex.NativeErrorCode==1223?"Administrator approval was canceled; no controller changes were made.":"Preparation stopped: "+ex.Message,true);}
            catch(Exception ex){SetControllerActionStatus("Preparation stopped: "+ex.Message,true);}
        }
        private void SetControllerActionStatus(string message,bool warning)
        {
            ControllerActionStatusText.Text=message;
            ControllerActionStatusText.SetResourceReference(TextBlock.ForegroundProperty,warning?"WarningBrush":"MutedBrush");
        }
        /// <summary>
        /// Adds a website entry and selects it so the user can edit it straight away.
        /// </summary>
        private void AddLink_Click(object sender, RoutedEventArgs e) { var entry = new CustomLaunchEntry{ Name = "New link", Group = "Website" }; _customEntries.Add(entry); MarkSettingsDirty(); CustomLinksGrid.SelectedItem = entry; CustomLinksGrid.ScrollIntoView(entry); }
        /// <summary>
        /// Adds an entry for the requested group. Any group other than "App" or "Reference" becomes
        /// "Website".
        /// </summary>
        private void AddRequestedCustomEntry()
        {
            if (string.IsNullOrWhiteSpace(_requestedCustomGroup)) return;
            var group = _requestedCustomGroup == "App" ? "App"
                : _requestedCustomGroup == "Reference" ? "Reference" : "Website";
            var entry = new CustomLaunchEntry
            {
                Name = group == "App" ? "New application" : group == "Reference" ? "New reference" : "New website",
                Group = group
            };
            _customEntries.Add(entry);
            MarkSettingsDirty();
            CustomLinksGrid.SelectedItem = entry;
            // Deferred to ContextIdle so the grid has created its rows before it scrolls, sets the
            // current cell in the second column and begins editing.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                LaunchOptionsScroll.UpdateLayout();
                LaunchOptionsScroll.ScrollToEnd();
                CustomLinksGrid.UpdateLayout();
                CustomLinksGrid.ScrollIntoView(entry);
                CustomLinksGrid.SelectedItem = entry;
                CustomLinksGrid.CurrentCell = new DataGridCellInfo(entry, CustomLinksGrid.Columns[1]);
                CustomLinksGrid.Focus();
                CustomLinksGrid.BeginEdit();
            }), System.Windows.Threading.DispatcherPriority.ContextIdle);
        }
        /// <summary>
        /// Adds an enabled App entry for the chosen executable, named after its file without the
        /// extension.
        /// </summary>
        private void AddApp_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new Microsoft.Win32.OpenFileDialog{Title="Select custom application",Filter="Applications (*.exe)|*.exe|All files (*.*)|*.*",CheckFileExists=true};
            if(dialog.ShowDialog(this)!=true)return;
            var entry=new CustomLaunchEntry{Enabled=true,Name=Path.GetFileNameWithoutExtension(dialog.FileName),
                Url=dialog.FileName,Group="App"};
            _customEntries.Add(entry);
            MarkSettingsDirty();
            CustomLinksGrid.SelectedItem=entry;
            CustomLinksGrid.ScrollIntoView(entry);
        }
        /// <summary>
        /// Removes the selected entry, if there is one, and marks the profile dirty.
        /// </summary>
        private void RemoveLink_Click(object sender, RoutedEventArgs e) { var entry = CustomLinksGrid.SelectedItem as CustomLaunchEntry; if (entry != null) _customEntries.Remove(entry); MarkSettingsDirty(); }
        /// <summary>
        /// The value is trimmed; an empty result removes the key instead of storing an empty
        /// string.
        /// </summary>
        private static void Put(IDictionary<string, string> values, string key, string value) { value = (value ?? string.Empty).Trim(); if (value.Length == 0) values.Remove(key); else values[key] = value; }
        /// <summary>
        /// Maps a path key to its display name; an unknown key is returned unchanged.
        /// </summary>
        private static string FriendlyName(string key) { var names = new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase){ {"vjoy","vJoy"},{"hidhide","HidHide"},{"joystickGremlin","Joystick Gremlin"},{"trackir","TrackIR"},{"tobii","Tobii"},{"openTrack","OpenTrack"},{"blueprintTracker","SC Overlay/SC Blueprint Tracker"},{"gameGlass","GameGlass"},{"voiceAttack","VoiceAttack"},{"wingmanAi","WingmanAI"},{"rsiLauncher","RSI Launcher"},{"keybindChart","Keybind chart"}}; string value; return names.TryGetValue(key, out value) ? value : key; }
    }
}
