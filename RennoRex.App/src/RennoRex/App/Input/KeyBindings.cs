/*
 * Aliases the platform scancodes of the arrows, Return, keypad Enter, Space and Escape for menu
 * code; being const, their values are copied into callers at compile time.
 */
namespace RennoRex.App.Input;

/// <summary>The menu keys, as scancodes (<see cref="RennoRex.Platform.Scancodes"/>).</summary>
public static class KeyBindings
{
    public const int ScUp = RennoRex.Platform.Scancodes.Up;
    public const int ScDown = RennoRex.Platform.Scancodes.Down;
    public const int ScLeft = RennoRex.Platform.Scancodes.Left;
    public const int ScRight = RennoRex.Platform.Scancodes.Right;
    public const int ScReturn = RennoRex.Platform.Scancodes.Return;
    public const int ScKpEnter = RennoRex.Platform.Scancodes.KeypadEnter;
    public const int ScSpace = RennoRex.Platform.Scancodes.Space;
    public const int ScEscape = RennoRex.Platform.Scancodes.Escape;
}
