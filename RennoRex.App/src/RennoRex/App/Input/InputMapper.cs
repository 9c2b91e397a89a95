using RennoRex.Platform;

namespace RennoRex.App.Input;

/// <summary>
/// Turns keys, pad buttons and stick or trigger pulls into the arcade codes of the game's
/// actions, through a <see cref="BindingTable"/>, and presses and releases them.
/// </summary>
/// <remarks>
/// Several controls can share one code (a key and a pad button, say): the code is pressed when
/// the first of them goes down and released when the last comes up. Actions of the host itself
/// (code −2) are the front's business and are passed over here; a game action that sends
/// nothing (code −1) is noted in the log once.
/// </remarks>
public sealed class InputMapper
{
    /// <summary>The arcade codes some engines name directly (see <see cref="GameActions"/>).</summary>
    public const int Up = 0, Left = 1, Down = 2, Right = 3, Start1 = 4, Fire0 = 6, Coin1 = 9, Coin2 = 10;
    public const int Service = 14, Pause = 19, Fire1 = 21, Combined = 22, Start2 = 23;

    /// <summary>A stick or trigger counts as pressed past this value…</summary>
    public const int AxisPress = 16000;

    /// <summary>…and as released again at or below this one.</summary>
    public const int AxisRelease = 10000;

    private readonly Action<int> _down;
    private readonly Action<int> _up;
    private readonly BindingTable _table;
    private readonly Action<string>? _log;
    private readonly Dictionary<int, int> _held = new();
    private readonly HashSet<int> _keysDown = new();
    private readonly HashSet<int> _buttonsDown = new();
    private readonly HashSet<PadControl> _axesDown = new();
    private readonly HashSet<string> _noted = new();

    public InputMapper(Action<int> down, Action<int> up, BindingTable table, Action<string>? log = null)
    {
        _down = down;
        _up = up;
        _table = table;
        _log = log;
    }

    /// <summary>Feeds one platform event.</summary>
    public void Handle(in PlatformEvent e)
    {
        switch (e.Kind)
        {
            case PlatformEventKind.KeyDown:
                // A key held down repeats; only its first press counts.
                if (_keysDown.Add(e.Scancode)) Press(_table.ForKey(e.Scancode));
                break;
            case PlatformEventKind.KeyUp:
                if (_keysDown.Remove(e.Scancode)) Release(_table.ForKey(e.Scancode));
                break;
            case PlatformEventKind.GamepadButtonDown:
                if (_buttonsDown.Add(e.Button)) Press(_table.ForPad(PadControl.Button((GamepadButton)e.Button)));
                break;
            case PlatformEventKind.GamepadButtonUp:
                if (_buttonsDown.Remove(e.Button)) Release(_table.ForPad(PadControl.Button((GamepadButton)e.Button)));
                break;
            case PlatformEventKind.GamepadAxis:
                Axis(e.Axis, e.AxisValue);
                break;
            case PlatformEventKind.FocusLost:
                ReleaseAll();
                break;
        }
    }

    /// <summary>One axis moved: each of its two sides presses past <see cref="AxisPress"/> and releases at <see cref="AxisRelease"/>.</summary>
    private void Axis(int axis, int value)
    {
        foreach (int direction in (ReadOnlySpan<int>)[-1, 1])
        {
            var control = new PadControl(true, axis, direction);
            int pull = value * direction;
            bool wasDown = _axesDown.Contains(control);
            if (!wasDown && pull > AxisPress)
            {
                _axesDown.Add(control);
                Press(_table.ForPad(control));
            }
            else if (wasDown && pull <= AxisRelease)
            {
                _axesDown.Remove(control);
                Release(_table.ForPad(control));
            }
        }
    }

    private void Press(IReadOnlyList<Target> targets)
    {
        foreach (var t in targets)
        {
            if (t.Code == -1 && _noted.Add(t.ActionId))
                _log?.Invoke($"input '{t.ActionId}' sends nothing to the game");
            if (t.Code < 0) continue;
            int count = _held.GetValueOrDefault(t.Code);
            _held[t.Code] = count + 1;
            if (count == 0) _down(t.Code);
        }
    }

    private void Release(IReadOnlyList<Target> targets)
    {
        foreach (var t in targets)
        {
            if (t.Code < 0 || !_held.TryGetValue(t.Code, out int count)) continue;
            if (count <= 1)
            {
                _held.Remove(t.Code);
                _up(t.Code);
            }
            else _held[t.Code] = count - 1;
        }
    }

    /// <summary>Releases every code held, as when the menu opens or the window loses the focus.</summary>
    public void ReleaseAll()
    {
        var codes = _held.Keys.ToArray();
        _held.Clear();
        _keysDown.Clear();
        _buttonsDown.Clear();
        _axesDown.Clear();
        foreach (int code in codes) _up(code);
    }
}
