using RennoRex.Singe;

namespace RennoRex.App.Input;

/// <summary>
/// The program's input front end: raises arcade-code presses and releases and mouse motion
/// for the board to read.
/// </summary>
public sealed class InputService : IInputService
{
    public event Action<int>? Pressed;
    public event Action<int>? Released;
    public event Action<int, int, int, int>? MouseMoved;

    /// <summary>
    /// Handlers run synchronously on the caller's thread. With no subscribers, a raise does
    /// nothing.
    /// </summary>
    public void RaisePressed(int code) => Pressed?.Invoke(code);
    public void RaiseReleased(int code) => Released?.Invoke(code);
    public void RaiseMouseMoved(int x, int y, int xrel, int yrel) => MouseMoved?.Invoke(x, y, xrel, yrel);
}

/// <summary>
/// Arcade-input codes. Many keys map onto one code, so this can't just be an SDL scancode.
/// </summary>
public static class ArcadeCode
{
    /// <summary>
    /// The codes are not contiguous, and several keys can share one.
    /// </summary>
    public const int Up = 0, Left = 1, Down = 2, Right = 3, Start = 4;
    public const int Button1 = 6, Coin1 = 9, Coin2 = 10, Service = 14, Pause = 19;
    public const int Skill0 = 20, Skill1 = 21, Skill2 = 22;
    /// <summary>Singe's quit switch: what a script that catches the quit key gets for it.</summary>
    public const int Quit = 18;
    /// <summary>
    /// Both are negative, so they never collide with a real code.
    /// </summary>
    public const int Unknown = -1, NoCode = -2;

    // two-player start, coin aux and the mission presets
    public const int Start2 = 23, CoinAux = 24;
    public const int Preset0 = 25, Preset1 = 26, Preset2 = 27, Preset3 = 28;
    /// <summary>
    /// Skills and presets are zero-based in code but one-based in text: Skill0 reads "skill 1".
    /// Unnamed values, including Unknown, read "code N".
    /// </summary>
    public static string Describe(int code) => code switch
    {
        Up => "up", Left => "left", Down => "down", Right => "right", Start => "start",
        Button1 => "button 1", Coin1 => "coin 1", Coin2 => "coin 2", Service => "service",
        Pause => "pause",
        Skill0 => "skill 1", Skill1 => "skill 2", Skill2 => "skill 3",
        Start2 => "start 2", CoinAux => "aux coin",
        Preset0 => "mission preset 1", Preset1 => "mission preset 2",
        Preset2 => "mission preset 3", Preset3 => "mission preset 4",
        _ => $"code {code}",
    };
}
