using System.Text.Json.Serialization;

namespace Fenestrae.Core.Models;

/// <summary>
/// One top-level window as enumerated or as saved in a profile. Edges are screen pixels.
/// </summary>
public sealed class WindowSnapshot
{
    public required string ExePath { get; init; }
    public required string ProcessName { get; init; }
    public required string Title { get; init; }
    public int Left { get; init; }
    public int Top { get; init; }
    public int Right { get; init; }
    public int Bottom { get; init; }
    /// <summary>SW_* value from the window placement (1 normal, 2 minimised, 3 maximised).</summary>
    public int ShowCmd { get; init; }
    public int MonitorIndex { get; init; }

    /// <summary>Live window handle; only meaningful for the session that enumerated it, so it is not saved.</summary>
    [JsonIgnore]
    public nint NativeHandle { get; init; }

    /// <summary>Preferred over LaunchArgs when the program has to be started again.</summary>
    public string? LaunchUrl { get; init; }
    public string? LaunchArgs { get; init; }
}
