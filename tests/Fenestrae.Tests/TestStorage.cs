/*
 * Gives each test a provider keyed by a fresh name, and on disposal deletes that name's folder
 * under local application data with all its contents.
 */
using Common.Platform.Windows;

namespace Fenestrae.Tests;

/// <summary>A WindowsStorageProvider under a folder name of the test's own, removed afterwards.</summary>
public sealed class TestStorage : IDisposable
{
    public string Name { get; } = $"Fenestrae.Tests.{Guid.NewGuid():N}";
    public WindowsStorageProvider Provider { get; }
    public string Folder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Name);

    public TestStorage() => Provider = new WindowsStorageProvider(Name);

    public void Dispose()
    {
        // Directory.Delete throws if the folder is absent, as when the test wrote nothing.
        if (Directory.Exists(Folder))
            Directory.Delete(Folder, recursive: true);
    }
}
