/*
 * Compares a saved window list with the current one. It counts saved windows that have no live
 * counterpart, and those whose edges shifted past a pixel threshold. Each saved window is matched
 * on its own, so two saved windows can match the same live window.
 */
using Fenestrae.Core.Models;

namespace Fenestrae.Core.Services;

public static class LayoutDriftDetector
{
    private const int DefaultThreshold = 40; // pixels

    public static DriftResult Compare(
        IReadOnlyList<WindowSnapshot> baseline,
        IReadOnlyList<WindowSnapshot> current,
        int positionThreshold = DefaultThreshold)
    {
        int movedCount = 0;
        int missingCount = 0;

        foreach (var saved in baseline)
        {
            var match = FindMatch(saved, current);

            if (match is null)
            {
                missingCount++;
                continue;
            }

            // A window counts as moved if any edge differs by more than the threshold: with 40, a
            // Left shift of 41 counts and a shift of 40 does not.
            bool moved =
                Math.Abs(match.Left - saved.Left) > positionThreshold ||
                Math.Abs(match.Top - saved.Top) > positionThreshold ||
                Math.Abs(match.Right - saved.Right) > positionThreshold ||
                Math.Abs(match.Bottom - saved.Bottom) > positionThreshold;

            if (moved)
                movedCount++;
        }

        return new DriftResult(movedCount, missingCount);
    }

    private static WindowSnapshot? FindMatch(WindowSnapshot saved, IReadOnlyList<WindowSnapshot> current)
    {
        // First pass: same exe and title containing the saved title
        var titleMatch = current.FirstOrDefault(c =>
            string.Equals(c.ExePath, saved.ExePath, StringComparison.OrdinalIgnoreCase) &&
            c.Title.Contains(saved.Title, StringComparison.OrdinalIgnoreCase));

        if (titleMatch is not null)
            return titleMatch;

        // Second pass: process name match only
        return current.FirstOrDefault(c =>
            string.Equals(c.ProcessName, saved.ProcessName, StringComparison.OrdinalIgnoreCase));
    }
}
