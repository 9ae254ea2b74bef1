using H.NotifyIcon.Core;

using Fenestrae.Core.Services;
using Fenestrae.Platform.Windows.Interop;

namespace Fenestrae;

/// <summary>
/// The notify-area icon. Its menu lists the saved profiles (choosing one restores it while the
/// licence allows), then Show and Quit.
/// </summary>
public sealed class TrayIconManager : IDisposable
{
    private const uint IMAGE_ICON = 1;
    private const uint LR_LOADFROMFILE = 0x10;
    private const uint LR_DEFAULTSIZE = 0x40;
    private const int IDI_APPLICATION = 32512;

    private readonly ProfileService _profileService;
    private readonly Func<string, Task> _restore;
    private readonly Action _show;
    private readonly Func<Task> _quit;
    private readonly TrayIconWithContextMenu _trayIcon;
    /// <summary>Menu clicks arrive on the tray's own thread; the callbacks touch the UI, so they run here.</summary>
    private readonly SynchronizationContext? _uiContext = SynchronizationContext.Current;

    public TrayIconManager(ProfileService profileService, Func<string, Task> restore, Action show, Func<Task> quit)
    {
        _profileService = profileService;
        _restore = restore;
        _show = show;
        _quit = quit;

        var iconPath = Path.Combine(AppContext.BaseDirectory, "app-icon.ico");
        var icon = File.Exists(iconPath)
            ? User32Extra.LoadImage(0, iconPath, IMAGE_ICON, 0, 0, LR_LOADFROMFILE | LR_DEFAULTSIZE)
            : 0;
        if (icon == 0)
            icon = User32Extra.LoadIcon(0, IDI_APPLICATION);

        // The icon's GUID is made from the program's path: Windows ties a GUID to the path that first used it.
        _trayIcon = new TrayIconWithContextMenu()
        {
            Icon = icon,
            ToolTip = "Fenestrae",
        };
        _trayIcon.Create();
        _ = RefreshMenuAsync();
    }

    /// <summary>Rebuilds the menu from the saved profiles.</summary>
    public async Task RefreshMenuAsync()
    {
        var profiles = await _profileService.ListProfilesAsync();
        var menu = new PopupMenu();
        foreach (var profile in profiles.OrderBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase))
        {
            var id = profile.Id;
            menu.Items.Add(new PopupMenuItem(profile.Name, (_, _) => OnUiThread(() => RestoreIfLicensedAsync(id))));
        }
        if (profiles.Count > 0)
            menu.Items.Add(new PopupMenuSeparator());
        menu.Items.Add(new PopupMenuItem("Show", (_, _) => _show()));
        menu.Items.Add(new PopupMenuItem("Quit", (_, _) => OnUiThread(_quit)));
        _trayIcon.ContextMenu = menu;
    }

    /// <summary>The same gate as the profiles page: without an available licence nothing is restored.</summary>
    private async Task RestoreIfLicensedAsync(string profileId)
    {
        var info = await AppServices.LicenseManager.GetOrCreateLicenseInfoAsync();
        if (!Common.Core.Services.LicenseManager.IsFeatureAvailable(AppServices.LicenseManager.GetStatus(info)))
            return;
        await _restore(profileId);
    }

    private void OnUiThread(Func<Task> action)
    {
        if (_uiContext is null)
            _ = action();
        else
            _uiContext.Post(async _ => await action(), null);
    }

    public void Dispose() => _trayIcon.Dispose();
}
