/*
 * Disposable mouse source contract with button, move and wheel events.
 */
namespace Fenestrae.Core.Interfaces;

public interface IMouseInputSource : IDisposable
{
    event Action<int, int> MouseDown;
    event Action<int, int> MouseUp;
    event Action<int, int> MouseMove;
    event Action<int> MouseWheel;
    bool SuppressInput { get; set; }
    /// <summary>
    /// There is no setter, so callers change this set in place.
    /// </summary>
    HashSet<nint> ExcludeHandles { get; }
    void Install();
    void Uninstall();
}
