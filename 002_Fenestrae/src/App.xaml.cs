using Fenestrae.Core.Models;
using Fenestrae.Platform.Windows;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

namespace Fenestrae;

public partial class App : Application
{
    /// <summary>
    /// A single fixed file, overwritten on each write, so only the most recent crash is kept and
    /// shown on the next start.
    /// </summary>
    static readonly string CrashLogPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Fenestrae", "crash.log");

    // Services are stored in AppServices so they're accessible from any window/dialog code.
    private MainWindow _window;             // owned by OnLaunched — do NOT duplicate in AppServices
    private TrayIconManager _trayManager;

    /// <summary>
    /// Handlers are attached in the constructor, before OnLaunched, so failures during launch are
    /// also written to the crash log.
    /// </summary>
    public App()
    {
        InitializeComponent();
        UnhandledException += OnUnhandledException;
        AppDomain.CurrentDomain.UnhandledException += OnDomainUnhandledException;
        TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;
    }

    protected override void OnLaunched(Microsoft.UI.Xaml.LaunchActivatedEventArgs args)
    {
        _window = new MainWindow();
        _window.Activate();

        _trayManager = new TrayIconManager(_window.ProfileService, async id =>
        {
            var profile = await _window.ProfileService.LoadProfileAsync(id);
            await _window.RestoreService.RestoreAsync(id);
            // UI updates are queued onto the window's dispatcher rather than run wherever the
            // restore continuation resumes.
            _window?.DispatcherQueue.TryEnqueue(async () =>
            {
                if (_window == null) return;
                // Tell the MainWindow about the manual change so it knows what to
                // preserve if the user makes changes and Saves. (We restore directly
                // via RestoreService, bypassing the controller's own tracking.)
                if (profile != null && _window.ArrangeController != null)
                    _window.ArrangeController.LastProfileName = profile.Name;
                await _window.RefreshProfileList();
            });
        }, () => _window?.DispatcherQueue.TryEnqueue(() => _window?.ShowAndActivate()),
           async () =>
        {
            // Check if arrangement drifted before quitting
            var xamlRoot = _window?.Content?.XamlRoot;
            // The drift prompt needs a XamlRoot to show its dialog, so it is skipped when the
            // window has no content.
            if (xamlRoot != null)
                await LayoutDriftChecker.CheckAndPromptAsync(xamlRoot);

            // Ask the window to close so its Closed handler can run its cleanup
            // chain. If the window is still responsive, that path takes us to a
            // clean Exit.
            if (!(_window?.DispatcherQueue.TryEnqueue(() =>
            {
                // The quitting flag is set before Close so the Closed handler sees it when it
                // runs.
                _window?.SetQuitting();
                _window?.Close();
            }) ?? false))
            {
                // Window's gone or unresponsive: dispatch failed. Don't block.
                _trayManager?.Dispose();
                // Buffered log output is flushed first because Environment.Exit ends the process
                // immediately.
                DebugFileLogger.Flush();
                Environment.Exit(0);
            }

            // Watchdog: if the dispatched Close hasn't taken effect within 2s,
            // force-exit so the user's explicit "Quit" action isn't ignored.
            _ = System.Threading.Tasks.Task.Run(async () =>
            {
                // This also starts after a successful dispatch; if the clean exit finishes first,
                // the timer never fires.
                await System.Threading.Tasks.Task.Delay(2000);
                Environment.Exit(0);
            });
        });

        _window.InitializeTray(_trayManager);

        // Queued so the check runs after launch completes and the window content has a XamlRoot
        // for the dialog.
        _ = _window.DispatcherQueue.TryEnqueue(async () => await CheckForCrashLogAsync());
    }

    private async Task CheckForCrashLogAsync()
    {
        try
        {
            if (!File.Exists(CrashLogPath)) return;

            await File.ReadAllTextAsync(CrashLogPath);

            // Delete it so we don't show it next time
            File.Delete(CrashLogPath);

            // The file is already deleted here, so the prompt appears at most once per crash even
            // if the dialog fails.
            if (_window != null)
            {
                var dialog = new Microsoft.UI.Xaml.Controls.ContentDialog
                {
                    Title = "Fenestrae crashed last time",
                    Content = "An unexpected error occurred in the previous session. The crash details have been logged.",
                    PrimaryButtonText = "View Log",
                    CloseButtonText = "Dismiss",
                    DefaultButton = Microsoft.UI.Xaml.Controls.ContentDialogButton.Close,
                    XamlRoot = _window.Content.XamlRoot
                };

                var result = await dialog.ShowAsync();
                if (result == Microsoft.UI.Xaml.Controls.ContentDialogResult.Primary)
                {
                    // Open Explorer at the log folder
                    var folder = Path.GetDirectoryName(DebugFileLogger.FilePath);
                    // Opens the folder that holds the debug log file.
                    if (folder != null) Process.Start("explorer.exe", folder);
                }
            }
        }
        catch { }
    }

    private void OnUnhandledException(object sender, Microsoft.UI.Xaml.UnhandledExceptionEventArgs e)
    {
        WriteCrashLog("UnhandledException", e.Exception);
        DebugFileLogger.LogInfo("CRASH", $"UnhandledException: {e.Exception}");
        DebugFileLogger.Flush();
        // Marking the exception handled keeps the app running after a XAML-level exception instead
        // of terminating.
        e.Handled = true;
    }

    /// <summary>
    /// This event cannot stop the process from terminating, so the log is written and flushed right
    /// away.
    /// </summary>
    private static void OnDomainUnhandledException(object sender, System.UnhandledExceptionEventArgs e)
    {
        var ex = e.ExceptionObject as Exception;
        WriteCrashLog("AppDomain.UnhandledException", ex);
        DebugFileLogger.LogInfo("CRASH", $"AppDomain.UnhandledException: {ex}");
        DebugFileLogger.Flush();
    }

    private static void OnUnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
    {
        WriteCrashLog("UnobservedTaskException", e.Exception);
        DebugFileLogger.LogInfo("CRASH", $"UnobservedTaskException: {e.Exception}");
        DebugFileLogger.Flush();
        // SetObserved stops the unobserved task exception from escalating further.
        e.SetObserved();
    }

    /// <summary>
    /// Runs inside crash handlers, so it must never throw; every failure is swallowed.
    /// </summary>
    private static void WriteCrashLog(string source, Exception ex)
    {
        try
        {
            var dir = Path.GetDirectoryName(CrashLogPath);
            if (dir != null) Directory.CreateDirectory(dir);

            var version = typeof(App).Assembly.GetName().Version?.ToString() ?? "unknown";
            var entry =
                "Fenestrae Crash Report\r\n" +
                $"Time: {DateTime.UtcNow:O}\r\n" +
                $"Version: {version}\r\n" +
                $"OS: {Environment.OSVersion}\r\n" +
                $"Source: {source}\r\n\r\n" +
                $"{ex}";
            File.WriteAllText(CrashLogPath, entry);
        }
        catch { /* last-resort path — can't do anything else on failure */ }
    }
}
