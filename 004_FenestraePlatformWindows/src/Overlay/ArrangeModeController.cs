/*
 * Runs an interactive arrange mode over every monitor. Activation puts an overlay on each monitor
 * and hooks the mouse and keyboard. Input then moves through a small state machine: a pending
 * click becomes a drag or an edge resize once it leaves the deadzone, and the result is committed
 * through IWindowService.MoveWindow on mouse-up. A persistent selection set, changed by
 * Shift+click, select-all and cycling, feeds the align, center, distribute and save-profile
 * actions, each bound to configurable keys. Each change refreshes the window snapshot where needed
 * and re-renders every overlay through RenderAll, which builds one RenderScene from the current
 * state flags.
 */
using Common.Core.Models;
using Fenestrae.Core.Engine;
using Fenestrae.Core.Interfaces;
using Fenestrae.Core.Models;
using Fenestrae.Core.Services;

namespace Fenestrae.Platform.Windows.Overlay;

/// <summary>
/// Arrange mode: mouse and keyboard input, dragging and resizing with snapping, the overlay
/// lifecycle, the selection, and saving the result as a profile.
/// </summary>
public sealed class ArrangeModeController : IDisposable
{
    // --- Key codes (Windows VK_*) ---
    private const int VK_SHIFT = 0x10;
    private const int VK_CONTROL = 0x11;
    private const int VK_LSHIFT = 0xA0;
    private const int VK_RSHIFT = 0xA1;
    private const int VK_LCONTROL = 0xA2;
    private const int VK_RCONTROL = 0xA3;
    private const int VK_LWIN = 0x5B;
    private const int VK_RWIN = 0x5C;
    private const int VK_ESCAPE = 0x1B;
    private const int VK_RETURN = 0x0D;
    private const int VK_BACK = 0x08;
    private const int VK_SPACE = 0x20;
    private const int VK_D = 0x44;
    private const int VK_S = 0x53;
    private const int VK_L = 0x4C;
    private const int VK_R = 0x52;
    private const int VK_T = 0x54;
    private const int VK_B = 0x42;
    private const int VK_C = 0x43;
    private const int VK_TAB = 0x09;
    private const int VK_H = 0x48;
    private const int VK_M = 0x4D;
    /// <summary>
    /// VK_0..VK_9 and VK_A..VK_Z are each contiguous ranges, so HandleKeyDown and VkToChar turn a
    /// code into a character by subtracting the range start. For example, VK_D minus VK_A is 3,
    /// which gives 'D' or 'd'.
    /// </summary>
    private const int VK_0 = 0x30;
    private const int VK_9 = 0x39;
    private const int VK_A = 0x41;
    private const int VK_Z = 0x5A;
    private const int VK_UP = 0x26;
    private const int VK_DOWN = 0x28;

    /// <summary>
    /// Set by Activate and cleared by Deactivate, so Toggle uses it to choose which of the two to
    /// run.
    /// </summary>
    public bool IsActive { get; private set; }
    /// <summary>
    /// Reads the live selection set, so the count drops to zero after any action that clears the
    /// selection, such as align, center or a committed distribute.
    /// </summary>
    public int SelectedCount => _selectedHandles.Count;

    /// <summary>
    /// Compact status label for the system tray tooltip.
    /// </summary>
    public string StatusLabel => _selectedHandles.Count > 0
        ? $"SEL:{_selectedHandles.Count}"
        : "IDLE";

    /// <summary>Set custom key bindings from user settings.</summary>
    public void SetKeyBindings(Dictionary<string, KeyCombo> bindings)
    {
        // The dictionary is stored as given rather than copied, and IsBinding reads it on every
        // key press. An action name missing from it simply never matches.
        _keyBindings = bindings;
    }

    /// <summary>Set the snap threshold and monitor padding from user settings.</summary>
    public void SetSnapSettings(int snapThreshold, int padding)
    {
        // The record 'with' copy replaces only the threshold and padding. Grid columns are not
        // stored here; each drag takes them from the current GridPresets entry.
        _settings = _settings with { SnapThreshold = snapThreshold, Padding = padding };
    }

    /// <summary>The last saved/loaded profile name, remembered across overlay sessions.</summary>
    public string? LastProfileName { get; set; }

    /// <summary>Called after a profile is saved, so the shell can update the tray tooltip.</summary>
    public Action<Profile>? ProfileSaved { get; set; }

    /// <summary>
    /// Gives the window list used for hit testing and selection, and is the only path through which
    /// windows are actually moved.
    /// </summary>
    private readonly IWindowService _windowService;
    private readonly IMonitorService _monitorService;
    /// <summary>
    /// Called once per monitor in Activate with that monitor's bounds. Each renderer is kept in
    /// _overlays until Deactivate disposes it.
    /// </summary>
    private readonly Func<Rect, IOverlayRenderer> _overlayFactory;
    private readonly IMouseInputSource _mouseInput;
    private readonly IKeyboardInputSource _keyboardInput;
    private readonly ProfileService? _profileService;
    /// <summary>
    /// Optional key-state poll by VK code. When it is null, each poll counts as not pressed and
    /// only the locally tracked modifier flags apply.
    /// </summary>
    private readonly Func<int, bool>? _isKeyDown;
    private readonly Func<int, int, IntPtr>? _windowFromPoint;
    /// <summary>
    /// Optional cursor query used by select-all and window cycling. When it is null, both fall back
    /// to point (0,0).
    /// </summary>
    private readonly Func<(int x, int y)>? _getCursorPos;
    /// <summary>
    /// Runs the continuations of the background profile tasks. The constructor default calls the
    /// action directly on whatever thread finished the task.
    /// </summary>
    private readonly Action<Action> _dispatch;

    private readonly List<IOverlayRenderer> _overlays = [];
    /// <summary>
    /// Index into GridPresets. A lower index means more columns, and the last entry is zero
    /// columns. Activate chooses the starting value and the mouse wheel moves it within bounds.
    /// </summary>
    private int _gridPresetIndex;

    /// <summary>Grid column presets scrolled by mouse wheel (auto-selected by monitor width on activation).</summary>
    private static readonly int[] GridPresets = [24, 20, 16, 12, 10, 8, 6, 4, 3, 2, 1, 0];
    /// <summary>
    /// Base snapping settings for drags. SetSnapSettings replaces threshold and padding, and the
    /// grid column count is added per move from the active preset.
    /// </summary>
    private SnapSettings _settings = new()
    {
        SnapThreshold = 15,
        Padding = 10,
    };

    /// <summary>
    /// True only between deadzone promotion and mouse-up or Escape. It is mutually exclusive with
    /// _isResizing because PromotePendingDrag sets exactly one of them.
    /// </summary>
    private bool _isDragging;
    /// <summary>
    /// Set by a plain mouse-down on a window. It stays set until the cursor leaves the deadzone,
    /// which promotes it, or until mouse-up, which turns it into a click-select.
    /// </summary>
    private bool _isPendingDrag;
    /// <summary>
    /// Click origin. The deadzone is measured from here, and PromotePendingDrag hit-tests this
    /// point rather than the later cursor position.
    /// </summary>
    private int _pendingDragStartX;
    private int _pendingDragStartY;
    /// <summary>How far the mouse must move before PendingDrag promotes to Drag or Resize.</summary>
    private const int DragDeadzone = 4;
    /// <summary>
    /// The grabbed window's rectangle at mouse-down. Drags reposition this fixed rect, and commit
    /// deltas are measured against it.
    /// </summary>
    private Rect _draggedRect;
    /// <summary>
    /// Cursor offset from the window's top-left corner at grab time. Subtracting it keeps the
    /// window from jumping so its corner sits under the cursor. A grab at (150,120) on a window at
    /// (100,100) gives offset (50,20).
    /// </summary>
    private int _dragOffsetX;
    private int _dragOffsetY;
    /// <summary>
    /// Rectangles of every other window at mouse-down, passed to SnapEngine as snap targets during
    /// the drag.
    /// </summary>
    private List<Rect> _otherRects = [];
    /// <summary>
    /// Bounds of the grabbed window's monitor. It is also reused by EnterDistributeMode, so
    /// distribute works within the monitor of the last mouse-down.
    /// </summary>
    private Rect _currentMonitorBounds;
    private IntPtr _draggedHandle;
    /// <summary>
    /// The rectangle that mouse-up commits. It is the snapped position while dragging and the
    /// computed rect while resizing, and it starts as the unmoved rect so a commit without movement
    /// keeps the window where it was.
    /// </summary>
    private Rect _lastSnappedRect;
    private bool _isMultiDrag;
    /// <summary>
    /// One entry per selected window, captured when a multi-drag starts. Each origRect is offset by
    /// the primary window's snapped movement both for the preview and for the final MoveWindow
    /// calls.
    /// </summary>
    private List<(IntPtr handle, Rect origRect, int relativeDx, int relativeDy)> _multiDragGroup = [];
    /// <summary>
    /// Preview rects for the non-primary members of a multi-drag. RenderAll shows them as the
    /// selection while the primary is drawn as the ghost.
    /// </summary>
    private List<Rect>? _multiDragProjected;
    private bool _isResizing;
    private HitZone _resizeZone = HitZone.Move;
    /// <summary>
    /// Window rect at resize start. ComputeResizedRect always works from it, so the result depends
    /// only on the current cursor and not on earlier moves.
    /// </summary>
    private Rect _originalDraggedRect;

    // Persistent selection — windows selected via Shift+click, used for align/distribute/save
    private readonly HashSet<IntPtr> _selectedHandles = [];
    /// <summary>
    /// Latest snapshot from GetAllWindows. Hit tests, rendering and selection lookups all read it,
    /// so it is refreshed after every commit that moves windows.
    /// </summary>
    private List<WindowSnapshot> _currentWindows = [];
    private bool _isDistributing;
    /// <summary>
    /// Target rect per window, built by EnterDistributeMode. RenderAll previews them, Enter applies
    /// them through CommitDistribute and Escape discards them.
    /// </summary>
    private List<(IntPtr handle, Rect newRect)> _distributeTargets = [];

    // Save profile state — inline name input on the overlay
    private bool _isSavingProfile;
    /// <summary>
    /// The name being typed or browsed. It is prefilled from LastProfileName and rendered as the
    /// first line of the overlay input text.
    /// </summary>
    private string _profileNameBuffer = "";
    private List<string> _existingProfileNames = [];
    /// <summary>
    /// Position in _existingProfileNames chosen with Up/Down. -1 means nothing is chosen, so the
    /// next Down goes to the first name and the next Up to the last.
    /// </summary>
    private int _selectedProfileIndex = -1;
    /// <summary>
    /// Second stage of saving. When set, HandleSaveInput accepts only Enter, which saves, and
    /// Escape, which returns to editing.
    /// </summary>
    private bool _isConfirmingOverwrite;

    // User-overridable key bindings (VK action → KeyCombo)
    private Dictionary<string, KeyCombo> _keyBindings = AppSettings.DefaultKeyBindings();

    // Modifier state — tracked locally because key state polling is not
    // reliable during drags.
    private bool _shiftHeld;
    private bool _ctrlHeld;

    // Drag/resize logging and render throttling (~16 ms between renders)
    private int _moveLogThrottle;
    private long _lastRenderTicks;
    /// <summary>
    /// DateTime ticks are 100 ns, so 160000 ticks is 16 ms. Overlay renders during drag or resize
    /// are skipped until that much time has passed since the last one.
    /// </summary>
    private const long RenderIntervalTicks = 160000L;

    /// <summary>Window handles to exclude from arrange mode (e.g., our own app window).</summary>
    public HashSet<IntPtr> ExcludeHandles { get; } = [];

    /// <summary>
    /// Only the first five services are required. The optional delegates let key polling, cursor
    /// lookup, profile saving and thread dispatch be left out, and each use of them falls back to a
    /// default.
    /// </summary>
    public ArrangeModeController(
        IWindowService windowService,
        IMonitorService monitorService,
        Func<Rect, IOverlayRenderer> overlayFactory,
        IMouseInputSource mouseInput,
        IKeyboardInputSource keyboardInput,
        ProfileService? profileService = null,
        Func<int, bool>? isKeyDown = null,
        Func<int, int, IntPtr>? windowFromPoint = null,
        Func<(int x, int y)>? getCursorPos = null,
        Action<Action>? dispatch = null)
    {
        _windowService = windowService;
        _monitorService = monitorService;
        _overlayFactory = overlayFactory;
        _mouseInput = mouseInput;
        _keyboardInput = keyboardInput;
        _profileService = profileService;
        _isKeyDown = isKeyDown;
        _windowFromPoint = windowFromPoint;
        _getCursorPos = getCursorPos;
        // Default synchronous dispatch
        _dispatch = dispatch ?? (action => action());

        // The sink is a static shared by every controller instance, and each message also goes to
        // DebugFileLogger under the CTRL category.
        Log("ArrangeModeController created");
    }

    // --- Debug logging - outputs to the log sink and the debug log file ---
    private static Action<string>? _logSink;

    public static void SetLogSink(Action<string> sink) => _logSink = sink;

    private static void Log(string msg)
    {
        _logSink?.Invoke(msg);
        DebugFileLogger.Log("CTRL", msg);
    }

    // --- Monitor helpers ---
    private Rect? GetMonitorBoundsAt(int x, int y)
    {
        // The bounds are half-open: a point on the right or bottom edge belongs to the next
        // monitor. With a 1920-wide monitor at X=0, x=1919 is inside and x=1920 is not. Returns
        // null when no monitor contains the point.
        var topology = _monitorService.GetCurrentTopology();
        foreach (var m in topology.Monitors)
        {
            var bounds = new Rect(m.X, m.Y, m.X + m.Width, m.Y + m.Height);
            if (x >= bounds.Left && x < bounds.Right && y >= bounds.Top && y < bounds.Bottom)
                return bounds;
        }
        return null;
    }

    private bool IsWindowOnMonitor(WindowSnapshot w, Rect monitorBounds)
    {
        // A window belongs to the monitor that holds its center point, under the same half-open
        // rule, so a window spanning two monitors counts for only one of them.
        int cx = (w.Left + w.Right) / 2;
        int cy = (w.Top + w.Bottom) / 2;
        return cx >= monitorBounds.Left && cx < monitorBounds.Right && cy >= monitorBounds.Top && cy < monitorBounds.Bottom;
    }

    /// <summary>Build a compact state tag for log readability — shows active flags at a glance.</summary>
    private string StateTag()
    {
        // Flags are listed in a fixed order and joined with '|', for example "[DRAG|SHIFT|SEL:2]".
        // "[IDLE]" is returned when no flag is set.
        var tags = new List<string>();
        if (_isDragging) tags.Add("DRAG");
        if (_isResizing) tags.Add($"RESIZE:{_resizeZone}");
        if (_isDistributing) tags.Add("DISTRIBUTE");
        if (_isSavingProfile) tags.Add($"SAVE:\"{_profileNameBuffer}\"");
        if (_shiftHeld) tags.Add("SHIFT");
        if (_ctrlHeld) tags.Add("CTRL");
        if (_selectedHandles.Count > 0) tags.Add($"SEL:{_selectedHandles.Count}");
        return tags.Count > 0 ? "[" + string.Join("|", tags) + "]" : "[IDLE]";
    }

    public void Toggle()
    {
        Log($"Toggle() called — IsActive={IsActive}");
        if (IsActive) Deactivate();
        else Activate();
    }

    private void Activate()
    {
        // IsActive is set first so that a Toggle during the rest of activation would deactivate.
        IsActive = true;

        var topology = _monitorService.GetCurrentTopology();

        // Detect monitor width to pick an appropriate grid preset.
        int primaryWidth = topology.Monitors.FirstOrDefault(m => m.IsPrimary)?.Width
            ?? topology.Monitors.FirstOrDefault()?.Width ?? 1920;

        // Wider screens start with more grid columns. 3840 gives index 3 (12 columns), 2560 gives
        // index 5 (8), 1920 gives index 6 (6), and anything narrower gives index 7 (4).
        if (primaryWidth >= 3840) _gridPresetIndex = 3;
        else if (primaryWidth >= 2560) _gridPresetIndex = 5;
        else if (primaryWidth >= 1920) _gridPresetIndex = 6;
        else _gridPresetIndex = 7;

        Log($"ACTIVATE — {topology.Monitors.Count} monitor(s), primaryWidth={primaryWidth}, grid={GridPresets[_gridPresetIndex]}col");

        // One overlay per monitor, sized to that monitor's bounds. Every overlay later receives
        // the same RenderScene.
        foreach (var m in topology.Monitors)
        {
            var bounds = new Rect(m.X, m.Y, m.X + m.Width, m.Y + m.Height);
            Log($"  Monitor: {m.DeviceId} bounds={bounds.Left},{bounds.Top},{bounds.Right},{bounds.Bottom} ({bounds.Width}x{bounds.Height}) primary={m.IsPrimary}");
            var overlay = _overlayFactory(bounds);
            overlay.Show();
            _overlays.Add(overlay);
        }

        // Handlers are attached before Install so that no hooked event arrives without a
        // subscriber. Deactivate detaches these same four handlers.
        _mouseInput.MouseDown += OnMouseDown;
        _mouseInput.MouseUp += OnMouseUp;
        _mouseInput.MouseMove += OnMouseMove;    // Shell calls OnMouseMove for routing/suppression
        _mouseInput.MouseWheel += OnMouseWheel;  // Grid preset up/down
        // Set before Install, so clicks and moves are withheld from the windows underneath from
        // the first hooked event.
        _mouseInput.SuppressInput = true;        // Block mouse from reaching underlying windows
        _mouseInput.Install();

        _keyboardInput.KeyDown += HandleKeyDown;
        _keyboardInput.KeyUp += HandleKeyUp;
        _keyboardInput.Install();

        // The initial snapshot is taken after the hooks are in place, and the first RenderAll
        // draws window outlines from it.
        _currentWindows = _windowService.GetAllWindows();
        Log($"  Found {_currentWindows.Count} windows:");
        foreach (var w in _currentWindows)
            Log($"    [{w.NativeHandle}] \"{w.Title}\" ({w.ProcessName}) rect={w.Left},{w.Top},{w.Right},{w.Bottom} mon={w.MonitorIndex}");
        RenderAll();
    }

    private void Deactivate()
    {
        Log("DEACTIVATE");
        // Every mode flag and the selection are reset before the hooks are removed, so a later
        // Activate starts with no drag, resize, distribute or save state left over.
        IsActive = false;
        _isDragging = false;
        _isPendingDrag = false;
        // Input suppression is turned off before the hook is uninstalled, so no event is swallowed
        // while arrange mode ends.
        _mouseInput.SuppressInput = false;
        _isMultiDrag = false;
        _multiDragGroup = [];
        _multiDragProjected = null;
        _isResizing = false;
        _isDistributing = false;
        _isSavingProfile = false;
        _profileNameBuffer = "";
        _selectedHandles.Clear();

        _mouseInput.MouseDown -= OnMouseDown;
        _mouseInput.MouseUp -= OnMouseUp;
        _mouseInput.MouseMove -= OnMouseMove;
        _mouseInput.MouseWheel -= OnMouseWheel;
        _mouseInput.Uninstall();

        _keyboardInput.KeyDown -= HandleKeyDown;
        _keyboardInput.KeyUp -= HandleKeyUp;
        _keyboardInput.Uninstall();

        // Overlays are disposed and the list is emptied, so the next Activate builds fresh ones
        // for the monitor layout at that time.
        foreach (var o in _overlays)
            o.Dispose();
        _overlays.Clear();
    }

    private void OnMouseDown(int x, int y)
    {
        // Every click starts from a fresh window list, so hits and grabbed rectangles reflect
        // windows moved outside arrange mode.
        _currentWindows = _windowService.GetAllWindows();

        // Prefer selected (bold) windows so clicks land on the bold overlay, not behind it.
        WindowSnapshot? hit = null;
        // With exactly one selected window under the cursor, that window wins the hit even if
        // another window comes earlier in the list at that point. With any other selection size,
        // the first matching window in list order is used.
        if (_selectedHandles.Count == 1)
        {
            var selHandle = _selectedHandles.First();
            var selWin = _currentWindows.FirstOrDefault(w => w.NativeHandle == selHandle);
            if (selWin != null && x >= selWin.Left && x < selWin.Right && y >= selWin.Top && y < selWin.Bottom)
                hit = selWin;
        }

        // No selected window under cursor — try any window
        hit ??= _currentWindows.FirstOrDefault(w => x >= w.Left && x < w.Right && y >= w.Top && y < w.Bottom);

        if (hit == null)
        {
            Log($"MouseDown({x},{y}) — no window hit");
            return;
        }

        // Skip excluded windows — arrange mode must be transparent to our own app windows
        if (ExcludeHandles.Contains(hit.NativeHandle))
        {
            Log($"MouseDown({x},{y}) — hit excluded window (app window), ignoring");
            return;
        }

        // All grab state is recorded before the Shift check. A Shift+click therefore still
        // overwrites the dragged handle and rect, but it sets no drag flag, so nothing is moved.
        _draggedRect = new Rect(hit.Left, hit.Top, hit.Right, hit.Bottom);
        _draggedHandle = hit.NativeHandle;
        _dragOffsetX = x - hit.Left;
        _dragOffsetY = y - hit.Top;

        _otherRects = _currentWindows.Where(w => w != hit).Select(w => new Rect(w.Left, w.Top, w.Right, w.Bottom)).ToList();
        var topology = _monitorService.GetCurrentTopology();
        // An out-of-range MonitorIndex falls back to the first monitor's bounds.
        var m = hit.MonitorIndex < topology.Monitors.Count
          ? topology.Monitors[hit.MonitorIndex] : topology.Monitors[0];
        _currentMonitorBounds = new Rect(m.X, m.Y, m.X + m.Width, m.Y + m.Height);

        // At mouse-down, Shift counts as held if either the generic or the left-side key polls
        // down, or if the tracked flag is set. Ctrl is tested the same way.
        bool shiftDown = (_isKeyDown?.Invoke(VK_SHIFT) ?? false) || (_isKeyDown?.Invoke(VK_LSHIFT) ?? false) || _shiftHeld;
        bool ctrlDown = (_isKeyDown?.Invoke(VK_CONTROL) ?? false) || (_isKeyDown?.Invoke(VK_LCONTROL) ?? false) || _ctrlHeld;

        Log($"MouseDown({x},{y}) — hit \"{hit.Title}\" handle={hit.NativeHandle} shift={shiftDown} ctrl={ctrlDown}");

        DebugFileLogger.Log("DRAG",
            $"MouseDown grab: handle=0x{hit.NativeHandle:X} \"{hit.Title}\" " +
            $"snapshot=({hit.Left},{hit.Top},{hit.Right},{hit.Bottom}) " +
            $"monitor={hit.MonitorIndex} monBounds=({_currentMonitorBounds.Left},{_currentMonitorBounds.Top},{_currentMonitorBounds.Right},{_currentMonitorBounds.Bottom})");
        DebugFileLogger.LogWindowInfo("MouseDown-grabbed", hit.NativeHandle);

        // Shift+Click: toggle selection without starting drag
        if (shiftDown)
        {
            var handle = hit.NativeHandle;
            // HashSet.Add returns false when the handle is already present, so one call both
            // detects and performs selection. A second Shift+click on the same window removes it.
            bool added = _selectedHandles.Add(handle);
            if (!added)
                _selectedHandles.Remove(handle);

            Log($"  Shift+Click → {(added ? "SELECT" : "DESELECT")} handle={handle}, total selected={_selectedHandles.Count}");
            RenderAll();
            return;
        }

        // Plain click: clear selection, track origin for click vs drag decision
        if (!_selectedHandles.Contains(hit.NativeHandle))
            _selectedHandles.Clear();

        _isPendingDrag = true;
        _pendingDragStartX = x;
        _pendingDragStartY = y;
        // Starting the commit target at the unmoved rect means a resize or drag that ends before
        // any snapped move still commits the original position.
        _lastSnappedRect = _draggedRect;
        _moveLogThrottle = 0;

        Log($"  → PENDING DRAG (deadzone={DragDeadzone}px)");
        RenderAll();
    }

    private void OnMouseUp(int x, int y)
    {
        // Mouse-up before leaving the deadzone counts as a plain click, and the selection becomes
        // exactly the clicked window, even if a group was selected before.
        if (_isPendingDrag)
        {
            _isPendingDrag = false;
            _selectedHandles.Clear();
            _selectedHandles.Add(_draggedHandle);
            Log($"MouseUp({x},{y}) — click-select handle={_draggedHandle}, total selected=1");
            _currentWindows = _windowService.GetAllWindows();
            RenderAll();
            return;
        }

        if (_isDragging)
        {
            if (_isMultiDrag)
            {
                // The group delta is the primary window's snapped movement from its own starting
                // rect. If the primary snapped from 100 to 112, every member shifts by +12 on X.
                int moveX = _lastSnappedRect.Left - _multiDragGroup.First(g => g.handle == _draggedHandle).origRect.Left;
                int moveY = _lastSnappedRect.Top - _multiDragGroup.First(g => g.handle == _draggedHandle).origRect.Top;
                Log($"MouseUp({x},{y}) {StateTag()} — COMMIT MULTI-DRAG ({_multiDragGroup.Count} windows, delta={moveX},{moveY})");
                DebugFileLogger.Log("COMMIT",
                    $"MULTI-DRAG mouse=({x},{y}) primaryHandle=0x{_draggedHandle:X} " +
                    $"lastSnapped=({_lastSnappedRect.Left},{_lastSnappedRect.Top},{_lastSnappedRect.Right},{_lastSnappedRect.Bottom}) " +
                    $"delta=({moveX},{moveY}) groupSize={_multiDragGroup.Count}");
                // The projection is materialized with ToList before moving, and each member keeps
                // its original width and height, so only position changes for the group.
                foreach (var (handle, newX, newY, newW, newH) in _multiDragGroup.Select(g => (
                    handle: g.handle,
                    newX: g.origRect.Left + moveX,
                    newY: g.origRect.Top + moveY,
                    newW: g.origRect.Width,
                    newH: g.origRect.Height)).ToList())
                {
                    Log($"  MoveWindow({handle}) → {newX},{newY} {newW}x{newH}");
                    _windowService.MoveWindow(handle, newX, newY, newW, newH);
                }
                _isMultiDrag = false;
                _multiDragGroup = [];
                _multiDragProjected = null;
            }
            else
            {
                Log($"MouseUp({x},{y}) {StateTag()} — COMMIT DRAG to {_lastSnappedRect.Left},{_lastSnappedRect.Top} {_lastSnappedRect.Width}x{_lastSnappedRect.Height}");
                DebugFileLogger.Log("COMMIT",
                    $"SINGLE-DRAG mouse=({x},{y}) handle=0x{_draggedHandle:X} " +
                    $"originalRect=({_draggedRect.Left},{_draggedRect.Top},{_draggedRect.Right},{_draggedRect.Bottom}) " +
                    $"lastSnapped=({_lastSnappedRect.Left},{_lastSnappedRect.Top},{_lastSnappedRect.Right},{_lastSnappedRect.Bottom}) " +
                    $"delta=({_lastSnappedRect.Left-_draggedRect.Left},{_lastSnappedRect.Top-_draggedRect.Top})");
                DebugFileLogger.LogWindowInfo("COMMIT-before-move", _draggedHandle);
                // Width and height come from the snapped rect. That rect was made from
                // _draggedRect by MoveTo, so the window keeps its size.
                _windowService.MoveWindow(_draggedHandle, _lastSnappedRect.Left, _lastSnappedRect.Top,
                    _lastSnappedRect.Width, _lastSnappedRect.Height);
            }
            _isDragging = false;
            // After the windows move, the snapshot is refreshed so the next render and the next
            // hit test see the new positions.
            _currentWindows = _windowService.GetAllWindows();
            RenderAll();
            return;
        }

        if (_isResizing)
        {
            Log($"MouseUp({x},{y}) {StateTag()} — COMMIT RESIZE to {_lastSnappedRect.Left},{_lastSnappedRect.Top} {_lastSnappedRect.Width}x{_lastSnappedRect.Height}");
            DebugFileLogger.Log("COMMIT",
                $"RESIZE handle=0x{_draggedHandle:X} " +
                $"original=({_originalDraggedRect.Left},{_originalDraggedRect.Top},{_originalDraggedRect.Right},{_originalDraggedRect.Bottom}) " +
                $"target=({_lastSnappedRect.Left},{_lastSnappedRect.Top},{_lastSnappedRect.Right},{_lastSnappedRect.Bottom})");
            // The resize commit uses the same MoveWindow call as a drag. Left and top change only
            // when a left or top edge was grabbed.
            _windowService.MoveWindow(_draggedHandle, _lastSnappedRect.Left, _lastSnappedRect.Top,
                _lastSnappedRect.Width, _lastSnappedRect.Height);
            _isResizing = false;
            _currentWindows = _windowService.GetAllWindows();
            RenderAll();
            return;
        }

        DebugFileLogger.Log("COMMIT", $"MouseUp({x},{y}) — NOT dragging or resizing, nothing to commit");
    }

    /// <summary>
    /// Called when the mouse moves past the deadzone during PendingDrag.
    /// Runs hit test and transitions to Drag or Resize state.
    /// </summary>
    private void PromotePendingDrag(int x, int y)
    {
        _isPendingDrag = false;

        // Hit test from click origin to determine if this is edge-resize or body drag
        var zone = HitTestEngine.Test(_pendingDragStartX, _pendingDragStartY, _draggedRect, 8);
        Log($"  HitTest: zone={zone} (click at {_pendingDragStartX},{_pendingDragStartY} vs rect {_draggedRect.Left},{_draggedRect.Top},{_draggedRect.Right},{_draggedRect.Bottom}, threshold=8)");

        // HitZone.None is treated like Move (the body), so it starts a move rather than a resize.
        if (zone != HitZone.Move && zone != HitZone.None)
        {
            // Edge resize — the opposite edges stay anchored
            _isResizing = true;
            _resizeZone = zone;
            _originalDraggedRect = _draggedRect;
            _lastSnappedRect = _draggedRect;
            Log($"  → RESIZE MODE ({zone})");
        }
        else
        {
            _isDragging = true;
            // A multi-drag needs the grabbed window to be in the selection and at least two
            // selected windows. Dragging an unselected window, or the only selected one, moves
            // just that window.
            _isMultiDrag = _selectedHandles.Contains(_draggedHandle) && _selectedHandles.Count > 1;

            if (_isMultiDrag)
            {
                _multiDragGroup = [];
                // Group members come from the current snapshot, so a selected handle that no
                // longer appears in it is left out of the group.
                var selectedWindows = _currentWindows.Where(w => _selectedHandles.Contains(w.NativeHandle));
                foreach (var w in selectedWindows)
                {
                    int rdx = w.Left - _draggedRect.Left;
                    int rdy = w.Top - _draggedRect.Top;
                    _multiDragGroup.Add((w.NativeHandle, new Rect(w.Left, w.Top, w.Right, w.Bottom), rdx, rdy));
                }
                Log($"  → MULTI-DRAG MODE ({_multiDragGroup.Count} windows)");
            }
            else
            {
                _isMultiDrag = false;
                _multiDragGroup = [];
                Log($"  → DRAG MODE");
            }
        }
    }

    /// <summary>
    /// Shell calls this on every mouse move (raw, before OS processes it).
    /// Only screen-local modes (Drag, Resize) handle moves — everything else
    /// passes through. This avoids any cross-screen state issues.
    /// </summary>
    private void OnMouseMove(int x, int y)
    {
        // PendingDrag — check deadzone, promote to Drag or Resize
        if (_isPendingDrag)
        {
            int dx = Math.Abs(x - _pendingDragStartX);
            int dy = Math.Abs(y - _pendingDragStartY);
            // Promotion needs movement of more than DragDeadzone pixels on at least one axis. A
            // move of (4,4) from the click stays pending, and a move of (5,0) promotes.
            if (dx <= DragDeadzone && dy <= DragDeadzone)
                return;  // Still in deadzone, no promotion yet

            // After promotion control continues into the drag or resize branch below, so the move
            // that crossed the deadzone already positions the window.
            PromotePendingDrag(x, y);
            // Fall through to handle this move as the first drag/resize move
        }

        // Drag mode
        if (_isDragging)
        {
            // The proposed position keeps the grab offset. With offset (50,20) and the cursor at
            // (300,200), the window's top-left goes to (250,180).
            var proposedX = x - _dragOffsetX;
            var proposedY = y - _dragOffsetY;
            var proposed = _draggedRect.MoveTo(proposedX, proposedY);

            bool shiftReallyDown = (_isKeyDown?.Invoke(VK_SHIFT) ?? false) || _shiftHeld;
            // When a key poll is available, Ctrl during a drag comes only from polling VK_CONTROL.
            // The tracked flag is used only when no poll was supplied.
            bool ctrlReallyDown = _isKeyDown?.Invoke(VK_CONTROL) ?? _ctrlHeld;

            // Shift locks movement to the dominant axis measured from the starting rect. A
            // movement of (30,10) becomes (30,0), and a tie such as (10,10) keeps the vertical
            // movement.
            if (shiftReallyDown)
            {
                int adx = Math.Abs(proposed.Left - _draggedRect.Left);
                int ady = Math.Abs(proposed.Top - _draggedRect.Top);
                proposed = adx > ady
                    ? _draggedRect.MoveTo(proposed.Left, _draggedRect.Top)
                    : _draggedRect.MoveTo(_draggedRect.Left, proposed.Top);
            }

            SnapSettings effectiveSettings;
            if (ctrlReallyDown)
            {
                // With Ctrl held, the snap threshold and grid columns are set to zero and only the
                // configured padding is kept. Without Ctrl, the settings use the active grid
                // preset.
                effectiveSettings = new SnapSettings
                {
                    SnapThreshold = 0,
                    Padding = _settings.Padding,
                    GridColumns = 0,
                };
            }
            else
            {
                effectiveSettings = _settings with { GridColumns = GridPresets[_gridPresetIndex] };
            }

            // Snapping compares the proposed rect against the other windows captured at mouse-down
            // and against the grabbed window's monitor bounds. The snapped rect becomes the commit
            // target.
            var result = SnapEngine.Snap(proposed, _otherRects, _currentMonitorBounds, effectiveSettings);
            _lastSnappedRect = result.SnappedRect;

            _moveLogThrottle++;
            if (_moveLogThrottle % 20 == 1)
            {
                Log($"MouseMove({x},{y}) DRAG — proposed={proposed.Left},{proposed.Top} snapped={result.SnappedRect.Left},{result.SnappedRect.Top} guides={result.GuideLines.Count} spacing={result.SpacingIndicators.Count}");
                DebugFileLogger.Log("DRAG",
                    $"Move#{_moveLogThrottle} mouse=({x},{y}) " +
                    $"proposed=({proposed.Left},{proposed.Top},{proposed.Right},{proposed.Bottom}) " +
                    $"snapped=({result.SnappedRect.Left},{result.SnappedRect.Top},{result.SnappedRect.Right},{result.SnappedRect.Bottom}) " +
                    $"guides={result.GuideLines.Count} snap={effectiveSettings.SnapThreshold} grid={effectiveSettings.GridColumns}");
            }

            if (_isMultiDrag && _multiDragGroup.Count > 0)
            {
                // The delta is measured from the primary window's starting rect, just as in the
                // mouse-up commit, so the preview positions match where the group will be moved.
                int moveX = _lastSnappedRect.Left - _draggedRect.Left;
                int moveY = _lastSnappedRect.Top - _draggedRect.Top;
                _multiDragProjected = _multiDragGroup
                    .Where(g => g.handle != _draggedHandle)
                    .Select(g => g.origRect.MoveTo(
                        g.origRect.Left + moveX,
                        g.origRect.Top + moveY))
                    .ToList();
            }
            else
            {
                _multiDragProjected = null;
            }

            long now = DateTime.UtcNow.Ticks;
            // Renders are throttled, but _lastSnappedRect is updated on every move, so the
            // committed position is never behind the cursor even when a frame is skipped.
            if (now - _lastRenderTicks >= RenderIntervalTicks)
            {
                _lastRenderTicks = now;
                RenderAll(result);
            }
        }
        // Resize mode
        else if (_isResizing)
        {
            // Aspect locking during resize uses only the tracked Shift flag, unlike drag, which
            // also polls the key.
            var resizedRect = ComputeResizedRect(x, y, _originalDraggedRect, _resizeZone, constrainAspect: _shiftHeld);
            _lastSnappedRect = resizedRect;

            _moveLogThrottle++;
            if (_moveLogThrottle % 20 == 1)
            {
                Log($"MouseMove({x},{y}) RESIZE({_resizeZone}) — original={_originalDraggedRect.Left},{_originalDraggedRect.Top},{_originalDraggedRect.Right},{_originalDraggedRect.Bottom} → resized={resizedRect.Left},{resizedRect.Top},{resizedRect.Right},{resizedRect.Bottom} ({resizedRect.Width}x{resizedRect.Height})");
            }

            long now = DateTime.UtcNow.Ticks;
            if (now - _lastRenderTicks >= RenderIntervalTicks)
            {
                _lastRenderTicks = now;
                // During a resize the scene is built here instead of through RenderAll. It carries
                // only the grid settings, the ghost rect and the selection, with no window
                // outlines.
                var scene = new RenderScene
                {
                    GridSettings = new SnapSettings
                    {
                        SnapThreshold = _settings.SnapThreshold,
                        Padding = _settings.Padding,
                        GridColumns = GridPresets[_gridPresetIndex],
                    },
                    GhostRect = resizedRect,
                    SelectedRects = BuildSelectedRects(),
                };
                foreach (var overlay in _overlays)
                    overlay.Render(scene);
            }
        }
    }

    /// <summary>
    /// Computes a resized rect based on which edge zone the user grabbed.
    /// Non-Body zones are just their own edges — the opposite edge anchors.
    /// With constrainAspect, the aspect ratio is preserved (Shift+drag).
    /// </summary>
    private static Rect ComputeResizedRect(int mouseX, int mouseY, Rect original, HitZone zone, bool constrainAspect)
    {
        int left = original.Left;
        int top = original.Top;
        int right = original.Right;
        int bottom = original.Bottom;

        // Each zone moves only its own edges to the cursor, so the opposite edges stay fixed.
        // BottomRight sets right and bottom, while Top sets only top.
        if (zone is HitZone.Left or HitZone.TopLeft or HitZone.BottomLeft)
            left = mouseX;
        if (zone is HitZone.Right or HitZone.TopRight or HitZone.BottomRight)
            right = mouseX;
        if (zone is HitZone.Top or HitZone.TopLeft or HitZone.TopRight)
            top = mouseY;
        if (zone is HitZone.Bottom or HitZone.BottomLeft or HitZone.BottomRight)
            bottom = mouseY;

        // The aspect branch is skipped for a zero-sized original, which avoids dividing by zero
        // height.
        if (constrainAspect && original.Width > 0 && original.Height > 0)
        {
            double aspect = (double)original.Width / original.Height;
            int w = right - left;
            int h = bottom - top;

            // Set both to the minimum of width/height-based sizing
            // so neither dimension exceeds what would preserve the aspect
            if (w > (int)(h * aspect))
                w = (int)(h * aspect);
            else
                h = (int)(w / aspect);

            // Right and bottom are derived again from left and top, so the constrained size always
            // grows from the top-left corner whichever edge was grabbed.
            right = left + w;
            bottom = top + h;
        }

        return new Rect(left, top, right, bottom);
    }

    /// <summary>Builds RenderScene.SelectedRects from current window snapshot and selection state.</summary>
    private List<Rect>? BuildSelectedRects()
    {
        // Returns null rather than an empty list whenever nothing selected is in the snapshot, so
        // the scene has no selection to draw.
        if (_selectedHandles.Count == 0 || _currentWindows.Count == 0) return null;
        var rects = _currentWindows
            .Where(w => _selectedHandles.Contains(w.NativeHandle))
            .Select(w => new Rect(w.Left, w.Top, w.Right, w.Bottom))
            .ToList();
        return rects.Count > 0 ? rects : null;
    }

    /// <summary>
    /// Mouse wheel: change grid column count through presets.
    /// Scroll up → more columns (finer alignment).
    /// Scroll down → fewer columns (bigger snap target zones).
    /// </summary>
    private void OnMouseWheel(int delta)
    {
        int oldPreset = _gridPresetIndex;
        // The index is clamped to the preset array. At index 0 a scroll up does nothing, and at
        // the last index, zero columns, a scroll down does nothing. Only the sign of delta
        // matters.
        if (delta > 0 && _gridPresetIndex > 0)
            _gridPresetIndex--;
        else if (delta < 0 && _gridPresetIndex < GridPresets.Length - 1)
            _gridPresetIndex++;

        Log($"MouseWheel(delta={delta}) — grid {GridPresets[oldPreset]}col → {GridPresets[_gridPresetIndex]}col (index {oldPreset}→{_gridPresetIndex})");
        RenderAll();
    }

    private void RenderAll(SnapResult? snapResult = null)
    {
        // Distribute targets are shown as preview rects only while distribute mode is active.
        var targetGhosts = _isDistributing
            ? _distributeTargets.Select(t => t.newRect).ToList()
            : null;

        string? inputPrompt = null;
        string? inputText = null;
        if (_isSavingProfile)
        {
            if (_isConfirmingOverwrite)
            {
                // The confirmation replaces the name list, so the input text is left empty while
                // it is shown.
                inputPrompt = $"Overwrite \"{_profileNameBuffer}\"?  Enter=Yes, Esc=Cancel";
                inputText = "";
            }
            else
            {
                bool hasNames = _existingProfileNames.Count > 0;
                inputPrompt = hasNames
                    ? "Save profile (↑↓ browse, type new, Enter save, Esc cancel):"
                    : "Save profile (Enter to save, Esc to cancel):";

                var sb = new System.Text.StringBuilder();
                sb.Append(_profileNameBuffer);
                if (hasNames)
                {
                    sb.AppendLine();
                    int start = 0;
                    int end = _existingProfileNames.Count;
                    // Show at most 6 names, scrolled so the selected item stays visible
                    const int maxShow = 6;
                    // The list shows a window of six names that scrolls to keep the chosen name on
                    // the last visible row. With 10 names and index 7 chosen, rows 2 to 7 are
                    // shown, followed by "+2 more".
                    if (_selectedProfileIndex >= maxShow)
                        start = _selectedProfileIndex - maxShow + 1;
                    end = Math.Min(start + maxShow, _existingProfileNames.Count);
                    for (int i = start; i < end; i++)
                    {
                        var marker = i == _selectedProfileIndex ? "► " : "  ";
                        sb.AppendLine($"{marker}{_existingProfileNames[i]}");
                    }
                    if (end < _existingProfileNames.Count)
                        sb.AppendLine($"  ... +{_existingProfileNames.Count - end} more");
                }
                inputText = sb.ToString();
            }
        }

        List<WindowRectInfo>? windows = null;
        if (_currentWindows.Count > 0)
        {
            // Window outlines leave out excluded windows, and during a drag or resize they also
            // leave out the grabbed window so only its ghost is drawn. Each entry is marked
            // selected or not.
            windows = _currentWindows
                .Where(w => !ExcludeHandles.Contains(w.NativeHandle))
                // Exclude the dragged window while its position is rendered by GhostRect
                .Where(w => !(_isDragging || _isResizing) || w.NativeHandle != _draggedHandle)
                .Select(w => new WindowRectInfo(
                    new Rect(w.Left, w.Top, w.Right, w.Bottom),
                    w.Title,
                    w.ProcessName,
                    _selectedHandles.Contains(w.NativeHandle)))
                .ToList();
        }

        var scene = new RenderScene
        {
            GridSettings = new SnapSettings
            {
                SnapThreshold = _settings.SnapThreshold,
                Padding = _settings.Padding,
                GridColumns = GridPresets[_gridPresetIndex],
            },
            SnapResult = snapResult,
            // Ghost only while a drag or resize is in progress
            GhostRect = _isDragging || _isResizing ? snapResult?.SnappedRect : null,
            SelectedRects = (_isMultiDrag && _isDragging)
                ? _multiDragProjected
                : BuildSelectedRects(),
            DistributePreview = targetGhosts,
            WindowRects = windows,
            InputPrompt = inputPrompt,
            InputText = inputText,
        };
        foreach (var overlay in _overlays)
            overlay.Render(scene);
    }

    // --- Binding check helper ---

    /// <summary>
    /// Returns true if the given VK key code matches the user's key binding for the specified
    /// action, using the actively-tracked modifier state.
    /// </summary>
    private bool IsBinding(string action, int keyCode)
    {
        if (!_keyBindings.TryGetValue(action, out var combo))
            return false;
        // Ctrl comes from either tracked or polled state, Win only from polled state, and Shift
        // uses only the tracked flag.
        bool ctrl = _ctrlHeld || (_isKeyDown?.Invoke(VK_LCONTROL) ?? false) || (_isKeyDown?.Invoke(VK_CONTROL) ?? false);
        bool win = (_isKeyDown?.Invoke(VK_LWIN) ?? false) || (_isKeyDown?.Invoke(VK_RWIN) ?? false);
        // Alt is always passed as released, so a binding that needs Alt cannot match here.
        return combo.Matches(keyCode, ctrl: ctrl, shift: _shiftHeld, alt: false, win: win);
    }

    public void HandleKeyDown(int keyCode)
    {
        // The readable key name is used only for logging. Codes outside the named keys, letters
        // and digits are shown as two-digit hex.
        var keyName = keyCode switch
        {
            VK_SHIFT  => "Shift",
            VK_CONTROL => "Ctrl",
            VK_ESCAPE => "Escape",
            VK_RETURN => "Enter",
            VK_BACK   => "Backspace",
            VK_SPACE  => "Space",
            >= VK_A and <= VK_Z => ((char)('A' + (keyCode - VK_A))).ToString(),
            >= VK_0 and <= VK_9 => ((char)('0' + (keyCode - VK_0))).ToString(),
            _ => $"0x{keyCode:X2}",
        };
        // Don't log modifier key presses individually — tracked via StateTag and modifier state transitions
        if (keyCode is not (VK_SHIFT or VK_CONTROL or VK_LSHIFT or VK_RSHIFT or VK_LCONTROL or VK_RCONTROL))
            Log($"KeyDown({keyName}) {StateTag()}");

        // Track modifier state locally — key state polling is unreliable during active drags
        switch (keyCode)
        {
            // Modifiers are tracked before the save-prompt check, so Shift and Ctrl state stays
            // correct even while typing a profile name.
            case VK_SHIFT or VK_LSHIFT or VK_RSHIFT: _shiftHeld = true; break;
            case VK_CONTROL or VK_LCONTROL or VK_RCONTROL: _ctrlHeld = true; break;
        }

        // Save profile prompt: intercept printable keys for name input
        if (_isSavingProfile)
        {
            HandleSaveInput(keyCode);
            return;
        }

        // Check Escape first — always a special VK
        if (keyCode == VK_ESCAPE)
        {
            HandleEscape();
            return;
        }

        // Enter confirms distribute preview — special case, not configurable
        if (keyCode == VK_RETURN && _isDistributing)
        {
            CommitDistribute();
            return;
        }

        // Select all — configurable binding
        if (IsBinding("arrange.select_all", keyCode))
        {
            SelectAllOnMonitor();
            return;
        }

        // Binding checks run in a fixed order and the first match returns. If two actions share a
        // key, the earlier action wins, or a later one when the earlier's selection-count
        // condition fails.
        if (IsBinding("arrange.distribute", keyCode) && _selectedHandles.Count >= 2)
        {
            Log($"  → Enter distribute mode ({_selectedHandles.Count} selected)");
            EnterDistributeMode();
            return;
        }

        if (IsBinding("arrange.align_left", keyCode) && _selectedHandles.Count >= 2)
        {
            ApplyAlign(AlignMode.Left);
            return;
        }

        if (IsBinding("arrange.align_right", keyCode) && _selectedHandles.Count >= 2)
        {
            ApplyAlign(AlignMode.Right);
            return;
        }

        if (IsBinding("arrange.align_top", keyCode) && _selectedHandles.Count >= 2)
        {
            ApplyAlign(AlignMode.Top);
            return;
        }

        if (IsBinding("arrange.align_bottom", keyCode) && _selectedHandles.Count >= 2)
        {
            ApplyAlign(AlignMode.Bottom);
            return;
        }

        // The three center actions act on the monitor with one selected window and align the group
        // relative to each other when more are selected.
        if (IsBinding("arrange.center_horizontal", keyCode) && _selectedHandles.Count >= 1)
        {
            if (_selectedHandles.Count == 1)
                CenterOnMonitor(horizontal: true, vertical: false);
            else
                ApplyAlign(AlignMode.CenterHorizontal);
            return;
        }

        if (IsBinding("arrange.center_vertical", keyCode) && _selectedHandles.Count >= 1)
        {
            if (_selectedHandles.Count == 1)
                CenterOnMonitor(horizontal: false, vertical: true);
            else
                ApplyAlign(AlignMode.CenterVertical);
            return;
        }

        if (IsBinding("arrange.center_monitor", keyCode) && _selectedHandles.Count >= 1)
        {
            if (_selectedHandles.Count == 1)
                CenterOnMonitor(horizontal: true, vertical: true);
            else
                ApplyAlign(AlignMode.Center);
            return;
        }

        // Window cycling under cursor (configurable)
        if (IsBinding("arrange.cycle_window", keyCode))
        {
            CycleWindowUnderCursor();
            return;
        }

        // The save binding is checked last and has no selection requirement. The profile takes
        // every non-excluded window, not just the selected ones.
        if (IsBinding("arrange.save_profile", keyCode))
            EnterSaveMode();
    }

    private void HandleEscape()
    {
        // Escape undoes one layer at a time in this priority: distribute preview, pending drag,
        // drag, resize, selection, and only then leaves arrange mode. Cancelling a drag or resize
        // moves no window because nothing is committed.
        if (_isDistributing) { Log("  → Cancel distribute"); _isDistributing = false; _distributeTargets.Clear(); RenderAll(); }
        else if (_isPendingDrag) { Log("  → Cancel pending drag"); _isPendingDrag = false; RenderAll(); }
        else if (_isDragging) { Log("  → Cancel drag"); _isDragging = false; RenderAll(); }
        else if (_isResizing) { Log("  → Cancel resize"); _isResizing = false; RenderAll(); }
        else if (_selectedHandles.Count > 0)
        {
            Log($"  → Deselect all ({_selectedHandles.Count} selected)");
            _selectedHandles.Clear();
            RenderAll();
        }
        else { Log("  → Deactivate arrange mode"); Deactivate(); }
    }

    private void CommitDistribute()
    {
        Log($"  → COMMIT DISTRIBUTE ({_distributeTargets.Count} windows)");
        // Each target pairs a handle with its final rect, so windows are moved and resized in the
        // order they were sorted along the distribute axis.
        foreach (var (hwnd, newRect) in _distributeTargets)
        {
            Log($"    MoveWindow({hwnd}) → {newRect.Left},{newRect.Top} {newRect.Width}x{newRect.Height}");
            _windowService.MoveWindow(hwnd, newRect.Left, newRect.Top, newRect.Width, newRect.Height);
        }
        _isDistributing = false;
        _distributeTargets.Clear();
        // A committed distribute also clears the selection, as align and center do.
        _selectedHandles.Clear();
        _currentWindows = _windowService.GetAllWindows();
        RenderAll();
    }

    /// <summary>
    /// Selects all windows that are on the same monitor as the current cursor position.
    /// Replaces the current selection set entirely — excludes our own app windows.
    /// </summary>
    private void SelectAllOnMonitor()
    {
        _currentWindows = _windowService.GetAllWindows();
        _selectedHandles.Clear();

        // Detect which monitor the cursor is on to filter
        var cursorPos = _getCursorPos?.Invoke() ?? (0, 0);
        var monitorBounds = GetMonitorBoundsAt(cursorPos.x, cursorPos.y);

        Log($"  Ctrl+A: {_currentWindows.Count} windows from GetAllWindows, cursor at {cursorPos.x},{cursorPos.y}, monitor={monitorBounds?.Left},{monitorBounds?.Top},{monitorBounds?.Right},{monitorBounds?.Bottom}");
        foreach (var w in _currentWindows)
        {
            // If no monitor contains the cursor point, the monitor filter is skipped and every
            // non-excluded window is selected.
            bool onMon = monitorBounds == null || IsWindowOnMonitor(w, monitorBounds.Value);
            Log($"    [{w.NativeHandle}] \"{w.Title}\" ({w.ProcessName}) mon={w.MonitorIndex} onMon={onMon}");
            if (onMon && !ExcludeHandles.Contains(w.NativeHandle))
                _selectedHandles.Add(w.NativeHandle);
        }
        Log($"  → SELECT ALL on monitor ({_selectedHandles.Count}/{_currentWindows.Count} windows)");
        RenderAll();
    }

    private void EnterDistributeMode()
    {
        _currentWindows = _windowService.GetAllWindows();

        var selected = _currentWindows
            .Where(w => _selectedHandles.Contains(w.NativeHandle))
            .Select(w => (w.NativeHandle, Rect: new Rect(w.Left, w.Top, w.Right, w.Bottom)))
            .ToList();

        // Fewer than two selected windows in the fresh snapshot leaves distribute mode off, even
        // though the key handler already checked the selection count.
        if (selected.Count < 2) return;

        // Use the monitor bounds captured at the last mouse-down
        var monBounds = _currentMonitorBounds;

        var result = DistributeEngine.Distribute(
            selected.Select(s => s.Rect).ToList(),
            monBounds,
            _settings.Padding);

        Log($"  DistributeEngine: axis={result.Axis}, bounds={monBounds.Left},{monBounds.Top},{monBounds.Right},{monBounds.Bottom}");

        // Sort selected windows along the distribution axis (left→right or top→bottom)
        // before assigning, so target rect [i] goes to the i-th window by position.
        var sorted = result.Axis == DistributeAxis.Horizontal
            ? selected.OrderBy(s => s.Rect.Left).ToList()
            : selected.OrderBy(s => s.Rect.Top).ToList();

        _distributeTargets = [];
        // The loop count comes from the engine result, so each returned position is matched with
        // the sorted window at the same index.
        for (int i = 0; i < result.Positions.Count; i++)
        {
            _distributeTargets.Add((sorted[i].NativeHandle, result.Positions[i]));
            Log($"    Window {sorted[i].NativeHandle}: {sorted[i].Rect.Left},{sorted[i].Rect.Top} → {result.Positions[i].Left},{result.Positions[i].Top}");
        }

        _isDistributing = true;
        RenderAll();
    }

    // --- Center on monitor ---

    private void CenterOnMonitor(bool horizontal, bool vertical)
    {
        // Reached only with exactly one selected window. It uses the existing snapshot and does
        // nothing if that handle is no longer in it.
        var handle = _selectedHandles.First();
        var w = _currentWindows.FirstOrDefault(w => w.NativeHandle == handle);
        if (w == null) return;

        var rect = new Rect(w.Left, w.Top, w.Right, w.Bottom);

        // Find which monitor contains this window's center
        int windowCenterX = (w.Left + w.Right) / 2;
        int windowCenterY = (w.Top + w.Bottom) / 2;

        var monitorBounds = GetMonitorBoundsAt(windowCenterX, windowCenterY);
        if (monitorBounds == null)
            return;

        var monBounds = monitorBounds.Value;
        // Integer division centers the window and rounds toward zero. A 1000-wide window on a
        // monitor spanning 0 to 1920 gets left 460, and an axis that is not centered keeps its
        // current coordinate.
        int targetX = horizontal
            ? monBounds.Left + (monBounds.Width - rect.Width) / 2
            : rect.Left;
        int targetY = vertical
            ? monBounds.Top + (monBounds.Height - rect.Height) / 2
            : rect.Top;

        Log($"  → CENTER ON MONITOR h={horizontal} v={vertical}: ({rect.Left},{rect.Top}) → ({targetX},{targetY})");
        _windowService.MoveWindow(handle, targetX, targetY, rect.Width, rect.Height);
        _selectedHandles.Clear();
        _currentWindows = _windowService.GetAllWindows();
        RenderAll();
    }

    /// <summary>
    /// Cycle through the windows under the cursor.
    /// Each press selects the next window under the cursor, wrapping around.
    /// </summary>
    private void CycleWindowUnderCursor()
    {
        var cursorPos = _getCursorPos?.Invoke() ?? (0, 0);

        // Uses the existing snapshot in list order and leaves out excluded windows, with the same
        // half-open containment as mouse-down hit testing.
        var overlapping = _currentWindows
            .Where(w => !ExcludeHandles.Contains(w.NativeHandle)
                && cursorPos.x >= w.Left && cursorPos.x < w.Right
                && cursorPos.y >= w.Top && cursorPos.y < w.Bottom)
            .ToList();

        if (overlapping.Count == 0) return;

        int currentIdx = -1;
        if (_selectedHandles.Count == 1)
        {
            var sel = _selectedHandles.First();
            currentIdx = overlapping.FindIndex(w => w.NativeHandle == sel);
        }

        // When the current single selection is not under the cursor, currentIdx stays -1 and the
        // first overlapping window is chosen. With three windows under the cursor and the third
        // selected, the index wraps to 0.
        int nextIdx = (currentIdx + 1) % overlapping.Count;
        var next = overlapping[nextIdx];
        _selectedHandles.Clear();
        _selectedHandles.Add(next.NativeHandle);

        Log($"  Tab → cycle to \"{next.Title}\" ({next.ProcessName}) handle={next.NativeHandle} [{nextIdx + 1}/{overlapping.Count}]");
        RenderAll();
    }

    // --- Align ---

    private void ApplyAlign(AlignMode mode)
    {
        _currentWindows = _windowService.GetAllWindows();
        // The fresh snapshot decides which selected windows exist, so closed windows drop out
        // before aligning.
        var targets = _currentWindows
            .Where(w => _selectedHandles.Contains(w.NativeHandle))
            .Select(w => (w.NativeHandle, Rect: new Rect(w.Left, w.Top, w.Right, w.Bottom)))
            .ToList();

        if (targets.Count < 2) return;

        var aligned = AlignEngine.Align(targets.Select(t => t.Rect).ToList(), mode);
        Log($"  → ALIGN {mode} ({targets.Count} windows)");
        // Each aligned rect is paired with targets[i] by position, so the result list is read in
        // the same order as the rects passed in.
        for (int i = 0; i < aligned.Count; i++)
        {
            var a = aligned[i];
            var (hwnd, _) = targets[i];
            Log($"    MoveWindow({hwnd}) → {a.Left},{a.Top} {a.Width}x{a.Height}");
            _windowService.MoveWindow(hwnd, a.Left, a.Top, a.Width, a.Height);
        }

        _selectedHandles.Clear();
        _currentWindows = _windowService.GetAllWindows();
        RenderAll();
    }

    // --- Save Profile ---

    private void EnterSaveMode()
    {
        _isSavingProfile = true;
        _isConfirmingOverwrite = false;
        // The prompt opens with the last saved name already in the buffer, so pressing Enter right
        // away saves over that profile after confirmation.
        _profileNameBuffer = LastProfileName ?? "";
        _selectedProfileIndex = -1;

        // Load existing profile names for quick-select
        if (_profileService != null)
        {
            // Profile names load in the background, and the prompt renders at once without them.
            // When the list arrives through _dispatch, the names are stored newest first and the
            // overlay is drawn again.
            _ = Task.Run(async () =>
            {
                var profiles = await _profileService.ListProfilesAsync();
                var names = profiles.OrderByDescending(p => p.UpdatedAt)
                                    .Select(p => p.Name)
                                    .ToList();
                _dispatch(() =>
                {
                    _existingProfileNames = names;
                    // If the prefilled name matches an existing profile, pre-select it
                    if (_profileNameBuffer.Length > 0)
                    {
                        // Pre-selection ignores case, so a remembered "Work" selects a stored
                        // "work". That keeps Up/Down browsing in step with the prefilled name.
                        int idx = _existingProfileNames.FindIndex(n =>
                            string.Equals(n, _profileNameBuffer, StringComparison.OrdinalIgnoreCase));
                        if (idx >= 0)
                            _selectedProfileIndex = idx;
                    }
                    Log($"  → Enter save mode (prefilled: \"{_profileNameBuffer}\", {_existingProfileNames.Count} existing)");
                    RenderAll();
                });
            });
        }

        RenderAll();
    }

    private void CommitSave()
    {
        // An empty name, or no profile service, closes the prompt without saving. The overlay is
        // not re-rendered here.
        if (_profileNameBuffer.Length == 0 || _profileService == null)
        {
            Log($"  Save skipped (empty name or no profile service)");
            ExitSaveMode();
            return;
        }

        // Check if a profile with this name already exists
        bool exists = _existingProfileNames.Any(n =>
            string.Equals(n, _profileNameBuffer, StringComparison.OrdinalIgnoreCase));

        if (exists && !_isConfirmingOverwrite)
        {
            _isConfirmingOverwrite = true;
            Log($"  Confirming overwrite of \"{_profileNameBuffer}\"");
            RenderAll();
            return;
        }

        // The name, window list and topology are captured on the calling thread before the
        // background task starts, so later edits to the buffer cannot change what is saved.
        var nameToSave = _profileNameBuffer;
        Log($"  SAVE PROFILE \"{nameToSave}\"");
        var windows = _windowService.GetAllWindows()
            .Where(w => !ExcludeHandles.Contains(w.NativeHandle))
            .ToList();
        var topology = _monitorService.GetCurrentTopology();
        _ = Task.Run(async () =>
        {
            var profile = await _profileService.SaveProfileAsync(nameToSave, windows, topology);
            Log($"  Profile saved ({windows.Count} windows)");
            // Prompt state is cleared only after a successful save, through the dispatcher. If the
            // save throws, the continuation only logs the base exception and the prompt stays
            // open.
            _dispatch(() =>
            {
                LastProfileName = nameToSave;
                ProfileSaved?.Invoke(profile);
                _isSavingProfile = false;
                _isConfirmingOverwrite = false;
                _profileNameBuffer = "";
                _existingProfileNames = [];
                _selectedProfileIndex = -1;
                RenderAll();
            });
        }).ContinueWith(t => Log($"  Profile save failed: {t.Exception!.GetBaseException().Message}"),
            TaskContinuationOptions.OnlyOnFaulted);
    }

    /// <summary>
    /// Clears prompt state without rendering, so each caller decides whether to redraw.
    /// </summary>
    private void ExitSaveMode()
    {
        _isSavingProfile = false;
        _isConfirmingOverwrite = false;
        _profileNameBuffer = "";
        _existingProfileNames = [];
        _selectedProfileIndex = -1;
    }

    /// <summary>
    /// Processes key input while the save-profile name prompt is active.
    /// Handles text entry, Up/Down name browsing, Enter to commit, Escape to cancel,
    /// and overwrite confirmation when an existing name is entered.
    /// </summary>
    private void HandleSaveInput(int keyCode)
    {
        if (_isConfirmingOverwrite)
        {
            // While confirming, every key other than Enter and Escape is ignored. Escape returns
            // to editing and keeps the typed name.
            switch (keyCode)
            {
                case VK_RETURN:
                    CommitSave();
                    break;
                case VK_ESCAPE:
                    _isConfirmingOverwrite = false;
                    RenderAll();
                    break;
            }
            return;
        }

        switch (keyCode)
        {
            case VK_ESCAPE:
                Log($"  Save cancelled (buffer was \"{_profileNameBuffer}\")");
                ExitSaveMode();
                RenderAll();
                break;

            case VK_RETURN:
                CommitSave();
                break;

            case VK_UP:
                if (_existingProfileNames.Count > 0)
                {
                    // Up wraps from the first name, or from no choice (-1), to the last name. Down
                    // wraps from the last name to the first, and from -1 it goes to index 0.
                    _selectedProfileIndex = _selectedProfileIndex <= 0
                        ? _existingProfileNames.Count - 1
                        : _selectedProfileIndex - 1;
                    _profileNameBuffer = _existingProfileNames[_selectedProfileIndex];
                    Log($"  ↑ Select \"{_profileNameBuffer}\" [{_selectedProfileIndex}]");
                    RenderAll();
                }
                break;

            case VK_DOWN:
                if (_existingProfileNames.Count > 0)
                {
                    _selectedProfileIndex = (_selectedProfileIndex + 1) % _existingProfileNames.Count;
                    _profileNameBuffer = _existingProfileNames[_selectedProfileIndex];
                    Log($"  ↓ Select \"{_profileNameBuffer}\" [{_selectedProfileIndex}]");
                    RenderAll();
                }
                break;

            // Any edit detaches the buffer from the browsed list by resetting the index to -1 and
            // dropping a pending overwrite confirmation.
            case VK_BACK:
                if (_profileNameBuffer.Length > 0)
                    _profileNameBuffer = _profileNameBuffer[..^1];
                _selectedProfileIndex = -1;
                _isConfirmingOverwrite = false;
                RenderAll();
                break;

            case VK_SPACE:
                _profileNameBuffer += " ";
                _selectedProfileIndex = -1;
                _isConfirmingOverwrite = false;
                RenderAll();
                break;

            default:
                // Only letters and digits are typed, and letters become lowercase. Other keys
                // leave the buffer unchanged but still cause a render.
                var ch = VkToChar(keyCode);
                if (ch != null)
                {
                    _profileNameBuffer += ch;
                    _selectedProfileIndex = -1;
                    _isConfirmingOverwrite = false;
                }
                RenderAll();
                break;
        }
    }

    /// <summary>Maps a VK_* code to a lowercase letter or digit if printable.</summary>
    private static char? VkToChar(int vk)
    {
        // Digits map straight through, and letters map to lowercase, so VK_D becomes 'd'.
        if (vk is >= VK_A and <= VK_Z)
            return (char)('a' + (vk - VK_A));
        if (vk is >= VK_0 and <= VK_9)
            return (char)('0' + (vk - VK_0));
        return null;
    }

    public void HandleKeyUp(int keyCode)
    {
        // Modifier key releases always clear held state, even when the save prompt is active.
        if (keyCode is VK_SHIFT or VK_LSHIFT or VK_RSHIFT) _shiftHeld = false;
        else if (keyCode is VK_CONTROL or VK_LCONTROL or VK_RCONTROL) _ctrlHeld = false;
    }

    public void Dispose()
    {
        // Deactivate runs first so handlers are detached and overlays disposed before the input
        // sources themselves are disposed.
        Deactivate();
        _mouseInput.Dispose();
        _keyboardInput.Dispose();
    }
}
