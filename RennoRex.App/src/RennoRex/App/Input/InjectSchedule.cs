using System.Globalization;
using RennoRex.Platform;

namespace RennoRex.App.Input;

/// <summary>
/// A schedule of timed startup presses: at each step's time (seconds from power-on) a key or
/// pad button is pressed, and it is released <c>hold</c> seconds later.
///
/// Grammar (documented for users): a comma-separated list of <c>item@seconds</c>, each a press at
/// that time and a release <c>hold</c> seconds later. The item is a key name (any name
/// <see cref="ScancodeOf"/> knows, e.g. <c>service</c>, <c>coin</c>, <c>lctrl</c>, <c>a</c>) or a
/// pad button (<c>pad-&lt;name&gt;</c>); <c>+hold</c> overrides the default hold. So:
/// <c>--inject "service@30+1,lctrl@32"</c>.
/// </summary>
public sealed class InjectSchedule
{
    /// <summary>Seconds a press is held when the item has no <c>+hold</c>.</summary>
    public const double DefaultHold = 0.15;

    readonly List<InjectEvent> _events;
    int _next;

    /// <summary>
    /// Sorts the caller's list in place, so the schedule owns it. An item with hold 0 gives a press
    /// and a release at the same time, and keeping the written order puts the press first.
    /// </summary>
    InjectSchedule(List<InjectEvent> events)
    {
        _events = events;
        // stable sort by time, so two events at the same instant keep their written order
        var sorted = _events
            .Select((e, i) => (e, i))
            .OrderBy(x => x.e.Time)
            .ThenBy(x => x.i)
            .Select(x => x.e)
            .ToList();
        // The sorted copy is built by ToList before the clear, so clearing does not lose the
        // events.
        _events.Clear();
        _events.AddRange(sorted);
    }

    /// <summary>Every step, in time order — for the startup log and tests.</summary>
    public IReadOnlyList<InjectEvent> Events => _events;

    /// <summary>No steps at all (no --inject).</summary>
    public static InjectSchedule Empty { get; } = new(new List<InjectEvent>());

    /// <summary>True once every step has been applied (an empty schedule is already finished).</summary>
    public bool Finished => _next >= _events.Count;

    /// <summary>Parse an --inject string. Throws <see cref="FormatException"/> naming the bad item.</summary>
    public static InjectSchedule Parse(string? text)
    {
        var events = new List<InjectEvent>();
        if (string.IsNullOrWhiteSpace(text))
            return new InjectSchedule(events);

        // Empty items are dropped, so a doubled or trailing comma is accepted.
        foreach (var raw in text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            int at = raw.IndexOf('@');
            // Rejects both a missing '@' (-1) and an empty name ("@5").
            if (at <= 0)
                throw new FormatException($"Inject item '{raw}' needs the form key@seconds.");
            string name = raw[..at];
            string rest = raw[(at + 1)..].Trim();
            double hold = DefaultHold;
            // Splits at the first '+' after the '@': "service@30+1" gives time 30 and hold 1.
            int plus = rest.IndexOf('+');
            if (plus >= 0)
            {
                hold = Number(rest[(plus + 1)..], raw);
                rest = rest[..plus];
            }
            double time = Number(rest, raw);
            // Zero is allowed for both. A zero hold releases at the same time as the press.
            if (time < 0 || hold < 0)
                throw new FormatException($"Inject item '{raw}' has a negative time.");

            // a pad button (pad-<name>) goes to the controller port; any other name is a key
            int pad = PadButtonOf(name);
            int code;
            // A pad event carries code 0 and a non-negative pad index. A key event carries pad -1.
            if (pad >= 0) code = 0;
            else if (ScancodeOf(name) is int sc) code = sc;
            else throw new FormatException($"Inject item '{raw}': unknown key '{name}'.");
            // Every item becomes exactly two events, a press and its release.
            events.Add(new InjectEvent(time, true, code, pad));
            events.Add(new InjectEvent(time + hold, false, code, pad));
        }
        return new InjectSchedule(events);
    }

    static double Number(string s, string item)
    {
        s = s.Trim();
        // Only one trailing "s" is stripped, so "30s" parses as 30.
        if (s.EndsWith('s') || s.EndsWith('S'))
            s = s[..^1];                                   // allow a trailing "s"
        // The invariant culture makes "0.5" parse the same under every locale. IsFinite rejects
        // "NaN" and "Infinity", which TryParse accepts.
        if (!double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
            || !double.IsFinite(value))
            throw new FormatException($"Inject item '{item}': '{s}' is not a number of seconds.");
        return value;
    }

    /// <summary>
    /// The controller port index for a <c>pad-&lt;name&gt;</c> inject item — its button name
    /// (<c>pad-dpad-up</c>, <c>pad-a</c>, <c>pad-start</c>, …) resolves through
    /// <see cref="ControlNames"/> — or <c>-1</c> when <paramref name="name"/> isn't a pad button item.
    /// </summary>
    public static int PadButtonOf(string name) =>
        name.Trim() is var full && full.StartsWith("pad-", StringComparison.OrdinalIgnoreCase)
        && ControlNames.TryPad(full[4..], out var c) && !c.IsAxis ? c.Index : -1;

    /// <summary>
    /// The SDL scancode for a keyboard name, or null when the name isn't a known key. Covers
    /// <c>a</c>–<c>z</c>, <c>0</c>–<c>9</c>, F-keys and the named keys.
    /// </summary>
    public static int? ScancodeOf(string name)
    {
        // A one-letter name matches a letter or digit first, so "f" is the F key and never an
        // F-key number.
        string s = name.Trim().ToLowerInvariant();
        if (s.Length == 1)
        {
            char ch = s[0];
            // The letter scancodes are consecutive: 'c' gives A + 2.
            if (ch is >= 'a' and <= 'z') return Scancodes.A + (ch - 'a');
            if (ch is >= '1' and <= '9') return Scancodes.D1 + (ch - '1');
            // Digit 0 comes after 9 in the scancodes, so it cannot share the 1-9 arithmetic.
            if (ch == '0') return Scancodes.D0;
        }
        // Only "f1" to "f12" are accepted. Any other number falls through to the named keys and
        // yields null.
        if (s.StartsWith('f') && int.TryParse(s.AsSpan(1), out int f) && f is >= 1 and <= 12)
            return Scancodes.F1 + (f - 1);
        return s switch
        {
            "up" => Scancodes.Up,
            "down" => Scancodes.Down,
            "left" => Scancodes.Left,
            "right" => Scancodes.Right,
            "ctrl" or "lctrl" => Scancodes.LeftCtrl,
            "lalt" or "alt" => Scancodes.LeftAlt,
            "space" => Scancodes.Space,
            "enter" or "return" => Scancodes.Return,
            "esc" or "escape" => Scancodes.Escape,
            "coin" => Scancodes.D5,
            "start" => Scancodes.D1,
            "pause" => Scancodes.P,
            "service" => Scancodes.F2,
            "menu" => Scancodes.F10,
            _ => null,
        };
    }

    /// <summary>Take the next step if its time has come; false when nothing is due yet.</summary>
    public bool TryTake(double now, out InjectEvent evt)
    {
        // Hands out at most one step per call, so a caller drains every due step by looping until
        // false. The list is time-sorted, so the first step that is not due ends the search.
        if (_next < _events.Count && _events[_next].Time <= now)
        {
            evt = _events[_next++];
            return true;
        }
        evt = default;
        return false;
    }
}
