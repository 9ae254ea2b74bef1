/*
 * Checks the rules behind each service one at a time. It covers how RestoreService pairs saved
 * snapshots with live windows, the drift threshold and matching, overwriting profiles by name, the
 * topology hash, and recovery from a corrupt settings file. Restore cases save a profile from
 * snapshots built with JobTests.Saved, restore it once against StubDesktop windows and compare
 * origins. Each test has its own storage and desktop.
 */
using Common.Core.Services;
using Fenestrae.Core.Models;
using Fenestrae.Core.Services;
using Fenestrae.Stubs;
using static Fenestrae.Tests.JobTests;

namespace Fenestrae.Tests;

public sealed class ServiceTests : IDisposable
{
    private readonly TestStorage _storage = new();
    private readonly StubDesktop _desktop = new();
    private readonly ProfileService _profiles;

    public ServiceTests() => _profiles = new ProfileService(_storage.Provider);

    public void Dispose() => _storage.Dispose();

    /// <summary>
    /// Saves the snapshots as one profile named P and restores it at once, so each test only opens
    /// windows and checks where they end up.
    /// </summary>
    private async Task RestoreAsync(params WindowSnapshot[] saved)
    {
        var profile = await _profiles.SaveProfileAsync("P", [.. saved], _desktop.GetCurrentTopology());
        await new RestoreService(_desktop, _profiles).RestoreAsync(profile.Id);
    }

    private static (int, int) Origin(StubWindow w) => (w.Left, w.Top);

    [Fact]
    public async Task Restore_ExactTitleBeatsNearerPartialTitle()
    {
        // Both share the exe; the partial match at (0,0) lies nearer the saved (10,10) than the
        // exact match at (1000,0), yet the exact title wins.
        var exact = _desktop.Open(@"C:\e.exe", "Report", 1000, 0, 1400, 300);
        var partial = _desktop.Open(@"C:\e.exe", "Report - copy", 0, 0, 400, 300);

        await RestoreAsync(Saved(@"C:\e.exe", "Report", 10, 10, 410, 310));

        Assert.Equal((10, 10), Origin(exact));
        Assert.Equal((0, 0), Origin(partial));
    }

    [Fact]
    public async Task Restore_PartialTitleThenNearestSameExeThenProcessName()
    {
        var partial = _desktop.Open(@"C:\e.exe", "Budget.xlsx - Sheet", 900, 0, 1300, 300);
        var nearest = _desktop.Open(@"C:\f.exe", "Other", 0, 500, 400, 800);
        var farther = _desktop.Open(@"C:\f.exe", "Another", 1500, 500, 1900, 800);
        var renamed = _desktop.Open(@"D:\New\g.exe", "G", 0, 0, 100, 100);

        // "Budget.xlsx" is contained in a live title. "Gone" matches no f.exe title, so position
        // decides. g.exe's folder changed, leaving only the process name g to match on.
        await RestoreAsync(
            Saved(@"C:\e.exe", "Budget.xlsx", 10, 10, 410, 310),
            Saved(@"C:\f.exe", "Gone", 20, 520, 420, 820),
            Saved(@"C:\Old\g.exe", "G", 30, 30, 130, 130));

        Assert.Equal((10, 10), Origin(partial));
        // From the saved (20,520), the window at (0,500) is nearer than the one at (1500,500),
        // which stays put.
        Assert.Equal((20, 520), Origin(nearest));
        Assert.Equal((1500, 500), Origin(farther));
        Assert.Equal((30, 30), Origin(renamed));
    }

    [Fact]
    public async Task Restore_MatchesEachLiveWindowOnceAndLeavesPlacedOnesAlone()
    {
        var only = _desktop.Open(@"C:\e.exe", "Doc", 10, 10, 410, 310);
        _desktop.InstalledPrograms.Add(@"C:\e.exe");

        // Both snapshots name the single live Doc; the first claims it at its current place, so it
        // never moves to 500.
        await RestoreAsync(Saved(@"C:\e.exe", "Doc", 10, 10, 410, 310), Saved(@"C:\e.exe", "Doc", 500, 10, 900, 310));

        // The second saved window finds no free match, and the program already runs: nothing launches.
        Assert.Equal((10, 10), Origin(only));
        Assert.Empty(_desktop.Launched);
    }

    [Fact]
    public void Drift_ThresholdIsExclusiveAndMatchesByTitleThenProcess()
    {
        WindowSnapshot[] baseline = [Saved(@"C:\e.exe", "Doc", 100, 100, 500, 400)];

        // A 40 px shift with an extended title is not drift: the threshold is exclusive, and a
        // title containing the saved one still matches.
        Assert.Equal(new DriftResult(0, 0), LayoutDriftDetector.Compare(baseline, [Saved(@"C:\e.exe", "Doc - edited", 140, 100, 540, 400)], 40));
        Assert.Equal(new DriftResult(1, 0), LayoutDriftDetector.Compare(baseline, [Saved(@"C:\e.exe", "Doc", 141, 100, 541, 400)], 40));
        Assert.Equal(new DriftResult(0, 0), LayoutDriftDetector.Compare(baseline, [Saved(@"D:\e.exe", "Other", 100, 100, 500, 400)], 40));
        // The same title under process x counts as missing, so a title match alone is not enough;
        // a different path with the same process name e still matches.
        Assert.Equal(new DriftResult(0, 1), LayoutDriftDetector.Compare(baseline, [Saved(@"C:\x.exe", "Doc", 100, 100, 500, 400)], 40));
    }

    [Fact]
    public async Task Profiles_SameNameSaveOverwritesWithoutCase()
    {
        var topology = _desktop.GetCurrentTopology();
        // Saving "work" after "Work" reuses the first profile's id and creation time and replaces
        // its windows with the empty list.
        var first = await _profiles.SaveProfileAsync("Work", [Saved(@"C:\e.exe", "A", 0, 0, 10, 10)], topology);
        var second = await _profiles.SaveProfileAsync("work", [], topology);
        var other = await _profiles.SaveProfileAsync("Home", [], topology);

        Assert.Equal(first.Id, second.Id);
        Assert.Equal(first.CreatedAt, second.CreatedAt);
        Assert.NotEqual(first.Id, other.Id);
        var listed = await _profiles.ListProfilesAsync();
        Assert.Equal(2, listed.Count);
        Assert.Empty(listed.Single(p => p.Id == first.Id).Windows);

        await _profiles.DeleteProfileAsync(other.Id);
        Assert.Null(await _profiles.LoadProfileAsync(other.Id));
    }

    [Fact]
    public void Topology_HashIgnoresOrderAndTracksLayout()
    {
        MonitorInfo a = new() { DeviceId = "A", Width = 1920, Height = 1080 };
        MonitorInfo b = new() { DeviceId = "B", Width = 2560, Height = 1440, X = 1920 };
        MonitorInfo bMoved = new() { DeviceId = "B", Width = 2560, Height = 1440, X = -2560 };

        var hash = new MonitorTopology { Monitors = [a, b] }.Hash;

        // The hash is 16 lowercase hex characters. It is the same for either monitor order and
        // changes once monitor B moves from x 1920 to -2560.
        Assert.Matches("^[0-9a-f]{16}$", hash);
        Assert.Equal(hash, new MonitorTopology { Monitors = [b, a] }.Hash);
        Assert.NotEqual(hash, new MonitorTopology { Monitors = [a, bMoved] }.Hash);
    }

    [Fact]
    public async Task Settings_CorruptFileGivesDefaultsAndSaveRepairsIt()
    {
        await _storage.Provider.WriteAsync("settings.json", "{ not json");

        var settings = await new SettingsService<AppSettings>(_storage.Provider).LoadAsync();
        // Loading broken JSON falls back to defaults, where SnapThreshold is 15.
        Assert.Equal(15, settings.SnapThreshold);

        settings.SnapThreshold = 25;
        await new SettingsService<AppSettings>(_storage.Provider).SaveAsync(settings);
        // A new service reads back 25, so saving replaced the corrupt file.
        Assert.Equal(25, (await new SettingsService<AppSettings>(_storage.Provider).LoadAsync()).SnapThreshold);
    }
}
