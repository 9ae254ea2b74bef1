/*
 * Restores a saved profile by moving live windows back to their saved rectangles, in stages. Live
 * windows on the current desktop are matched first. Unmatched entries are then looked for on other
 * virtual desktops and pulled over. If a process launcher was supplied, apps for still-missing
 * entries that are not running are started, and the service polls until their windows appear or
 * MaxPollAttempts runs out, calling PollCallback each round. FindMatch ties each saved snapshot to
 * a live window through looser and looser passes, skipping indexes already claimed so a live
 * window is used once per round.
 */
using Fenestrae.Core.Interfaces;
using Fenestrae.Core.Models;

namespace Fenestrae.Core.Services;

public class RestoreService
{
    private readonly IWindowService _windowService;
    private readonly ProfileService _profileService;
    private readonly IProcessLauncher? _processLauncher;
    /// <summary>
    /// The field is static, so the one sink set through SetLogSink is shared by all instances; Log
    /// does nothing until a sink is set.
    /// </summary>
    private static Action<string>? _logSink;

    /// <summary>
    /// Called between polls so the host app can process pending messages during restore polling.
    /// </summary>
    public Action? PollCallback { get; set; }

    /// <summary>
    /// Window handle to exclude from restore placement.
    /// </summary>
    public IntPtr ExcludeHandle { get; set; }

    public static void SetLogSink(Action<string> sink) => _logSink = sink;
    private static void Log(string msg) => _logSink?.Invoke(msg);

    /// <summary>
    /// Without a launcher, restore stops after the virtual-desktop stage.
    /// </summary>
    public RestoreService(IWindowService windowService, ProfileService profileService)
        : this(windowService, profileService, null)
    {
    }

    /// <summary>Max poll attempts for relaunched windows (default 30).</summary>
    public int MaxPollAttempts { get; set; } = 30;

    /// <summary>Delay between poll attempts (default 1s).</summary>
    public TimeSpan PollInterval { get; set; } = TimeSpan.FromSeconds(1);

    public RestoreService(IWindowService windowService, ProfileService profileService, IProcessLauncher? processLauncher)
    {
        _windowService = windowService;
        _profileService = profileService;
        _processLauncher = processLauncher;
    }

    public async Task RestoreAsync(string profileId)
    {
        var profile = await _profileService.LoadProfileAsync(profileId);
        // When nothing is stored under the id, no window is moved.
        if (profile is null) return;

        var currentWindows = _windowService.GetAllWindows();

        // Zero means no exclusion; any other handle is dropped before matching, so that window is
        // never moved in this stage.
        if (ExcludeHandle != 0)
            currentWindows = currentWindows.Where(w => w.NativeHandle != ExcludeHandle).ToList();

        // Indexes into currentWindows already matched, so one live window is matched to at most one
        // saved window.
        var usedIndexes = new HashSet<int>();
        var missingWindows = new List<WindowSnapshot>();

        // Phase 1: move windows that are currently visible on the desktop (skip already-correct ones)
        foreach (var saved in profile.Windows)
        {
            var idx = FindMatch(saved, currentWindows, usedIndexes);
            if (idx >= 0)
            {
                usedIndexes.Add(idx);
                var match = currentWindows[idx];
                // Windows already at the saved rectangle are left alone. MoveWindow takes a width
                // and height derived from the saved edges, e.g. Left 100 and Right 900 give a
                // width of 800.
                if (match.Left != saved.Left || match.Top != saved.Top
                    || match.Right != saved.Right || match.Bottom != saved.Bottom)
                {
                    _windowService.MoveWindow(
                        match.NativeHandle,
                        saved.Left, saved.Top,
                        saved.Right - saved.Left, saved.Bottom - saved.Top);
                }
            }
            else
            {
                missingWindows.Add(saved);
            }
        }

        // Phase 1.5: bring over windows parked on other virtual desktops
        var otherDesktopWindows = _windowService.GetWindowsOnOtherDesktops();
        if (missingWindows.Count > 0 && otherDesktopWindows.Count > 0)
        {
            // This list needs its own used-index set because its indexes point into
            // otherDesktopWindows, not currentWindows.
            var usedOther = new HashSet<int>();
            var stillMissing = new List<WindowSnapshot>();
            foreach (var saved in missingWindows)
            {
                var idx = FindMatch(saved, otherDesktopWindows, usedOther);
                if (idx >= 0)
                {
                    usedOther.Add(idx);
                    var match = otherDesktopWindows[idx];
                    // The window is brought to the current desktop first, then positioned.
                    _windowService.BringWindowToCurrentDesktop(match.NativeHandle);
                    _windowService.MoveWindow(
                        match.NativeHandle,
                        saved.Left, saved.Top,
                        saved.Right - saved.Left, saved.Bottom - saved.Top);
                }
                else
                {
                    stillMissing.Add(saved);
                }
            }
            // Only entries unmatched on both lists go on to the launch stage.
            missingWindows = stillMissing;
        }

        if (missingWindows.Count == 0 || _processLauncher is null)
            return;

        // Phase 2: launch apps for missing windows
        var launched = new List<WindowSnapshot>();
        foreach (var saved in missingWindows)
        {
            // An entry whose exe is already running is not launched again, and it is not polled
            // for either.
            if (!_processLauncher.IsRunning(saved.ExePath))
            {
                // Prefer LaunchUrl over captured command line
                var args = saved.LaunchUrl ?? saved.LaunchArgs;
                // Only successful launches are polled for.
                if (_processLauncher.TryLaunch(saved.ExePath, args))
                    launched.Add(saved);
            }
        }

        if (launched.Count == 0)
            return;

        // Phase 3: poll for newly opened windows and move them.
        var remaining = new List<WindowSnapshot>(launched);
        // Stops early once every launched entry is placed; with the defaults this is at most 30
        // rounds one second apart.
        for (int attempt = 0; attempt < MaxPollAttempts && remaining.Count > 0; attempt++)
        {
            await Task.Delay(PollInterval);
            PollCallback?.Invoke();

            // The window list is read again each round and nowUsed starts empty, because indexes
            // from an earlier list mean nothing in the new one.
            currentWindows = _windowService.GetAllWindows();
            var nowUsed = new HashSet<int>();

            // Walks backward so that RemoveAt(i) does not shift entries that have not been visited
            // yet.
            for (int i = remaining.Count - 1; i >= 0; i--)
            {
                var saved = remaining[i];
                var idx = FindMatch(saved, currentWindows, nowUsed);
                if (idx >= 0)
                {
                    nowUsed.Add(idx);
                    var match = currentWindows[idx];
                    if (match.Left != saved.Left || match.Top != saved.Top
                        || match.Right != saved.Right || match.Bottom != saved.Bottom)
                    {
                        _windowService.MoveWindow(
                            match.NativeHandle,
                            saved.Left, saved.Top,
                            saved.Right - saved.Left, saved.Bottom - saved.Top);
                    }
                    // A placed entry is dropped, so later rounds do not move its window again.
                    remaining.RemoveAt(i);
                }
            }
        }
    }

    /// <summary>
    /// Returns the index of the best unused live window, or -1. The passes go from exact exe and
    /// title, to exe with either title containing the other, to exe alone, to process name alone;
    /// the first pass with any candidate wins.
    /// </summary>
    private static int FindMatch(WindowSnapshot saved, List<WindowSnapshot> currentWindows, HashSet<int> used)
    {
        // Pass 1: exe + title + nearest position
        int bestIdx = -1;
        long bestDist = long.MaxValue;
        for (int i = 0; i < currentWindows.Count; i++)
        {
            if (used.Contains(i)) continue;
            if (!string.Equals(currentWindows[i].ExePath, saved.ExePath, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(currentWindows[i].Title, saved.Title, StringComparison.OrdinalIgnoreCase))
                continue;

            long dx = currentWindows[i].Left - saved.Left;
            long dy = currentWindows[i].Top - saved.Top;
            // Squared distance between top-left corners, kept in long so squaring cannot overflow
            // int; offsets of 3 and 4 give 25.
            long dist = dx * dx + dy * dy;
            // A strict comparison keeps the earliest index when distances tie.
            if (dist < bestDist)
            {
                bestDist = dist;
                bestIdx = i;
            }
        }
        if (bestIdx >= 0) return bestIdx;

        // Pass 2: exe + partial title match + nearest position
        bestIdx = -1;
        bestDist = long.MaxValue;
        for (int i = 0; i < currentWindows.Count; i++)
        {
            if (used.Contains(i)) continue;
            if (!string.Equals(currentWindows[i].ExePath, saved.ExePath, StringComparison.OrdinalIgnoreCase))
                continue;
            // Containment is checked both ways: saved "Report" matches live "Report - Editor", and
            // the reverse also matches.
            if (!currentWindows[i].Title.Contains(saved.Title, StringComparison.OrdinalIgnoreCase)
                && !saved.Title.Contains(currentWindows[i].Title, StringComparison.OrdinalIgnoreCase))
                continue;

            long dx = currentWindows[i].Left - saved.Left;
            long dy = currentWindows[i].Top - saved.Top;
            long dist = dx * dx + dy * dy;
            if (dist < bestDist)
            {
                bestDist = dist;
                bestIdx = i;
            }
        }
        if (bestIdx >= 0) return bestIdx;

        // Pass 3: nearest window with same exe (multiple instances of same app)
        bestIdx = -1;
        bestDist = long.MaxValue;
        for (int i = 0; i < currentWindows.Count; i++)
        {
            if (used.Contains(i)) continue;
            if (!string.Equals(currentWindows[i].ExePath, saved.ExePath, StringComparison.OrdinalIgnoreCase))
                continue;

            long dx = currentWindows[i].Left - saved.Left;
            long dy = currentWindows[i].Top - saved.Top;
            long dist = dx * dx + dy * dy;
            if (dist < bestDist)
            {
                bestDist = dist;
                bestIdx = i;
            }
        }
        if (bestIdx >= 0) return bestIdx;

        // Pass 4: ProcessName fallback
        for (int i = 0; i < currentWindows.Count; i++)
        {
            if (!used.Contains(i) && string.Equals(
                currentWindows[i].ProcessName, saved.ProcessName, StringComparison.OrdinalIgnoreCase))
                return i;
        }

        return -1;
    }
}
