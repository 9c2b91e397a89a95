using System.Windows.Input;
using Ace.Core.Play;
using Ace.Core.Media;

using Media = Ace.App.Media;

namespace Ace.App.Input;

/// <summary>
/// SDL3's own view of gamepads, for while a game is running.
/// <para>
/// Pads are polled on a dispatcher timer: each tick pumps SDL's events,
/// updates the gamepad state and reads buttons and sticks from every open pad,
/// turning them into key presses.
/// </para>
/// <para>
/// <b>Hotplug.</b> No added/removed events are followed. The pads are
/// re-enumerated instead (SDL_GetGamepads) on the first poll and then every
/// 60 polls — a pad plugged in mid-game shows up within a second.
/// </para>
/// </summary>
public sealed class SdlPads : IDisposable
{
    // SDL's own gamepad button enumeration (SDL_GamepadButton).
    private const int South = 0;          // PS: ✕        Xbox: A
    private const int East = 1;           // PS: ○        Xbox: B
    private const int West = 2;           // PS: □        Xbox: X
    private const int North = 3;          // PS: △        Xbox: Y
    private const int Back = 4;           // PS: SELECT   Xbox: View
    private const int Start = 6;          // PS: START    Xbox: Menu
    private const int LeftShoulder = 9;   // PS: L1       Xbox: LB
    private const int RightShoulder = 10; // PS: R1       Xbox: RB
    private const int DpadUp = 11;
    private const int DpadDown = 12;
    private const int DpadLeft = 13;
    private const int DpadRight = 14;

    // SDL's own gamepad axis enumeration (SDL_GamepadAxis): the left stick.
    private const int AxisX = 0;
    private const int AxisY = 1;

    // SDL axis values run ±32767; ±16000 is the deflection past which a
    // stick counts as pressed.
    private const int StickOn = 16000;

    // Key repeater for the d-pad: 400 ms before the first repeat, then one
    // every 120 ms, so holding a direction scrolls menus steadily instead
    // of racing them.
    private const double RepeatDelay = 0.4;
    private const double RepeatEvery = 0.12;

    // Everything pressable from a pad, and the key each one types. Each fires
    // once per press and releases on letting go: both menus and the game want
    // the press edge, not a level that would auto-repeat.
    private static readonly (int Button, Key Carrier)[] Buttons =
    [
        (South, Key.Enter),   // A
        (East, Key.Escape),   // B
        (West, Key.F),        // X
        (North, Key.F2),      // Y

        (Start, Key.F1),

        (Back, Key.Tab),
        (LeftShoulder, Key.PageUp),    // LB
        (RightShoulder, Key.PageDown), // RB
    ];

    // Every button a capture can report, by the name it is reported under.
    private static readonly (int Button, string Name)[] ButtonNames =
    [
        (South, "A"),
        (East, "B"),
        (West, "X"),
        (North, "Y"),
        (Back, "View"),
        (Start, "Menu"),
        (7, "LeftStickClick"),
        (8, "RightStickClick"),
        (LeftShoulder, "LeftShoulder"),
        (RightShoulder, "RightShoulder"),
        (DpadUp, "DPadUp"),
        (DpadDown, "DPadDown"),
        (DpadLeft, "DPadLeft"),
        (DpadRight, "DPadRight"),
    ];

    /// <summary>
    /// Queried on every poll. While it returns false, every button reads as up and no direction is
    /// given, so held keys are released.
    /// </summary>
    private readonly Func<bool> _active;
    /// <summary>
    /// Called on the dispatcher thread, because the polling timer is a DispatcherTimer.
    /// </summary>
    private readonly Action<Key> _press;

    // Open pads, keyed by device id. Re-enumerated on the first poll and every
    // 60 polls rather than handled as added/removed events — see the class comment.
    private readonly Dictionary<uint, nint> _open = [];

    // Key carriers held down, so each press fires once.
    private readonly HashSet<Key> _held = [];
    /// <summary>
    /// The callback waiting for the next pad press. While it is set, no button types its key.
    /// </summary>
    private Action<string>? _capture;
    /// <summary>
    /// Stays false until a poll sees every button up, so the button that started the capture is not
    /// itself captured.
    /// </summary>
    private bool _captureArmed;

    // The d-pad on a separate cadence, because a list wants to be scrolled,
    // not stepped.
    private readonly Ace.Core.Play.PadGate _gate = new();
    /// <summary>
    /// The direction pressed on the last poll. It is null when none was.
    /// </summary>
    private Key? _direction;
    /// <summary>
    /// Time of the next repeat, in seconds on the Environment.TickCount clock.
    /// </summary>
    private double _nextRepeat;
    /// <summary>
    /// Starts at 0, so the first poll re-enumerates the pads. At about 16 ms a tick, 60 polls is
    /// roughly one second.
    /// </summary>
    private int _rescan;
    private readonly System.Windows.Threading.DispatcherTimer _timer = new(System.Windows.Threading.DispatcherPriority.Input)
    {
        // ~60 Hz.
        Interval = TimeSpan.FromMilliseconds(16),
    };

    public SdlPads(Func<bool> active, Action<Key> press)
    {
        _active = active;
        _press = press;
        // DispatcherTimer ticks run on the dispatcher thread, so Poll never overlaps itself or the
        // menu code.
        _timer.Tick += (_, _) => Poll();
    }

    // ── lifecycle ─────────────────────────────────────────────────────────

    public void Begin()
    {
        // The gate starts over for each game.
        _gate.Reset();
        _timer.Start();
    }

    /// <summary>
    /// true while any pad button is down or the left stick is pushed.
    /// </summary>
    private bool AnythingDown()
    {
        // Checks every named button, including the stick clicks and the d-pad, not only those that
        // type keys.
        foreach (var (button, _) in ButtonNames)
        {
            if (AnyButton(button))
            {
                return true;
            }
        }
        // The left stick counts as down past StickOn in either direction on either axis.
        return AnyAxis(AxisX, 1) || AnyAxis(AxisX, -1)
            || AnyAxis(AxisY, 1) || AnyAxis(AxisY, -1);
    }

    /// <summary>
    /// A controller's next button press goes to <paramref name="got"/>, by
    /// name, instead of to the key it would otherwise type.
    /// </summary>
    public void CaptureNext(Action<string> got)
    {
        // Left unarmed, so a button still held from the press that asked for the capture is waited
        // out first.
        _capture = got;
        _captureArmed = false;
    }

    /// <summary>
    /// Back out of a capture that is still waiting; the callback gets null.
    /// </summary>
    public void CancelCapture()
    {
        // Cleared before the call, so the callback may start another capture.
        var got = _capture;
        _capture = null;
        got?.Invoke(null);
    }

    private bool Capturing()
    {
        // Returning false lets the poll go on to type keys as usual.
        if (_capture is null)
        {
            return false;
        }
        string? pressing = null;
        // When several buttons are down, the first in ButtonNames order is reported.
        foreach (var (button, name) in ButtonNames)
        {
            if (AnyButton(button))
            {
                pressing = name;
                break;
            }
        }
        // Until armed, every poll is swallowed, and the first poll with nothing down arms the
        // capture.
        if (!_captureArmed)
        {
            if (pressing is null)
            {
                _captureArmed = true;
            }
            return true;
        }
        if (pressing is null)
        {
            return true;
        }
        // Cleared before the call, so the callback may call CaptureNext again.
        var got = _capture;
        _capture = null;
        got(pressing);
        // Every carrier is marked held, so the captured button, still down, does not type its key
        // on the next poll. Each carrier is released once it is seen up.
        foreach (var item in Buttons)
        {
            _held.Add(item.Carrier);
        }
        return true;
    }

    /// <summary>
    /// The game has ended: stop polling, close every pad and forget whatever
    /// was held, so nothing is left pressed for the next game.
    /// </summary>
    public void End()
    {
        // The timer stops first, so no Poll runs against pads being closed.
        _timer.Stop();
        CloseAll();
        _held.Clear();
        _direction = null;
    }

    private void CloseAll()
    {
        // Handles are closed only while SDL is running. The map is cleared either way.
        if (Media.SdlLifetime.Running)
        {
            foreach (var pad in _open.Values)
            {
                Sdl3Api.SDL_CloseGamepad(pad);
            }
        }
        _open.Clear();
    }

    // ── polling ───────────────────────────────────────────────────────────

    private void Poll()
    {
        if (!Media.SdlLifetime.Running)
        {
            return;
        }
        // Events are pumped before the gamepad state is updated, so the reads below see this
        // tick's input.
        Sdl3Api.SDL_PumpEvents();
        Sdl3Api.SDL_UpdateGamepads();

        // No hotplug events are followed (see the class comment), so
        // re-enumerate periodically instead.
        if (--_rescan <= 0)
        {
            _rescan = 60;
            FindPads();
        }
        // A capture takes the whole poll: no keys are typed and no direction is given.
        if (Capturing())
        {
            return;
        }
        // When the gate refuses, the poll ends there, and held keys and the last direction stay as
        // they were.
        if (!_gate.Allow(AnythingDown(), Environment.TickCount / 1000.0))
        {
            return;
        }

        // Read once, so every button and the direction in this poll agree.
        var active = _active();
        foreach (var (button, key) in Buttons)
        {
            var down = active && AnyButton(button);
            if (down)
            {
                // First poll with it down is the press edge.
                if (_held.Add(key))
                {
                    _press(key);
                }
            }
            else
            {
                // Releasing lets the next poll with it down count as a new press.
                _held.Remove(key);
            }
        }

        // Up beats down beats left beats right, so a diagonal counts as up or down.
        Key? direction = null;
        if (active)
        {
            // D-pad and left stick both give a direction.
            if (AnyButton(DpadUp) || AnyAxis(AxisY, -1))
            {
                direction = Key.Up;
            }
            else if (AnyButton(DpadDown) || AnyAxis(AxisY, 1))
            {
                direction = Key.Down;
            }
            else if (AnyButton(DpadLeft) || AnyAxis(AxisX, -1))
            {
                direction = Key.Left;
            }
            else if (AnyButton(DpadRight) || AnyAxis(AxisX, 1))
            {
                direction = Key.Right;
            }
        }

        var now = Environment.TickCount / 1000.0;
        // A change, including to or from none, presses at once and restarts the delay. Up pressed
        // at t=10.0 fires at 10.0, 10.4, 10.52, 10.64 and so on.
        if (direction != _direction)
        {
            _direction = direction;
            _nextRepeat = now + RepeatDelay;
            if (direction is { } d)
            {
                _press(d);
            }
        }
        else if (direction is { } d && now >= _nextRepeat)
        {
            _nextRepeat = now + RepeatEvery;
            _press(d);
        }
    }

    private unsafe void FindPads()
    {
        int count;
        // The returned array belongs to the caller and is freed with SDL_free below.
        var found = Sdl3Api.SDL_GetGamepads(&count);
        // On failure the open pads are kept as they are; none is dropped.
        if ((nuint)found == 0)
        {
            return;
        }

        var ids = new HashSet<uint>();
        for (var i = 0; i < count; i++)
        {
            ids.Add(found[i]);
            if (!_open.ContainsKey(found[i]))
            {
                // A pad that fails to open is tried again on the next rescan.
                var pad = Sdl3Api.SDL_OpenGamepad(found[i]);
                if (pad != IntPtr.Zero)
                {
                    _open[found[i]] = pad;
                }
            }
        }
        Sdl3Api.SDL_free(found);

        // Drop pads that have gone away, so their buttons aren't held down
        // (and their SDL_Gamepad handles aren't leaked) forever.
        foreach (var id in new List<uint>(_open.Keys))
        {
            if (!ids.Contains(id))
            {
                Sdl3Api.SDL_CloseGamepad(_open[id]);
                _open.Remove(id);
            }
        }
    }

    /// <summary>
    /// All open pads are merged: a button counts as down if it is down on any pad.
    /// </summary>
    private bool AnyButton(int button)
    {
        foreach (var pad in _open.Values)
        {
            if (Sdl3Api.SDL_GetGamepadButton(pad, button))
            {
                return true;
            }
        }
        return false;
    }

    private bool AnyAxis(int axis, int sign)
    {
        foreach (var pad in _open.Values)
        {
            // Strictly past the threshold. With sign -1, a value of -20000 gives 20000, which is
            // over 16000, so it counts as up or left.
            if (Sdl3Api.SDL_GetGamepadAxis(pad, axis) * sign > StickOn)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Stops and closes like End, but leaves the held keys and the direction as they are.
    /// </summary>
    public void Dispose() { _timer.Stop(); CloseAll(); }
}
