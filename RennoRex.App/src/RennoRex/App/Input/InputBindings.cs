using System;
using System.Collections.Generic;
using System.Linq;
using RennoRex.Platform;

namespace RennoRex.App.Input;

/// <summary>
/// Keyboard and pad bindings of a game's actions.
/// </summary>
/// <remarks>
/// <para>
/// The table holds two lists per action and one per pad control:
/// <see cref="ForKey"/> and <see cref="ForPad"/> return the actions that
/// wait for one control.  A chord (two controls that must be held at once)
/// is not reachable through <see cref="ForPad"/>, but when it is bound to a menu action
/// <see cref="MenuChords"/> lists it.
/// </para>
/// </remarks>
public sealed class BindingTable
{
    /// <summary>
    /// Indexed by scancode. Codes outside 0..511 are dropped here and return no actions from
    /// ForKey.
    /// </summary>
    private readonly Target[][] _byKey = new Target[Scancodes.Count][];
    private readonly Dictionary<PadControl, List<Target>> _byPad = new();
    private readonly Dictionary<string, ActionBinding> _bindings;

    /// <summary>The default chord debounce window, ms.</summary>
    public const int DefaultChordWindowMs = 80;

    /// <summary>The game the table was built for.</summary>
    public string Game { get; }

    /// <summary>The game's actions, in binding order.</summary>
    public IReadOnlyList<ActionDef> Actions { get; }

    /// <summary>The chord debounce window, ms.</summary>
    public int ChordWindowMs { get; }

    private BindingTable(string game, IReadOnlyList<ActionDef> actions, Dictionary<string, ActionBinding> bindings, int chordWindowMs)
    {
        Game = game;
        Actions = actions;
        _bindings = bindings;
        ChordWindowMs = chordWindowMs;
        foreach (ActionDef a in actions)
        {
            var control = new Target(a.Code, a.Host, a.Id);
            // Every action id has an entry, because Build fills one for each action it passes in.
            ActionBinding b = bindings[a.Id];
            foreach (int key in b.Keys)
            {
                if (key is >= 0 and < Scancodes.Count)
                {
                    // A new array is built on each append, so an array already returned by ForKey
                    // never changes. A key shared by several actions lists them in binding order.
                    _byKey[key] = (_byKey[key] ?? Array.Empty<Target>()).Append(control).ToArray();
                }
            }
            foreach (PadBinding pad in b.Pads)
            {
                // Chords are left out of the single-control index. Only those of menu actions are
                // kept, in MenuChords, and any others are reachable only through BindingOf.
                if (!pad.IsChord)
                {
                    if (!_byPad.TryGetValue(pad.Controls[0], out List<Target>? on))
                    {
                        _byPad[pad.Controls[0]] = on = new List<Target>();
                    }
                    on.Add(control);
                }
            }
        }
        var menuChords = new List<PadBinding>();
        // Menu chords are listed in action order, then binding order within each action.
        foreach (ActionDef a in actions.Where(a => a.Host == HostAction.Menu))
        {
            menuChords.AddRange(bindings[a.Id].Pads.Where(p => p.IsChord));
        }
        MenuChords = menuChords;
    }

    /// <summary>The chords bound to the host menu actions.</summary>
    public IReadOnlyList<PadBinding> MenuChords { get; }

    /// <summary>
    /// The default bindings of <paramref name="game"/>.
    /// </summary>
    public static BindingTable Default(string game, int chordWindowMs = DefaultChordWindowMs)
        => Build(game, null, null, chordWindowMs);

    internal static BindingTable Build(string game, IReadOnlyDictionary<string, int[]>? keys, IReadOnlyDictionary<string, PadBinding[]>? pads, int chordWindowMs)
    {
        IReadOnlyList<ActionDef> actions = GameActions.For(game);
        var bindings = new Dictionary<string, ActionBinding>();
        foreach (ActionDef a in actions)
        {
            // An override replaces all of that action's default keys, and an empty array leaves it
            // unbound. Actions missing from the dictionary keep their defaults.
            int[] k = keys != null && keys.TryGetValue(a.Id, out int[]? ak) ? ak : DefaultKeys(a);
            PadBinding[] p = pads != null && pads.TryGetValue(a.Id, out PadBinding[]? ap) ? ap : DefaultPads(a);
            bindings[a.Id] = new ActionBinding(k, p);
        }
        return new BindingTable(game, actions, bindings, chordWindowMs);
    }

    /// <summary>The defaults of an action as scancodes, the units bindings are stored in.</summary>
    public static int[] DefaultKeys(ActionDef a)
        => a.DefaultKeys.Select(n => ControlNames.TryKey(n, out int k) ? k : throw new InvalidOperationException($"bad default key {n} of {a.Id}")).ToArray();

    /// <summary>The defaults of an action as pad bindings (individual controls, plus chords).</summary>
    public static PadBinding[] DefaultPads(ActionDef a)
        => a.DefaultPads.Select(n => ControlNames.ParsePad(n, out string? error) ?? throw new InvalidOperationException($"bad default pad {n} of {a.Id}: {error}")).ToArray();

    /// <summary>The controls of one action.</summary>
    public ActionBinding BindingOf(string actionId) => _bindings[actionId];

    /// <summary>The actions waiting for a scancode (empty when it names no action).</summary>
    public IReadOnlyList<Target> ForKey(int scancode) => scancode is >= 0 and < Scancodes.Count ? _byKey[scancode] ?? Array.Empty<Target>() : Array.Empty<Target>();

    /// <summary>The actions waiting for a pad control – single controls only, chords are not found here.</summary>
    public IReadOnlyList<Target> ForPad(PadControl control) => _byPad.TryGetValue(control, out List<Target>? on) ? on : Array.Empty<Target>();

    /// <summary>True when the control is part of one of the menu chords.</summary>
    public bool IsChordMember(PadControl control) => MenuChords.Any(c => c.Controls.Contains(control));
}

/// <summary>
/// Names of keyboard keys and pad controls as they are written in bindings.
/// </summary>
/// <remarks>
/// Axis names name the direction: "LeftStickLeft" is the axis negative side,
/// and "+" joins names into a chord, e.g. "A+LeftStickLeft".
/// </remarks>
public static class ControlNames
{
    // SDL2 scancodes worth naming.
    private static readonly Dictionary<string, int> KeyByName = BuildKeys();

    private static Dictionary<string, int> BuildKeys()
    {
        // Names are case-insensitive, so "a", "A" and " a " after trimming all give scancode 4.
        var k = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        for (char c = 'A'; c <= 'Z'; c++)
        {
            // A..Z map to 4..29.
            k[c.ToString()] = Scancodes.A + (c - 'A');
        }
        for (char c = '1'; c <= '9'; c++)
        {
            // 1..9 map to 30..38, and "0" follows 9 at 39.
            k[c.ToString()] = Scancodes.D1 + (c - '1');
        }
        k["0"] = Scancodes.D0;
        for (int f = 1; f <= 12; f++)
        {
            // F1 is 58 and F12 is 69.
            k["F" + f] = Scancodes.F1 + f - 1;
        }
        k["Up"] = Scancodes.Up;
        k["Down"] = Scancodes.Down;
        k["Left"] = Scancodes.Left;
        k["Right"] = Scancodes.Right;
        k["LeftCtrl"] = Scancodes.LeftCtrl;
        k["RightCtrl"] = Scancodes.RightCtrl;
        k["LeftShift"] = Scancodes.LeftShift;
        k["RightShift"] = Scancodes.RightShift;
        k["LeftAlt"] = Scancodes.LeftAlt;
        k["RightAlt"] = Scancodes.RightAlt;
        k["Space"] = Scancodes.Space;
        k["Enter"] = Scancodes.Return;
        k["Escape"] = Scancodes.Escape;
        k["Tab"] = Scancodes.Tab;
        k["Backspace"] = Scancodes.Backspace;
        k["KeypadEnter"] = Scancodes.KeypadEnter;
        for (int n = 1; n <= 9; n++)
        {
            // Keypad1..Keypad9 map to 89..97, and Keypad0 follows them at 98.
            k["Keypad" + n] = 89 + n - 1;
        }
        k["Keypad0"] = 98;
        k["Insert"] = 73;
        k["Home"] = 74;
        k["PageUp"] = 75;
        k["Delete"] = 76;
        k["End"] = 77;
        k["PageDown"] = 78;
        k["Minus"] = 45;
        k["Equals"] = 46;
        k["LeftBracket"] = 47;
        k["RightBracket"] = 48;
        k["Backslash"] = 49;
        k["Semicolon"] = 51;
        k["Apostrophe"] = 52;
        k["Grave"] = 53;
        k["Comma"] = 54;
        k["Period"] = 55;
        k["Slash"] = 56;
        return k;
    }

    /// <summary>
    /// This order is the order of PadNames. PadName searches it linearly and throws for a control
    /// that is not listed, and so does PadControl.ToString.
    /// </summary>
    private static readonly (string Name, PadControl Control)[] PadList = BuildPad();

    private static (string, PadControl)[] BuildPad() =>
    [
        ("A", PadControl.Button(GamepadButton.South)),
        ("B", PadControl.Button(GamepadButton.East)),
        ("X", PadControl.Button(GamepadButton.West)),
        ("Y", PadControl.Button(GamepadButton.North)),
        ("View", PadControl.Button(GamepadButton.Back)),
        ("Menu", PadControl.Button(GamepadButton.Start)),
        ("Guide", PadControl.Button(GamepadButton.Guide)),
        ("LeftStickClick", PadControl.Button(GamepadButton.LeftStick)),
        ("RightStickClick", PadControl.Button(GamepadButton.RightStick)),
        ("LeftShoulder", PadControl.Button(GamepadButton.LeftShoulder)),
        ("RightShoulder", PadControl.Button(GamepadButton.RightShoulder)),
        ("DPadUp", PadControl.Button(GamepadButton.DPadUp)),
        ("DPadDown", PadControl.Button(GamepadButton.DPadDown)),
        ("DPadLeft", PadControl.Button(GamepadButton.DPadLeft)),
        ("DPadRight", PadControl.Button(GamepadButton.DPadRight)),
        ("LeftStickLeft", PadControl.Axis(GamepadAxis.LeftX, -1)),
        ("LeftStickRight", PadControl.Axis(GamepadAxis.LeftX, 1)),
        ("LeftStickUp", PadControl.Axis(GamepadAxis.LeftY, -1)),
        ("LeftStickDown", PadControl.Axis(GamepadAxis.LeftY, 1)),
        ("RightStickLeft", PadControl.Axis(GamepadAxis.RightX, -1)),
        ("RightStickRight", PadControl.Axis(GamepadAxis.RightX, 1)),
        ("RightStickUp", PadControl.Axis(GamepadAxis.RightY, -1)),
        ("RightStickDown", PadControl.Axis(GamepadAxis.RightY, 1)),
        ("LeftTrigger", PadControl.Axis(GamepadAxis.LeftTrigger, 1)),
        ("RightTrigger", PadControl.Axis(GamepadAxis.RightTrigger, 1)),
    ];

    /// <summary>
    /// Lookups ignore case. Two names that differ only in case would make ToDictionary throw at
    /// type initialization.
    /// </summary>
    private static readonly Dictionary<string, PadControl> PadByName = PadList.ToDictionary(p => p.Name, p => p.Control, StringComparer.OrdinalIgnoreCase);

    /// <summary>The known key names.</summary>
    public static IReadOnlyList<string> KeyNames { get; } = KeyByName.Keys.OrderBy(k => k.Length == 1 ? "0" + k : "1" + k, StringComparer.Ordinal).ToList();

    /// <summary>The known pad control names.</summary>
    public static IReadOnlyList<string> PadNames { get; } = PadList.Select(p => p.Name).ToList();
    /// <summary>
    /// Keeps one name per scancode; if two names ever share a code, the first one grouped wins.
    /// </summary>
    private static readonly Dictionary<int, string> KeyNameByCode = KeyByName.GroupBy(k => k.Value).ToDictionary(g => g.Key, g => g.First().Key);

    /// <summary>The scancode a key name names (case-insensitive, trimmed), false when it names none.</summary>
    public static bool TryKey(string name, out int scancode) => KeyByName.TryGetValue(name.Trim(), out scancode);

    /// <summary>The canonical name of a scancode, null when the table does not name it.</summary>
    public static string? KeyName(int scancode) => KeyNameByCode.TryGetValue(scancode, out string? n) ? n : null;

    /// <summary>The control a pad control name (a single name, no "+") names.</summary>
    public static bool TryPad(string name, out PadControl control) => PadByName.TryGetValue(name.Trim(), out control);

    /// <summary>The canonical name of a pad control.</summary>
    public static string PadName(PadControl c) => PadList.First(p => p.Control.Equals(c)).Name;

    /// <summary>
    /// Parse a pad binding text – a control name, or "+"-chord-joined names.  The error names the first
    /// bad part (null on success).
    /// </summary>
    public static PadBinding? ParsePad(string text, out string? error)
    {
        error = null;
        // Empty parts are dropped and spaces trimmed, so "A + B" and "A++B" both parse as A+B,
        // while "+" alone is empty.
        string[] parts = text.Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parts.Length == 0)
        {
            error = "empty pad control";
            return null;
        }
        var controls = new List<PadControl>();
        foreach (string part in parts)
        {
            if (!TryPad(part, out PadControl c))
            {
                error = $"unknown pad control '{part}'";
                return null;
            }
            // Because lookup ignores case, "A+a" is rejected as a repeated control.
            if (controls.Contains(c))
            {
                error = $"pad control '{part}' appears twice in '{text}'";
                return null;
            }
            controls.Add(c);
        }
        // A single name yields a one-element binding, which is not a chord.
        return new PadBinding(controls.ToArray());
    }
}

/// <summary>
/// A physical pad control that waits for an action: a button, or an axis in one of its two
/// directions (a digitized stick or trigger pull).
/// </summary>
public readonly record struct PadControl(bool IsAxis, int Index, int Direction)
{
    /// <summary>A gamepad button.</summary>
    public static PadControl Button(GamepadButton b) => new(false, (int)b, 0);

    /// <summary>An axis side: <c>Axis(LeftX, -1)</c> is "stick left".</summary>
    public static PadControl Axis(GamepadAxis a, int direction) => new(true, (int)a, direction);

    // The name the table knows this control by (ControlNames).
    public override string ToString() => ControlNames.PadName(this);
}

/// <summary>
/// The pad side of a binding: one control (1-element Controls), or several that must be down at
/// once – a chord.
/// </summary>
public sealed record PadBinding(PadControl[] Controls)
{
    /// <summary>True when the controls are several.</summary>
    public bool IsChord => Controls.Length > 1;

    /// <summary>
    /// Joins the canonical names with "+", a form ParsePad reads back as the same controls.
    /// </summary>
    public override string ToString() => string.Join('+', Controls.Select(c => ControlNames.PadName(c)));
}
