/*
 * Represents a saved layout: window snapshots plus the monitor topology they were captured on,
 * with naming and timestamp metadata.
 */
namespace Fenestrae.Core.Models;

public sealed class Profile
{
    /// <summary>
    /// Each instance gets a new GUID unless Id is set, as ProfileService does when it overwrites a
    /// profile.
    /// </summary>
    public string Id { get; init; } = Guid.NewGuid().ToString();
    public required string Name { get; set; }
    public DateTime CreatedAt { get; init; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
    public string? Hotkey { get; set; }

    public required MonitorTopology Topology { get; init; }
    public required List<WindowSnapshot> Windows { get; init; }

    public string? VirtualDesktopName { get; set; }
    public bool IsFavorite { get; set; }
}
