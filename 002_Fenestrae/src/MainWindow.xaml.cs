/*
 * Hosts the main window and wires the rest of the app to it. The constructor builds the window,
 * input hook, storage, license, restore and arrange-mode services, publishes them through the
 * static AppServices holder, and starts three background tasks without awaiting them: settings
 * load, update check and license revalidation. Global hotkeys are registered against this window's
 * handle, and their WM_HOTKEY messages arrive through a window subclass and are routed by
 * OnHotkey. Closing hides the window to the tray whenever a tray manager exists and SetQuitting
 * has not been called; otherwise it tears everything down and exits the process.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Windows.Foundation;
using Fenestrae.Core.Interfaces;
using Fenestrae.Core.Models;
using Fenestrae.Pages;
using Fenestrae.Platform.Windows;
using Fenestrae.Platform.Windows.Interop;
using Fenestrae.Platform.Windows.Overlay;
using Common.Core.Models;
using Common.Platform.Windows.Interop;

namespace Fenestrae;

public sealed partial class MainWindow : Microsoft.UI.Xaml.Window
{
    /// <summary>
    /// Both ids are registered against _hwnd, and WM_HOTKEY carries the id in wParam, which
    /// OnHotkey compares against these two values.
    /// </summary>
    private const int HOTKEY_ID_ARRANGE = 1;
    private const int HOTKEY_ID_SHOW = 2;
    private const uint WM_HOTKEY = 0x0312;
    private const int LicenseStoreId = 0;
    private const int LicenseProductId = 0;

    private ArrangeModeController? _arrangeController;
    private nint _hwnd;
    /// <summary>
    /// Held in a field so the delegate stays reachable while native code holds its pointer; the
    /// same instance is also what RemoveWindowSubclass is given in OnClosed.
    /// </summary>
    private readonly User32.SUBCLASSPROC _subclassProc;
    private readonly DispatcherQueue _dispatcherQueue;
    private TrayIconManager? _trayManager;
    /// <summary>
    /// Set only by SetQuitting; while false and a tray manager exists, OnClosed hides to the tray
    /// instead of exiting.
    /// </summary>
    private bool _isQuitting;
    /// <summary>
    /// True while OnClosed awaits the layout drift prompt, so a second close request during that
    /// await is swallowed rather than starting another prompt.
    /// </summary>
    private bool _isHandlingClose;
    private readonly CancellationTokenSource _licenseValidationCts = new();
    /// <summary>
    /// Created lazily by EnsureArrangeWindow, which every user of this field calls first.
    /// </summary>
    private ArrangeHotkeyWindow? _arrangeWindow;
    private MouseHook? _mouseInput;

    internal Core.Services.ProfileService ProfileService { get; }
    internal Core.Services.RestoreService RestoreService { get; }
    internal ArrangeModeController? ArrangeController => _arrangeController;

    public MainWindow()
    {
        InitializeComponent();
        // Captured on the constructing thread; dispatchToUi, the update banner and the feedback
        // navigation fix-up all post back through this queue.
        _dispatcherQueue = DispatcherQueue.GetForCurrentThread();
        _hwnd = WinRT.Interop.WindowNative.GetWindowHandle(this);

        AppWindow.Resize(new Windows.Graphics.SizeInt32(900, 800));

        if (AppWindow.Presenter is OverlappedPresenter presenter)
        {
            presenter.IsResizable = true;
        }

        SystemBackdrop = new Microsoft.UI.Xaml.Media.MicaBackdrop();
        AppWindow.TitleBar.ExtendsContentIntoTitleBar = true;
        AppWindow.TitleBar.ButtonBackgroundColor = Microsoft.UI.Colors.Transparent;
        AppWindow.TitleBar.ButtonInactiveBackgroundColor = Microsoft.UI.Colors.Transparent;
        // Runs on every activation, not just the first.
        Activated += (s, e) => ApplyTitleBarInsets();

        var iconPath = Path.Combine(AppContext.BaseDirectory, "app-icon.ico");
        if (File.Exists(iconPath))
        {
            AppWindow.SetIcon(iconPath);
        }

        // Assigned before SetWindowSubclass so the native side receives the field's delegate
        // rather than a temporary one.
        _subclassProc = SubclassCallback;
        User32.SetWindowSubclass(_hwnd, _subclassProc, IntPtr.Zero, IntPtr.Zero);

        // Routes the static log output of these services into this window's AppendLog, which
        // writes to DebugFileLogger.
        ArrangeModeController.SetLogSink(s => AppendLog(s));
        WindowsWindowService.SetLogSink(s => AppendLog(s));
        WindowsProcessLauncher.SetLogSink(s => AppendLog(s));
        Core.Services.RestoreService.SetLogSink(s => AppendLog(s));
        DebugFileLogger.LogInfo("APP", $"Fenestrae started, HWND=0x{_hwnd:X}");

        var windowService = new WindowsWindowService();
        var monitorService = new WindowsMonitorService();
        // Wraps TryEnqueue so the hooks and the arrange controller can hand work back to this
        // window's UI thread; the enqueue result is not checked.
        Action<Action> dispatchToUi = action =>
        {
            _dispatcherQueue.TryEnqueue(() => action());
        };
        _mouseInput = new MouseHook(dispatchToUi);
        // The main window's own handle is excluded so its own clicks are not treated as target
        // windows by the hook.
        _mouseInput.ExcludeHandles.Add(_hwnd);
        var keyboardInput = new KeyboardHook(dispatchToUi);

        var storageProvider = new Common.Platform.Windows.WindowsStorageProvider("Fenestrae");
        ProfileService = new Core.Services.ProfileService(storageProvider);
        var settingsService = new Common.Core.Services.SettingsService<AppSettings>(storageProvider);

        var timeProvider = new Fenestrae.Platform.Windows.SystemTimeProvider();
        var dataProtector = new Common.Platform.Windows.DpapiDataProtector("Fenestrae.License.v1");
        var apiClient = new Common.Platform.Windows.LemonSqueezyLicenseClient(null);
        Common.Core.Services.LicenseManager licenseManager = new Common.Core.Services.LicenseManager(
            storageProvider, timeProvider,
            "Fenestrae",
            dataProtector, apiClient,
            LicenseStoreId,
            LicenseProductId);

        var processLauncher = new WindowsProcessLauncher();
        RestoreService = new Core.Services.RestoreService(windowService, ProfileService, processLauncher)
        {
            ExcludeHandle = _hwnd,
        };

        // The key probe tests the high bit of GetAsyncKeyState, so a key counts as pressed only
        // while it is currently held; the cursor probe returns screen coordinates as an (X, Y)
        // tuple.
        _arrangeController = new ArrangeModeController(
            windowService,
            monitorService,
            bounds => new OverlayWindow(bounds),
            _mouseInput,
            keyboardInput,
            ProfileService,
            vk => (User32.GetAsyncKeyState(vk) & 0x8000) != 0,
            (x, y) => User32.WindowFromPoint(new POINT { X = x, Y = y }),
            () => { User32.GetCursorPos(out var pt); return (pt.X, pt.Y); },
            dispatchToUi);
        _arrangeController.ExcludeHandles.Add(_hwnd);
        // After arrange mode saves a profile, it becomes the baseline and the tray menu is
        // rebuilt; the null-conditional covers the period before InitializeTray has supplied a
        // tray manager.
        _arrangeController.ProfileSaved = profile =>
        {
            AppServices.BaselineProfile = profile;
            _ = _trayManager?.RefreshMenuAsync();
        };

        // The methods in this class read SettingsService, LicenseManager, UpdateService and
        // MonitorService back from AppServices, so these assignments must precede the tasks
        // started below.
        AppServices.ProfileService = ProfileService;
        AppServices.RestoreService = RestoreService;
        AppServices.WindowService = windowService;
        AppServices.MonitorService = monitorService;
        AppServices.SettingsService = settingsService;
        AppServices.LicenseManager = licenseManager;
        AppServices.UpdateService = new WindowsUpdateService();
        AppServices.MainWindow = this;
        AppServices.MainWindowHandle = _hwnd;
        AppServices.Log = msg => AppendLog(msg);

        // Started without await: construction continues and navigates while these run, and each
        // one is resumed later on its own.
        InitializeFromSettingsAsync();
        CheckForUpdatesAsync();
        LicenseValidationLoopAsync(_licenseValidationCts.Token);

        Closed += OnClosed;
        // Profiles is the start page; NavView_SelectionChanged handles later page switches.
        ContentFrame.Navigate(typeof(ProfilesPage));
    }

    /// <summary>
    /// Applies persisted settings once at startup. EnsureArrangeWindow runs before
    /// BuildHotkeyReference so the null-forgiving access below always finds a window.
    /// </summary>
    private async System.Threading.Tasks.Task InitializeFromSettingsAsync()
    {
        var settings = await AppServices.SettingsService!.LoadAsync();
        DebugFileLogger.SetDebugMode(settings.DebugLogging);
        StartupRegistration.Apply(settings.RunAtStartup);
        _arrangeController?.SetKeyBindings(settings.KeyBindings);
        _arrangeController?.SetSnapSettings(settings.SnapThreshold, settings.ArrangeModePadding);
        RegisterHotkeysFromSettings(settings.KeyBindings);
        EnsureArrangeWindow();
        _arrangeWindow!.BuildHotkeyReference(settings.KeyBindings);
    }

    private async System.Threading.Tasks.Task CheckForUpdatesAsync()
    {
        try
        {
            // Waits five seconds before querying, so the check runs after startup has settled.
            await System.Threading.Tasks.Task.Delay(5000);
            var version = typeof(App).Assembly.GetName().Version;
            if (version == null) return;
            var current = $"{version.Major}.{version.Minor}.{version.Build}";
            var update = await AppServices.UpdateService!.CheckForUpdateAsync(current);
            if (update == null) return;
            // Parsed here, inside the try, so a bad URL is swallowed instead of being thrown on
            // the UI thread.
            var url = new Uri(update.Url);

            // The InfoBar is a UI element, so its title, message and Download button are set
            // through the UI queue.
            _dispatcherQueue.TryEnqueue(() =>
            {
                UpdateInfoBar!.Title = $"Fenestrae v{update.Version} is available";
                UpdateInfoBar.Message = update.Notes ?? "A new version is available.";
                var link = new Microsoft.UI.Xaml.Controls.HyperlinkButton
                {
                    Content = "Download",
                    NavigateUri = url,
                };
                UpdateInfoBar.ActionButton = link;
                UpdateInfoBar.IsOpen = true;
                AppendLog($"Update available: v{update.Version}");
            });
        }
        catch
        {
        }
    }

    /// <summary>
    /// After an initial three-second wait, checks the stored license every hour and revalidates
    /// only when a key exists and it was never validated or was validated at least 24 hours ago.
    /// Last validated 25 hours ago: validate now; 23 hours ago: skip, and the next pass an hour
    /// later validates.
    /// </summary>
    private async System.Threading.Tasks.Task LicenseValidationLoopAsync(CancellationToken ct)
    {
        // Cancellation during the initial wait ends the loop before any license access.
        try { await System.Threading.Tasks.Task.Delay(3000, ct); } catch (OperationCanceledException) { return; }

        while (!ct.IsCancellationRequested)
        {
            try
            {
                var info = await AppServices.LicenseManager!.GetOrCreateLicenseInfoAsync();
                if (info.LicenseKey != null && (!info.LastValidated.HasValue ||
                    (DateTime.UtcNow - info.LastValidated.Value).TotalHours >= 24))
                {
                    await AppServices.LicenseManager.ValidateLicenseAsync();
                }
            }
            catch
            {
            }

            // OnClosed cancels the token, which breaks out here during the hourly wait.
            try { await System.Threading.Tasks.Task.Delay(TimeSpan.FromHours(1), ct); } catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>
    /// Frees both key combinations so a binding recorder can capture them; ResumeGlobalHotkeys
    /// re-registers from saved settings, not from anything kept here.
    /// </summary>
    public void SuspendGlobalHotkeys()
    {
        User32.UnregisterHotKey(_hwnd, HOTKEY_ID_ARRANGE);
        User32.UnregisterHotKey(_hwnd, HOTKEY_ID_SHOW);
        AppendLog("Global hotkeys suspended for key binding recording");
    }

    public async System.Threading.Tasks.Task ResumeGlobalHotkeys()
    {
        var settings = await AppServices.SettingsService!.LoadAsync();
        RegisterHotkeysFromSettings(settings.KeyBindings);
        AppendLog("Global hotkeys resumed");
    }

    /// <summary>
    /// Unregisters both ids first so re-registration with a changed combo replaces the old one; a
    /// binding absent from the dictionary leaves its hotkey unregistered.
    /// </summary>
    private void RegisterHotkeysFromSettings(Dictionary<string, KeyCombo> bindings)
    {
        User32.UnregisterHotKey(_hwnd, HOTKEY_ID_ARRANGE);
        User32.UnregisterHotKey(_hwnd, HOTKEY_ID_SHOW);

        if (bindings.TryGetValue("global.arrange_mode", out var arrangeCombo))
        {
            var ok = User32.RegisterHotKey(_hwnd, HOTKEY_ID_ARRANGE, (uint)arrangeCombo.ToModifierFlags(), (uint)arrangeCombo.Key);
            // Must be read right after RegisterHotKey, before any other call (the log's file
            // I/O included) can overwrite the thread's last error.
            var err = ok ? 0 : Marshal.GetLastWin32Error();
            AppendLog($"RegisterHotKey {arrangeCombo.ToDisplayString()}: {ok}");
            if (!ok)
            {
                AppendLog($"Win32 error: {err}");
            }
        }

        // The show-window result goes only to DebugFileLogger under the HOTKEY tag, and its error
        // code is read immediately after the call for the same reason as above.
        if (bindings.TryGetValue("global.show_window", out var showCombo))
        {
            var showOk = User32.RegisterHotKey(_hwnd, HOTKEY_ID_SHOW, (uint)showCombo.ToModifierFlags(), (uint)showCombo.Key);
            var showErr = showOk ? 0 : Marshal.GetLastWin32Error();
            DebugFileLogger.LogInfo("HOTKEY", $"RegisterHotKey {showCombo.ToDisplayString()}: {showOk}" + (showOk ? "" : $" (err={showErr}"));
        }
    }

    /// <summary>
    /// Re-reads settings and reapplies key bindings, snap settings, global hotkeys and the hotkey
    /// reference; unlike startup it does not touch debug logging or startup registration.
    /// </summary>
    public async System.Threading.Tasks.Task ReloadKeyBindingsAsync()
    {
        var settings = await AppServices.SettingsService!.LoadAsync();
        _arrangeController?.SetKeyBindings(settings.KeyBindings);
        _arrangeController?.SetSnapSettings(settings.SnapThreshold, settings.ArrangeModePadding);
        RegisterHotkeysFromSettings(settings.KeyBindings);
        EnsureArrangeWindow();
        _arrangeWindow!.BuildHotkeyReference(settings.KeyBindings);
    }

    /// <summary>
    /// async void: the tray manager is stored synchronously, and the StartMinimized check completes
    /// after the caller has already returned.
    /// </summary>
    public async void InitializeTray(TrayIconManager trayManager)
    {
        _trayManager = trayManager;
        AppServices.TrayManager = trayManager;
        // With a tray to come back from, the window can start hidden there.
        if ((await AppServices.SettingsService.LoadAsync()).StartMinimized)
            HideToTray();
    }

    /// <summary>
    /// Switches pages by the selected item's Tag; tags other than these three do nothing.
    /// </summary>
    private void NavView_SelectionChanged(Microsoft.UI.Xaml.Controls.NavigationView sender, Microsoft.UI.Xaml.Controls.NavigationViewSelectionChangedEventArgs args)
    {
        if (args.SelectedItem is Microsoft.UI.Xaml.Controls.NavigationViewItem item)
        {
            var tag = item.Tag?.ToString();
            switch (tag)
            {
                case "profiles":
                    ContentFrame.Navigate(typeof(ProfilesPage));
                    break;
                case "settings":
                    ContentFrame.Navigate(typeof(SettingsPage));
                    break;
                case "feedback":
                    // Feedback is a dialog, not a page, so the dialog is started without await and
                    // a queued step re-selects the nav item matching the page still shown.
                    ShowFeedbackDialogAsync();
                    _dispatcherQueue.TryEnqueue(() =>
                    {
                        if (ContentFrame.Content is ProfilesPage)
                            NavView.SelectedItem = NavProfiles;
                        else if (ContentFrame.Content is SettingsPage)
                            NavView.SelectedItem = NavSettings;
                    });
                    break;
            }
        }
    }

    /// <summary>
    /// Arrange mode swaps the main window for the small hotkey window and back again.
    /// </summary>
    public void SetArrangeMode(bool active)
    {
        AppendLog($"SetArrangeMode({active}) called");
        DebugFileLogger.Log("UI", $"SetArrangeMode({active})");
        EnsureArrangeWindow();
        if (active)
        {
            AppWindow.Hide();
            _arrangeWindow!.ShowOnTop();
        }
        else
        {
            _arrangeWindow!.HideWindow();
            AppWindow.Show();
        }
    }

    /// <summary>
    /// The hotkey window's handle joins both exclusion lists so interacting with it is not treated
    /// as arranging.
    /// </summary>
    private void EnsureArrangeWindow()
    {
        if (_arrangeWindow != null) return;
        _arrangeWindow = new ArrangeHotkeyWindow();
        var arrangeWindowHandle = _arrangeWindow.Handle;
        _arrangeController?.ExcludeHandles.Add(arrangeWindowHandle);
        _mouseInput?.ExcludeHandles.Add(arrangeWindowHandle);
        // Closing the hotkey window calls Toggle, then returns to the main window, resets the
        // title and refreshes profiles.
        _arrangeWindow.CloseRequested = () =>
        {
            _arrangeController?.Toggle();
            SetArrangeMode(false);
            UpdateTitle();
            RefreshProfileList();
        };
    }

    /// <summary>
    /// Minimizes the window and changes two extended-style bits; ShowAndActivate sets and clears
    /// the same two bits the opposite way.
    /// </summary>
    private void HideToTray()
    {
        User32.ShowWindow(_hwnd, 6);
        var exStyle = User32.GetWindowLong(_hwnd, -20);
        User32.SetWindowLong(_hwnd, -20, (exStyle & ~0x40000) | 0x80);
    }

    /// <summary>
    /// Pulls the window onto the current virtual desktop, restores its styles and shows it,
    /// recenters it when the cursor is on another monitor, then activates and refreshes profiles.
    /// </summary>
    public void ShowAndActivate()
    {
        VirtualDesktopHelper.MoveWindowToCurrentDesktop(_hwnd);

        var exStyle = User32.GetWindowLong(_hwnd, -20);
        User32.SetWindowLong(_hwnd, -20, (exStyle | 0x40000) & ~0x80);

        User32.ShowWindow(_hwnd, 9);

        User32.GetCursorPos(out var cursorPt);
        var cursorMonitor = User32.MonitorFromPoint(cursorPt, 2);
        var windowMonitor = User32.MonitorFromWindow(_hwnd, 2);

        // Centers within the cursor monitor's work area, e.g. work area Left 1920, Right 3840, Top
        // 0, Bottom 1040 with a 900x800 window gives x = 1920 + (1920 - 900) / 2 = 2430 and y = 0
        // + (1040 - 800) / 2 = 120.
        if (cursorMonitor != windowMonitor)
        {
            var info = new MONITORINFOEX();
            info.CbSize = (uint)Marshal.SizeOf(info);
            if (User32.GetMonitorInfo(cursorMonitor, ref info))
            {
                var workArea = info.WorkArea;
                var size = AppWindow.Size;
                var x = workArea.Left + (workArea.Right - workArea.Left - size.Width) / 2;
                var y = workArea.Top + (workArea.Bottom - workArea.Top - size.Height) / 2;
                AppWindow.Move(new Windows.Graphics.PointInt32(x, y));
            }
        }

        // The refresh task is not awaited.
        Activate();
        RefreshProfileList();
    }

    public void SetQuitting()
    {
        _isQuitting = true;
    }

    /// <summary>
    /// Does nothing unless the frame currently shows ProfilesPage.
    /// </summary>
    public async System.Threading.Tasks.Task RefreshProfileList()
    {
        if (ContentFrame.Content is ProfilesPage page)
        {
            await page.RefreshProfiles();
        }
    }

    private void AppendLog(string msg)
    {
        DebugFileLogger.Log("UI", msg);
    }

    /// <summary>
    /// Intercepts only WM_HOTKEY and reports it handled; every other message goes on to the default
    /// subclass procedure.
    /// </summary>
    private IntPtr SubclassCallback(IntPtr hWnd, uint uMsg, IntPtr wParam, IntPtr lParam, IntPtr uIdSubclass, IntPtr dwRefData)
    {
        if (uMsg == WM_HOTKEY)
        {
            DebugFileLogger.LogInfo("HOTKEY", $"WM_HOTKEY received id={wParam}");
            OnHotkey((int)wParam);
            return IntPtr.Zero;
        }
        return User32.DefSubclassProc(hWnd, uMsg, wParam, lParam);
    }

    /// <summary>
    /// The show hotkey always acts; the arrange hotkey acts only when the license status allows the
    /// feature.
    /// </summary>
    private void OnHotkey(int hotkeyId)
    {
        if (hotkeyId == HOTKEY_ID_SHOW)
        {
            ShowAndActivate();
            return;
        }

        if (hotkeyId != HOTKEY_ID_ARRANGE) return;

        // The license read is waited on synchronously on the UI thread before arrange mode can
        // toggle.
        var info = AppServices.LicenseManager!.GetOrCreateLicenseInfoAsync().GetAwaiter().GetResult();
        var status = AppServices.LicenseManager.GetStatus(info);
        if (!Common.Core.Services.LicenseManager.IsFeatureAvailable(status))
        {
            return;
        }

        _arrangeController?.Toggle();
        var active = _arrangeController?.IsActive ?? false;
        SetArrangeMode(active);
        UpdateTitle();

        // While arrange mode is active, a 200 ms timer keeps the title and status label current;
        // once the controller reports inactive, it stops itself and restores the main window.
        if (active)
        {
            var timer = new Microsoft.UI.Xaml.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
            timer.Tick += (s, e) =>
            {
                if (_arrangeController?.IsActive != true)
                {
                    timer.Stop();
                    SetArrangeMode(false);
                    UpdateTitle();
                    RefreshProfileList();
                }
                else
                {
                    UpdateTitle();
                    _arrangeWindow?.UpdateStatus(_arrangeController.StatusLabel);
                }
            };
            timer.Start();
        }
    }

    /// <summary>
    /// Builds the feedback form in code. Only the Send button continues, and a blank or
    /// whitespace-only description ends it with just a log line.
    /// </summary>
    private async System.Threading.Tasks.Task ShowFeedbackDialogAsync()
    {
        var categoryCombo = new Microsoft.UI.Xaml.Controls.ComboBox
        {
            PlaceholderText = "Category",
            HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Stretch,
        };
        categoryCombo.Items.Add("Bug Report");
        categoryCombo.Items.Add("Feature Request");
        categoryCombo.Items.Add("Question");
        categoryCombo.Items.Add("Other");

        var bodyBox = new Microsoft.UI.Xaml.Controls.TextBox
        {
            PlaceholderText = "Describe your feedback...",
            AcceptsReturn = true,
            TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap,
            Height = 150,
        };

        var includeSystemInfo = new Microsoft.UI.Xaml.Controls.CheckBox
        {
            Content = "Include system info (Windows version, app version, monitor count)",
            IsChecked = true,
        };

        var panel = new Microsoft.UI.Xaml.Controls.StackPanel { Spacing = 12 };
        panel.Children.Add(categoryCombo);
        panel.Children.Add(bodyBox);
        panel.Children.Add(includeSystemInfo);

        var dialog = new Microsoft.UI.Xaml.Controls.ContentDialog
        {
            Title = "Send Feedback",
            Content = panel,
            PrimaryButtonText = "Send",
            CloseButtonText = "Cancel",
            DefaultButton = Microsoft.UI.Xaml.Controls.ContentDialogButton.Primary,
            XamlRoot = Content.XamlRoot,
        };

        var result = await dialog.ShowAsync();
        if (result != Microsoft.UI.Xaml.Controls.ContentDialogResult.Primary) return;

        var text = bodyBox.Text?.Trim();
        if (string.IsNullOrEmpty(text))
        {
            AppendLog("Feedback cancelled — empty description");
            return;
        }

        // With no category chosen, the entry is filed as "Other".
        var category = categoryCombo.SelectedItem?.ToString() ?? "Other";
        var fullBody = $"**Category:** {category}\n\n{text}";

        if (includeSystemInfo.IsChecked == true)
        {
            fullBody += "\n\n---\n**System Info:**\n" + CollectSystemInfo();
        }

        await SubmitFeedbackAsync(category, fullBody);
    }

    /// <summary>
    /// Produces markdown bullet lines: app version, OS, .NET runtime and monitor count, then one
    /// indented line per monitor with size, origin and a primary marker.
    /// </summary>
    private string CollectSystemInfo()
    {
        var version = typeof(App).Assembly.GetName().Version;
        var versionStr = version != null ? $"{version.Major}.{version.Minor}.{version.Build}" : "unknown";
        var topology = AppServices.MonitorService!.GetCurrentTopology();
        var info = $"- App version: {versionStr}\r\n- OS: {Environment.OSVersion}\r\n- .NET: {Environment.Version}\r\n- Monitors: {topology.Monitors.Count}";
        foreach (var mon in topology.Monitors)
            info += $"\n  - {mon.Width}x{mon.Height} @ ({mon.X},{mon.Y}){(mon.IsPrimary ? " [primary]" : "")}";
        return info;
    }

    /// <summary>
    /// Posts the feedback as JSON when an endpoint is configured; an exception or a non-success
    /// status falls through to saving the body as a markdown file under LocalApplicationData.
    /// </summary>
    private async System.Threading.Tasks.Task SubmitFeedbackAsync(string category, string body)
    {
        const string feedbackEndpoint = "";

        if (!string.IsNullOrEmpty(feedbackEndpoint))
        {
            try
            {
                using var http = new System.Net.Http.HttpClient();
                var payload = System.Text.Json.JsonSerializer.Serialize(new Dictionary<string, string>
                {
                    ["type"] = category,
                    ["body"] = body,
                });
                var content = new System.Net.Http.StringContent(payload, System.Text.Encoding.UTF8, "application/json");
                var response = await http.PostAsync(feedbackEndpoint, content);
                if (response.IsSuccessStatusCode)
                {
                    AppendLog("Feedback submitted successfully");
                    ShowFeedbackConfirmation("Thank you! Your feedback has been sent.");
                    return;
                }
            }
            catch (Exception ex)
            {
                AppendLog("Feedback submission failed: " + ex.Message);
            }
        }

        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Fenestrae", "feedback");
        Directory.CreateDirectory(folder);
        // The name is built from the UTC time down to the second in yyyyMMdd-HHmmss form.
        var fileName = $"feedback-{DateTime.UtcNow:yyyyMMdd-HHmmss}.md";
        await File.WriteAllTextAsync(Path.Combine(folder, fileName), body);
        AppendLog("Feedback saved locally to " + fileName);
        ShowFeedbackConfirmation("Thank you! Your feedback has been saved. It will be submitted when the feedback service is available.");
    }

    private void ShowFeedbackConfirmation(string message)
    {
        var dialog = new Microsoft.UI.Xaml.Controls.ContentDialog
        {
            Title = "Feedback Received",
            Content = message,
            CloseButtonText = "OK",
            XamlRoot = Content.XamlRoot,
        };
        // Shown without await; the method returns as soon as the dialog is opened.
        dialog.ShowAsync();
    }

    /// <summary>
    /// The content extends into the title bar, so the frame is pushed down 32 pixels to keep pages
    /// clear of the caption buttons.
    /// </summary>
    private void ApplyTitleBarInsets()
    {
        if (ContentFrame == null) return;
        ContentFrame.Margin = new Microsoft.UI.Xaml.Thickness(0, 32, 0, 0);
    }

    /// <summary>
    /// During arrange mode the title carries the controller's status label; otherwise it is the
    /// plain app name.
    /// </summary>
    private void UpdateTitle()
    {
        if (_arrangeController?.IsActive == true)
        {
            Title = $"Fenestrae [ARRANGE: {_arrangeController.StatusLabel}]";
        }
        else
        {
            Title = "Fenestrae";
        }
    }

    /// <summary>
    /// With a tray and no quit request, the close is cancelled, the layout drift prompt is awaited,
    /// and the window is hidden to the tray.
    /// </summary>
    private async void OnClosed(object sender, Microsoft.UI.Xaml.WindowEventArgs args)
    {
        if (!_isQuitting && _trayManager != null)
        {
            if (_isHandlingClose)
            {
                args.Handled = true;
                return;
            }

            args.Handled = true;
            _isHandlingClose = true;
            try
            {
                await LayoutDriftChecker.CheckAndPromptAsync(Content.XamlRoot);
                HideToTray();
            }
            finally
            {
                _isHandlingClose = false;
            }
            return;
        }

        // Full teardown: stop license checks, dispose the controller, release both hotkeys, remove
        // the subclass, dispose the tray, flush the log, and exit the process.
        DebugFileLogger.LogInfo("APP", "Window closing, cleaning up");
        _licenseValidationCts.Cancel();
        _arrangeController?.Dispose();
        User32.UnregisterHotKey(_hwnd, HOTKEY_ID_ARRANGE);
        User32.UnregisterHotKey(_hwnd, HOTKEY_ID_SHOW);
        User32.RemoveWindowSubclass(_hwnd, _subclassProc, IntPtr.Zero);
        _trayManager?.Dispose();
        DebugFileLogger.Flush();
        Environment.Exit(0);
    }
}
