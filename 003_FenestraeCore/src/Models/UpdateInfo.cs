namespace Fenestrae.Core.Models;

public sealed class UpdateInfo
{
    public required string Version { get; init; }
    /// <summary>Download page or installer address.</summary>
    public required string Url { get; init; }
    public string? Notes { get; init; }
}
