/*
 * Checks LicenseManager's trial, status and activation rules against per-test storage and a
 * settable clock. Activation tests give the manager an HTTP client aimed at a local stub server or
 * at an address that cannot be reached. A fresh manager is built whenever one is needed, so
 * whatever carries over between calls comes from the licence file in storage. Time moves only when
 * a test sets the clock, which lets trial boundaries be checked to the minute. One test runs the
 * lookup inside a single-threaded SynchronizationContext and shows that blocking on it from the UI
 * thread completes.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using Common.Core.Interfaces;
using Common.Core.Models;
using Common.Core.Services;
using Common.Platform.Windows;
using Fenestrae.Stubs;

namespace Fenestrae.Tests;

/// <summary>
/// LicenseManager as MainWindow builds it, without the DPAPI protector (Windows only). Every test
/// starts behind the check: none reaches a licensed state.
/// </summary>
public sealed class LicenseTests : IDisposable
{
    private sealed class Clock : ITimeProvider
    {
        public DateTime UtcNow { get; set; } = new(2026, 12, 1, 9, 0, 0, DateTimeKind.Utc);
    }

    private readonly TestStorage _storage = new();
    private readonly Clock _clock = new();

    public void Dispose() => _storage.Dispose();

    /// <summary>
    /// Every manager reads the same storage, so a trial started by one manager is seen by the next.
    /// </summary>
    private LicenseManager NewManager(ILicenseApiClient? api = null) =>
        new(_storage.Provider, _clock, "Fenestrae", null, api, 0, 0);

    private async Task<LicenseStatus> StatusAsync(LicenseManager manager) =>
        manager.GetStatus(await manager.GetOrCreateLicenseInfoAsync());

    [Fact]
    public async Task FirstStart_OpensSevenDayTrialThenShutsTheGate()
    {
        var manager = NewManager();
        Assert.Equal(LicenseStatus.Trial, await StatusAsync(manager));
        Assert.True(LicenseManager.IsFeatureAvailable(await StatusAsync(manager)));

        // At exactly seven days the trial is still open; one minute later it has expired, so the
        // seven-day boundary is inclusive.
        _clock.UtcNow = _clock.UtcNow.AddDays(7);
        Assert.True(LicenseManager.IsFeatureAvailable(await StatusAsync(NewManager())));

        _clock.UtcNow = _clock.UtcNow.AddMinutes(1);
        Assert.Equal(LicenseStatus.TrialExpired, await StatusAsync(NewManager()));
        Assert.False(LicenseManager.IsFeatureAvailable(await StatusAsync(NewManager())));
    }

    /// <summary>One thread runs every posted callback in turn, as the UI thread does.</summary>
    private sealed class SingleThreadContext : SynchronizationContext
    {
        private readonly BlockingCollection<(SendOrPostCallback Callback, object? State)> _queue = [];

        public override void Post(SendOrPostCallback d, object? state) => _queue.Add((d, state));

        public void Run()
        {
            SetSynchronizationContext(this);
            // GetConsumingEnumerable blocks until CompleteAdding, which is never called, so Run
            // never returns. That is why its thread is started as a background thread.
            foreach (var (callback, state) in _queue.GetConsumingEnumerable())
                callback(state);
        }
    }

    [Fact]
    public async Task HotkeyLookup_BlockingOnUiThread_ReturnsTrialOnceLicenceFileExists()
    {
        await NewManager().GetOrCreateLicenseInfoAsync();
        var context = new SingleThreadContext();
        // Continuations run asynchronously, so SetResult does not resume the test method on the
        // context's own thread.
        var done = new TaskCompletionSource<LicenseStatus>(TaskCreationOptions.RunContinuationsAsynchronously);
        // As MainWindow.OnHotkey does it: blocking on the lookup inside a callback of the UI thread.
        context.Post(_ =>
        {
            var manager = NewManager();
            // Blocks synchronously on the async lookup inside the posted callback. If the lookup
            // needed this thread in order to resume, it would deadlock here.
            done.SetResult(manager.GetStatus(manager.GetOrCreateLicenseInfoAsync().GetAwaiter().GetResult()));
        }, null);
        new Thread(context.Run) { IsBackground = true }.Start();

        // The five-second limit turns such a deadlock into a failure rather than a hang.
        Assert.Equal(LicenseStatus.Trial, await done.Task.WaitAsync(TimeSpan.FromSeconds(5)));
    }

    [Fact]
    public async Task Activation_AgainstRefusingServer_FailsWithItsErrorAndKeepsStatus()
    {
        int port;
        // Port 0 asks the OS for a free loopback port; the probe is stopped before the stub server
        // binds to that port.
        using (var probe = new TcpListener(IPAddress.Loopback, 0))
        {
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
        }
        using var server = new StubLicenseServer(port);
        using var http = new HttpClient { BaseAddress = server.Address };
        var manager = NewManager(new LemonSqueezyLicenseClient(http));
        var before = await StatusAsync(manager);

        var error = await manager.ActivateLicenseAsync("TEST-KEY-0000", "test-machine");

        Assert.Equal("license_key not found.", error);
        Assert.Equal(before, await StatusAsync(manager));
        // Exactly one form post reached the stub, carrying the key and the machine name as
        // instance_name.
        var (path, form) = Assert.Single(server.Requests);
        Assert.Equal("/v1/licenses/activate", path);
        Assert.Equal("TEST-KEY-0000", form["license_key"]);
        Assert.Equal("test-machine", form["instance_name"]);
    }

    [Fact]
    public async Task Activation_WhenServerUnreachable_ReportsConnectionProblem()
    {
        using var http = new HttpClient { BaseAddress = new Uri("http://127.0.0.1:9/") };
        var error = await NewManager(new LemonSqueezyLicenseClient(http)).ActivateLicenseAsync("K", "m");
        Assert.StartsWith("Could not reach the license server", error);
    }

    [Fact]
    public async Task Status_Rules()
    {
        var manager = NewManager();

        // Days remaining count down whole days and stop at zero once expired.
        var info = new LicenseInfo { TrialStartDate = _clock.UtcNow.AddDays(-2.5) };
        // A trial started 2.5 days ago has 4.5 of its 7 days left and reports 5, so a part day
        // counts as whole. One started 8 days ago would give -1 and is held at 0.
        Assert.Equal(5, manager.GetTrialDaysRemaining(info));
        Assert.Equal(0, manager.GetTrialDaysRemaining(new LicenseInfo { TrialStartDate = _clock.UtcNow.AddDays(-8) }));

        // A trial that starts in the future (clock turned back) counts as expired.
        Assert.Equal(LicenseStatus.TrialExpired, manager.GetStatus(new LicenseInfo { TrialStartDate = _clock.UtcNow.AddHours(1) }));

        // A corrupt licence file is Invalid and shuts the gate.
        Assert.Equal(LicenseStatus.Trial, await StatusAsync(manager));
        // The previous status call left a valid file; overwriting it with broken JSON makes the
        // next read fail.
        await _storage.Provider.WriteAsync("license.dat", "{ not json");
        var corrupt = await StatusAsync(manager);
        Assert.Equal(LicenseStatus.Invalid, corrupt);
        Assert.False(LicenseManager.IsFeatureAvailable(corrupt));

        // Deleting the licence file after a trial began does not start a new one.
        await _storage.Provider.DeleteAsync("license.dat");
        Assert.Equal(LicenseStatus.TrialExpired, await StatusAsync(manager));
    }
}
