using Fenestrae.Core.Models;

namespace Fenestrae.Core.Engine;

public static class AlignEngine
{
    /// <summary>
    /// Returns the rects in input order with their sizes kept: Left/Top move to the smallest
    /// edge, Right/Bottom to the largest, and the centre modes to the centre lines of the group's
    /// bounding box.
    /// </summary>
    public static List<Rect> Align(IReadOnlyList<Rect> rects, AlignMode mode)
    {
        if (rects.Count == 0)
            return [];

        var minLeft = rects.Min(r => r.Left);
        var maxRight = rects.Max(r => r.Right);
        var minTop = rects.Min(r => r.Top);
        var maxBottom = rects.Max(r => r.Bottom);
        var centerX = minLeft + (maxRight - minLeft) / 2;
        var centerY = minTop + (maxBottom - minTop) / 2;

        return rects.Select(r => mode switch
        {
            AlignMode.Left => r.MoveTo(minLeft, r.Top),
            AlignMode.Right => r.MoveTo(maxRight - r.Width, r.Top),
            AlignMode.Top => r.MoveTo(r.Left, minTop),
            AlignMode.Bottom => r.MoveTo(r.Left, maxBottom - r.Height),
            AlignMode.CenterHorizontal => r.MoveTo(centerX - r.Width / 2, r.Top),
            AlignMode.CenterVertical => r.MoveTo(r.Left, centerY - r.Height / 2),
            AlignMode.Center => r.MoveTo(centerX - r.Width / 2, centerY - r.Height / 2),
            _ => r,
        }).ToList();
    }
}
