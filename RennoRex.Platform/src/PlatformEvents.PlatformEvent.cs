namespace RennoRex.Platform;

/// <summary>
/// One window event, with the fields the relevant <see cref="Kind"/> calls for filled in and
/// the rest left at zero.
/// </summary>
public struct PlatformEvent
{
    /// <summary>The event's kind; the rest of the fields are valid only for the matching kind.</summary>
    public PlatformEventKind Kind;

    /// <summary>The new window width, for <see cref="PlatformEventKind.Resized"/>.</summary>
    public int Width;

    /// <summary>The new window height, for <see cref="PlatformEventKind.Resized"/>.</summary>
    public int Height;

    /// <summary>The key's scancode, for <see cref="PlatformEventKind.KeyDown"/> and <see cref="PlatformEventKind.KeyUp"/>.</summary>
    public int Scancode;

    /// <summary>Whether this key-down is an auto-repeat of a key already held, for <see cref="PlatformEventKind.KeyDown"/>.</summary>
    public bool Repeat;

    /// <summary>Whether this key-down is for a key that is already held, for <see cref="PlatformEventKind.KeyDown"/>.</summary>
    public bool Stuck;

    /// <summary>The X coordinate of the mouse, for <see cref="PlatformEventKind.MouseMove"/>.</summary>
    public int X;

    /// <summary>The Y coordinate of the mouse, for <see cref="PlatformEventKind.MouseMove"/>.</summary>
    public int Y;

    /// <summary>The horizontal mouse motion, for <see cref="PlatformEventKind.MouseMove"/>.</summary>
    public int DeltaX;

    /// <summary>The vertical mouse motion, for <see cref="PlatformEventKind.MouseMove"/>.</summary>
    public int DeltaY;

    /// <summary>The mouse button, for <see cref="PlatformEventKind.MouseButtonDown"/> and <see cref="PlatformEventKind.MouseButtonUp"/>.</summary>
    public MouseButton Button;

    /// <summary>The button state after this event, for <see cref="PlatformEventKind.MouseButtonDown"/> and <see cref="PlatformEventKind.MouseButtonUp"/>.</summary>
    public bool ButtonDown;

    /// <summary>The gamepad button whose state changed, for <see cref="PlatformEventKind.GamepadButtonDown"/> and <see cref="PlatformEventKind.GamepadButtonUp"/>.</summary>
    public GamepadButton GamepadButton;

    /// <summary>The gamepad axis whose value changed, for <see cref="PlatformEventKind.GamepadAxis"/>.</summary>
    public GamepadAxis GamepadAxis;

    /// <summary>The gamepad's instance id, for the gamepad events.</summary>
    public int GamepadId;

    /// <summary>The axis value after this event, for <see cref="PlatformEventKind.GamepadAxis"/>.</summary>
    public sbyte GamepadValue;
}
