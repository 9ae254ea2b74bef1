/*
 * Keeps service references and main-window state in static properties, so any code in this
 * assembly can reach them once something assigns them.
 */
using System;
using Fenestrae.Core.Models;
using Microsoft.UI.Xaml;
using Fenestrae.Core.Services;
using Fenestrae.Platform.Windows;

namespace Fenestrae;

internal static class AppServices
{
    /// <summary>
    /// The null! initialisers only silence nullable warnings; reading one of these before it is
    /// assigned returns null.
    /// </summary>
    public static ProfileService ProfileService    { get; set; } = null!;
    public static RestoreService RestoreService    { get; set; } = null!;
    public static WindowsWindowService WindowService { get; set; } = null!;
    public static WindowsMonitorService MonitorService { get; set; } = null!;
    public static Common.Core.Services.SettingsService<AppSettings> SettingsService { get; set; } = null!;
    public static Common.Core.Services.LicenseManager LicenseManager { get; set; } = null!;
    public static Fenestrae.Core.Interfaces.IUpdateService UpdateService { get; set; } = null!;
    /// <summary>
    /// Defaults to a no-op so calls to Log work even before a real logger is assigned.
    /// </summary>
    public static Action<string> Log { get; set; } = _ => { };
    public static Profile? BaselineProfile { get; set; }
    public static TrayIconManager? TrayManager { get; set; }
    public static MainWindow? MainWindow { get; set; }
    /// <summary>
    /// Stays IntPtr.Zero until assigned.
    /// </summary>
    public static IntPtr MainWindowHandle { get; set; }
}
