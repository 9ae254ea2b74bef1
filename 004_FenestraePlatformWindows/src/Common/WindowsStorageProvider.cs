using Common.Core.Interfaces;

namespace Common.Platform.Windows;

/// <summary>
/// Stores text files under %LOCALAPPDATA%\{appName}. Paths are relative to that folder and use
/// '/' as the separator.
/// </summary>
public sealed class WindowsStorageProvider : IStorageProvider
{
    private readonly string _root;

    public WindowsStorageProvider(string appName)
    {
        _root = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), appName);
    }

    // The files are a few kilobytes and are read and written synchronously, so the tasks come back
    // completed. MainWindow.OnHotkey blocks the UI thread on the licence lookup; a continuation
    // posted back to that thread would never run.
    public Task<string?> ReadAsync(string relativePath)
    {
        var path = FullPath(relativePath);
        return Task.FromResult(File.Exists(path) ? File.ReadAllText(path) : null);
    }

    public Task WriteAsync(string relativePath, string content)
    {
        var path = FullPath(relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Written beside the target first and then moved over it, so a crash mid-write never
        // leaves a half-written file behind.
        var temp = path + ".tmp";
        File.WriteAllText(temp, content);
        File.Move(temp, path, overwrite: true);
        return Task.CompletedTask;
    }

    public Task DeleteAsync(string relativePath)
    {
        var path = FullPath(relativePath);
        if (File.Exists(path))
            File.Delete(path);
        return Task.CompletedTask;
    }

    /// <summary>Files directly in the folder, as paths relative to the storage root.</summary>
    public Task<IReadOnlyList<string>> ListAsync(string relativeDirectory)
    {
        var dir = FullPath(relativeDirectory);
        IReadOnlyList<string> files = Directory.Exists(dir)
            ? Directory.GetFiles(dir)
                .Where(f => !f.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase))
                .Select(f => Path.GetRelativePath(_root, f).Replace('\\', '/'))
                .Order(StringComparer.Ordinal)
                .ToList()
            : [];
        return Task.FromResult(files);
    }

    private string FullPath(string relativePath) =>
        Path.Combine(_root, relativePath.Replace('/', Path.DirectorySeparatorChar));
}
