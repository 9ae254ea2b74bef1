/*
 * Launches an executable with optional arguments, or reports whether one is running.
 */
namespace Fenestrae.Core.Interfaces;

public interface IProcessLauncher
{
    bool TryLaunch(string exePath, string? args = null);
    bool IsRunning(string exePath);
}
