namespace RennoRex.Platform;

/// <summary>
/// A mouse button, numbered as SDL numbers them.
/// </summary>
public enum MouseButton
{
    /// <summary>The left mouse button.</summary>
    Left = 1,

    /// <summary>The middle mouse button, usually a wheel click.</summary>
    Middle = 2,

    /// <summary>The right mouse button.</summary>
    Right = 3,

    /// <summary>The first extra mouse button, commonly "back".</summary>
    X1 = 4,

    /// <summary>The second extra mouse button, commonly "forward".</summary>
    X2 = 5,
}

/// <summary>
/// A gamepad button, numbered as SDL numbers them.
/// </summary>
public enum GamepadButton
{
    /// <summary>The bottom face button.</summary>
    South,

    /// <summary>The right face button.</summary>
    East,

    /// <summary>The left face button.</summary>
    West,

    /// <summary>The top face button.</summary>
    North,

    /// <summary>The back button.</summary>
    Back,

    /// <summary>The guide button.</summary>
    Guide,

    /// <summary>The start button.</summary>
    Start,

    /// <summary>Pressing down on the left stick.</summary>
    LeftStick,

    /// <summary>Pressing down on the right stick.</summary>
    RightStick,

    /// <summary>The left shoulder button.</summary>
    LeftShoulder,

    /// <summary>The right shoulder button.</summary>
    RightShoulder,

    /// <summary>D-pad up.</summary>
    DPadUp,

    /// <summary>D-pad down.</summary>
    DPadDown,

    /// <summary>D-pad left.</summary>
    DPadLeft,

    /// <summary>D-pad right.</summary>
    DPadRight,

    /// <summary>An extra miscellaneous button.</summary>
    Misc1,

    /// <summary>The first right paddle.</summary>
    RightPaddle1,

    /// <summary>The first left paddle.</summary>
    LeftPaddle1,

    /// <summary>The second right paddle.</summary>
    RightPaddle2,

    /// <summary>The second left paddle.</summary>
    LeftPaddle2,

    /// <summary>The touchpad button.</summary>
    Touchpad,
}

/// <summary>A gamepad axis, numbered as SDL numbers them.</summary>
public enum GamepadAxis
{
    /// <summary>The left stick's horizontal axis.</summary>
    LeftX,

    /// <summary>The left stick's vertical axis.</summary>
    LeftY,

    /// <summary>The right stick's horizontal axis.</summary>
    RightX,

    /// <summary>The right stick's vertical axis.</summary>
    RightY,

    /// <summary>The left trigger.</summary>
    LeftTrigger,

    /// <summary>The right trigger.</summary>
    RightTrigger,
}

/// <summary>
/// A key, by its physical location rather than by the letter it prints, numbered with SDL
/// scancodes. <see cref="Scancodes.Count"/> is the upper bound of the valid range, for
/// anything that needs to size a per-key array.
/// </summary>
public static class Scancodes
{
    /// <summary>The upper bound of valid scancode values (exclusive).</summary>
    public const int Count = 512;

    /// <summary>A.</summary>
    public const int A = 4;
    /// <summary>B.</summary>
    public const int B = 5;
    /// <summary>C.</summary>
    public const int C = 6;
    /// <summary>D.</summary>
    public const int D = 7;
    /// <summary>E.</summary>
    public const int E = 8;
    /// <summary>F.</summary>
    public const int F = 9;
    /// <summary>G.</summary>
    public const int G = 10;
    /// <summary>H.</summary>
    public const int H = 11;
    /// <summary>I.</summary>
    public const int I = 12;
    /// <summary>J.</summary>
    public const int J = 13;
    /// <summary>K.</summary>
    public const int K = 14;
    /// <summary>L.</summary>
    public const int L = 15;
    /// <summary>M.</summary>
    public const int M = 16;
    /// <summary>N.</summary>
    public const int N = 17;
    /// <summary>O.</summary>
    public const int O = 18;
    /// <summary>P.</summary>
    public const int P = 19;
    /// <summary>Q.</summary>
    public const int Q = 20;
    /// <summary>R.</summary>
    public const int R = 21;
    /// <summary>S.</summary>
    public const int S = 22;
    /// <summary>T.</summary>
    public const int T = 23;
    /// <summary>U.</summary>
    public const int U = 24;
    /// <summary>V.</summary>
    public const int V = 25;
    /// <summary>W.</summary>
    public const int W = 26;
    /// <summary>X.</summary>
    public const int X = 27;
    /// <summary>Y.</summary>
    public const int Y = 28;
    /// <summary>Z.</summary>
    public const int Z = 29;

    /// <summary>1 on the number row.</summary>
    public const int D1 = 30; public const int D2 = 31; public const int D3 = 32; public const int D4 = 33; public const int D5 = 34;
    /// <summary>6 on the number row.</summary>
    public const int D6 = 35; public const int D7 = 36; public const int D8 = 37; public const int D9 = 38; public const int D0 = 39;

    /// <summary>Enter.</summary>
    public const int Return = 40;
    /// <summary>Escape.</summary>
    public const int Escape = 41;
    /// <summary>Backspace.</summary>
    public const int Backspace = 42;
    /// <summary>Horizontal tab.</summary>
    public const int Tab = 43;
    /// <summary>The space bar.</summary>
    public const int Space = 44;

    /// <summary>F1.</summary>
    public const int F1 = 58; public const int F2 = 59; public const int F3 = 60; public const int F4 = 61;
    /// <summary>F5.</summary>
    public const int F5 = 62; public const int F6 = 63; public const int F7 = 64; public const int F8 = 65;
    /// <summary>F9.</summary>
    public const int F9 = 66; public const int F10 = 67; public const int F11 = 68; public const int F12 = 69;

    /// <summary>The right-arrow key.</summary>
    public const int Right = 79;
    /// <summary>The left-arrow key.</summary>
    public const int Left = 80;
    /// <summary>The down-arrow key.</summary>
    public const int Down = 81;
    /// <summary>The up-arrow key.</summary>
    public const int Up = 82;

    /// <summary>Enter on the numeric keypad.</summary>
    public const int KeypadEnter = 88;

    /// <summary>Left Control.</summary>
    public const int LeftCtrl = 224;
    /// <summary>Left Shift.</summary>
    public const int LeftShift = 225;
    /// <summary>Left Alt.</summary>
    public const int LeftAlt = 226;
    /// <summary>Right Control.</summary>
    public const int RightCtrl = 228;
    /// <summary>Right Shift.</summary>
    public const int RightShift = 229;
    /// <summary>Right Alt.</summary>
    public const int RightAlt = 230;
}

/// <summary>The kind of window event a <see cref="PlatformEvent"/> reports.</summary>
public enum PlatformEventKind
{
    /// <summary>No event.</summary>
    None,

    /// <summary>The window's close button was pushed.</summary>
    CloseRequested,

    /// <summary>The window was resized.</summary>
    Resized,

    /// <summary>The window was uncovered and its contents must be drawn again.</summary>
    Exposed,

    /// <summary>The window received keyboard focus.</summary>
    FocusGained,

    /// <summary>The window lost keyboard focus.</summary>
    FocusLost,

    /// <summary>A key was pressed.</summary>
    KeyDown,

    /// <summary>A key was released.</summary>
    KeyUp,

    /// <summary>The mouse moved over the window.</summary>
    MouseMove,

    /// <summary>A mouse button was pressed.</summary>
    MouseButtonDown,

    /// <summary>A mouse button was released.</summary>
    MouseButtonUp,

    /// <summary>A gamepad was plugged in.</summary>
    GamepadAdded,

    /// <summary>A gamepad was unplugged.</summary>
    GamepadRemoved,

    /// <summary>A gamepad button was pressed.</summary>
    GamepadButtonDown,

    /// <summary>A gamepad button was released.</summary>
    GamepadButtonUp,

    /// <summary>A gamepad axis moved.</summary>
    GamepadAxis,
}
