/*
 * Lists top-level windows for the core layer, split into those on the current virtual desktop and
 * those elsewhere, and repositions windows. EnumerateWindows filters each window by visibility,
 * desktop, shell class, size, title and readable executable path, then records the rectangle, show
 * state and monitor index of each window that passes. Desktop membership comes from a COM manager
 * created once in the constructor. When a query for one window fails, the last handle set
 * confirmed on the current desktop serves as the fallback. Moves go through DebugFileLogger so the
 * state before and after is logged.
 */
using Common.Platform.Windows.Interop;
using Fenestrae.Core;
using Fenestrae.Core.Interfaces;
using Fenestrae.Core.Models;
using Fenestrae.Platform.Windows.Interop;
using System.Runtime.InteropServices;
using System.Text;

namespace Fenestrae.Platform.Windows;

public class WindowsWindowService : IWindowService
{
    private readonly IVirtualDesktopManager? _desktopManager;
    /// <summary>
    /// Holds the handles last confirmed on the current desktop; replaced only by a current-desktop
    /// pass in which at least one window passed the COM check.
    /// </summary>
    private HashSet<nint>? _cachedDesktopHandles;

    private static Action<string>? _logSink;
    /// <summary>
    /// The sink is static, so it must be set before construction for the constructor's messages to
    /// appear.
    /// </summary>
    public static void SetLogSink(Action<string> sink) => _logSink = sink;

    public WindowsWindowService()
    {
        // If creation fails, the manager stays null and desktop filtering is off, so both listing
        // methods return the same windows.
        try
        {
            // ReSharper disable once SuspiciousTypeConversion.Global
            _desktopManager = (IVirtualDesktopManager)new VirtualDesktopManager();
            _logSink?.Invoke("VirtualDesktopManager: created successfully");
        }
        catch (Exception ex)
        {
            _logSink?.Invoke("VirtualDesktopManager: FAILED - " + ex.Message);
        }
    }

    public List<WindowSnapshot> GetAllWindows()
        => EnumerateWindows(onlyCurrentDesktop: true);

    public List<WindowSnapshot> GetWindowsOnOtherDesktops()
        => EnumerateWindows(onlyCurrentDesktop: false);

    public void BringWindowToCurrentDesktop(nint handle)
    {
        VirtualDesktopHelper.MoveWindowToCurrentDesktop(handle);
    }

    private List<WindowSnapshot> EnumerateWindows(bool onlyCurrentDesktop)
    {
        var monitorMap = BuildMonitorIndexMap();
        var windows = new List<WindowSnapshot>();
        var totalVisible = 0;
        var filteredByDesktop = 0;
        var comWorked = false;
        var currentDesktopHandles = new HashSet<nint>();

        User32.EnumWindows((hWnd, _) =>
        {
            if (!User32.IsWindowVisible(hWnd)) return true;
            totalVisible++;

            // --- Virtual desktop check ---
            if (_desktopManager is not null)
            {
                try
                {
                    var isOnCurrent = _desktopManager.IsWindowOnCurrentVirtualDesktop(hWnd);

                    // Each mode drops the windows that belong to the other. As a result, comWorked
                    // can only become true in the current-desktop mode.
                    if (onlyCurrentDesktop && !isOnCurrent) { filteredByDesktop++; return true; }
                    if (!onlyCurrentDesktop && isOnCurrent) { filteredByDesktop++; return true; }

                    if (isOnCurrent)
                    {
                        comWorked = true;
                        currentDesktopHandles.Add(hWnd);
                    }
                }
                catch
                {
                    // COM call failed for this window — use cache as fallback
                    if (onlyCurrentDesktop && _cachedDesktopHandles is not null)
                    {
                        // When the COM call fails for a window, the current-desktop listing keeps
                        // it only if the cache holds it, or keeps it outright when no cache
                        // exists; the other-desktops listing drops it.
                        if (!_cachedDesktopHandles.Contains(hWnd)) { filteredByDesktop++; return true; }
                    }
                    else if (!onlyCurrentDesktop)
                    {
                        filteredByDesktop++; return true;
                    }
                }
            }

            var sbClass = new StringBuilder(256);
            User32.GetClassName(hWnd, sbClass, sbClass.Capacity);
            // Desktop, taskbar and similar shell windows are excluded by class name.
            if (SystemClassNames.Contains(sbClass.ToString())) return true;

            if (!User32.GetWindowRect(hWnd, out var rect)) return true;
            // A zero or negative width or height means the window has no usable area.
            if (rect.Right - rect.Left <= 0 || rect.Bottom - rect.Top <= 0) return true;

            var placement = new WINDOWPLACEMENT();
            placement.Length = (uint)Marshal.SizeOf<WINDOWPLACEMENT>();
            User32.GetWindowPlacement(hWnd, ref placement);

            var length = User32.GetWindowTextLengthW(hWnd);
            // Untitled windows are never reported; the length also sizes the buffer, with room for
            // the terminator.
            if (length == 0) return true;
            var sb = new StringBuilder(length + 1);
            User32.GetWindowText(hWnd, sb, sb.Capacity);
            var title = sb.ToString();

            // Skips the window whose title matches the overlay title constant.
            if (title == Constants.OverlayWindowTitle) return true;

            User32.GetWindowThreadProcessId(hWnd, out var pid);
            var exePath = GetProcessExePath(pid);
            if (string.IsNullOrEmpty(exePath)) return true;

            var processName = Path.GetFileNameWithoutExtension(exePath);

            var monitor = User32.MonitorFromWindow(hWnd, 2 /* MONITOR_DEFAULTTONEAREST */);
            // MONITOR_DEFAULTTONEAREST maps an off-screen window to the closest monitor; a handle
            // missing from the map falls back to index 0.
            var monitorIndex = monitorMap.TryGetValue(monitor, out var idx) ? idx : 0;

            windows.Add(new WindowSnapshot
            {
                ExePath = exePath,
                ProcessName = processName,
                Title = title,
                Left = rect.Left,
                Top = rect.Top,
                Right = rect.Right,
                Bottom = rect.Bottom,
                ShowCmd = placement.ShowCmd,
                MonitorIndex = monitorIndex,
                NativeHandle = hWnd
            });

            return true;
        }, IntPtr.Zero);

        if (onlyCurrentDesktop && comWorked)
            _cachedDesktopHandles = currentDesktopHandles;

        var label = onlyCurrentDesktop ? "GetAllWindows" : "GetWindowsOnOtherDesktops";
        // Reports which filter was in effect: live COM, the cached set, or none.
        var mode = comWorked ? "COM" : _cachedDesktopHandles is not null ? "cache" : "none";
        _logSink?.Invoke($"{label}: {totalVisible} visible, {filteredByDesktop} filtered by desktop, {windows.Count} returned, filter={mode}");
        DebugFileLogger.Log("ENUM", $"{label}: {totalVisible} visible, {filteredByDesktop} filtered, {windows.Count} returned, filter={mode}");
        foreach (var w in windows)
            DebugFileLogger.Log("ENUM", $"  0x{w.NativeHandle:X} \"{w.Title}\" ({w.ProcessName}) " +
                $"screenRect=({w.Left},{w.Top},{w.Right},{w.Bottom}) showCmd={w.ShowCmd} mon={w.MonitorIndex}");
        return windows;
    }

    public void MoveWindow(
        nint handle, int left, int top, int width, int height)
    {
        // SWP_NOZORDER keeps the stacking order and SWP_NOACTIVATE avoids taking focus, while the
        // position and the size are both applied.
        const uint SWP_NOZORDER = 0x0004; // not SWP_NOMOVE — we NEED to move
        const uint SWP_NOACTIVATE = 0x0010;
        const uint flags = SWP_NOZORDER | SWP_NOACTIVATE;

        // Log BEFORE state
        DebugFileLogger.LogWindowInfo("MoveWindow-target", handle);

        // LoggedSetWindowPos logs the rectangles before and after the call and warns when a
        // successful call left the window in place; the result goes only to the sink.
        var result = DebugFileLogger.LoggedSetWindowPos(handle, left, top, width, height, flags, "MoveWindow");
        _logSink?.Invoke($"SetWindowPos(0x{handle:X}, {left},{top},{width},{height}) → {result}");
    }

    /// <summary>
    /// Indices follow enumeration order and start at 0, so three monitors get 0, 1 and 2.
    /// </summary>
    private static Dictionary<nint, int> BuildMonitorIndexMap()
    {
        var map = new Dictionary<nint, int>();
        int index = 0;

        User32.EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero,
            (nint hMonitor, nint hdcMonitor, ref RECT lprcMonitor, nint dwData) =>
            {
                map[hMonitor] = index++;
                return true;
            }, IntPtr.Zero);

        return map;
    }

    private static string GetProcessExePath(uint processId)
    {
        // 0x1000 is PROCESS_QUERY_LIMITED_INFORMATION, which is enough to read the image path; if
        // the open fails, the path is empty.
        var hProcess = Kernel32.OpenProcess(0x1000, false, processId);
        if (hProcess == IntPtr.Zero) return string.Empty;
        try
        {
            var sb = new StringBuilder(1024);
            // size passes the buffer capacity in and receives the written length back.
            var size = (uint)sb.Capacity;
            return Kernel32.QueryFullProcessImageName(hProcess, 0, sb, ref size) ? sb.ToString() : string.Empty;
        }
        finally
        {
            Kernel32.CloseHandle(hProcess);
        }
    }

    /// <summary>
    /// Class names of shell and system frame windows to exclude, compared case-insensitively.
    /// </summary>
    private static readonly HashSet<string> SystemClassNames =
        new(StringComparer.OrdinalIgnoreCase)
        {
            "Progman", "WorkerW", "Shell_TrayWnd", "Shell_SecondaryTrayWnd",
            "DV2ControlHost", "Windows.UI.Core.CoreWindow", "ApplicationFrameWindow"
        };
}
