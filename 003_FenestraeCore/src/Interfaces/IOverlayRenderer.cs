/*
 * Disposable overlay contract to show, hide and draw a render scene.
 */
using Fenestrae.Core.Models;

namespace Fenestrae.Core.Interfaces;

public interface IOverlayRenderer : IDisposable
{
    void Show();
    void Hide();
    void Render(RenderScene scene);
}
