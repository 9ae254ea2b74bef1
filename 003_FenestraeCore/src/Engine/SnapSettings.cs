/*
 * Init-only snap settings record with defaults of 15, 10 and 4.
 */
namespace Fenestrae.Core.Engine;

public sealed record SnapSettings
{
    public int SnapThreshold { get; init; } = 15;
    public int Padding { get; init; } = 10;
    public int GridColumns { get; init; } = 4;
}
