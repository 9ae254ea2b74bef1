/*
 * Enumerations the engine uses for alignment, distribution, guide lines, hit zones and spacing
 * direction.
 */
namespace Fenestrae.Core.Engine;

public enum AlignMode
{
    Left,
    Right,
    Top,
    Bottom,
    CenterHorizontal,
    CenterVertical,
    /// <summary>Both centre lines at once.</summary>
    Center,
}

public enum DistributeAxis
{
    Horizontal,
    Vertical,
}

public enum GuideLineType
{
    Edge,
    Center,
    Grid,
    CenterOther,
}

public enum HitZone
{
    /// <summary>
    /// None is the first member, so it is the default value.
    /// </summary>
    None,
    Move,
    Left,
    Right,
    Top,
    Bottom,
    TopLeft,
    TopRight,
    BottomLeft,
    BottomRight,
}

public enum SpacingDirection
{
    Horizontal,
    Vertical,
}
