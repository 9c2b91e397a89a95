namespace RennoRex.Platform;

/// <summary>One event drained from the host queue. Only the fields of the
/// current Kind are meaningful.</summary>
public struct PlatformEvent
{
	public PlatformEventKind Kind;
	public ulong TimestampNs;

	// Key events — Scancode is the physical position (layout-independent,
	// present for KeyUp too), KeyName the keyboard-layout name for display
	// (May be empty), Repeat marks OS key auto-repeat on KeyDown.
	public int Scancode;
	public string KeyName;
	public bool Repeat;

	// Gamepad events.
	public uint GamepadId;
	/// <summary>
	/// Also carries the mouse button for MouseButtonDown/Up, which ToString shows as a MouseButton.
	/// </summary>
	public int Button;     // GamepadButtonDown / GamepadButtonUp
	public int Axis;       // GamepadAxis
	public short AxisValue;
	public string DeviceName; // GamepadAdded

	// Mouse events — coordinates and deltas in window coordinates,
	// top-left origin. Resized reuses X/Y for the new size.
	public float X;
	/// <summary>
	/// For Resized, X holds the new width and Y the height, printed as "640x480".
	/// </summary>
	public float Y;
	public float DeltaX; // MouseMove
	public float DeltaY;
	public int Clicks;   // MouseButtonDown: 2 for a double-click

	public readonly bool IsKey => Kind is PlatformEventKind.KeyDown or PlatformEventKind.KeyUp;
	public readonly bool IsGamepadButton
		=> Kind is PlatformEventKind.GamepadButtonDown or PlatformEventKind.GamepadButtonUp;

	/// <summary>
	/// Button and Axis are cast to their enums for display only. Kinds without their own arm, such
	/// as FocusLost, print just the Kind.
	/// </summary>
	public readonly override string ToString() => Kind switch
	{
		PlatformEventKind.KeyDown or PlatformEventKind.KeyUp
			=> $"{Kind} scancode={Scancode} name={KeyName}{(Repeat ? " (repeat)" : "")}",
		PlatformEventKind.GamepadButtonDown or PlatformEventKind.GamepadButtonUp
			=> $"{Kind} pad={GamepadId} button={(GamepadButton)Button}",
		PlatformEventKind.GamepadAxis
			=> $"{Kind} pad={GamepadId} axis={(GamepadAxis)Axis} value={AxisValue}",
		PlatformEventKind.GamepadAdded
			=> $"{Kind} pad={GamepadId} name={DeviceName}",
		PlatformEventKind.GamepadRemoved
			=> $"{Kind} pad={GamepadId}",
		PlatformEventKind.MouseMove
			=> $"{Kind} x={X:0} y={Y:0}",
		PlatformEventKind.MouseButtonDown or PlatformEventKind.MouseButtonUp
			=> $"{Kind} button={(MouseButton)Button} x={X:0} y={Y:0} clicks={Clicks}",
		PlatformEventKind.Resized
			=> $"{Kind} {X:0}x{Y:0}",
		_ => Kind.ToString(),
	};
}
