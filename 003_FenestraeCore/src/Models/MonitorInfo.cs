/*
 * Describes one monitor by device id, size, position and whether it is primary, with init-only
 * properties.
 */
namespace Fenestrae.Core.Models;

public sealed class MonitorInfo
{
    public required string DeviceId { get; init; }
    public int Width { get; init; }
    public int Height { get; init; }
    public int X { get; init; }
    public int Y { get; init; }
    public bool IsPrimary { get; init; }
}
