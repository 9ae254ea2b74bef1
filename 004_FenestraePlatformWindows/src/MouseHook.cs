using System.Runtime.InteropServices;
using Common.Platform.Windows.Interop;
using Fenestrae.Core.Interfaces;
using Fenestrae.Platform.Windows.Interop;

namespace Fenestrae.Platform.Windows;

/// <summary>
/// Low-level mouse hook (WH_MOUSE_LL) on the installing thread. Events carry screen coordinates
/// and are raised through the dispatcher handed in.
/// </summary>
public sealed class MouseHook : IMouseInputSource
{
    private const int WH_MOUSE_LL = 14;
    private const int WM_MOUSEMOVE = 0x0200;
    private const int WM_LBUTTONDOWN = 0x0201;
    private const int WM_LBUTTONUP = 0x0202;
    private const int WM_MOUSEWHEEL = 0x020A;
    private const uint GA_ROOT = 2;

    private readonly Action<Action> _dispatch;
    /// <summary>Held while installed so the delegate native code calls is not collected.</summary>
    private User32Extra.HookProc? _proc;
    private nint _hook;

    public event Action<int, int>? MouseDown;
    public event Action<int, int>? MouseUp;
    public event Action<int, int>? MouseMove;
    public event Action<int>? MouseWheel;

    public bool SuppressInput { get; set; }
    public HashSet<nint> ExcludeHandles { get; } = [];

    public MouseHook(Action<Action> dispatch)
    {
        _dispatch = dispatch;
    }

    public void Install()
    {
        if (_hook != 0) return;
        _proc = HookCallback;
        _hook = User32Extra.SetWindowsHookEx(WH_MOUSE_LL, _proc, Kernel32.GetModuleHandle(null), 0);
    }

    public void Uninstall()
    {
        if (_hook == 0) return;
        User32Extra.UnhookWindowsHookEx(_hook);
        _hook = 0;
        _proc = null;
    }

    public void Dispose() => Uninstall();

    private nint HookCallback(int nCode, nint wParam, nint lParam)
    {
        if (nCode >= 0)
        {
            var data = Marshal.PtrToStructure<MSLLHOOKSTRUCT>(lParam);
            var (x, y) = (data.Pt.X, data.Pt.Y);
            Action? raise = (int)wParam switch
            {
                WM_LBUTTONDOWN => () => MouseDown?.Invoke(x, y),
                WM_LBUTTONUP => () => MouseUp?.Invoke(x, y),
                WM_MOUSEMOVE => () => MouseMove?.Invoke(x, y),
                WM_MOUSEWHEEL => () => MouseWheel?.Invoke((short)(data.MouseData >> 16)),
                _ => null,
            };

            if (raise != null)
            {
                _dispatch(raise);
                // Moves always pass, or the cursor itself would stop; clicks and the wheel are
                // kept from the windows below unless the cursor is over one of the app's own.
                if (SuppressInput && (int)wParam != WM_MOUSEMOVE && !IsOverExcludedWindow(data.Pt))
                    return 1;
            }
        }
        return User32Extra.CallNextHookEx(_hook, nCode, wParam, lParam);
    }

    private bool IsOverExcludedWindow(POINT pt)
    {
        var hwnd = User32.WindowFromPoint(pt);
        return hwnd != 0 && (ExcludeHandles.Contains(hwnd) || ExcludeHandles.Contains(User32Extra.GetAncestor(hwnd, GA_ROOT)));
    }
}
