// STAND-IN: a plain, in-memory stand-in for the Windows desktop (user32 window enumeration and
// placement, the virtual desktop manager, monitors, process start, and the low-level mouse and
// keyboard hooks), so the project's code runs in tests on a machine without Windows. It is not
// part of the shipped program.
using Fenestrae.Core.Interfaces;
using Fenestrae.Core.Models;

namespace Fenestrae.Stubs;

/// <summary>A top-level window on the stand-in desktop.</summary>
public sealed class StubWindow
{
    public required nint Handle { get; init; }
    public required string ExePath { get; init; }
    public required string Title { get; set; }
    public int Left { get; set; }
    public int Top { get; set; }
    public int Right { get; set; }
    public int Bottom { get; set; }
    /// <summary>True while the window sits on another virtual desktop.</summary>
    public bool OnOtherDesktop { get; set; }
}

/// <summary>An overlay made by the stand-in; it keeps the last scene it was handed.</summary>
public sealed class StubOverlay(Rect bounds) : IOverlayRenderer
{
    public Rect Bounds { get; } = bounds;
    public bool IsVisible { get; private set; }
    public bool IsDisposed { get; private set; }
    public RenderScene? LastScene { get; private set; }

    public void Show() => IsVisible = true;
    public void Hide() => IsVisible = false;
    public void Render(RenderScene scene) => LastScene = scene;
    public void Dispose() => IsDisposed = true;
}

public sealed class StubDesktop :
    IWindowService, IMonitorService, IProcessLauncher, IMouseInputSource, IKeyboardInputSource
{
    private nint _nextHandle = 0x1000;
    private bool _mouseInstalled;
    private bool _keyboardInstalled;

    public List<MonitorInfo> Monitors { get; } = [];
    public List<StubWindow> Windows { get; } = [];
    public List<StubOverlay> Overlays { get; } = [];
    /// <summary>Programs that can be started; starting one opens a window at LaunchRect.</summary>
    public HashSet<string> InstalledPrograms { get; } = new(StringComparer.OrdinalIgnoreCase);
    public Rect LaunchRect { get; set; } = new(100, 100, 900, 700);

    public StubDesktop(params MonitorInfo[] monitors)
    {
        Monitors.AddRange(monitors.Length > 0
            ? monitors
            : [new MonitorInfo { DeviceId = @"\\.\DISPLAY1", Width = 1920, Height = 1080, IsPrimary = true }]);
    }

    public StubWindow Open(string exePath, string title, int left, int top, int right, int bottom, bool onOtherDesktop = false)
    {
        var window = new StubWindow
        {
            Handle = _nextHandle++, ExePath = exePath, Title = title,
            Left = left, Top = top, Right = right, Bottom = bottom, OnOtherDesktop = onOtherDesktop,
        };
        Windows.Add(window);
        return window;
    }

    public void Close(StubWindow window) => Windows.Remove(window);

    public StubWindow Window(nint handle) => Windows.First(w => w.Handle == handle);

    // --- IWindowService ---

    public List<WindowSnapshot> GetAllWindows() => Windows.Where(w => !w.OnOtherDesktop).Select(Snapshot).ToList();

    public List<WindowSnapshot> GetWindowsOnOtherDesktops() => Windows.Where(w => w.OnOtherDesktop).Select(Snapshot).ToList();

    public void BringWindowToCurrentDesktop(nint handle) => Window(handle).OnOtherDesktop = false;

    public void MoveWindow(nint handle, int left, int top, int width, int height)
    {
        var w = Window(handle);
        (w.Left, w.Top, w.Right, w.Bottom) = (left, top, left + width, top + height);
    }

    private WindowSnapshot Snapshot(StubWindow w)
    {
        var cx = (w.Left + w.Right) / 2;
        var cy = (w.Top + w.Bottom) / 2;
        var monitor = Monitors.FindIndex(m => cx >= m.X && cx < m.X + m.Width && cy >= m.Y && cy < m.Y + m.Height);
        return new WindowSnapshot
        {
            ExePath = w.ExePath,
            ProcessName = Path.GetFileNameWithoutExtension(w.ExePath.Replace('\\', '/')),
            Title = w.Title,
            Left = w.Left, Top = w.Top, Right = w.Right, Bottom = w.Bottom,
            ShowCmd = 1,
            MonitorIndex = Math.Max(0, monitor),
            NativeHandle = w.Handle,
        };
    }

    // --- IMonitorService ---

    public MonitorTopology GetCurrentTopology() => new() { Monitors = [.. Monitors] };

    // --- IProcessLauncher ---

    public List<(string ExePath, string? Args)> Launched { get; } = [];

    public bool TryLaunch(string exePath, string? args = null)
    {
        if (!InstalledPrograms.Contains(exePath))
            return false;
        Launched.Add((exePath, args));
        var r = LaunchRect;
        Open(exePath, Path.GetFileNameWithoutExtension(exePath.Replace('\\', '/')), r.Left, r.Top, r.Right, r.Bottom);
        return true;
    }

    public bool IsRunning(string exePath) =>
        Windows.Any(w => string.Equals(w.ExePath, exePath, StringComparison.OrdinalIgnoreCase));

    // --- Overlays (the factory the controller is handed) ---

    public IOverlayRenderer CreateOverlay(Rect bounds)
    {
        var overlay = new StubOverlay(bounds);
        Overlays.Add(overlay);
        return overlay;
    }

    // --- IMouseInputSource / IKeyboardInputSource: the test's calls raise the events ---

    public event Action<int, int>? MouseDown;
    public event Action<int, int>? MouseUp;
    public event Action<int, int>? MouseMove;
    public event Action<int>? MouseWheel;
    public event Action<int>? KeyDown;
    public event Action<int>? KeyUp;

    public bool SuppressInput { get; set; }
    public HashSet<nint> ExcludeHandles { get; } = [];

    void IMouseInputSource.Install() => _mouseInstalled = true;
    void IMouseInputSource.Uninstall() => _mouseInstalled = false;
    void IKeyboardInputSource.Install() => _keyboardInstalled = true;
    void IKeyboardInputSource.Uninstall() => _keyboardInstalled = false;
    public void Dispose() => _mouseInstalled = _keyboardInstalled = false;

    /// <summary>Presses, moves and releases the left button, as the hook reports a drag.</summary>
    public void Drag(int fromX, int fromY, int toX, int toY)
    {
        PressMouse(fromX, fromY);
        MoveMouse((fromX + toX) / 2, (fromY + toY) / 2);
        MoveMouse(toX, toY);
        ReleaseMouse(toX, toY);
    }

    public void PressMouse(int x, int y) { if (_mouseInstalled) MouseDown?.Invoke(x, y); }
    public void ReleaseMouse(int x, int y) { if (_mouseInstalled) MouseUp?.Invoke(x, y); }
    public void MoveMouse(int x, int y) { if (_mouseInstalled) MouseMove?.Invoke(x, y); }
    public void TurnWheel(int delta) { if (_mouseInstalled) MouseWheel?.Invoke(delta); }

    /// <summary>Presses and releases each key in turn.</summary>
    public void Type(params int[] keys)
    {
        foreach (var key in keys)
        {
            PressKey(key);
            ReleaseKey(key);
        }
    }

    public void PressKey(int vk) { if (_keyboardInstalled) KeyDown?.Invoke(vk); }
    public void ReleaseKey(int vk) { if (_keyboardInstalled) KeyUp?.Invoke(vk); }
}
