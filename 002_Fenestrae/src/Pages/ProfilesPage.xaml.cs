/*
 * Shows saved window-layout profiles as cards built in code. From these cards the user can save
 * the current layout, restore, edit, delete or favourite a profile, and a short chain of first-run
 * tips is shown. RefreshProfiles is the central renderer: it checks licence status, reloads every
 * profile, filters by the debounced search text and sorts by the chosen mode. It then groups the
 * profiles into favourites, profiles matching the current monitor topology and virtual desktop,
 * and the rest. Every mutation goes through RefreshAfterMutation, so the list and tray menu are
 * rebuilt from stored data. One InfoBar is shared by the licence warning and by ShowStatus
 * messages, which close after 30 seconds unless a newer message replaces them.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;

using Fenestrae.Core.Models;
using Fenestrae.Core.Services;
using Fenestrae.Platform.Windows;

namespace Fenestrae.Pages;

public sealed partial class ProfilesPage : Page
{
    /// <summary>
    /// Set only while the tip chain started by TryShowOnboarding is running; both closed handlers
    /// test and clear it, so the completed flag is saved at most once per run.
    /// </summary>
    private bool _onboardingActive;
    /// <summary>
    /// Cancels the pending auto-close of the previous status message, so an older timer cannot
    /// close a newer message.
    /// </summary>
    private CancellationTokenSource? _statusDismissCts;
    /// <summary>
    /// Replaced on every keystroke; cancelling the previous source ends that keystroke's pending
    /// delay.
    /// </summary>
    private CancellationTokenSource? _searchDebounceCts;
    private string _searchQuery = string.Empty;
    /// <summary>
    /// Holds the Tag of the selected SortPicker item; any value other than "name_asc" or
    /// "name_desc" falls through to newest-first ordering.
    /// </summary>
    private string _sortMode = "recent";
    /// <summary>
    /// Set by RestoreProfile and offered as the default name when saving, if no saved profile
    /// matches the current virtual desktop.
    /// </summary>
    private string? _lastRestoredProfileName;

    public ProfilesPage()
    {
        InitializeComponent();
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        // The list is rendered before the onboarding check, so the tips open over a populated
        // page.
        await RefreshProfiles();
        await TryShowOnboarding();
    }

    private async void OnSearchChanged(object sender, TextChangedEventArgs e)
    {
        // Debounce: wait 150ms for the user to stop typing
        _searchDebounceCts?.Cancel();
        // Example: typing "abc" quickly cancels the waits for "a" and "ab", so only the call for
        // "c" reaches RefreshProfiles, 150ms after the last key.
        _searchDebounceCts = new CancellationTokenSource();
        var token = _searchDebounceCts.Token;
        try { await Task.Delay(150, token); }
        catch (OperationCanceledException) { return; }

        // The text is read after the delay, so it is the latest box content; trimming means a
        // whitespace-only query applies no filter.
        _searchQuery = SearchBox.Text?.Trim() ?? string.Empty;
        await RefreshProfiles();
    }

    private async void OnSortChanged(object sender, SelectionChangedEventArgs e)
    {
        var item = SortPicker.SelectedItem as ComboBoxItem;
        // A null selection or a non-string Tag falls back to "recent".
        _sortMode = item?.Tag as string ?? "recent";
        await RefreshProfiles();
    }

    private async Task TryShowOnboarding()
    {
        var settings = await AppServices.SettingsService.LoadAsync();
        // The completed flag is persisted in settings, so the tips appear only until one of the
        // closed handlers saves it.
        if (settings.OnboardingCompleted)
            return;

        _onboardingActive = true;
        SaveTip.IsOpen = true;
    }

    private void OnSaveTipNext(TeachingTip sender, object args)
    {
        // The tips run in a fixed chain: SaveTip, then RestoreTip, then ArrangeModeTip.
        SaveTip.IsOpen = false;
        RestoreTip.IsOpen = true;
    }

    private void OnRestoreTipNext(TeachingTip sender, object args)
    {
        RestoreTip.IsOpen = false;
        ArrangeModeTip.IsOpen = true;
    }

    private async void OnOnboardingSkipped(TeachingTip sender, TeachingTipClosedEventArgs args)
    {
        // Same guard as OnOnboardingCompleted; whichever closed handler fires first clears the
        // flag, and any later call returns.
        if (!_onboardingActive) return;
        _onboardingActive = false;
        await MarkOnboardingCompleted();
    }

    private async void OnOnboardingCompleted(TeachingTip sender, TeachingTipClosedEventArgs args)
    {
        if (!_onboardingActive) return;
        _onboardingActive = false;
        await MarkOnboardingCompleted();
    }

    private static async Task MarkOnboardingCompleted()
    {
        // Settings are reloaded here instead of reusing the copy read in TryShowOnboarding, so the
        // save writes the stored values with only this flag changed.
        var settings = await AppServices.SettingsService.LoadAsync();
        settings.OnboardingCompleted = true;
        await AppServices.SettingsService.SaveAsync(settings);
    }

    public async Task RefreshProfiles()
    {
        // The licence is checked on every refresh, so each rebuild of the list reflects the
        // current status.
        var licensedInfo = await AppServices.LicenseManager.GetOrCreateLicenseInfoAsync();
        var licenseStatus = AppServices.LicenseManager.GetStatus(licensedInfo);
        var licensed = Common.Core.Services.LicenseManager.IsFeatureAvailable(licenseStatus);

        if (!licensed)
        {
            // TrialExpired gets its own title; every other unavailable status shares the generic
            // inactive-licence title.
            StatusInfoBar.Title = licenseStatus == Common.Core.Models.LicenseStatus.TrialExpired ? "Your trial has expired"
                : "Your license is no longer active";
            StatusInfoBar.Message = "Purchase a license to continue saving and restoring layouts.";
            StatusInfoBar.Severity = InfoBarSeverity.Warning;
            // The licence warning cannot be dismissed. ShowStatus sets IsClosable back to true
            // and clears the title when it reuses the bar.
            StatusInfoBar.IsClosable = false;
            StatusInfoBar.IsOpen = true;
        }
        else
        {
            StatusInfoBar.IsOpen = false;
        }

        // Without a licence, Save is disabled here, and each card disables Restore, Edit and
        // Delete; the favourite toggle stays active.
        SaveButton.IsEnabled = licensed;

        try
        {
            var profiles = await AppServices.ProfileService.ListProfilesAsync();

            // Cards from the previous render are removed first; with no stored profiles, only the
            // empty state is shown and the search message below is never reached.
            ProfileList.Children.Clear();
            if (profiles.Count == 0)
            {
                ProfileList.Children.Add(CreateEmptyState());
                return;
            }

            // Detect current state for "Current Setup" section
            var currentHash = AppServices.MonitorService.GetCurrentTopology().Hash;
            // This may be null or empty; the grouping predicates treat a missing desktop name on
            // either side as a match.
            var currentVdName = VirtualDesktopHelper.GetCurrentDesktopName();

            // Filter by search query
            var filtered = string.IsNullOrEmpty(_searchQuery)
                ? profiles
                : profiles.Where(p => p.Name.Contains(_searchQuery, StringComparison.OrdinalIgnoreCase)).ToList();

            // Sort
            var sorted = SortProfiles(filtered);

            // Section grouping
            var favorites = sorted.Where(p => p.IsFavorite).ToList();
            // A non-favourite is contextual when its topology hash equals the current one and its
            // desktop name matches case-insensitively or either name is empty. Example: a profile
            // with no desktop name and the same hash is contextual on any desktop.
            var contextual = sorted.Where(p => !p.IsFavorite &&
                p.Topology.Hash == currentHash &&
                (string.IsNullOrEmpty(p.VirtualDesktopName) || string.IsNullOrEmpty(currentVdName) ||
                 string.Equals(p.VirtualDesktopName, currentVdName, StringComparison.OrdinalIgnoreCase))).ToList();
            // This is the exact complement of the contextual test among non-favourites, so each
            // filtered profile lands in exactly one of the three groups.
            var other = sorted.Where(p => !p.IsFavorite && !(p.Topology.Hash == currentHash &&
                (string.IsNullOrEmpty(p.VirtualDesktopName) || string.IsNullOrEmpty(currentVdName) ||
                 string.Equals(p.VirtualDesktopName, currentVdName, StringComparison.OrdinalIgnoreCase)))).ToList();

            // Headers appear only when at least two groups are non-empty. Example: if only
            // favourites exist, the cards are listed with no header at all.
            bool showSections = (favorites.Count > 0 ? 1 : 0) + (contextual.Count > 0 ? 1 : 0) + (other.Count > 0 ? 1 : 0) > 1;

            // Render Favorites
            if (favorites.Count > 0)
            {
                if (showSections) ProfileList.Children.Add(CreateSectionHeader("★ Favorites"));
                foreach (var profile in favorites)
                    ProfileList.Children.Add(CreateProfileCard(profile, licensed));
            }

            // Render Current Setup
            if (contextual.Count > 0)
            {
                if (showSections) ProfileList.Children.Add(CreateSectionHeader("Current Setup"));
                foreach (var profile in contextual)
                    ProfileList.Children.Add(CreateProfileCard(profile, licensed, isContextual: true));
            }

            // Render All Profiles
            if (other.Count > 0)
            {
                // The "All Profiles" header is shown only when it follows one of the earlier
                // sections.
                if (showSections && (favorites.Count > 0 || contextual.Count > 0))
                    ProfileList.Children.Add(CreateSectionHeader("All Profiles"));
                foreach (var profile in other)
                    ProfileList.Children.Add(CreateProfileCard(profile, licensed));
            }

            // When the query excludes every profile, all three groups are empty, so this message
            // is the only child of the list.
            if (filtered.Count == 0 && !string.IsNullOrEmpty(_searchQuery))
            {
                ProfileList.Children.Add(new TextBlock
                {
                    Text = $"No profiles match \"{_searchQuery}\"",
                    Style = (Style)Application.Current.Resources["CaptionTextBlockStyle"],
                    Opacity = 0.5,
                    Margin = new Thickness(0, 24, 0, 0),
                    HorizontalAlignment = HorizontalAlignment.Center,
                });
            }
        }
        catch (Exception ex)
        {
            // Failures in listing, topology lookup or desktop lookup land here; the list may
            // already have been cleared.
            AppServices.Log($"Failed to load profiles: {ex.Message}");
            ShowStatus("Failed to load profiles", InfoBarSeverity.Error);
        }
    }

    /// <summary>
    /// OrderBy is stable, so profiles with equal names or timestamps keep the order returned by
    /// ListProfilesAsync.
    /// </summary>
    private IEnumerable<Profile> SortProfiles(IEnumerable<Profile> list) => _sortMode switch
    {
        "name_asc"  => list.OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase),
        "name_desc" => list.OrderByDescending(p => p.Name, StringComparer.OrdinalIgnoreCase),
        _           => list.OrderByDescending(p => p.UpdatedAt) // "recent" default
    };

    private async void OnSaveCurrentLayout(object sender, RoutedEventArgs e)
    {
        // Suggest the name of a saved profile for the current virtual desktop, else the last restored one
        var savedProfiles = await AppServices.ProfileService.ListProfilesAsync();
        var currentVdName = VirtualDesktopHelper.GetCurrentDesktopName();

        // With no current desktop name, no name is suggested from saved profiles; otherwise the
        // first case-insensitive match in list order wins.
        var matchingProfile = currentVdName is not null
            ? savedProfiles.FirstOrDefault(p =>
                string.Equals(p.VirtualDesktopName, currentVdName, StringComparison.OrdinalIgnoreCase))
            : null;

        // Suggested name, in order: the matching desktop profile, then the last restored profile,
        // then empty.
        var defaultName = matchingProfile?.Name
            ?? _lastRestoredProfileName
            ?? string.Empty;

        var nameBox = new TextBox
        {
            PlaceholderText = "Profile name",
            Text = defaultName,
            Margin = new Thickness(0, 8, 0, 0),
        };
        // Selecting the suggested text lets the user replace it by typing.
        nameBox.SelectAll();

        var dialog = new ContentDialog
        {
            Title = "Save Current Layout",
            Content = nameBox,
            PrimaryButtonText = "Save",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = this.XamlRoot
        };

        var result = await dialog.ShowAsync();
        // Cancel and dismissal return here without saving.
        if (result != ContentDialogResult.Primary) return;

        var name = nameBox.Text?.Trim();
        // A name that is empty after trimming aborts silently.
        if (string.IsNullOrEmpty(name)) return;

        try
        {
            ShowStatus("Saving layout...", InfoBarSeverity.Informational);

            var windows = AppServices.WindowService.GetAllWindows();
            // This app's own main window is left out of the captured layout.
            var filteredWindows = windows
                .Where(w => w.NativeHandle != AppServices.MainWindowHandle)
                .ToList();

            var topology = AppServices.MonitorService.GetCurrentTopology();
            // The desktop name is read again after the dialog closes, so it can differ from the
            // one used to suggest a name.
            var vdName = VirtualDesktopHelper.GetCurrentDesktopName();
            var profile = await AppServices.ProfileService.SaveProfileAsync(
                name, filteredWindows, topology, vdName);

            // Save and a successful restore both set BaselineProfile to the profile involved.
            AppServices.BaselineProfile = profile;
            AppServices.Log($"Profile saved: \"{profile.Name}\" ({profile.Windows.Count} windows)");
            ShowStatus($"Saved \"{profile.Name}\" with {profile.Windows.Count} windows", InfoBarSeverity.Success);
            await RefreshAfterMutation();
        }
        catch (Exception ex)
        {
            AppServices.Log($"Save failed: {ex.Message}");
            ShowStatus($"Save failed: {ex.Message}", InfoBarSeverity.Error);
        }
    }

    /// <summary>
    /// Shown only when the store holds no profiles at all, not when a search filters everything
    /// out.
    /// </summary>
    private UIElement CreateEmptyState()
    {
        var panel = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 12,
            Margin = new Thickness(0, 48, 0, 0),
        };

        panel.Children.Add(new FontIcon
        {
            Glyph = "\uE8A7",
            FontSize = 48,
            Opacity = 0.3,
        });

        panel.Children.Add(new TextBlock
        {
            Text = "No saved profiles",
            Style = (Style)Application.Current.Resources["SubtitleTextBlockStyle"],
            HorizontalAlignment = HorizontalAlignment.Center,
            Opacity = 0.6,
        });

        panel.Children.Add(new TextBlock
        {
            Text = "Click \"Save Current Layout\" to capture your window arrangement",
            Style = (Style)Application.Current.Resources["CaptionTextBlockStyle"],
            HorizontalAlignment = HorizontalAlignment.Center,
            Opacity = 0.4,
        });

        return panel;
    }

    private static UIElement CreateSectionHeader(string title)
    {
        return new TextBlock
        {
            Text = title,
            Style = (Style)Application.Current.Resources["CaptionTextBlockStyle"],
            Opacity = 0.6,
            Margin = new Thickness(0, 12, 0, 0),
        };
    }

    /// <summary>
    /// Contextual cards get an accent border of 1.5 instead of the default 1. The licensed flag
    /// disables Restore, Edit and Delete, but never the favourite toggle.
    /// </summary>
    private UIElement CreateProfileCard(Profile profile, bool licensed = true, bool isContextual = false)
    {
        var card = new Border
        {
            Background = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["CardBackgroundFillColorDefaultBrush"],
            BorderBrush = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["CardStrokeColorDefaultBrush"],
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(16),
        };

        if (isContextual)
        {
            card.BorderBrush = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["AccentFillColorDefaultBrush"];
            card.BorderThickness = new Thickness(1.5);
        }

        var grid = new Grid { ColumnSpacing = 12 };
        // The info column takes the remaining width, and the actions column sizes to its buttons.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // Info panel
        var infoPanel = new StackPanel { Spacing = 4, VerticalAlignment = VerticalAlignment.Center };

        infoPanel.Children.Add(new TextBlock
        {
            Text = profile.Name,
            Style = (Style)Application.Current.Resources["BodyStrongTextBlockStyle"],
        });

        var detailPanel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
        detailPanel.Children.Add(new TextBlock { Text = $"{profile.Windows.Count} windows", Style = (Style)Application.Current.Resources["CaptionTextBlockStyle"], Opacity = 0.6 });
        if (!string.IsNullOrEmpty(profile.VirtualDesktopName))
            detailPanel.Children.Add(new TextBlock { Text = profile.VirtualDesktopName, Style = (Style)Application.Current.Resources["CaptionTextBlockStyle"], Opacity = 0.5 });
        // UpdatedAt is treated as UTC by FormatRelativeTime.
        detailPanel.Children.Add(new TextBlock { Text = FormatRelativeTime(profile.UpdatedAt), Style = (Style)Application.Current.Resources["CaptionTextBlockStyle"], Opacity = 0.4 });

        infoPanel.Children.Add(detailPanel);

        Grid.SetColumn(infoPanel, 0);
        grid.Children.Add(infoPanel);

        // Actions panel
        var actionsPanel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, VerticalAlignment = VerticalAlignment.Center };

        var favButton = new ToggleButton
        {
            IsChecked = profile.IsFavorite,
            Padding = new Thickness(8, 6, 8, 6),
            Content = new FontIcon
            {
                Glyph = profile.IsFavorite ? "\uE735" : "\uE734",
                FontSize = 14,
            },
        };
        ToolTipService.SetToolTip(favButton, profile.IsFavorite ? "Remove from Favorites" : "Add to Favorites");
        // IsChecked is set in the initializer before these handlers are attached, so building the
        // card does not fire them. Each handler captures this render's profile object.
        favButton.Checked += async (_, _) => await ToggleFavorite(profile, true);
        favButton.Unchecked += async (_, _) => await ToggleFavorite(profile, false);
        actionsPanel.Children.Add(favButton);

        var restoreButton = new Button
        {
            Content = "Restore",
            Style = (Style)Application.Current.Resources["AccentButtonStyle"],
            Padding = new Thickness(12, 6, 12, 6),
            IsEnabled = licensed,
        };
        restoreButton.Click += async (_, _) => await RestoreProfile(profile);
        actionsPanel.Children.Add(restoreButton);

        var editButton = new Button
        {
            Content = "Edit",
            Padding = new Thickness(12, 6, 12, 6),
            IsEnabled = licensed,
        };
        // Only the Id is passed, and EditProfile reloads the profile from the store instead of
        // using the captured object.
        editButton.Click += async (_, _) => await EditProfile(profile.Id);
        actionsPanel.Children.Add(editButton);

        var deleteButton = new Button
        {
            Content = new FontIcon { Glyph = "\uE74D", FontSize = 14 },
            Padding = new Thickness(8, 6, 8, 6),
            IsEnabled = licensed,
        };
        AutomationProperties.SetName(deleteButton, "Delete");
        deleteButton.Click += async (_, _) => await DeleteProfile(profile);
        actionsPanel.Children.Add(deleteButton);

        Grid.SetColumn(actionsPanel, 1);
        grid.Children.Add(actionsPanel);

        card.Child = grid;
        return card;
    }

    private async Task RestoreProfile(Profile profile)
    {
        // The name is recorded before the attempt, so it becomes the default save name even if the
        // restore fails.
        _lastRestoredProfileName = profile.Name;
        try
        {
            ShowStatus($"Restoring \"{profile.Name}\"...", InfoBarSeverity.Informational);
            AppServices.Log($"Restoring profile \"{profile.Name}\"");

            await AppServices.RestoreService.RestoreAsync(profile.Id);
            // BaselineProfile changes only after RestoreAsync returns without throwing.
            AppServices.BaselineProfile = profile;

            ShowStatus($"Restored \"{profile.Name}\"", InfoBarSeverity.Success);
            AppServices.Log($"Restore complete: \"{profile.Name}\"");
        }
        catch (Exception ex)
        {
            AppServices.Log($"Restore failed: {ex.Message}");
            ShowStatus($"Restore failed: {ex.Message}", InfoBarSeverity.Error);
        }
    }

    private async Task EditProfile(string profileId)
    {
        try
        {
            var profile = await AppServices.ProfileService.LoadProfileAsync(profileId);
            // A missing profile is only logged; the user sees no status message.
            if (profile is null)
            {
                AppServices.Log($"Profile not found: {profileId}");
                return;
            }

            var edited = await ProfileEditorDialog.ShowAsync(profile, this.XamlRoot);
            // A null result means the editor was cancelled, and nothing is written.
            if (edited is not null)
            {
                await AppServices.ProfileService.UpdateProfileAsync(edited);
                AppServices.Log($"Updated profile \"{edited.Name}\"");
                ShowStatus($"Updated \"{edited.Name}\"", InfoBarSeverity.Success);
                await RefreshAfterMutation();
            }
        }
        catch (Exception ex)
        {
            AppServices.Log($"Edit failed: {ex.Message}");
            ShowStatus($"Edit failed: {ex.Message}", InfoBarSeverity.Error);
        }
    }

    private async Task DeleteProfile(Profile profile)
    {
        try
        {
            var dialog = new ContentDialog
            {
                Title = "Delete Profile",
                Content = $"Delete \"{profile.Name}\"? This cannot be undone.",
                PrimaryButtonText = "Delete",
                CloseButtonText = "Cancel",
                DefaultButton = ContentDialogButton.Close,
                XamlRoot = this.XamlRoot,
            };

            var result = await dialog.ShowAsync();
            if (result != ContentDialogResult.Primary)
                return;

            await AppServices.ProfileService.DeleteProfileAsync(profile.Id);
            AppServices.Log($"Deleted profile \"{profile.Name}\"");
            ShowStatus($"Deleted \"{profile.Name}\"", InfoBarSeverity.Success);
            await RefreshAfterMutation();
        }
        catch (Exception ex)
        {
            AppServices.Log($"Delete failed: {ex.Message}");
            ShowStatus($"Delete failed: {ex.Message}", InfoBarSeverity.Error);
        }
    }

    private async Task ToggleFavorite(Profile profile, bool isFavorite)
    {
        try
        {
            // The captured object is changed in place before saving; the refresh that follows
            // rebuilds all cards from the store.
            profile.IsFavorite = isFavorite;
            await AppServices.ProfileService.UpdateProfileAsync(profile);
            await RefreshAfterMutation();
        }
        catch (Exception ex)
        {
            AppServices.Log($"Favorite update failed: {ex.Message}");
            ShowStatus($"Favorite update failed: {ex.Message}", InfoBarSeverity.Error);
        }
    }

    private async Task RefreshAfterMutation()
    {
        await RefreshProfiles();
        // When TrayManager is null, only the page list is rebuilt.
        if (AppServices.TrayManager is not null)
            await AppServices.TrayManager.RefreshMenuAsync();
    }

    private void ShowStatus(string message, InfoBarSeverity severity)
    {
        // A timer from an earlier message is cancelled, so it cannot close this message early.
        _statusDismissCts?.Cancel();
        _statusDismissCts = new CancellationTokenSource();

        // Clears a title left by the licence warning.
        StatusInfoBar.Title = "";
        StatusInfoBar.Message = message;
        StatusInfoBar.Severity = severity;
        StatusInfoBar.IsClosable = true;
        // Every status message can be closed by the user, unlike the licence warning.
        StatusInfoBar.IsOpen = true;

        var token = _statusDismissCts.Token;
        // OnlyOnRanToCompletion skips the continuation when the delay is cancelled. The
        // continuation runs off the UI thread, so closing the bar is queued through
        // DispatcherQueue.
        Task.Delay(TimeSpan.FromSeconds(30), token).ContinueWith(_ =>
        {
            DispatcherQueue.TryEnqueue(() => StatusInfoBar.IsOpen = false);
        }, TaskContinuationOptions.OnlyOnRanToCompletion);
    }

    /// <summary>
    /// Units are truncated, not rounded. Example: 90 minutes gives TotalMinutes 90, which is not
    /// under 60, and TotalHours 1.5, which gives "1h ago". Seven days or more shows the local date,
    /// and a future time shows "just now".
    /// </summary>
    private static string FormatRelativeTime(DateTime utcTime)
    {
        var elapsed = DateTime.UtcNow - utcTime;
        if (elapsed.TotalMinutes < 1) return "just now";
        if (elapsed.TotalMinutes < 60) return $"{(int)elapsed.TotalMinutes}m ago";
        if (elapsed.TotalHours < 24) return $"{(int)elapsed.TotalHours}h ago";
        if (elapsed.TotalDays < 7) return $"{(int)elapsed.TotalDays}d ago";
        return utcTime.ToLocalTime().ToString("MMM d, yyyy");
    }
}
