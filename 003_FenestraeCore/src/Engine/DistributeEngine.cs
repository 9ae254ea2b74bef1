using Fenestrae.Core.Models;

namespace Fenestrae.Core.Engine;

public sealed class DistributeResult
{
    public required DistributeAxis Axis { get; init; }
    /// <summary>Target rects ordered along the axis (by Left or by Top of the input rects).</summary>
    public required List<Rect> Positions { get; init; }
}

public static class DistributeEngine
{
    /// <summary>
    /// Spreads the rects along the axis on which their centres are spread the most, with equal
    /// gaps, the first at the start and the last at the end of the monitor bounds less the
    /// padding. Sizes and the cross-axis position are kept.
    /// </summary>
    public static DistributeResult Distribute(IReadOnlyList<Rect> rects, Rect monitorBounds, int padding)
    {
        var spreadX = rects.Count == 0 ? 0 : rects.Max(r => r.CenterX) - rects.Min(r => r.CenterX);
        var spreadY = rects.Count == 0 ? 0 : rects.Max(r => r.CenterY) - rects.Min(r => r.CenterY);
        var axis = spreadX >= spreadY ? DistributeAxis.Horizontal : DistributeAxis.Vertical;
        var horizontal = axis == DistributeAxis.Horizontal;

        var sorted = horizontal ? rects.OrderBy(r => r.Left).ToList() : rects.OrderBy(r => r.Top).ToList();
        var start = horizontal ? monitorBounds.Left + padding : monitorBounds.Top + padding;
        var end = horizontal ? monitorBounds.Right - padding : monitorBounds.Bottom - padding;
        var free = end - start - sorted.Sum(r => horizontal ? r.Width : r.Height);
        var gaps = Math.Max(1, sorted.Count - 1);

        var positions = new List<Rect>();
        var offset = start;
        for (var i = 0; i < sorted.Count; i++)
        {
            var r = sorted[i];
            // The share of the free space is computed from the total each time, so rounding never
            // piles up and the last rect ends exactly at the far edge.
            var pos = offset + (int)((long)free * i / gaps);
            positions.Add(horizontal ? r.MoveTo(pos, r.Top) : r.MoveTo(r.Left, pos));
            offset += horizontal ? r.Width : r.Height;
        }

        return new DistributeResult { Axis = axis, Positions = positions };
    }
}
