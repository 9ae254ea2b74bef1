using System.Runtime.InteropServices;
using Fenestrae.Core.Interfaces;
using Fenestrae.Platform.Windows.Interop;

namespace Fenestrae.Platform.Windows;

/// <summary>
/// Low-level keyboard hook (WH_KEYBOARD_LL) on the installing thread. Raises virtual-key codes
/// through the dispatcher handed in and withholds no key.
/// </summary>
public sealed class KeyboardHook : IKeyboardInputSource
{
    private const int WH_KEYBOARD_LL = 13;
    private const int WM_KEYDOWN = 0x0100;
    private const int WM_KEYUP = 0x0101;
    private const int WM_SYSKEYDOWN = 0x0104;
    private const int WM_SYSKEYUP = 0x0105;

    private readonly Action<Action> _dispatch;
    /// <summary>Held while installed so the delegate native code calls is not collected.</summary>
    private User32Extra.HookProc? _proc;
    private nint _hook;

    public event Action<int>? KeyDown;
    public event Action<int>? KeyUp;

    public KeyboardHook(Action<Action> dispatch)
    {
        _dispatch = dispatch;
    }

    public void Install()
    {
        // A second Install would otherwise replace _hook and leave the first hook installed with
        // no way to remove it.
        if (_hook != 0) return;
        _proc = HookCallback;
        // On failure this returns 0, leaving _hook at 0 so a later Install tries again.
        _hook = User32Extra.SetWindowsHookEx(WH_KEYBOARD_LL, _proc, Kernel32.GetModuleHandle(null), 0);
    }

    public void Uninstall()
    {
        if (_hook == 0) return;
        User32Extra.UnhookWindowsHookEx(_hook);
        _hook = 0;
        // The delegate is released only after the unhook, so native code never calls into a
        // collected delegate.
        _proc = null;
    }

    public void Dispose() => Uninstall();

    private nint HookCallback(int nCode, nint wParam, nint lParam)
    {
        if (nCode >= 0)
        {
            // lParam is valid only during this callback, so the key code is copied out before
            // anything is deferred.
            var vk = (int)Marshal.PtrToStructure<KBDLLHOOKSTRUCT>(lParam).VkCode;
            switch ((int)wParam)
            {
                case WM_KEYDOWN or WM_SYSKEYDOWN:
                    // Handlers run later through the dispatcher, keeping the callback short.
                    // Low-level hooks that exceed the system timeout are skipped.
                    _dispatch(() => KeyDown?.Invoke(vk));
                    break;
                case WM_KEYUP or WM_SYSKEYUP:
                    _dispatch(() => KeyUp?.Invoke(vk));
                    break;
            }
        }
        // Every key is passed on, including ones raised above, so other hooks and the focused
        // window still see it.
        return User32Extra.CallNextHookEx(_hook, nCode, wParam, lParam);
    }
}
