/*
 * Moves a dragged rectangle by the smallest offset on each axis, chosen separately, so that an
 * edge or centre lines up with another window, with the monitor area shrunk by padding, or with an
 * optional grid. Snap sends every candidate through TrySnap, which keeps only the closest match
 * per axis in Snap's best-offset and best-distance locals. Both offsets are then applied at once.
 * Guide lines are added only for axes that snapped within the normal threshold.
 * ComputeSpacingIndicators then measures gaps between the moved rectangle and each other window.
 */
using Fenestrae.Core.Models;

namespace Fenestrae.Core.Engine;

public static class SnapEngine
{
    /// <summary>
    /// Candidates are tried in a fixed order: other windows in list order, then safe-zone edges and
    /// centres, then grid lines. TrySnap needs a strictly smaller distance, so the earlier
    /// candidate wins a tie.
    /// </summary>
    public static SnapResult Snap(
        Rect dragged,
        IReadOnlyList<Rect> others,
        Rect monitorBounds,
        SnapSettings settings)
    {
        var threshold = settings.SnapThreshold;
        var padding = settings.Padding;

        // These are the offsets added to the dragged position. They stay 0 when no candidate is in
        // range, so the rectangle comes back unmoved.
        var bestSnapY = 0;
        var bestSnapX = 0;
        // Seeding one above the threshold accepts only candidates at most threshold away. With
        // threshold 8 the seed is 9, and a distance of exactly 8 still snaps.
        var bestSnapDistX = threshold + 1;
        var bestSnapDistY = threshold + 1;

        // Build safe zone by shrinking monitor bounds by padding
        var safeZone = new Rect(
            monitorBounds.Left + padding,
            monitorBounds.Top + padding,
            monitorBounds.Right - padding,
            monitorBounds.Bottom - padding);

        // Snap to other windows
        foreach (var other in others)
        {
            TrySnap(dragged.Left, other.Left, threshold, ref bestSnapX, ref bestSnapDistX);
            TrySnap(dragged.Left, other.Right, threshold, ref bestSnapX, ref bestSnapDistX);
            TrySnap(dragged.Right, other.Right, threshold, ref bestSnapX, ref bestSnapDistX);
            TrySnap(dragged.Right, other.Left, threshold, ref bestSnapX, ref bestSnapDistX);

            TrySnap(dragged.Top, other.Top, threshold, ref bestSnapY, ref bestSnapDistY);
            TrySnap(dragged.Top, other.Bottom, threshold, ref bestSnapY, ref bestSnapDistY);
            TrySnap(dragged.Bottom, other.Bottom, threshold, ref bestSnapY, ref bestSnapDistY);
            TrySnap(dragged.Bottom, other.Top, threshold, ref bestSnapY, ref bestSnapDistY);

            TrySnap(dragged.CenterX, other.CenterX, threshold, ref bestSnapX, ref bestSnapDistX);
            TrySnap(dragged.CenterY, other.CenterY, threshold, ref bestSnapY, ref bestSnapDistY);
        }

        // Snap to safe zone edges
        TrySnap(dragged.Left, safeZone.Left, threshold, ref bestSnapX, ref bestSnapDistX);
        TrySnap(dragged.Right, safeZone.Right, threshold, ref bestSnapX, ref bestSnapDistX);
        TrySnap(dragged.Top, safeZone.Top, threshold, ref bestSnapY, ref bestSnapDistY);
        TrySnap(dragged.Bottom, safeZone.Bottom, threshold, ref bestSnapY, ref bestSnapDistY);
        TrySnap(dragged.CenterX, safeZone.CenterX, threshold, ref bestSnapX, ref bestSnapDistX);
        TrySnap(dragged.CenterY, safeZone.CenterY, threshold, ref bestSnapY, ref bestSnapDistY);

        // Snap to grid lines; the lines are kept for placing the edge guides below.
        var gridXs = new List<int>();
        var gridYs = new List<int>();
        if (settings.GridColumns > 0)
        {
            // Integer division drops the remainder. A 1900-wide safe zone with 12 columns gives
            // colWidth 158, so the 12 columns span 1896 pixels, 4 fewer than the zone.
            var colWidth = safeZone.Width / settings.GridColumns;
            // The grid pulls from a quarter of a column when that exceeds the threshold. colWidth
            // 160 with threshold 10 gives 40.
            var gridSnapThreshold = Math.Max(threshold, colWidth / 4);
            // An axis that found nothing within the normal threshold is reseeded above the grid
            // threshold, so the grid lines below can pull from that further distance.
            if (bestSnapDistX > threshold) bestSnapDistX = gridSnapThreshold + 1;
            if (bestSnapDistY > threshold) bestSnapDistY = gridSnapThreshold + 1;

            // The inclusive bound yields GridColumns + 1 lines, so both outer edges of the safe
            // zone are grid lines.
            for (var c = 0; c <= settings.GridColumns; c++)
            {
                var gridX = safeZone.Left + c * colWidth;
                gridXs.Add(gridX);
                TrySnap(dragged.Left, gridX, gridSnapThreshold, ref bestSnapX, ref bestSnapDistX);
                TrySnap(dragged.Right, gridX, gridSnapThreshold, ref bestSnapX, ref bestSnapDistX);
            }

            // Rows are sized from the column width so cells come out roughly square. A 1040-high
            // zone with colWidth 160 gives 6 rows of 173. A zone shorter than one column still
            // gets 1 row.
            var rows = Math.Max(1, safeZone.Height / colWidth);
            var rowHeight = safeZone.Height / rows;
            for (var r = 0; r <= rows; r++)
            {
                var gridY = safeZone.Top + r * rowHeight;
                gridYs.Add(gridY);
                TrySnap(dragged.Top, gridY, gridSnapThreshold, ref bestSnapY, ref bestSnapDistY);
                TrySnap(dragged.Bottom, gridY, gridSnapThreshold, ref bestSnapY, ref bestSnapDistY);
            }
        }

        // Both axes move together. An axis with no accepted candidate keeps its offset of 0.
        var snapped = dragged.MoveTo(dragged.Left + bestSnapX, dragged.Top + bestSnapY);

        // Generate guide lines
        var guideLines = new List<GuideLine>();

        // This is tested against the normal threshold, not the grid one. A grid snap found only
        // within the wider grid distance moves the window but adds no vertical guide.
        if (bestSnapDistX <= threshold)
        {
            // A centre match takes priority over an edge guide, and the safe-zone centre over
            // another window's centre. Guides span the full monitor bounds rather than the safe
            // zone.
            var isCenterX = snapped.CenterX == safeZone.CenterX;
            var isCenterOther = !isCenterX && others.Any(o => snapped.CenterX == o.CenterX);

            if (isCenterX)
                guideLines.Add(new GuideLine(snapped.CenterX, monitorBounds.Top, snapped.CenterX, monitorBounds.Bottom, GuideLineType.Center));
            else if (isCenterOther)
                guideLines.Add(new GuideLine(snapped.CenterX, monitorBounds.Top, snapped.CenterX, monitorBounds.Bottom, GuideLineType.CenterOther));
            else
            {
                // The edge guide goes on the right edge when that edge sits on a target, else on
                // the left edge.
                var rightOnTarget = snapped.Right == safeZone.Right || gridXs.Contains(snapped.Right) ||
                    others.Any(o => snapped.Right == o.Left || snapped.Right == o.Right);
                var edgeX = rightOnTarget ? snapped.Right : snapped.Left;
                guideLines.Add(new GuideLine(edgeX, monitorBounds.Top, edgeX, monitorBounds.Bottom, GuideLineType.Edge));
            }
        }

        if (bestSnapDistY <= threshold)
        {
            var isCenterY = snapped.CenterY == safeZone.CenterY;
            var isCenterOther = !isCenterY && others.Any(o => snapped.CenterY == o.CenterY);

            if (isCenterY)
                guideLines.Add(new GuideLine(monitorBounds.Left, snapped.CenterY, monitorBounds.Right, snapped.CenterY, GuideLineType.Center));
            else if (isCenterOther)
                guideLines.Add(new GuideLine(monitorBounds.Left, snapped.CenterY, monitorBounds.Right, snapped.CenterY, GuideLineType.CenterOther));
            else
            {
                // The vertical axis follows the same rules. The bottom edge gets the guide when it
                // sits on a safe-zone, grid or window edge; otherwise the top edge does.
                var bottomOnTarget = snapped.Bottom == safeZone.Bottom || gridYs.Contains(snapped.Bottom) ||
                    others.Any(o => snapped.Bottom == o.Top || snapped.Bottom == o.Bottom);
                var edgeY = bottomOnTarget ? snapped.Bottom : snapped.Top;
                guideLines.Add(new GuideLine(monitorBounds.Left, edgeY, monitorBounds.Right, edgeY, GuideLineType.Edge));
            }
        }

        // Compute spacing indicators
        var spacingIndicators = ComputeSpacingIndicators(snapped, others);

        return new SnapResult
        {
            SnappedRect = snapped,
            GuideLines = guideLines,
            SpacingIndicators = spacingIndicators
        };
    }

    /// <summary>
    /// The signed delta is the amount that moves edgePos onto targetPos, and dist is its absolute
    /// value. For example, edge 100 and target 94 give delta -6 and distance 6.
    /// </summary>
    private static void TrySnap(int edgePos, int targetPos, int threshold, ref int bestDelta, ref int bestDist)
    {
        var delta = targetPos - edgePos;
        var dist = Math.Abs(delta);
        // The threshold is not tested here; the caller seeds bestDist one above the threshold in
        // force (the grid's when nothing nearer was found), so any candidate beyond it is ignored.
        if (dist < bestDist)
        {
            bestDist = dist;
            bestDelta = delta;
        }
    }

    /// <summary>
    /// Each other window can yield up to four indicators, one per side. A side counts only when the
    /// gap is strictly positive and the two rectangles overlap on the perpendicular axis. Abutting
    /// or overlapping windows produce nothing for that side.
    /// </summary>
    private static List<SpacingIndicator> ComputeSpacingIndicators(
        Rect snapped, IReadOnlyList<Rect> others)
    {
        var indicators = new List<SpacingIndicator>();

        foreach (var other in others)
        {
            // Horizontal gap (snapped to the right of other)
            if (snapped.Left > other.Right && HasVerticalOverlap(snapped, other))
            {
                var gap = snapped.Left - other.Right;
                // The indicator sits at the middle of the gap and of the shared vertical span. Gap
                // 20 after other.Right 500 gives midX 510. Tops 100 and 150 with bottoms 400 and
                // 300 give midY 150 + (300 - 150) / 2 = 225.
                var midX = other.Right + gap / 2;
                var midY = Math.Max(snapped.Top, other.Top) + (Math.Min(snapped.Bottom, other.Bottom) - Math.Max(snapped.Top, other.Top)) / 2;
                // The spacing counts as equal when another window, unequal to this one and
                // overlapping vertically, leaves snapped.Left minus its Right within 2 of gap. Gap
                // 20 matches 18 to 22 but not 23.
                var isEqualSpacing = others.Any(o => !o.Equals(other) && HasVerticalOverlap(snapped, o) && Math.Abs(snapped.Left - o.Right - gap) < 3);
                indicators.Add(new SpacingIndicator(midX, midY, gap, isEqualSpacing, SpacingDirection.Horizontal));
            }

            // Horizontal gap (other to the right of snapped)
            if (other.Left > snapped.Right && HasVerticalOverlap(snapped, other))
            {
                var gap = other.Left - snapped.Right;
                var midX = snapped.Right + gap / 2;
                var midY = Math.Max(snapped.Top, other.Top) + (Math.Min(snapped.Bottom, other.Bottom) - Math.Max(snapped.Top, other.Top)) / 2;
                // This mirrors the left-side case, measuring from snapped.Right to each
                // candidate's Left.
                var isEqualSpacing = others.Any(o => !o.Equals(other) && HasVerticalOverlap(snapped, o) && Math.Abs(o.Left - snapped.Right - gap) < 3);
                indicators.Add(new SpacingIndicator(midX, midY, gap, isEqualSpacing, SpacingDirection.Horizontal));
            }

            // Vertical gap (snapped below other)
            if (snapped.Top > other.Bottom && HasHorizontalOverlap(snapped, other))
            {
                var gap = snapped.Top - other.Bottom;
                // For vertical gaps the indicator is centred on the shared horizontal span, at the
                // middle of the gap.
                var midX = Math.Max(snapped.Left, other.Left) + (Math.Min(snapped.Right, other.Right) - Math.Max(snapped.Left, other.Left)) / 2;
                var midY = other.Bottom + gap / 2;
                var isEqualSpacing = others.Any(o => !o.Equals(other) && HasHorizontalOverlap(snapped, o) && Math.Abs(snapped.Top - o.Bottom - gap) < 3);
                indicators.Add(new SpacingIndicator(midX, midY, gap, isEqualSpacing, SpacingDirection.Vertical));
            }

            // Vertical gap (other below snapped)
            if (other.Top > snapped.Bottom && HasHorizontalOverlap(snapped, other))
            {
                var gap = other.Top - snapped.Bottom;
                var midX = Math.Max(snapped.Left, other.Left) + (Math.Min(snapped.Right, other.Right) - Math.Max(snapped.Left, other.Left)) / 2;
                var midY = snapped.Bottom + gap / 2;
                // The below-side equal-spacing test uses the same 2-pixel tolerance, measured from
                // snapped.Bottom to each candidate's Top.
                var isEqualSpacing = others.Any(o => !o.Equals(other) && HasHorizontalOverlap(snapped, o) && Math.Abs(o.Top - snapped.Bottom - gap) < 3);
                indicators.Add(new SpacingIndicator(midX, midY, gap, isEqualSpacing, SpacingDirection.Vertical));
            }
        }

        return indicators;
    }

    /// <summary>
    /// The comparisons are strict, so rectangles that only share an edge line do not count as
    /// overlapping.
    /// </summary>
    private static bool HasVerticalOverlap(Rect a, Rect b) =>
        a.Top < b.Bottom && a.Bottom > b.Top;

    private static bool HasHorizontalOverlap(Rect a, Rect b) =>
        a.Left < b.Right && a.Right > b.Left;
}
