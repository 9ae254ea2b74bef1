using Fenestrae.Core.Engine;

namespace Fenestrae.Core.Models;

/// <summary>
/// Everything an overlay draws in one frame, in screen coordinates. Null members are not drawn.
/// </summary>
public sealed class RenderScene
{
    public required SnapSettings GridSettings { get; init; }
    public SnapResult? SnapResult { get; init; }
    public Rect? GhostRect { get; init; }
    public List<Rect>? SelectedRects { get; init; }
    public List<Rect>? DistributePreview { get; init; }
    public List<WindowRectInfo>? WindowRects { get; init; }
    public string? InputPrompt { get; init; }
    public string? InputText { get; init; }
}

public sealed record WindowRectInfo(Rect Rect, string Title, string ProcessName, bool IsSelected);
