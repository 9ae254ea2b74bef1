/*
 * Lists window snapshots, brings windows from other desktops to the current one, and sets window
 * bounds.
 */
using Fenestrae.Core.Models;

namespace Fenestrae.Core.Interfaces;

public interface IWindowService
{
    List<WindowSnapshot> GetAllWindows();
    List<WindowSnapshot> GetWindowsOnOtherDesktops();
    void BringWindowToCurrentDesktop(nint handle);
    void MoveWindow(nint handle, int left, int top, int width, int height);
}
