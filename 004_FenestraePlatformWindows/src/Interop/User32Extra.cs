using System.Runtime.InteropServices;

namespace Fenestrae.Platform.Windows.Interop;

/// <summary>Window positioning calls used by the arrange mode and its windows.</summary>
public static class User32Extra
{
    public const uint SWP_NOSIZE = 0x0001;
    public const uint SWP_NOMOVE = 0x0002;
    public const uint SWP_NOZORDER = 0x0004;
    public const uint SWP_NOACTIVATE = 0x0010;

    /// <summary>Sets the last error on failure, so callers can read Marshal.GetLastWin32Error.</summary>
    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool SetWindowPos(nint hWnd, nint hWndInsertAfter, int x, int y, int cx, int cy, uint uFlags);
}
