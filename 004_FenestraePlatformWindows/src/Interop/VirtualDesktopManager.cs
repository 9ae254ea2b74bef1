using System.Runtime.InteropServices;

namespace Fenestrae.Platform.Windows.Interop;

/// <summary>
/// The shell's documented IVirtualDesktopManager. Failed calls throw (no PreserveSig), which
/// WindowsWindowService catches per window.
/// </summary>
[ComImport]
[Guid("a5cd92ff-29be-454c-8d04-d82879fb3f1b")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IVirtualDesktopManager
{
    [return: MarshalAs(UnmanagedType.Bool)]
    bool IsWindowOnCurrentVirtualDesktop(nint topLevelWindow);

    Guid GetWindowDesktopId(nint topLevelWindow);

    void MoveWindowToDesktop(nint topLevelWindow, ref Guid desktopId);
}

/// <summary>The shell's CLSID_VirtualDesktopManager.</summary>
[ComImport]
[Guid("aa509086-5ca9-4c25-8f95-589d3c07b48a")]
public class VirtualDesktopManager
{
}
