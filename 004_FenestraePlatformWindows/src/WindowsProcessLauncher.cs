/*
 * Starts executables through the shell and checks whether a process with an executable's name is
 * running, reporting outcomes to an optional static log sink.
 */
using Fenestrae.Core.Interfaces;

namespace Fenestrae.Platform.Windows;

public class WindowsProcessLauncher : IProcessLauncher
{
    /// <summary>
    /// The sink is static, so one sink set through SetLogSink serves every instance.
    /// </summary>
    private static Action<string>? _logSink;
    public static void SetLogSink(Action<string> sink) => _logSink = sink;
    public bool TryLaunch(string exePath, string? args = null)
    {
        if (!File.Exists(exePath))
        {
            _logSink?.Invoke("TryLaunch: file not found: " + exePath);
            return false;
        }

        try
        {
            var psi = new System.Diagnostics.ProcessStartInfo
            {
                FileName = exePath,
                UseShellExecute = true
            };
            if (args != null)
                psi.Arguments = args;

            System.Diagnostics.Process.Start(psi);
            _logSink?.Invoke("TryLaunch: started " + exePath + " " + args);
            return true;
        }
        catch (Exception ex)
        {
            _logSink?.Invoke("TryLaunch: failed " + exePath + ": " + ex.Message);
            return false;
        }
    }

    public bool IsRunning(string exePath)
    {
        // Matching is by file name only, so C:\a\notepad.exe looks up "notepad" and any process of
        // that name counts, whatever its path.
        var processName = Path.GetFileNameWithoutExtension(exePath);
        return System.Diagnostics.Process.GetProcessesByName(processName).Length > 0;
    }
}
