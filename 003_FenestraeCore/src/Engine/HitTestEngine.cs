using Fenestrae.Core.Models;

namespace Fenestrae.Core.Engine;

/// <summary>
/// Decides whether a point grabs a window's body or one of its resize edges and corners.
/// </summary>
public static class HitTestEngine
{
    /// <summary>
    /// None outside the rect; within <paramref name="threshold"/> pixels of an edge that edge's
    /// zone, or a corner where two edges meet; otherwise the body (Move).
    /// </summary>
    public static HitZone Test(int x, int y, Rect rect, int threshold)
    {
        if (x < rect.Left || x >= rect.Right || y < rect.Top || y >= rect.Bottom)
            return HitZone.None;

        var left = x - rect.Left < threshold;
        var right = rect.Right - 1 - x < threshold;
        var top = y - rect.Top < threshold;
        var bottom = rect.Bottom - 1 - y < threshold;

        return (left, right, top, bottom) switch
        {
            (true, _, true, _) => HitZone.TopLeft,
            (_, true, true, _) => HitZone.TopRight,
            (true, _, _, true) => HitZone.BottomLeft,
            (_, true, _, true) => HitZone.BottomRight,
            (true, _, _, _) => HitZone.Left,
            (_, true, _, _) => HitZone.Right,
            (_, _, true, _) => HitZone.Top,
            (_, _, _, true) => HitZone.Bottom,
            _ => HitZone.Move,
        };
    }
}
