namespace RennoRex.Platform;

/// <summary>
/// A snapshot of the keys and buttons being held and the stick positions.
/// </summary>
public readonly record struct InputState
{
    /// <summary>
    /// Holds a count per scancode, and a key is held while its count is above zero. Mouse buttons
    /// are read from this array too, at their MouseButton values 1 and 3, which the listed
    /// scancodes leave free.
    /// </summary>
    private readonly int[] keyCounts;
    private readonly bool[] buttons;
    private readonly sbyte[] axes;
    private readonly bool lastMouseButtonIsLeft;

    /// <summary>Whether at least one key is held.</summary>
    public bool KeyHeld
    {
        get { foreach (var count in keyCounts) if (count > 0) return true; return false; }
    }

    /// <summary>Whether at least one mouse button is held.</summary>
    public bool MouseButtonHeld => MouseLeftHeld || MouseRightHeld;
    /// <summary>Whether the left mouse button is held.</summary>
    public bool MouseLeftHeld => IsHeld((int)MouseButton.Left);
    /// <summary>Whether the right mouse button is held.</summary>
    public bool MouseRightHeld => IsHeld((int)MouseButton.Right);

    /// <summary>Whether at least one gamepad button is held.</summary>
    public bool GamepadButtonHeld
    {
        get { foreach (var held in buttons) if (held) return true; return false; }
    }

    /// <summary>Whether the given key, by its scancode, is currently pressed.</summary>
    public bool IsHeld(int scancode) => scancode is >= 0 and < Scancodes.Count && keyCounts[scancode] > 0;

    /// <summary>Whether the given gamepad button is currently pressed.</summary>
    public bool IsButtonHeld(GamepadButton button) => buttons[(int)button];

    /// <summary>
    /// The horizontal and vertical components of the left or right stick.
    /// </summary>
    public readonly void Stick(bool right, out sbyte x, out sbyte y)
    {
        x = axes[StickIndex(right, 0)];
        y = axes[StickIndex(right, 1)];
    }

    /// <summary>
    /// The horizontal and vertical components of the left or right stick as floats.
    /// </summary>
    public readonly void Stick(bool right, out float x, out float y)
    {
        Stick(right, out sbyte sbyteX, out sbyte sbyteY);
        // Dividing by 127 maps 127 to exactly 1 and 64 to about 0.504. -128 comes out as about
        // -1.008, just past -1.
        x = sbyteX / 127f;
        y = sbyteY / 127f;
    }

    /// <summary>Which mouse button most recently changed state.</summary>
    public MouseButton? LastMouseButton => lastMouseButtonIsLeft ? MouseButton.Left : MouseButton.Right;

    /// <summary>Whether the most recent mouse button change was a press (true) or a release (false).</summary>
    public bool? LastMouseButtonDown => lastMouseButtonIsLeft ? IsHeld((int)MouseButton.Left) : IsHeld((int)MouseButton.Right);

    /// <summary>
    /// Relies on the GamepadAxis order LeftX, LeftY, RightX, RightY, so the right stick's Y index
    /// is 2 + 1 = 3. Reordering that enum breaks this lookup.
    /// </summary>
    private static int StickIndex(bool right, int axis) => (int)(right ? GamepadAxis.RightX : GamepadAxis.LeftX) + axis;
}
