/*
 * Builds a snapshot of the connected displays by enumerating the monitors and reading each one's
 * device name, pixel bounds and primary flag into a MonitorTopology.
 */
using System.Runtime.InteropServices;
using Common.Platform.Windows.Interop;
using Fenestrae.Core.Interfaces;
using Fenestrae.Core.Models;

namespace Fenestrae.Platform.Windows;

public class WindowsMonitorService : IMonitorService
{
    public MonitorTopology GetCurrentTopology()
    {
        var monitors = new List<MonitorInfo>();

        User32.EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero,
            (nint hMonitor, nint hdcMonitor, ref RECT lprcMonitor, nint dwData) =>
            {
                var info = new MONITORINFOEX();
                // GetMonitorInfo requires the struct size to be set before the call.
                info.CbSize = (uint)Marshal.SizeOf<MONITORINFOEX>();

                // Monitors whose info can't be read are left out, and enumeration continues.
                if (User32.GetMonitorInfo(hMonitor, ref info))
                {
                    // Size comes from the monitor rectangle, so Left 1920 and Right 3840 give
                    // Width 1920; the 1 bit of Flags marks the primary monitor.
                    monitors.Add(new MonitorInfo
                    {
                        DeviceId = info.DeviceName.TrimEnd('\0'),
                        Width = info.Monitor.Right - info.Monitor.Left,
                        Height = info.Monitor.Bottom - info.Monitor.Top,
                        X = info.Monitor.Left,
                        Y = info.Monitor.Top,
                        IsPrimary = (info.Flags & 1) != 0
                    });
                }

                return true;
            }, IntPtr.Zero);

        return new MonitorTopology { Monitors = monitors };
    }
}
