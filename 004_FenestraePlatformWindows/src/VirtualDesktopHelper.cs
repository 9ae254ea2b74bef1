/*
 * Works with Windows virtual desktops by combining the current desktop ID stored in the user's
 * registry hive with the shell's virtual desktop COM manager. The ID is read as a 16-byte GUID
 * value. MoveWindowToCurrentDesktop hands it to the COM manager to pull a window over, and
 * GetCurrentDesktopName uses it to find that desktop's subkey and its Name value. Every public
 * method swallows failures and either returns null or does nothing.
 */
using Microsoft.Win32;
using System.Runtime.InteropServices;

namespace Fenestrae.Platform.Windows;

/// <summary>
/// Virtual desktop helpers: move windows to current desktop and detect desktop name.
/// </summary>
public static partial class VirtualDesktopHelper
{
    private const string VdRoot =
        @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\VirtualDesktops";

    public static void MoveWindowToCurrentDesktop(nint hwnd)
    {
        try
        {
            var desktopId = GetCurrentDesktopId();
            // Without a readable ID there is no target desktop, so the window stays where it is.
            if (desktopId is null) return;

            var mgr = (IVirtualDesktopManager)new Interop.VirtualDesktopManager();
            mgr.IsWindowOnCurrentVirtualDesktop(hwnd, out var onCurrent);
            // A window already on the current desktop needs no move.
            if (onCurrent) return;

            // MoveWindowToDesktop takes the GUID by ref, so the nullable's value is first copied
            // into a local variable.
            var id = desktopId.Value;
            mgr.MoveWindowToDesktop(hwnd, ref id);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Reads the current desktop's name from the registry.
    /// Returns null if the name can't be determined.
    /// </summary>
    public static string? GetCurrentDesktopName()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(VdRoot);
            if (key is null) return null;

            var raw = key.GetValue("CurrentVirtualDesktop") as byte[];
            // The Guid constructor needs exactly 16 bytes, so any other length is treated as
            // unknown.
            if (raw is null || raw.Length != 16) return null;

            var guid = new Guid(raw);

            using var desktopsKey = key.OpenSubKey("Desktops");
            // Each desktop's subkey is named by its GUID in the braced "B" form.
            using var desktopKey = desktopsKey?.OpenSubKey(guid.ToString("B"));
            var name = desktopKey?.GetValue("Name") as string;
            // An unnamed desktop, or one with a whitespace-only name, yields null.
            return string.IsNullOrWhiteSpace(name) ? null : name;
        }
        catch
        {
            return null;
        }
    }

    private static Guid? GetCurrentDesktopId()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(VdRoot);
            var raw = key?.GetValue("CurrentVirtualDesktop") as byte[];
            if (raw is null || raw.Length != 16) return null;
            return new Guid(raw);
        }
        catch
        {
            return null;
        }
    }

    [ComImport]
    [Guid("a5cd92ff-29be-454c-8d04-d82879fb3f1b")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IVirtualDesktopManager
    {
        [PreserveSig]
        int IsWindowOnCurrentVirtualDesktop(
            nint hWnd, [MarshalAs(UnmanagedType.Bool)] out bool pfOnCurrentDesktop);

        [PreserveSig]
        int GetWindowDesktopId(nint hWnd, out Guid pDesktopId);

        [PreserveSig]
        int MoveWindowToDesktop(
            nint hWnd, ref Guid desktopId);
    }
}
