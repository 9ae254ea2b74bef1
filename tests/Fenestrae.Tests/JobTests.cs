/*
 * Drives the profile, restore, arrange-mode and drift services end to end against StubDesktop,
 * which records window rectangles, input and launches, and TestStorage, which backs
 * ProfileService. xUnit makes a fresh instance per test, so each test starts with no windows, no
 * profiles and an empty UI queue, and Dispose releases the storage afterwards. Arrange-mode tests
 * build the controller and call Toggle before anything else. They then send synthetic mouse and
 * key events through the stub and read the results back as rectangles. Work the controller hands
 * to the UI thread waits in _uiQueue and runs only when PumpUntil drains it.
 */
using System.Collections.Concurrent;
using Fenestrae.Core.Models;
using Fenestrae.Core.Services;
using Fenestrae.Platform.Windows.Overlay;
using Fenestrae.Stubs;

namespace Fenestrae.Tests;

/// <summary>One test per job, through the services as MainWindow and the pages join them.</summary>
public sealed class JobTests : IDisposable
{
    /// <summary>
    /// Windows virtual-key codes for Shift and Enter, fed to the stub through PressKey, ReleaseKey
    /// and Type.
    /// </summary>
    private const int VK_SHIFT = 0x10, VK_RETURN = 0x0D;

    private readonly TestStorage _storage = new();
    private readonly StubDesktop _desktop = new();
    private readonly ProfileService _profiles;
    /// <summary>
    /// Stands in for the UI dispatcher: the controller enqueues callbacks here, and nothing runs
    /// them until PumpUntil does so on the test thread.
    /// </summary>
    private readonly ConcurrentQueue<Action> _uiQueue = new();

    public JobTests() => _profiles = new ProfileService(_storage.Provider);

    public void Dispose() => _storage.Dispose();

    /// <summary>Made as MainWindow makes it; work handed to the UI thread waits in a queue.</summary>
    private ArrangeModeController NewController() => new(
        _desktop, _desktop, _desktop.CreateOverlay, _desktop, _desktop, _profiles,
        _ => false, (_, _) => 0, () => (960, 540), _uiQueue.Enqueue);

    /// <summary>Runs the queued UI work until the condition holds.</summary>
    private void PumpUntil(Func<bool> done)
    {
        // The ten-second bound makes a condition that never comes true fail the test instead of
        // hanging it.
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (!done())
        {
            Assert.True(DateTime.UtcNow < deadline, "timed out waiting for UI work");
            // Runs one queued callback per pass and re-checks the condition after each one; on an
            // empty queue it sleeps 5 ms so work posted from other threads can arrive.
            if (_uiQueue.TryDequeue(out var action)) action();
            else Thread.Sleep(5);
        }
    }

    private static Rect RectOf(StubWindow w) => new(w.Left, w.Top, w.Right, w.Bottom);

    [Fact]
    public async Task SaveCurrentLayout_ThenReadBack()
    {
        _desktop.Open(@"C:\Apps\editor.exe", "notes.txt - Editor", 100, 100, 900, 700);
        _desktop.Open(@"C:\Apps\browser.exe", "Docs - Browser", 960, 0, 1920, 1080);

        var saved = await _profiles.SaveProfileAsync("Work", _desktop.GetAllWindows(), _desktop.GetCurrentTopology());
        var loaded = await _profiles.LoadProfileAsync(saved.Id);

        Assert.NotNull(loaded);
        Assert.Equal("Work", loaded.Name);
        Assert.Equal(saved.Topology.Hash, loaded.Topology.Hash);
        Assert.Equal(
            saved.Windows.Select(w => (w.ExePath, w.Title, w.Left, w.Top, w.Right, w.Bottom)),
            loaded.Windows.Select(w => (w.ExePath, w.Title, w.Left, w.Top, w.Right, w.Bottom)));
        // Native handles belong to the live session only, so every loaded snapshot carries 0.
        Assert.All(loaded.Windows, w => Assert.Equal(0, w.NativeHandle));
    }

    [Fact]
    public async Task RestoreProfile_MovesBringsOverAndLaunches()
    {
        var editor = _desktop.Open(@"C:\Apps\editor.exe", "notes.txt - Editor", 100, 100, 900, 700);
        var mail = _desktop.Open(@"C:\Apps\mail.exe", "Inbox - Mail", 0, 0, 800, 600);
        var topology = _desktop.GetCurrentTopology();
        var profile = await _profiles.SaveProfileAsync("Work",
        [
            Saved(@"C:\Apps\editor.exe", "notes.txt - Editor", 50, 60, 850, 660),
            Saved(@"C:\Apps\mail.exe", "Inbox - Mail", 1000, 100, 1800, 700),
            Saved(@"C:\Apps\calc.exe", "Calculator", 1500, 500, 1800, 900),
        ], topology);
        // Set after saving, so the restore must bring mail to the current desktop before moving
        // it.
        mail.OnOtherDesktop = true;
        // Listing calc as installed lets the restore launch it, because no live window matches its
        // snapshot.
        _desktop.InstalledPrograms.Add(@"C:\Apps\calc.exe");

        // A 10 ms poll keeps the wait for the launched calc window short.
        var restore = new RestoreService(_desktop, _profiles, _desktop) { PollInterval = TimeSpan.FromMilliseconds(10) };
        await restore.RestoreAsync(profile.Id);

        Assert.Equal(new Rect(50, 60, 850, 660), RectOf(editor));
        Assert.False(mail.OnOtherDesktop);
        Assert.Equal(new Rect(1000, 100, 1800, 700), RectOf(mail));
        var calc = Assert.Single(_desktop.Windows, w => w.ExePath == @"C:\Apps\calc.exe");
        Assert.Equal(new Rect(1500, 500, 1800, 900), RectOf(calc));
    }

    [Theory]
    [InlineData(15, true)]
    [InlineData(8, false)]
    public void ArrangeMode_DragSnapsToNeighbourWithinTheSettingsThreshold(int threshold, bool snaps)
    {
        var left = _desktop.Open(@"C:\Apps\a.exe", "A", 100, 100, 500, 400);
        var right = _desktop.Open(@"C:\Apps\b.exe", "B", 700, 100, 1100, 400);
        var settings = new AppSettings { SnapThreshold = threshold };
        using var controller = NewController();
        controller.SetSnapSettings(settings.SnapThreshold, settings.ArrangeModePadding);
        controller.Toggle();

        // Grab B's body and drop it 10 px right of A's right edge.
        _desktop.Drag(900, 250, 710, 250);

        // Flush against A, or else the 6-column grid line at 958 takes its right edge.
        var expectedLeft = snaps ? 500 : 558;
        // Dragging from x 900 to 710 moves B by -190, to a left edge of 510. That is 10 px from
        // A's right edge at 500: inside a threshold of 15, outside one of 8.
        Assert.Equal(new Rect(expectedLeft, 100, expectedLeft + 400, 400), RectOf(right));
        Assert.Equal(new Rect(100, 100, 500, 400), RectOf(left));
        // Once dropped, the moved window is drawn again among the others.
        Assert.Equal(2, _desktop.Overlays[0].LastScene?.WindowRects?.Count);
    }

    [Theory]
    [InlineData('L', false, 100, 100, 100, 500)]
    [InlineData('L', true, 100, 100, 300, 500)]
    [InlineData('M', false, 300, 300, 200, 300)]
    public void ArrangeMode_ShiftClickTwoThenAlign(char key, bool bindingNeedsWin, int aLeft, int aTop, int bLeft, int bTop)
    {
        // A is 400 by 300 and B is 600 by 300; the clicks at (200,200) and (600,600) land inside A
        // and B respectively.
        var a = _desktop.Open(@"C:\Apps\a.exe", "A", 100, 100, 500, 400);
        var b = _desktop.Open(@"C:\Apps\b.exe", "B", 300, 500, 900, 800);
        using var controller = NewController();
        var bindings = AppSettings.DefaultKeyBindings();
        // Only align_left changes; with Win required, a bare L press matches no binding, so
        // nothing moves.
        bindings["arrange.align_left"].Win = bindingNeedsWin;
        controller.SetKeyBindings(bindings);
        controller.Toggle();

        // Holding Shift makes each click add to the selection instead of replacing it.
        _desktop.PressKey(VK_SHIFT);
        _desktop.PressMouse(200, 200); _desktop.ReleaseMouse(200, 200);
        _desktop.PressMouse(600, 600); _desktop.ReleaseMouse(600, 600);
        _desktop.ReleaseKey(VK_SHIFT);
        Assert.Equal(2, controller.SelectedCount);
        _desktop.Type(key);

        // L aligns left, but not for a binding that asks for Win + L; M centres both on both axes.
        Assert.Equal(new Rect(aLeft, aTop, aLeft + 400, aTop + 300), RectOf(a));
        // For M, the union of both windows spans 100–900 by 100–800 and is centred at (500,450); A
        // at (300,300) and B at (200,300) both share that centre. For L, B takes A's left of 100
        // and both tops stay.
        Assert.Equal(new Rect(bLeft, bTop, bLeft + 600, bTop + 300), RectOf(b));
    }

    [Fact]
    public void ArrangeMode_DistributeThreeConfirmedWithEnter()
    {
        var a = _desktop.Open(@"C:\Apps\a.exe", "A", 100, 100, 400, 400);
        var b = _desktop.Open(@"C:\Apps\b.exe", "B", 450, 100, 750, 400);
        var c = _desktop.Open(@"C:\Apps\c.exe", "C", 800, 100, 1100, 400);
        using var controller = NewController();
        controller.Toggle();

        _desktop.PressKey(VK_SHIFT);
        foreach (var x in new[] { 200, 600, 900 })
        {
            _desktop.PressMouse(x, 200);
            _desktop.ReleaseMouse(x, 200);
        }
        _desktop.ReleaseKey(VK_SHIFT);
        _desktop.Type('D');
        Assert.Equal(new Rect(100, 100, 400, 400), RectOf(a)); // only a preview until Enter
        // D puts one preview rectangle per selected window into the overlay scene and leaves the
        // windows where they are.
        Assert.Equal(3, _desktop.Overlays[0].LastScene?.DistributePreview?.Count);
        _desktop.Type(VK_RETURN);

        // 1900 px inside the 10 px padding, 900 px of windows: two gaps of 500 px.
        Assert.Equal(new Rect(10, 100, 310, 400), RectOf(a));
        Assert.Equal(new Rect(810, 100, 1110, 400), RectOf(b));
        // Laid out from the left padding: A at 10, B at 10 + 300 + 500 = 810, and C at 810 + 300 +
        // 500 = 1610, ending at 1910.
        Assert.Equal(new Rect(1610, 100, 1910, 400), RectOf(c));
    }

    [Fact]
    public async Task ArrangeMode_SaveProfileByTypingName()
    {
        _desktop.Open(@"C:\Apps\a.exe", "A", 100, 100, 500, 400);
        using var controller = NewController();
        Profile? saved = null;
        controller.ProfileSaved = p => saved = p;
        controller.Toggle();

        // S opens a name prompt. The keys typed next reach it only once the prompt scene is drawn
        // and every queued callback has run.
        _desktop.Type('S');
        PumpUntil(() => _desktop.Overlays[0].LastScene?.InputPrompt is not null && _uiQueue.IsEmpty);
        _desktop.Type('D', 'E', 'S', 'K', VK_RETURN);
        PumpUntil(() => saved is not null);

        var stored = Assert.Single(await _profiles.ListProfilesAsync());
        Assert.Equal("desk", stored.Name);
        Assert.Equal("A", Assert.Single(stored.Windows).Title);
        Assert.Equal("desk", controller.LastProfileName);
    }

    [Fact]
    public async Task LayoutDrift_CountsMovedAndClosedWindows()
    {
        var a = _desktop.Open(@"C:\Apps\a.exe", "A", 100, 100, 500, 400);
        var b = _desktop.Open(@"C:\Apps\b.exe", "B", 600, 100, 1000, 400);
        _desktop.Open(@"C:\Apps\c.exe", "C", 0, 500, 400, 900);
        var baseline = await _profiles.SaveProfileAsync("Work", _desktop.GetAllWindows(), _desktop.GetCurrentTopology());
        Assert.False(LayoutDriftDetector.Compare(baseline.Windows, _desktop.GetAllWindows(), 40).HasSignificantDrift);

        // A moves 200 px, far past 40, B is closed, and C stays where it was, so it adds to
        // neither count.
        _desktop.MoveWindow(a.Handle, 300, 100, 400, 300);
        _desktop.Close(b);

        var drift = LayoutDriftDetector.Compare(baseline.Windows, _desktop.GetAllWindows(), 40);
        Assert.Equal(new DriftResult(1, 1), drift);
    }

    /// <summary>
    /// Builds a snapshot as a saved profile holds it. Backslashes become slashes first, so
    /// GetFileNameWithoutExtension finds the name even where backslash is not a path separator:
    /// C:\Apps\calc.exe gives calc.
    /// </summary>
    internal static WindowSnapshot Saved(string exe, string title, int left, int top, int right, int bottom) => new()
    {
        ExePath = exe, ProcessName = Path.GetFileNameWithoutExtension(exe.Replace('\\', '/')), Title = title,
        Left = left, Top = top, Right = right, Bottom = bottom,
    };
}
