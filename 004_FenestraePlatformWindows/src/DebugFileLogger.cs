using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Text;
using Common.Platform.Windows.Interop;
using Fenestrae.Platform.Windows.Interop;

namespace Fenestrae.Platform.Windows;

/// <summary>
/// Standalone file-based debug logger. Writes categorized, timestamped entries
/// to %LOCALAPPDATA%\Fenestrae\debug.log. Rotates at 2 MB. Flushes async every 500 ms.
/// </summary>
public static class DebugFileLogger
{
    /// <summary>
    /// Rotation threshold: 2 * 1024 * 1024 = 2,097,152 bytes, checked only at flush time, so the
    /// file can exceed it by one batch.
    /// </summary>
    private const long MaxFileSize = 2 * 1024 * 1024;
    private static readonly string LogDir;
    private static readonly string LogPath;
    private static readonly string OldLogPath;
    private static readonly ConcurrentQueue<string> _queue;
    private static readonly Timer? _flushTimer;
    private static readonly object _fileLock;
    /// <summary>
    /// Debug mode starts off, so Log and LogWindowInfo drop everything until SetDebugMode(true);
    /// LogInfo ignores this flag.
    /// </summary>
    private static bool _enabled;

    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
    private static extern long GetWindowLongPtr(nint hWnd, int nIndex);

    static DebugFileLogger()
    {
        LogDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Fenestrae");
        LogPath = Path.Combine(LogDir, "debug.log");
        OldLogPath = Path.Combine(LogDir, "debug.old.log");
        _queue = new ConcurrentQueue<string>();
        _fileLock = new object();

        // Must run before the timer starts, since Flush appends to a file inside this folder and
        // would fail if the folder did not exist.
        Directory.CreateDirectory(LogDir);

        // Periodic flush: writes queued entries to disk in the background
        _flushTimer = new Timer(_ => Flush(), null,
            TimeSpan.FromMilliseconds(500),
            TimeSpan.FromMilliseconds(500));
    }

    /// <summary>Full path to the debug log file.</summary>
    public static string FilePath => LogPath;

    /// <summary>
    /// Log an entry with a category tag (always writes, bypasses debug mode check).
    /// </summary>
    public static void LogInfo(string category, string message)
    {
        // Local time with milliseconds only, no date; entries spanning midnight or both rotated
        // files are ordered only by file position.
        var entry = $"[{DateTime.Now:HH:mm:ss.fff}] [{category}] {message}";
        _queue.Enqueue(entry);
    }

    /// <summary>
    /// Log an entry with a category tag (e.g. "WIN", "MOVE", "ERR").
    /// </summary>
    public static void Log(string category, string message)
    {
        if (!_enabled) return;
        var entry = $"[{DateTime.Now:HH:mm:ss.fff}] [{category}] {message}";
        _queue.Enqueue(entry);
    }

    /// <summary>
    /// Log detailed info about a window including title, class, screen rect,
    /// placement, visibility, shell/ex styles.
    /// </summary>
    public static void LogWindowInfo(string label, IntPtr hwnd)
    {
        if (!_enabled) return;
        try
        {
            var sb = new StringBuilder(256);
            // Titles longer than 255 characters are cut off here; the buffer caps what is logged.
            User32.GetWindowText(hwnd, sb, sb.Capacity);
            var title = sb.ToString();

            var cls = new StringBuilder(256);
            User32.GetClassName(hwnd, cls, cls.Capacity);
            var className = cls.ToString();

            User32.GetWindowRect(hwnd, out var rect);

            var placement = new WINDOWPLACEMENT();
            // GetWindowPlacement requires Length set to the struct size first, or the call fails
            // and placement stays zeroed.
            placement.Length = (uint)Marshal.SizeOf<WINDOWPLACEMENT>();
            User32.GetWindowPlacement(hwnd, ref placement);

            // -16 is GWL_STYLE and -20 is GWL_EXSTYLE.
            var style = GetWindowLongPtr(hwnd, -16);
            var exStyle = GetWindowLongPtr(hwnd, -20);
            var visible = User32.IsWindowVisible(hwnd);

            Log("WIN-INFO",
                $"{label} hwnd=0x{hwnd:X} title=\"{title}\" class=\"{className}\" " +
                $"screenRect=({rect.Left},{rect.Top},{rect.Right},{rect.Bottom}) " +
                $"placementNormal=({placement.NormalPosition.Left},{placement.NormalPosition.Top},{placement.NormalPosition.Right},{placement.NormalPosition.Bottom}) " +
                $"showCmd={placement.ShowCmd} style=0x{style:X} exStyle=0x{exStyle:X} visible={visible}");
        }
        catch (Exception ex)
        {
            Log("WIN-INFO", $"{label} hwnd=0x{hwnd:X} ERROR: {ex.Message}");
        }
    }

    /// <summary>
    /// Wraps User32.SetWindowPos with full before/after diagnostic logging.
    /// Returns the result (true = success). Call this INSTEAD of User32.SetWindowPos for any move operation.
    /// </summary>
    public static bool LoggedSetWindowPos(IntPtr hwnd, int x, int y, int w, int h, uint flags, string context)
    {
        // Capture BEFORE state
        User32.GetWindowRect(hwnd, out var beforeRect);
        // Length must be set before GetWindowPlacement or the before-state showCmd is not filled
        // in.
        var beforePlacement = new WINDOWPLACEMENT();
        beforePlacement.Length = (uint)Marshal.SizeOf<WINDOWPLACEMENT>();
        User32.GetWindowPlacement(hwnd, ref beforePlacement);

        Log("MOVE",
            $"{context} BEFORE: hwnd=0x{hwnd:X} " +
            $"screenRect=({beforeRect.Left},{beforeRect.Top},{beforeRect.Right},{beforeRect.Bottom}) " +
            $"showCmd={beforePlacement.ShowCmd}");

        Log("MOVE",
            $"{context} CALLING: SetWindowPos(0x{hwnd:X}, x={x}, y={y}, w={w}, h={h}, flags=0x{flags:X})");

        var result = User32Extra.SetWindowPos(hwnd, IntPtr.Zero, x, y, w, h, flags);
        // Last error is read right after the call, before any other interop call can overwrite it;
        // zero means the call succeeded.
        var lastErr = result ? 0 : Marshal.GetLastWin32Error();

        // Capture AFTER state
        User32.GetWindowRect(hwnd, out var afterRect);
        // Compares all four edges, so a pure resize with unchanged origin still counts as moved.
        var afterMoved = afterRect.Left != beforeRect.Left ||
                         afterRect.Top != beforeRect.Top ||
                         afterRect.Right != beforeRect.Right ||
                         afterRect.Bottom != beforeRect.Bottom;

        Log("MOVE",
            $"{context} AFTER: result={result} lastErr={lastErr} " +
            $"screenRect=({afterRect.Left},{afterRect.Top},{afterRect.Right},{afterRect.Bottom}) " +
            $"MOVED={afterMoved} " +
            $"delta=({afterRect.Left - beforeRect.Left},{afterRect.Top - beforeRect.Top})");

        // Catches the case where the call reports success but the window stays put, for example a
        // size equal to the current one.
        if (!afterMoved && result)
        {
            Log("MOVE",
                $"{context} WARNING: SetWindowPos returned true but window did NOT move! " +
                $"Target was ({x},{y},{x + w},{y + h}), still at ({afterRect.Left},{afterRect.Top},{afterRect.Right},{afterRect.Bottom})");
        }

        return result;
    }

    /// <summary>Set debug mode on/off. When off, only LogInfo entries are written.</summary>
    public static void SetDebugMode(bool enabled) => _enabled = enabled;

    /// <summary>Flush queued entries to disk. Called periodically by the timer.</summary>
    public static void Flush()
    {
        // Cheap early exit so the 500 ms timer does no allocation or locking when idle.
        if (_queue.IsEmpty) return;

        var batch = new List<string>();
        while (_queue.TryDequeue(out var entry))
            batch.Add(entry);

        // Another thread may have drained the queue between IsEmpty and the loop, leaving an empty
        // batch.
        if (batch.Count == 0) return;

        // The lock keeps a manual Flush and the timer from rotating or appending to the file at
        // the same time.
        lock (_fileLock)
        {
            try
            {
                // Only one older generation is kept: the previous debug.old.log is deleted before
                // the current file takes its name.
                if (File.Exists(LogPath) && new FileInfo(LogPath).Length > MaxFileSize)
                {
                    if (File.Exists(OldLogPath)) File.Delete(OldLogPath);
                    File.Move(LogPath, OldLogPath);
                }

                // If the write fails, the dequeued batch is lost; entries are not put back in the
                // queue.
                File.AppendAllLines(LogPath, batch);
            }
            catch
            {
                // Swallow — logging must never crash the app
            }
        }
    }
}
