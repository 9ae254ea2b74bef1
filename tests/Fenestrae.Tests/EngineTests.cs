using Fenestrae.Core.Engine;
using Fenestrae.Core.Models;

namespace Fenestrae.Tests;

public class EngineTests
{
    private static readonly Rect Monitor = new(0, 0, 1920, 1080);
    /// <summary>
    /// Threshold 15 px and padding 10 px. GridColumns 0 turns grid snapping off.
    /// </summary>
    private static readonly SnapSettings NoGrid = new() { SnapThreshold = 15, Padding = 10, GridColumns = 0 };

    [Fact]
    public void Snap_PullsEdgesWithinThresholdOnly_PerAxis()
    {
        var other = new Rect(100, 100, 500, 400);

        // Left 512 is 12 px from the other window's right edge at 500, within 15, so the window
        // moves to 500 and keeps its 400 px width.
        var near = SnapEngine.Snap(new Rect(512, 300, 912, 600), [other], Monitor, NoGrid);
        Assert.Equal(new Rect(500, 300, 900, 600), near.SnappedRect);
        Assert.Contains(near.GuideLines, g => g.Type == GuideLineType.Edge && g.X1 == 500 && g.X2 == 500);

        // Left 520 is 20 px away, beyond the threshold, so nothing moves.
        var far = SnapEngine.Snap(new Rect(520, 300, 920, 600), [other], Monitor, NoGrid);
        Assert.Equal(new Rect(520, 300, 920, 600), far.SnappedRect);
        Assert.Empty(far.GuideLines);

        // A right or bottom edge that snaps gets the guide on that edge.
        var farSides = SnapEngine.Snap(new Rect(700, 700, 1088, 988), [new Rect(1100, 1000, 1500, 1060)], Monitor, NoGrid);
        // Right 1088 and bottom 988 are each 12 px from 1100 and 1000. Both axes pull while the
        // size stays 388 x 288.
        Assert.Equal(new Rect(712, 712, 1100, 1000), farSides.SnappedRect);
        Assert.Equal([1100, 1000], farSides.GuideLines.Select(g => g.X1 == g.X2 ? g.X1 : g.Y1));
    }

    [Fact]
    public void Snap_CentresAndPaddingAndGrid()
    {
        // Centre of the safe zone (10..1910 → 960) gives a Center guide.
        var centred = SnapEngine.Snap(new Rect(755, 300, 1155, 600), [], Monitor, NoGrid);
        // The window's centre at 955 is 5 px from 960, so the 400 px window shifts to Left 760.
        Assert.Equal(760, centred.SnappedRect.Left);
        Assert.Contains(centred.GuideLines, g => g.Type == GuideLineType.Center);

        // The padded monitor edge attracts the window edge.
        Assert.Equal(10, SnapEngine.Snap(new Rect(4, 300, 404, 600), [], Monitor, NoGrid).SnappedRect.Left);

        // Grid lines pull from a quarter column away: 4 columns of 475 px → 118 px reach, no guide.
        var grid = SnapEngine.Snap(new Rect(400, 300, 700, 600), [], Monitor, NoGrid with { GridColumns = 4 });
        // Left 400 is 85 px from the first grid line at 10 + 475 = 485, within the 118 px reach.
        Assert.Equal(485, grid.SnappedRect.Left);
        Assert.DoesNotContain(grid.GuideLines, g => g.X1 == g.X2);
    }

    [Fact]
    public void Snap_SpacingIndicatorsMeasureGapsToOverlappingNeighbours()
    {
        var left = new Rect(100, 100, 300, 400);
        var right = new Rect(700, 100, 900, 400);
        var below = new Rect(1000, 600, 1200, 800); // overlaps neither span: no indicator
        var result = SnapEngine.Snap(new Rect(400, 100, 600, 400), [left, right, below], Monitor, NoGrid);

        // The gap 300..400 is 100 px, marked at its midpoint 350 and at 250, the middle of the
        // shared 100..400 span. The right gap 600..700 is marked at 650.
        Assert.Equal(
            [new SpacingIndicator(350, 250, 100, false, SpacingDirection.Horizontal),
             new SpacingIndicator(650, 250, 100, false, SpacingDirection.Horizontal)],
            result.SpacingIndicators);
    }

    /// <summary>
    /// Edge margin 8. x 500 is on the right edge itself and still gives None, so the rect's right
    /// and bottom are exclusive.
    /// </summary>
    [Theory]
    [InlineData(50, 50, HitZone.None)]
    [InlineData(300, 300, HitZone.Move)]
    [InlineData(102, 250, HitZone.Left)]
    [InlineData(498, 250, HitZone.Right)]
    [InlineData(300, 103, HitZone.Top)]
    [InlineData(300, 396, HitZone.Bottom)]
    [InlineData(101, 101, HitZone.TopLeft)]
    [InlineData(499, 101, HitZone.TopRight)]
    [InlineData(101, 399, HitZone.BottomLeft)]
    [InlineData(499, 399, HitZone.BottomRight)]
    [InlineData(500, 250, HitZone.None)]
    public void HitTest_Zones(int x, int y, HitZone expected) =>
        Assert.Equal(expected, HitTestEngine.Test(x, y, new Rect(100, 100, 500, 400), 8));

    [Theory]
    [InlineData(AlignMode.Left, 100, 200, 100, 300)]
    [InlineData(AlignMode.Right, 400, 200, 300, 300)]
    [InlineData(AlignMode.Top, 100, 200, 300, 200)]
    [InlineData(AlignMode.Bottom, 100, 400, 300, 300)]
    [InlineData(AlignMode.CenterHorizontal, 250, 200, 200, 300)]
    [InlineData(AlignMode.CenterVertical, 100, 300, 300, 250)]
    public void Align_KeepsOrderAndSizes(AlignMode mode, int aLeft, int aTop, int bLeft, int bTop)
    {
        // A is 200x100 at (100,200); B is 300x200 at (300,300); the group spans x 100..600, y 200..500.
        var aligned = AlignEngine.Align([new Rect(100, 200, 300, 300), new Rect(300, 300, 600, 500)], mode);

        Assert.Equal(new Rect(aLeft, aTop, aLeft + 200, aTop + 100), aligned[0]);
        Assert.Equal(new Rect(bLeft, bTop, bLeft + 300, bTop + 200), aligned[1]);
    }

    [Fact]
    public void Distribute_PicksAxisAndOrdersAlongIt()
    {
        // Given out of order; spread mostly vertically.
        var result = DistributeEngine.Distribute(
            [new Rect(100, 700, 400, 900), new Rect(120, 0, 420, 100), new Rect(90, 300, 390, 500)],
            Monitor, 20);

        // The windows span y 0..900 but only x 90..420, so the vertical axis is picked. Results
        // come back ordered by top, each keeping its own left.
        Assert.Equal(DistributeAxis.Vertical, result.Axis);
        // 1040 px inside the padding, 500 px of windows → gaps of 270 px, columns kept.
        Assert.Equal(
            [new Rect(120, 20, 420, 120), new Rect(90, 390, 390, 590), new Rect(100, 860, 400, 1060)],
            result.Positions);
    }
}
