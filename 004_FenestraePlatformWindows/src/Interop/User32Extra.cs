using System.Runtime.InteropServices;
using Common.Platform.Windows.Interop;

namespace Fenestrae.Platform.Windows.Interop;

[StructLayout(LayoutKind.Sequential)]
public struct MSLLHOOKSTRUCT
{
    public POINT Pt;
    /// <summary>For WM_MOUSEWHEEL the signed wheel delta sits in the high word.</summary>
    public uint MouseData;
    public uint Flags;
    public uint Time;
    public nint ExtraInfo;
}

[StructLayout(LayoutKind.Sequential)]
public struct KBDLLHOOKSTRUCT
{
    public uint VkCode;
    public uint ScanCode;
    public uint Flags;
    public uint Time;
    public nint ExtraInfo;
}

/// <summary>
/// CbSize must be the marshalled size of this struct. The string fields are passed as native copies
/// that last only for the call.
/// </summary>
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
public struct WNDCLASSEX
{
    public uint CbSize;
    public uint Style;
    /// <summary>
    /// A raw function pointer, so the delegate it came from must stay alive for as long as the
    /// class can receive messages.
    /// </summary>
    public nint WndProc;
    public int ClsExtra;
    public int WndExtra;
    public nint Instance;
    public nint Icon;
    public nint Cursor;
    public nint Background;
    public string? MenuName;
    public string ClassName;
    public nint IconSm;
}

[StructLayout(LayoutKind.Sequential)]
public struct PAINTSTRUCT
{
    public nint Hdc;
    public int Erase;
    public RECT Paint;
    public int Restore;
    public int IncUpdate;
    /// <summary>
    /// BeginPaint fills the whole struct, Reserved included, through its out parameter.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
    public byte[] Reserved;
}

/// <summary>Window positioning, hooks and plain windows used by the arrange mode and its windows.</summary>
public static class User32Extra
{
    public delegate nint HookProc(int nCode, nint wParam, nint lParam);
    public delegate nint WndProc(nint hWnd, uint msg, nint wParam, nint lParam);

    /// <summary>
    /// Combine with |. NOSIZE ignores cx and cy, NOMOVE ignores x and y, NOZORDER ignores
    /// hWndInsertAfter.
    /// </summary>
    public const uint SWP_NOSIZE = 0x0001;
    public const uint SWP_NOMOVE = 0x0002;
    public const uint SWP_NOZORDER = 0x0004;
    public const uint SWP_NOACTIVATE = 0x0010;

    /// <summary>Sets the last error on failure, so callers can read Marshal.GetLastWin32Error.</summary>
    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool SetWindowPos(nint hWnd, nint hWndInsertAfter, int x, int y, int cx, int cy, uint uFlags);

    /// <summary>
    /// Low-level hooks take dwThreadId 0 and are called on the installing thread, which must keep
    /// pumping messages for them to run.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "SetWindowsHookExW", SetLastError = true)]
    public static extern nint SetWindowsHookEx(int idHook, HookProc lpfn, nint hMod, uint dwThreadId);

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool UnhookWindowsHookEx(nint hhk);

    [DllImport("user32.dll")]
    public static extern nint CallNextHookEx(nint hhk, int nCode, nint wParam, nint lParam);

    /// <summary>gaFlags 2 is GA_ROOT: the top-level window that holds hWnd.</summary>
    [DllImport("user32.dll")]
    public static extern nint GetAncestor(nint hWnd, uint gaFlags);

    /// <summary>
    /// Returns 0 on failure. A second registration of the same class name fails with
    /// ERROR_CLASS_ALREADY_EXISTS (1410).
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "RegisterClassExW", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern ushort RegisterClassEx(ref WNDCLASSEX lpwcx);

    [DllImport("user32.dll", EntryPoint = "CreateWindowExW", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern nint CreateWindowEx(uint dwExStyle, string lpClassName, string lpWindowName, uint dwStyle,
        int x, int y, int nWidth, int nHeight, nint hWndParent, nint hMenu, nint hInstance, nint lpParam);

    [DllImport("user32.dll", EntryPoint = "DefWindowProcW")]
    public static extern nint DefWindowProc(nint hWnd, uint msg, nint wParam, nint lParam);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool DestroyWindow(nint hWnd);

    /// <summary>
    /// crKey is a COLORREF whose pixels become fully transparent. bAlpha (0..255) applies to the
    /// rest only when LWA_ALPHA is set.
    /// </summary>
    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool SetLayeredWindowAttributes(nint hwnd, uint crKey, byte bAlpha, uint dwFlags);

    /// <summary>
    /// A null lpRect invalidates the whole client area. bErase false skips WM_ERASEBKGND for this
    /// invalidation.
    /// </summary>
    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool InvalidateRect(nint hWnd, nint lpRect, [MarshalAs(UnmanagedType.Bool)] bool bErase);

    [DllImport("user32.dll")]
    public static extern nint BeginPaint(nint hWnd, out PAINTSTRUCT lpPaint);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool EndPaint(nint hWnd, ref PAINTSTRUCT lpPaint);

    [DllImport("user32.dll")]
    public static extern int FillRect(nint hDC, ref RECT lprc, nint hbr);

    /// <summary>
    /// cchText is counted in UTF-16 units. -1 would mean null-terminated.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "DrawTextW", CharSet = CharSet.Unicode)]
    public static extern int DrawText(nint hdc, string lpchText, int cchText, ref RECT lprc, uint format);

    [DllImport("user32.dll", EntryPoint = "LoadImageW", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern nint LoadImage(nint hInst, string name, uint type, int cx, int cy, uint fuLoad);

    /// <summary>With a null instance, lpIconName is a system icon id such as IDI_APPLICATION (32512).</summary>
    [DllImport("user32.dll", EntryPoint = "LoadIconW")]
    public static extern nint LoadIcon(nint hInstance, nint lpIconName);
}
