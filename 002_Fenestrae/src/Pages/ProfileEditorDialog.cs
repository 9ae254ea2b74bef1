using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

using Fenestrae.Core.Models;

namespace Fenestrae.Pages;

/// <summary>Renames a profile in a dialog, made like the page's other dialogs.</summary>
internal static class ProfileEditorDialog
{
    /// <summary>
    /// Returns the profile with its new name, or null when cancelled or when the name is blank,
    /// so a blank name changes nothing.
    /// </summary>
    public static async Task<Profile?> ShowAsync(Profile profile, XamlRoot xamlRoot)
    {
        var nameBox = new TextBox
        {
            Header = "Name",
            Text = profile.Name,
            Margin = new Thickness(0, 8, 0, 0)
        };
        nameBox.SelectAll();

        var dialog = new ContentDialog
        {
            Title = "Edit Profile",
            Content = nameBox,
            PrimaryButtonText = "Save",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = xamlRoot
        };

        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
            return null;

        var name = nameBox.Text?.Trim();
        if (string.IsNullOrEmpty(name))
            return null;

        profile.Name = name;
        return profile;
    }
}
