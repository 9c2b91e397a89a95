/*
 * Declares input events: press and release carry one int, mouse movement four.
 */
namespace RennoRex.Singe;

public interface IInputService
{
    event Action<int> Pressed;
    event Action<int> Released;
    event Action<int, int, int, int> MouseMoved;
}
