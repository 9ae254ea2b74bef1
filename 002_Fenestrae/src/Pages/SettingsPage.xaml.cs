/*
 * Backs the settings page: it fills the controls from stored settings, writes changes back through
 * the settings service, records new hotkey bindings, shows license status and activation, and
 * exports and imports window profiles as JSON. Each write reloads the stored settings first and
 * changes only its own fields, so the separate handlers do not undo each other's saves. Hotkey
 * recording is a small state machine held in _recordingButton and _recordingAction. A click starts
 * it and suspends global hotkeys. A key press, Escape, loss of focus or a click on another binding
 * ends it. The _loading flag mutes the change handlers while OnLoaded fills the controls.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media.Imaging;
using Fenestrae.Core.Models;
using Common.Core.Models;
using Fenestrae.Platform.Windows;
using System.Diagnostics;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.System;
using WinRT.Interop;

namespace Fenestrae.Pages;

public sealed partial class SettingsPage : Page
{
    /// <summary>
    /// True only while OnLoaded runs. The change handlers return early while it is set, so filling
    /// the controls from stored settings does not write them straight back.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// Set together with _recordingAction when recording starts and cleared together when it ends.
    /// A non-null value means a button is waiting for a key press.
    /// </summary>
    private Button? _recordingButton;
    private string? _recordingAction;

    public SettingsPage()
    {
        InitializeComponent();
    }

    // ── Load ──────────────────────────────────────────────────────

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Set before the first await and cleared in finally, so a failure while loading still
        // re-enables saving.
        _loading = true;
        try
        {
            var settings = await AppServices.SettingsService.LoadAsync();

            SnapThresholdBox.Value = settings.SnapThreshold;
            PaddingBox.Value = settings.ArrangeModePadding;
            RunAtStartupToggle.IsOn = settings.RunAtStartup;
            StartMinimizedToggle.IsOn = settings.StartMinimized;
            DebugLoggingToggle.IsOn = settings.DebugLogging;

            // The handlers are attached only after the initial values are assigned. The
            // assignments above therefore raise no save events.
            SnapThresholdBox.ValueChanged += OnSettingChanged;
            PaddingBox.ValueChanged += OnSettingChanged;
            RunAtStartupToggle.Toggled += OnToggleChanged;
            StartMinimizedToggle.Toggled += OnToggleChanged;

            BuildKeyBindingsUI(settings.KeyBindings);
            await RefreshLicenseStatus();

            var version = typeof(App).Assembly.GetName().Version;
            if (version is not null)
                VersionText.Text = $"Version {version.Major}.{version.Minor}.{version.Build}";
        }
        finally
        {
            _loading = false;
        }
    }

    /// <summary>
    /// The order of entries sets the order of the cards. The key prefix ("global." or "arrange.")
    /// picks the section a card appears in and the scope FindConflict checks. There are 13 entries:
    /// 2 global and 11 arrange.
    /// </summary>
    private static readonly (string Key, string Label)[] BindingDefinitions =
    [
        ("global.arrange_mode", "Toggle Arrange Mode"),
        ("global.show_window", "Show Fenestrae"),
        ("arrange.align_left", "Align Left"),
        ("arrange.align_right", "Align Right"),
        ("arrange.align_top", "Align Top"),
        ("arrange.align_bottom", "Align Bottom"),
        ("arrange.center_horizontal", "Center Horizontal"),
        ("arrange.center_vertical", "Center Vertical"),
        ("arrange.center_monitor", "Center on Monitor"),
        ("arrange.distribute", "Distribute"),
        ("arrange.save_profile", "Save Profile"),
        ("arrange.select_all", "Select All"),
        ("arrange.cycle_window", "Cycle Window"),
    ];

    private void BuildKeyBindingsUI(Dictionary<string, KeyCombo> bindings)
    {
        // The panel is cleared before it is rebuilt, so calling this again replaces the cards
        // instead of adding duplicates.
        KeyBindingsPanel.Children.Clear();

        // Global section
        KeyBindingsPanel.Children.Add(new TextBlock
        {
            Text = "Global",
            Style = (Style)Application.Current.Resources["CaptionTextBlockStyle"],
            Opacity = 0.5,
            Margin = new Thickness(0, 4, 0, 2),
        });

        // Cards are built from BindingDefinitions, not from the dictionary. A stored binding with
        // no definition gets no card, and a definition with no stored binding still gets one.
        foreach (var (key, label) in BindingDefinitions.Where(d => d.Key.StartsWith("global.")))
        {
            KeyBindingsPanel.Children.Add(CreateBindingCard(key, label, bindings));
        }

        // Arrange Mode section
        KeyBindingsPanel.Children.Add(new TextBlock
        {
            Text = "Arrange Mode",
            Style = (Style)Application.Current.Resources["CaptionTextBlockStyle"],
            Opacity = 0.5,
            Margin = new Thickness(0, 12, 0, 2),
        });

        foreach (var (key, label) in BindingDefinitions.Where(d => d.Key.StartsWith("arrange.")))
        {
            KeyBindingsPanel.Children.Add(CreateBindingCard(key, label, bindings));
        }
    }

    /// <summary>
    /// Builds one bordered row with the label in a star-width column and the binding button in an
    /// auto-width column. The button's Tag carries the action key that OnBindingButtonClick reads
    /// back.
    /// </summary>
    private UIElement CreateBindingCard(string actionKey, string label, Dictionary<string, KeyCombo> bindings)
    {
        var card = new Border
        {
            Background = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["CardBackgroundFillColorDefaultBrush"],
            BorderBrush = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["CardStrokeColorDefaultBrush"],
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(16),
        };

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var labelBlock = new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(labelBlock, 0);
        grid.Children.Add(labelBlock);

        // An action with no stored binding is shown as a KeyCombo with Key 0. The same fallback is
        // used whenever the original text is restored.
        var combo = bindings.GetValueOrDefault(actionKey) ?? new KeyCombo { Key = 0 };
        var button = new Button
        {
            Content = combo.ToDisplayString(),
            FontFamily = new Microsoft.UI.Xaml.Media.FontFamily("Cascadia Code"),
            FontSize = 12,
            Padding = new Thickness(10, 5, 10, 5),
            Tag = actionKey,
        };
        button.Click += OnBindingButtonClick;
        Grid.SetColumn(button, 1);
        grid.Children.Add(button);

        card.Child = grid;
        return card;
    }

    // ── Key Recording ─────────────────────────────────────────────

    private void OnBindingButtonClick(object sender, RoutedEventArgs e)
    {
        // Ignores any sender that is not a button tagged with an action key string, which is how
        // CreateBindingCard builds them.
        if (sender is not Button button || button.Tag is not string actionKey) return;

        // If already recording, cancel previous
        if (_recordingButton is not null)
            CancelRecording();

        // Global hotkeys stay suspended while recording. The conflict, decline and cancel paths
        // call ResumeGlobalHotkeys, and the save path calls ReloadKeyBindingsAsync instead.
        AppServices.MainWindow?.SuspendGlobalHotkeys();
        _recordingButton = button;
        _recordingAction = actionKey;
        button.Content = "Press a key...";
        // Both handlers are attached per recording and detached when it ends, so only the button
        // being recorded reacts to keys or focus loss.
        button.KeyDown += OnRecordKeyDown;
        button.LostFocus += OnRecordingLostFocus;
        // Focus has to move to the button so its KeyDown receives the next key press.
        button.Focus(FocusState.Programmatic);
    }

    /// <summary>
    /// Losing focus mid-recording is treated as a system hotkey having taken the key press.
    /// CancelRecording then shows a temporary notice instead of the old binding.
    /// </summary>
    private void OnRecordingLostFocus(object sender, RoutedEventArgs e)
    {
        if (_recordingButton is not null)
            CancelRecording(systemHotkeyWarning: true);
    }

    private async void OnRecordKeyDown(object sender, KeyRoutedEventArgs e)
    {
        // Returns if recording has already ended, for example when this button got a key after the
        // handlers were detached elsewhere.
        if (_recordingButton is null || _recordingAction is null) return;

        if (e.Key == VirtualKey.Escape)
        {
            CancelRecording();
            e.Handled = true;
            return;
        }

        // Pressing a modifier alone does not end recording. The wait continues until a
        // non-modifier key arrives, and the modifiers are then read as held state.
        if (IsModifierKey(e.Key))
        {
            e.Handled = true;
            return;
        }

        // Modifier state is read from the current thread's keyboard state at the moment the main
        // key arrives. Ctrl, Shift and Alt use the side-neutral keys.
        var ctrl = Microsoft.UI.Input.InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Control)
            .HasFlag(Windows.UI.Core.CoreVirtualKeyStates.Down);
        var shift = Microsoft.UI.Input.InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Shift)
            .HasFlag(Windows.UI.Core.CoreVirtualKeyStates.Down);
        var alt = Microsoft.UI.Input.InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Menu)
            .HasFlag(Windows.UI.Core.CoreVirtualKeyStates.Down);
        // The Windows key has no side-neutral code here, so either the left or the right key
        // counts.
        var win = Microsoft.UI.Input.InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.LeftWindows)
            .HasFlag(Windows.UI.Core.CoreVirtualKeyStates.Down) ||
            Microsoft.UI.Input.InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.RightWindows)
            .HasFlag(Windows.UI.Core.CoreVirtualKeyStates.Down);

        var combo = new KeyCombo
        {
            Ctrl = ctrl,
            Shift = shift,
            Alt = alt,
            Win = win,
            Key = (int)e.Key,
        };

        // Capture before async work
        var actionKey = _recordingAction;
        // The handlers are detached and the fields cleared before the first await. A later key
        // press or LostFocus during the dialogs below therefore finds no recording and does
        // nothing.
        var button = _recordingButton;
        button.KeyDown -= OnRecordKeyDown;
        button.LostFocus -= OnRecordingLostFocus;
        _recordingButton = null;
        _recordingAction = null;

        // Fresh settings are loaded so the conflict check and the save both work on the stored
        // bindings, not on what the page showed at load time.
        var settings = await AppServices.SettingsService.LoadAsync();

        // Check internal conflict — same scope only (global vs arrange)
        var conflict = FindConflict(actionKey, combo, settings.KeyBindings);
        if (conflict is not null)
        {
            // FirstOrDefault on the tuple array returns a default tuple whose Label is null when
            // nothing matches, so the raw action key is shown instead.
            var conflictLabel = BindingDefinitions.FirstOrDefault(d => d.Key == conflict).Label ?? conflict;
            var dialog = new ContentDialog
            {
                Title = "Hotkey Conflict",
                Content = $"This key combination is already used by \"{conflictLabel}\". Choose a different combination.",
                CloseButtonText = "OK",
                XamlRoot = XamlRoot,
            };
            await dialog.ShowAsync();
            // Restore original binding text
            var original = settings.KeyBindings.GetValueOrDefault(actionKey) ?? new KeyCombo { Key = 0 };
            // The old binding is taken from the settings just loaded, so the button shows what is
            // actually stored.
            button.Content = original.ToDisplayString();
            if (AppServices.MainWindow is not null)
                await AppServices.MainWindow.ResumeGlobalHotkeys();
            e.Handled = true;
            return;
        }

        // Check system hotkey conflicts
        var sysWarning = GetSystemHotkeyWarning(combo);
        if (sysWarning is not null)
        {
            var dialog = new ContentDialog
            {
                Title = "System Hotkey Warning",
                Content = $"This combination ({combo.ToDisplayString()}) is used by Windows for \"{sysWarning}\". It may not work as a Fenestrae hotkey, or it may override the system behavior.\n\nUse it anyway?",
                PrimaryButtonText = "Use Anyway",
                CloseButtonText = "Cancel",
                DefaultButton = ContentDialogButton.Close,
                XamlRoot = XamlRoot,
            };
            var result = await dialog.ShowAsync();

            if (result != ContentDialogResult.Primary)
            {
                // User cancelled — restore original binding
                var original = settings.KeyBindings.GetValueOrDefault(actionKey) ?? new KeyCombo { Key = 0 };
                button.Content = original.ToDisplayString();
                if (AppServices.MainWindow is not null)
                    await AppServices.MainWindow.ResumeGlobalHotkeys();
                e.Handled = true;
                return;
            }
        }

        // Save
        button.Content = combo.ToDisplayString();
        // Adds the action or replaces its existing combo in the loaded dictionary, which is then
        // saved whole.
        settings.KeyBindings[actionKey] = combo;
        await AppServices.SettingsService.SaveAsync(settings);

        if (AppServices.MainWindow is not null)
            await AppServices.MainWindow.ReloadKeyBindingsAsync();

        e.Handled = true;
    }

    /// <summary>
    /// Returns the first other action in the same scope whose combo matches on the key and all four
    /// modifiers, or null. Any key not starting with "global." counts as arrange scope. For
    /// example, Ctrl+Shift+A on arrange.align_left does not conflict with the same combo on
    /// global.arrange_mode.
    /// </summary>
    private static string? FindConflict(string currentAction, KeyCombo newCombo, Dictionary<string, KeyCombo> bindings)
    {
        var isGlobal = currentAction.StartsWith("global.");
        foreach (var kvp in bindings)
        {
            // The action being rebound is skipped, so re-recording its current combo is not
            // reported as a conflict.
            if (kvp.Key == currentAction) continue;
            // Only check bindings in the same scope (global vs global, arrange vs arrange)
            var otherIsGlobal = kvp.Key.StartsWith("global.");
            if (isGlobal != otherIsGlobal) continue;
            var b = kvp.Value;
            if (b.Key == newCombo.Key && b.Ctrl == newCombo.Ctrl && b.Shift == newCombo.Shift && b.Alt == newCombo.Alt && b.Win == newCombo.Win)
                return kvp.Key;
        }
        return null;
    }

    /// <summary>
    /// Matches the combo against a fixed list of Windows and common application shortcuts and
    /// returns the name to show, or null. Each branch requires an exact modifier set, so at most
    /// one branch applies. For example, Win+Shift+D enters only the Win+Shift branch, finds no D
    /// there, and returns null.
    /// </summary>
    private static string? GetSystemHotkeyWarning(KeyCombo combo)
    {
        var key = combo.Key;
        var ctrl = combo.Ctrl;
        var shift = combo.Shift;
        var alt = combo.Alt;
        var win = combo.Win;

        // Win+letter shortcuts (Windows system)
        if (win && !ctrl && !alt && !shift)
        {
            // Win plus a number key falls into the range arm. For example, Win+3 has key code
            // Number3, which lies between Number0 and Number9.
            return (VirtualKey)key switch
            {
                VirtualKey.D => "Show Desktop",
                VirtualKey.E => "File Explorer",
                VirtualKey.I => "Settings",
                VirtualKey.L => "Lock Screen",
                VirtualKey.M => "Minimize All",
                VirtualKey.P => "Project / Display Mode",
                VirtualKey.R => "Run Dialog",
                VirtualKey.S => "Search",
                VirtualKey.T => "Task Bar Focus",
                VirtualKey.V => "Clipboard History",
                VirtualKey.X => "Quick Link Menu",
                VirtualKey.Tab => "Task View",
                VirtualKey.Space => "Input Language Switch",
                _ when key >= (int)VirtualKey.Number0 && key <= (int)VirtualKey.Number9 => "Switch Virtual Desktop / Taskbar App",
                _ => null,
            };
        }

        // Win+Shift shortcuts
        if (win && shift && !ctrl && !alt)
        {
            return (VirtualKey)key switch
            {
                VirtualKey.S => "Screenshot (Snipping Tool)",
                _ => null,
            };
        }

        // Win+Ctrl shortcuts
        if (win && ctrl && !alt && !shift)
        {
            return (VirtualKey)key switch
            {
                VirtualKey.D => "Add Virtual Desktop",
                VirtualKey.Left => "Switch Desktop Left",
                VirtualKey.Right => "Switch Desktop Right",
                VirtualKey.F => "Search Files (legacy)",
                _ => null,
            };
        }

        // Ctrl+Alt shortcuts
        if (ctrl && alt && !win && !shift)
        {
            return (VirtualKey)key switch
            {
                VirtualKey.Delete => "Task Manager",
                _ => null,
            };
        }

        // Alt shortcuts
        if (alt && !ctrl && !win && !shift)
        {
            return (VirtualKey)key switch
            {
                VirtualKey.Tab => "Switch Window",
                VirtualKey.F4 => "Close Window",
                _ => null,
            };
        }

        // Ctrl shortcuts
        if (ctrl && !alt && !win && !shift)
        {
            return (VirtualKey)key switch
            {
                VirtualKey.C => "Copy",
                VirtualKey.V => "Paste",
                VirtualKey.X => "Cut",
                VirtualKey.Z => "Undo",
                VirtualKey.A => "Select All",
                VirtualKey.S => "Save",
                VirtualKey.W => "Close Tab",
                _ => null,
            };
        }

        // A combo with no modifiers, or a modifier mix not listed above, produces no warning.
        return null;
    }

    /// <summary>
    /// Ends the current recording and restores the button's text from stored settings. With
    /// systemHotkeyWarning it shows a notice first and restores the text after a delay.
    /// </summary>
    private async void CancelRecording(bool systemHotkeyWarning = false)
    {
        // Does nothing when no recording is active, so calling it twice is harmless.
        if (_recordingButton is null || _recordingAction is null) return;

        // The button and action are captured and the fields cleared before the await. The fields
        // are then free for a new recording that starts while settings load.
        var btn = _recordingButton;
        var actionKey = _recordingAction;
        btn.KeyDown -= OnRecordKeyDown;
        btn.LostFocus -= OnRecordingLostFocus;
        _recordingButton = null;
        _recordingAction = null;

        var settings = await AppServices.SettingsService.LoadAsync();
        // The restore text is computed once, before the delay. A binding saved during the 3
        // seconds would be overwritten on the button by this older text.
        var original = settings.KeyBindings.GetValueOrDefault(actionKey) ?? new KeyCombo { Key = 0 };
        if (systemHotkeyWarning)
        {
            btn.Content = "System hotkey detected!";
            // Restore label after 3 seconds
            // The delayed restore runs through the dispatcher, so the Content assignment after the
            // delay happens on the UI thread.
            Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread().TryEnqueue(async () =>
            {
                await Task.Delay(3000);
                btn.Content = original.ToDisplayString();
            });
        }
        else
        {
            btn.Content = original.ToDisplayString();
        }

        // A recording started while this one was being cancelled keeps the hotkeys suspended.
        if (AppServices.MainWindow is not null && _recordingButton is null)
            await AppServices.MainWindow.ResumeGlobalHotkeys();
    }

    /// <summary>
    /// Covers both the side-neutral and the left/right codes for Ctrl, Shift and Alt (Menu), plus
    /// both Windows keys.
    /// </summary>
    private static bool IsModifierKey(VirtualKey key)
    {
        return key is VirtualKey.Control or VirtualKey.Shift or VirtualKey.Menu
            or VirtualKey.LeftWindows or VirtualKey.RightWindows
            or VirtualKey.LeftControl or VirtualKey.RightControl
            or VirtualKey.LeftMenu or VirtualKey.RightMenu
            or VirtualKey.LeftShift or VirtualKey.RightShift;
    }

    // ── Save ──────────────────────────────────────────────────────

    private async void OnSettingChanged(NumberBox sender, NumberBoxValueChangedEventArgs args)
    {
        // Both number boxes share this handler, and both toggles share OnToggleChanged. Any change
        // to one of them writes all four general fields.
        if (_loading) return;
        await SaveSettings();
    }

    private async void OnToggleChanged(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        await SaveSettings();
    }

    /// <summary>
    /// Reloads before writing and touches only the four general fields, so key bindings and
    /// DebugLogging saved by other handlers are not reverted. NumberBox values are doubles and the
    /// cast truncates, e.g. 12.7 becomes 12; a cleared box (NaN) keeps the stored value.
    /// </summary>
    private async Task SaveSettings()
    {
        var settings = await AppServices.SettingsService.LoadAsync();

        if (!double.IsNaN(SnapThresholdBox.Value)) settings.SnapThreshold = (int)SnapThresholdBox.Value;
        if (!double.IsNaN(PaddingBox.Value)) settings.ArrangeModePadding = (int)PaddingBox.Value;
        settings.RunAtStartup = RunAtStartupToggle.IsOn;
        settings.StartMinimized = StartMinimizedToggle.IsOn;

        await AppServices.SettingsService.SaveAsync(settings);
        // Runs after every save from this method, not only when RunAtStartup changes. Editing a
        // number box or StartMinimized also reapplies the stored startup setting.
        StartupRegistration.Apply(settings.RunAtStartup);
        // Hands the snap threshold and padding to arrange mode along with the key bindings.
        if (AppServices.MainWindow is not null)
            await AppServices.MainWindow.ReloadKeyBindingsAsync();
    }

    // ── License ───────────────────────────────────────────────────

    private async Task RefreshLicenseStatus()
    {
        // Reads the license info and derives its status each time, so calling this after
        // activation updates the page.
        var info = await AppServices.LicenseManager.GetOrCreateLicenseInfoAsync();
        var status = AppServices.LicenseManager.GetStatus(info);

        // There is no default case. A status not listed here leaves the previous icon and text in
        // place. Only Licensed and LicensedOffline hide the button.
        switch (status)
        {
            case LicenseStatus.Trial:
                var remaining = AppServices.LicenseManager.GetTrialDaysRemaining(info);
                LicenseIcon.Glyph = "\uE946"; // INFO
                // The plural suffix is dropped only for exactly one day. For example, 1 gives "1
                // day" and 0 gives "0 days".
                LicenseStatusText.Text = $"Trial — {remaining} day{(remaining != 1 ? "s" : "")} remaining";
                LicenseDetailText.Text = "Full features available during trial";
                LicenseButton.Content = "Enter License Key";
                LicenseButton.Visibility = Visibility.Visible;
                break;
            case LicenseStatus.Licensed:
                LicenseIcon.Glyph = "\uE73E"; // CHECK mark
                LicenseStatusText.Text = "Licensed";
                LicenseDetailText.Text = "Thank you for purchasing Fenestrae!";
                LicenseButton.Visibility = Visibility.Collapsed;
                break;
            case LicenseStatus.LicensedOffline:
                LicenseIcon.Glyph = "\uE73E"; // CHECK mark
                LicenseStatusText.Text = "Licensed (offline)";
                LicenseDetailText.Text = "License will be verified when you're back online";
                LicenseButton.Visibility = Visibility.Collapsed;
                break;
            case LicenseStatus.Revoked:
                LicenseIcon.Glyph = "\uE783"; // WARNING
                LicenseStatusText.Text = "License expired";
                LicenseDetailText.Text = "Your subscription has expired. Renew to continue.";
                LicenseButton.Content = "Renew License";
                LicenseButton.Visibility = Visibility.Visible;
                break;
            case LicenseStatus.TrialExpired:
                LicenseIcon.Glyph = "\uE783"; // WARNING
                LicenseStatusText.Text = "Trial expired";
                LicenseDetailText.Text = "Purchase a license to continue using all features";
                LicenseButton.Content = "Enter License Key";
                LicenseButton.Visibility = Visibility.Visible;
                break;
            case LicenseStatus.Invalid:
                LicenseIcon.Glyph = "\uE783"; // WARNING
                LicenseStatusText.Text = "License error";
                LicenseDetailText.Text = "License data is corrupted. Please enter your license key again.";
                LicenseButton.Content = "Enter License Key";
                LicenseButton.Visibility = Visibility.Visible;
                break;
        }
    }

    private async void OnEnterLicenseKey(object sender, RoutedEventArgs e)
    {
        // The status is read again here rather than taken from what the page shows. The extra
        // choice dialog appears only for an expired trial or a revoked license.
        var info = await AppServices.LicenseManager.GetOrCreateLicenseInfoAsync();
        var status = AppServices.LicenseManager.GetStatus(info);

        if (status is LicenseStatus.TrialExpired or LicenseStatus.Revoked)
        {
            var dialog = new ContentDialog
            {
                Title = "Activate Fenestrae",
                Content = "Enter a license key if you already have one, or visit the website to purchase a subscription.",
                PrimaryButtonText = "Enter Key",
                SecondaryButtonText = "Buy License",
                CloseButtonText = "Cancel",
                DefaultButton = ContentDialogButton.Primary,
                XamlRoot = XamlRoot,
            };

            var result = await dialog.ShowAsync();
            if (result == ContentDialogResult.Secondary)
            {
                // Shell execution lets the system open the pricing page in the default browser.
                Process.Start(new ProcessStartInfo { FileName = "https://dorlevia.com/fenestrae/#pricing", UseShellExecute = true });
                return;
            }

            // Closing or cancelling the choice dialog stops here, without showing key entry.
            if (result != ContentDialogResult.Primary) return;
        }

        // Show key entry dialog
        var keyBox = new TextBox
        {
            PlaceholderText = "Paste your license key",
            FontFamily = new Microsoft.UI.Xaml.Media.FontFamily("Cascadia Code"),
            Margin = new Thickness(0, 8, 0, 0),
        };

        var keyDialog = new ContentDialog
        {
            Title = "Enter License Key",
            Content = keyBox,
            PrimaryButtonText = "Activate",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = XamlRoot,
        };

        if (await keyDialog.ShowAsync() != ContentDialogResult.Primary) return;

        // Surrounding whitespace is removed from the pasted key. An empty or whitespace-only key
        // ends the flow silently.
        var key = keyBox.Text?.Trim();
        if (string.IsNullOrEmpty(key)) return;

        // The machine name is sent along with the key. A null result means success, and any other
        // value is the message shown to the user.
        var error = await AppServices.LicenseManager.ActivateLicenseAsync(key, Environment.MachineName);
        if (error is null)
        {
            // Success
            await RefreshLicenseStatus();
        }
        else
        {
            var errorDialog = new ContentDialog
            {
                Title = "Activation Failed",
                Content = error,
                CloseButtonText = "OK",
                XamlRoot = XamlRoot,
            };
            await errorDialog.ShowAsync();
        }
    }

    // ── Profiles ──────────────────────────────────────────────────

    private async void OnExportProfiles(object sender, RoutedEventArgs e)
    {
        try
        {
            var profiles = await AppServices.ProfileService.ListProfilesAsync();

            // With no profiles, the user is told so and no file picker opens.
            if (profiles.Count == 0)
            {
                var noProfiles = new ContentDialog
                {
                    Title = "No Profiles",
                    Content = "There are no profiles to export.",
                    CloseButtonText = "OK",
                    XamlRoot = XamlRoot,
                };
                await noProfiles.ShowAsync();
                return;
            }

            var savePicker = new FileSavePicker();
            // A picker in a desktop WinUI app must be tied to a window handle before it is shown.
            InitializeWithWindow.Initialize(savePicker, AppServices.MainWindowHandle);
            savePicker.SuggestedStartLocation = PickerLocationId.DocumentsLibrary;
            savePicker.SuggestedFileName = "fenestrae-profiles";
            savePicker.FileTypeChoices.Add("JSON", [".json"]);

            var file = await savePicker.PickSaveFileAsync();
            // A null file means the user dismissed the picker, and nothing is written.
            if (file is null) return;

            // The whole profile list is written as one indented JSON array, the same shape
            // OnImportProfiles reads back as a List of Profile.
            var json = System.Text.Json.JsonSerializer.Serialize(profiles, new System.Text.Json.JsonSerializerOptions
            {
                WriteIndented = true,
            });
            await FileIO.WriteTextAsync(file, json);

            AppServices.Log($"Exported {profiles.Count} profiles to {file.Path}");
        }
        catch (Exception ex)
        {
            AppServices.Log($"Export failed: {ex.Message}");
            var errorDialog = new ContentDialog
            {
                Title = "Export Failed",
                Content = $"Could not export profiles: {ex.Message}",
                CloseButtonText = "OK",
                XamlRoot = XamlRoot,
            };
            await errorDialog.ShowAsync();
        }
    }

    private async void OnImportProfiles(object sender, RoutedEventArgs e)
    {
        try
        {
            var openPicker = new FileOpenPicker();
            InitializeWithWindow.Initialize(openPicker, AppServices.MainWindowHandle);
            openPicker.SuggestedStartLocation = PickerLocationId.DocumentsLibrary;
            openPicker.FileTypeFilter.Add(".json");

            var file = await openPicker.PickSingleFileAsync();
            if (file is null) return;

            var json = await FileIO.ReadTextAsync(file);
            // A file holding the literal null gives a null list, and an empty array gives zero
            // items. Both lead to the "No Profiles Found" dialog, while malformed JSON throws
            // JsonException.
            var profiles = System.Text.Json.JsonSerializer.Deserialize<List<Profile>>(json);

            if (profiles is null || profiles.Count == 0)
            {
                var noDialog = new ContentDialog
                {
                    Title = "No Profiles Found",
                    Content = "The selected file does not contain any valid profiles.",
                    CloseButtonText = "OK",
                    XamlRoot = XamlRoot,
                };
                await noDialog.ShowAsync();
                return;
            }

            var confirmDialog = new ContentDialog
            {
                Title = "Import Profiles",
                Content = $"Import {profiles.Count} profile{(profiles.Count != 1 ? "s" : "")}? Existing profiles with the same name will be overwritten.",
                PrimaryButtonText = "Import",
                CloseButtonText = "Cancel",
                DefaultButton = ContentDialogButton.Primary,
                XamlRoot = XamlRoot,
            };

            if (await confirmDialog.ShowAsync() != ContentDialogResult.Primary) return;

            // Profiles are saved one at a time. If a save throws, the earlier ones stay saved and
            // the general catch reports the failure.
            var count = 0;
            foreach (var profile in profiles)
            {
                // Only the name, windows and topology of each imported profile are passed on to
                // the profile service.
                await AppServices.ProfileService.SaveProfileAsync(profile.Name, profile.Windows, profile.Topology);
                count++;
            }

            AppServices.Log($"Imported {count} profiles from {file.Path}");

            var successDialog = new ContentDialog
            {
                Title = "Import Complete",
                Content = $"Successfully imported {count} profile{(count != 1 ? "s" : "")}.",
                CloseButtonText = "OK",
                XamlRoot = XamlRoot,
            };
            await successDialog.ShowAsync();

            // Refresh main window profile list + tray menu
            if (AppServices.MainWindow is not null)
                await AppServices.MainWindow.RefreshProfileList();
            // Both the main window and the tray are refreshed only after the success dialog is
            // closed, and each only if it exists.
            if (AppServices.TrayManager is not null)
                await AppServices.TrayManager.RefreshMenuAsync();
        }
        catch (System.Text.Json.JsonException)
        {
            var errorDialog = new ContentDialog
            {
                Title = "Invalid File",
                Content = "The selected file is not a valid Fenestrae profile export.",
                CloseButtonText = "OK",
                XamlRoot = XamlRoot,
            };
            await errorDialog.ShowAsync();
        }
        catch (Exception ex)
        {
            AppServices.Log($"Import failed: {ex.Message}");
            var errorDialog = new ContentDialog
            {
                Title = "Import Failed",
                Content = $"Could not import profiles: {ex.Message}",
                CloseButtonText = "OK",
                XamlRoot = XamlRoot,
            };
            await errorDialog.ShowAsync();
        }
    }

    /// <summary>
    /// The _loading guard ignores the change OnLoaded makes when it sets the toggle from stored
    /// settings.
    /// </summary>
    private async void OnDebugLoggingToggled(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        var enabled = DebugLoggingToggle.IsOn;
        // Logging mode switches right away, before the setting is saved. Only DebugLogging is
        // changed in the settings reloaded below.
        DebugFileLogger.SetDebugMode(enabled);

        var settings = await AppServices.SettingsService.LoadAsync();
        settings.DebugLogging = enabled;
        await AppServices.SettingsService.SaveAsync(settings);

        DebugFileLogger.LogInfo("APP", $"Debug logging {(enabled ? "enabled" : "disabled")} by user");
    }

    private void OnOpenLogFolder(object sender, RoutedEventArgs e)
    {
        // GetDirectoryName returns null for a root path or a null path. In that case nothing is
        // opened.
        var dir = Path.GetDirectoryName(DebugFileLogger.FilePath);
        // ArgumentList passes the folder as a single argument, so a path containing spaces reaches
        // Explorer intact.
        if (dir is not null) Process.Start(new ProcessStartInfo("explorer.exe") { ArgumentList = { dir } });
    }
}
