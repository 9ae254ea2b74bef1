/*
 * Checks whether the open windows have drifted from the baseline profile loaded for this session.
 * If they have, it asks the user whether to update that profile, save the current layout as a new
 * profile, or do nothing. The app's own main window is left out of the comparison and of anything
 * saved. The baseline is cleared after the first prompt, so the question is asked at most once per
 * session.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Fenestrae.Core.Models;
using Fenestrae.Core.Services;
using Fenestrae.Platform.Windows;

namespace Fenestrae;

internal static class LayoutDriftChecker
{
    /// <summary>
    /// Returns true on every path that completes. With no baseline there is nothing to compare, so
    /// it returns at once without a dialog.
    /// </summary>
    public static async Task<bool> CheckAndPromptAsync(XamlRoot xamlRoot)
    {
        Profile? baseline = AppServices.BaselineProfile;
        if (baseline == null)
            return true;

        // Both the drift comparison and either save reuse this one snapshot, so what gets saved
        // matches what was compared.
        var filteredWindows = AppServices.WindowService.GetAllWindows()
            .Where(w => w.NativeHandle != AppServices.MainWindowHandle)
            .ToList();

        DriftResult drift = LayoutDriftDetector.Compare(
            baseline.Windows, filteredWindows, 40);

        if (!drift.HasSignificantDrift)
            return true;

        // Builds the summary in parentheses; for example, MovedCount 1 and MissingCount 2 give "1
        // window moved, 2 windows closed".
        var changes = new List<string>();
        if (drift.MovedCount > 0)
            changes.Add($"{drift.MovedCount} window{(drift.MovedCount == 1 ? "" : "s")} moved");
        if (drift.MissingCount > 0)
            changes.Add($"{drift.MissingCount} window{(drift.MissingCount == 1 ? "" : "s")} closed");

        var dialog = new ContentDialog
        {
            Title = "Layout has changed",
            Content = $"Your layout has changed since \"{baseline.Name}\" was last saved " +
                      $"({string.Join(", ", changes)}).\n\nWould you like to save your current layout?",
            PrimaryButtonText = $"Update \"{baseline.Name}\"",
            SecondaryButtonText = "Save as New…",
            CloseButtonText = "Don’t Save",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = xamlRoot
        };

        ContentDialogResult result = await dialog.ShowAsync();

        // Clear baseline so the dialog doesn't appear again this session,
        // regardless of which choice the user makes.
        AppServices.BaselineProfile = null;

        // Overwrites the baseline profile under its existing name with the snapshot, the current
        // monitor topology and the desktop name.
        if (result == ContentDialogResult.Primary)
        {
            // Update existing profile using the already-filtered snapshot list
            MonitorTopology topology = AppServices.MonitorService.GetCurrentTopology();
            string desktopName = VirtualDesktopHelper.GetCurrentDesktopName();
            await AppServices.ProfileService.SaveProfileAsync(
                baseline.Name, filteredWindows, topology, desktopName);
        }
        else if (result == ContentDialogResult.Secondary)
        {
            // Save as a new profile — prompt for name
            var nameBox = new TextBox
            {
                PlaceholderText = "Profile name",
                Text = baseline.Name,
                Margin = new Thickness(0, 8, 0, 0)
            };
            // Selecting the prefilled baseline name lets typing replace it outright.
            nameBox.SelectAll();

            var nameDialog = new ContentDialog
            {
                Title = "Save as New Profile",
                Content = nameBox,
                PrimaryButtonText = "Save",
                CloseButtonText = "Cancel",
                DefaultButton = ContentDialogButton.Primary,
                XamlRoot = xamlRoot
            };

            if (await nameDialog.ShowAsync() == ContentDialogResult.Primary)
            {
                // A name that is empty or only whitespace after trimming skips the save without
                // any message.
                string? name = nameBox.Text?.Trim();
                if (!string.IsNullOrEmpty(name))
                {
                    MonitorTopology topology = AppServices.MonitorService.GetCurrentTopology();
                    string desktopName = VirtualDesktopHelper.GetCurrentDesktopName();
                    await AppServices.ProfileService.SaveProfileAsync(
                        name, filteredWindows, topology, desktopName);
                    // The tray menu is refreshed only on this path, where a new profile name has
                    // been added.
                    if (AppServices.TrayManager is not null)
                        await AppServices.TrayManager.RefreshMenuAsync();
                }
            }
        }
        // If dismissed via "Don't Save" or Escape, do nothing

        return true;
    }
}
