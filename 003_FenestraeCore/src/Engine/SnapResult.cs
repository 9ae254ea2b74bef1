/*
 * Holds a snap's outcome: the moved rectangle, plus guide lines and spacing indicators that
 * default to empty lists.
 */
using Fenestrae.Core.Models;

namespace Fenestrae.Core.Engine;

public sealed class SnapResult
{
    public required Rect SnappedRect { get; init; }
    public List<GuideLine> GuideLines { get; init; } = [];
    public List<SpacingIndicator> SpacingIndicators { get; init; } = [];
}
