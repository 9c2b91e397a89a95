namespace RennoRex.Platform;

/// <summary>
/// The emulator's input state, built only from events already drained from
/// the platform queue — nothing here polls the OS.
///
/// Key and button fields are never reset on read. Gamepad state is guarded
/// by a lock; key state is not.
/// </summary>
public sealed class InputState
{
	// Per-gamepad bounds.
	private const int MaxButtons = 32;
	/// <summary>
	/// Button or axis events with a larger index are dropped, and queries beyond these bounds
	/// return false or 0.
	/// </summary>
	private const int MaxAxes = 8;

	/// <summary>
	/// Indexed by scancode; events with scancodes outside 0 to 511 are ignored.
	/// </summary>
	private readonly bool[] _keys = new bool[Scancodes.Count];

	// Gamepads by id, guarded by _padLock.
	private sealed class PadState
	{
		public string Name = "";
		public readonly bool[] Buttons = new bool[MaxButtons];
		public readonly short[] Axes = new short[MaxAxes];
	}
	private readonly Dictionary<uint, PadState> _pads = new();
	private readonly object _padLock = new();

	/// <summary>
	/// The uint cast turns negatives into large values, so one comparison checks both bounds.
	/// </summary>
	public bool IsKeyDown(int scancode)
		=> (uint)scancode < (uint)_keys.Length && _keys[scancode];

	public bool IsGamepadButtonDown(uint gamepadId, GamepadButton button)
	{
		lock (_padLock)
		    return _pads.TryGetValue(gamepadId, out var p)
				   && (uint)(int)button < MaxButtons && p.Buttons[(int)button];
	}

	public short GetGamepadAxis(uint gamepadId, GamepadAxis axis)
	{
		lock (_padLock)
		    return _pads.TryGetValue(gamepadId, out var p) && (uint)(int)axis < MaxAxes
				   ? p.Axes[(int)axis] : (short)0;
	}

	public IReadOnlyList<(uint id, string name)> Gamepads
	{
		// Returns a copied list, so callers can iterate without holding the lock. Order follows
		// the dictionary.
		get { lock (_padLock) return _pads.Select(kv => (kv.Key, kv.Value.Name)).ToList(); }
	}

	public void Apply(in PlatformEvent e)
	{
		switch (e.Kind)
		{
			case PlatformEventKind.KeyDown:
				if ((uint)e.Scancode < (uint)_keys.Length) _keys[e.Scancode] = true;
				break;
			case PlatformEventKind.KeyUp:
				if ((uint)e.Scancode < (uint)_keys.Length) _keys[e.Scancode] = false;
				break;
			case PlatformEventKind.FocusLost:
				Array.Clear(_keys); // a released physical key delivers nothing to an unfocused window
				break;
			case PlatformEventKind.GamepadAdded:
				// Adding an id that is already present replaces its state, clearing its buttons
				// and axes.
				lock (_padLock) _pads[e.GamepadId] = new PadState { Name = e.DeviceName ?? "" };
				break;
			case PlatformEventKind.GamepadRemoved:
				lock (_padLock) _pads.Remove(e.GamepadId);
				break;
			case PlatformEventKind.GamepadButtonDown:
			case PlatformEventKind.GamepadButtonUp:
				// Events for an id with no GamepadAdded, or one already removed, are ignored.
				lock (_padLock)
				    if (_pads.TryGetValue(e.GamepadId, out var p) && (uint)e.Button < MaxButtons)
						p.Buttons[e.Button] = e.Kind == PlatformEventKind.GamepadButtonDown;
				break;
			case PlatformEventKind.GamepadAxis:
				lock (_padLock)
				    if (_pads.TryGetValue(e.GamepadId, out var p2) && (uint)e.Axis < MaxAxes)
						p2.Axes[e.Axis] = e.AxisValue;
				break;
			// Mouse state is not tracked here.
			case PlatformEventKind.MouseMove:
			case PlatformEventKind.MouseButtonDown:
			case PlatformEventKind.MouseButtonUp:
				break;
		}
	}
}
