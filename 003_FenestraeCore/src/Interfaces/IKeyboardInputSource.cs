/*
 * Disposable keyboard source contract that raises integer key codes on key down and key up.
 */
namespace Fenestrae.Core.Interfaces;

public interface IKeyboardInputSource : IDisposable
{
    event Action<int> KeyDown;
    event Action<int> KeyUp;
    void Install();
    void Uninstall();
}
