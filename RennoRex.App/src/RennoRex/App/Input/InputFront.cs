using RennoRex.Platform;

namespace RennoRex.App.Input;

/// <summary>
/// The real front's input path: window events in, emulation inputs out, and the pause menu on
/// top. Events come in as <see cref="PlatformEvent"/>s, so everything here is synthesisable in tests.
///
/// A key or gamepad button with a host role (quit, fullscreen, menu) runs that role. A pad
/// button that is a member of a configured <see cref="BindingTable.MenuChords"/> waits out the
/// coincidence window: if the whole chord is held, the menu opens; otherwise the press forwards
/// to the game once the window closes alone.
///
/// While the menu is open nothing forwards; the releases of buttons swallowed by the menu stay
/// hidden. A KEYDOWN that opened the menu is not also routed into it.
/// </summary>
public sealed class InputFront
{
    /// <summary>
    /// Minimum milliseconds a button that was forwarded to the game stays held. A chord button
    /// is forwarded a hair late, and a quick tap could then release before the driver's next
    /// poll and never register — the release is stretched to at least this long instead.
    /// </summary>
    public const int MinHoldMs = 60;

    readonly BindingTable _table;
    readonly Action<PlatformEvent> _deliver;
    readonly Action<string>? _log;
    readonly Func<long> _nowMs;
    readonly Action? _releaseAll;
    /// <summary>
    /// Pending: the press is held back for the window. Forwarded: the press reached the game.
    /// Swallowed: the menu consumed the press and its release must stay hidden.
    /// </summary>
    enum Phase { None, Pending, Forwarded, Swallowed }
    sealed class ChordButton
    {
        public bool Held;
        public Phase Phase;
        public long PressedAt, ForwardedAt;
        public PlatformEvent Down;
        public int Button;
        /// <summary>When to deliver the release; -1 = none pending.</summary>
        public long ReleaseDue = -1;
    }
    /// <summary>
    /// Only buttons that belong to some chord are tracked here. Every other button passes straight
    /// through.
    /// </summary>
    readonly Dictionary<int, ChordButton> _chordButtons = new();
    /// <summary>
    /// Every pad button currently down, chord member or not. The in-menu chord check reads this
    /// set.
    /// </summary>
    readonly HashSet<int> _padHeld = new();
    /// <summary>The pause menu.</summary>
    public PauseMenu Menu { get; }
    public bool MenuOpen => Menu.IsOpen;

    /// <summary>The default wiring: forward to a mapper.</summary>
    public InputFront(BindingTable table, InputMapper mapper, Action<string>? log = null,
        Func<long>? nowMs = null) : this(table, e => mapper.Handle(in e), mapper.ReleaseAll,
        log, nowMs)
    { }

    /// <summary>The testable form: forwarding is a delegate.</summary>
    public InputFront(BindingTable table, Action<PlatformEvent> deliver,
        Action releaseAll,
        Action<string>? log = null, Func<long>? nowMs = null)
    {
        _table = table;
        _deliver = deliver;
        _releaseAll = releaseAll;
        _log = log;
        // Multiplying before dividing keeps whole milliseconds. With a frequency of 10,000,000 and
        // a timestamp of 25,000,000, the result is 2500 ms.
        _nowMs = nowMs
            ?? (() => System.Diagnostics.Stopwatch.GetTimestamp() * 1000L
                      / System.Diagnostics.Stopwatch.Frequency);
        // A button shared by several chords gets a single tracker.
        Menu = new PauseMenu();
        // track every pad button that appears in some chord
        foreach (var ch in table.MenuChords)
            foreach (var c in ch.Controls)
                if (!c.IsAxis && !_chordButtons.ContainsKey(c.Index))
                    _chordButtons[c.Index] = new ChordButton { Button = c.Index };
    }

    /// <summary>
    /// Advance the coincidence windows against the clock: a pending chord press is forwarded
    /// once <see cref="BindingTable.ChordWindowMs"/> has passed alone, and a stretched
    /// <see cref="MinHoldMs"/> release is delivered. Call this regularly.
    /// </summary>
    public void Update()
    {
        // Without chords, nothing can be pending and no release can be stretched.
        if (_chordButtons.Count == 0) return;
        long now = _nowMs();
        foreach (var cb in _chordButtons.Values)
        {
            if (cb.Phase == Phase.Pending && now - cb.PressedAt >= _table.ChordWindowMs)
            {
                cb.Phase = Phase.Forwarded;
                cb.ForwardedAt = now;
                _deliver(cb.Down);
                // If the button is already up, its release is scheduled so the game does not see
                // it stuck down.
                if (!cb.Held) ScheduleRelease(cb, now);
            }
            // The release is delivered on the first Update at or after its due time, so it can be
            // late by up to one polling interval.
            if (cb.ReleaseDue >= 0 && now >= cb.ReleaseDue)
            {
                cb.ReleaseDue = -1;
                cb.Phase = Phase.None;
                _deliver(new PlatformEvent { Kind = PlatformEventKind.GamepadButtonUp, Button = cb.Button });
            }
        }
    }

    /// <summary>
    /// If forwarded at 1000 and released at 1020, the release is due at 1060. If released at 1100,
    /// it is due at once.
    /// </summary>
    void ScheduleRelease(ChordButton b, long now) =>
        b.ReleaseDue = Math.Max(now, b.ForwardedAt + MinHoldMs);

    /// <summary>
    /// Feed one platform event; the returned action goes to the window (quit, fullscreen, restart).
    /// </summary>
    public FrontAction Process(in PlatformEvent e)
    {
        // Quit is handled before any routing, even while the menu is open.
        if (e.Kind == PlatformEventKind.CloseRequested) return FrontAction.Quit;

        if (e.Kind == PlatformEventKind.FocusLost)
        {
            // window focus lost: release everything held and drop pending chord timing, so a
            // chord cannot be left half-completed (or open the menu later on a stale timeout)
            _padHeld.Clear();
            foreach (var cb in _chordButtons.Values)
            {
                cb.Held = false;
                cb.Phase = Phase.None;
                cb.ReleaseDue = -1;
            }
            _menuStickUp = _menuStickDown = _menuStickLeft = _menuStickRight = false;
            // The event is passed on even while the menu is open, so the game side drops its held
            // inputs too.
            _deliver(e);                   // releases everything held in the mapper
            return FrontAction.None;
        }

        // Updated before routing, so an in-menu chord check sees this press.
        if (e.Kind == PlatformEventKind.GamepadButtonDown) _padHeld.Add(e.Button);
        else if (e.Kind == PlatformEventKind.GamepadButtonUp) _padHeld.Remove(e.Button);

        return Menu.IsOpen ? ProcessInMenu(e) : ProcessInGame(e);
    }

    FrontAction ProcessInGame(in PlatformEvent e)
    {
        switch (e.Kind)
        {
            case PlatformEventKind.KeyDown:
            {
                var action = FrontAction.None;
                // Repeats skip host roles, so holding the fullscreen key toggles only once.
                if (!e.Repeat)
                {
                    foreach (var t in _table.ForKey(e.Scancode))
                    {
                        // A Host result that is not None overrides an earlier one from the same
                        // key.
                        var a = Host(t.Host);
                        if (a != FrontAction.None) action = a;
                        // The key that opens the menu is not delivered to the game.
                        if (t.Host == HostAction.Menu) { OpenMenu("key"); return FrontAction.None; }
                    }
                }
                // A quit key is not delivered to the game. A fullscreen key is delivered and its
                // action returned.
                if (action == FrontAction.Quit) return action;
                // repeats feed the mapper too
                _deliver(e);
                return action;
            }

            case PlatformEventKind.GamepadButtonDown:
                return PadDown(e);

            case PlatformEventKind.GamepadButtonUp:
                return PadUp(e);

            default:
                _deliver(e);
                return FrontAction.None;
        }
    }

    static FrontAction Host(HostAction h) => h switch
    {
        HostAction.Quit => FrontAction.Quit,
        HostAction.Fullscreen => FrontAction.ToggleFullscreen,
        _ => FrontAction.None,
    };

    FrontAction PadDown(in PlatformEvent e)
    {
        int button = e.Button;
        var bc = PadControl.Button((GamepadButton)button);
        foreach (var t in _table.ForPad(bc))
        {
            // an exclusive role: the press opens the menu, never reaches the game
            if (t.Host == HostAction.Menu) { OpenMenu("pad"); return FrontAction.None; }
            var a = Host(t.Host);
            if (a != FrontAction.None) return a;
        }
        // game buttons (or no role at all) follow the coincidence window
        if (!_chordButtons.TryGetValue(e.Button, out var cb))
        {
            _deliver(e);
            return FrontAction.None;
        }
        long now = _nowMs();
        if (cb.ReleaseDue >= 0)
        {
            cb.ReleaseDue = -1;
            cb.Phase = Phase.None;
            _deliver(new PlatformEvent { Kind = PlatformEventKind.GamepadButtonUp, Button = cb.Button });
        }
        cb.Held = true;
        cb.Down = e;
        cb.PressedAt = now;
        // would this complete the whole chord? then open the menu instead
        foreach (var ch in _table.MenuChords)
        {
            if (!ch.Controls.Any(c => !c.IsAxis && c.Index == button)) continue;
            // the other members all held (pending or forwarded)?
            if (ch.Controls.All(c => !c.IsAxis && _chordButtons.TryGetValue(c.Index, out var o)
                    && o.Held && (o == cb || o.Phase == Phase.Pending
                                  || (_table.ChordWindowMs <= 0 && o.Phase == Phase.Forwarded))))
            {
                foreach (var c in ch.Controls)
                    if (_chordButtons.TryGetValue(c.Index, out var o))
                    {
                        o.Phase = Phase.Swallowed;
                        o.ReleaseDue = -1;
                    }
                OpenMenu("pad chord");
                return FrontAction.None;
            }
        }
        // With no window, the press is forwarded at once.
        if (_table.ChordWindowMs <= 0)
        {
            cb.Phase = Phase.Forwarded;
            cb.ForwardedAt = now;
            _deliver(e);
        }
        else
        {
            cb.Phase = Phase.Pending;        // wait out the coincidence window
        }
        return FrontAction.None;
    }
    FrontAction PadUp(in PlatformEvent e)
    {
        if (!_chordButtons.TryGetValue(e.Button, out var cb))
        {
            _deliver(e);
            return FrontAction.None;
        }
        long now = _nowMs();
        cb.Held = false;
        switch (cb.Phase)
        {
            // Both the press and the release reach the game, the release no sooner than MinHoldMs
            // later.
            case Phase.Pending:
                // released before the window closed: forward the press and the release
                // now, the release no sooner than the minimum hold after the press
                cb.Phase = Phase.Forwarded;
                cb.ForwardedAt = now;
                _deliver(cb.Down);
                ScheduleRelease(cb, now);
                break;
            case Phase.Forwarded:
                if (cb.ReleaseDue < 0)       // a stretched release is pending Update()'s tick
                {
                    // A press held at least MinHoldMs releases at once. A shorter one is
                    // stretched.
                    if (now - cb.ForwardedAt >= MinHoldMs)
                    {
                        cb.Phase = Phase.None;
                        _deliver(e);
                    }
                    else ScheduleRelease(cb, now);
                }
                break;
            case Phase.Swallowed:
                cb.Phase = Phase.None;       // the menu-opening press; its release is hidden
                break;
            // The button is tracked but idle, for example after focus loss or after the menu
            // closed, so its release passes through.
            default:
                _deliver(e);
                break;
        }
        return FrontAction.None;
    }

    // each stick direction's held state, with a lower release threshold than the press one,
    // so a stick held in doesn't fire repeatedly
    bool _menuStickUp, _menuStickDown, _menuStickLeft, _menuStickRight;

    void OpenMenu(string how)
    {
        // Opening is idempotent. A second trigger while the menu is open does nothing.
        if (Menu.IsOpen) return;
        // held chord buttons are swallowed — including ones that never forwarded (pending or
        // window 0): their release must stay hidden too
        foreach (var cb in _chordButtons.Values)
            if (cb.Held) { cb.Phase = Phase.Swallowed; }
            else cb.Phase = Phase.None;
        foreach (var cb in _chordButtons.Values) cb.ReleaseDue = -1;
        // Releases everything the game holds, so no input stays pressed behind the menu.
        _releaseAll?.Invoke();
        // Cleared latches mean a stick already pushed past the press threshold fires once on its
        // next motion event.
        _menuStickUp = _menuStickDown = _menuStickLeft = _menuStickRight = false;
        Menu.Open();
        _log?.Invoke($"pause menu opened ({how})");
    }

    FrontAction Result(MenuResult r) => r switch
    {
        MenuResult.Resume => LogResume(),
        MenuResult.ToggleFullscreen => FrontAction.ToggleFullscreen,
        MenuResult.Restart => Log(FrontAction.Restart, "restart from the pause menu"),
        MenuResult.Quit => Log(FrontAction.Quit, "quit from the pause menu"),
        _ => FrontAction.None,
    };
    FrontAction LogResume() { _log?.Invoke("pause menu closed"); return FrontAction.None; }
    FrontAction Log(FrontAction a, string msg) { _log?.Invoke(msg); return a; }

    FrontAction ProcessInMenu(in PlatformEvent e)
    {
        switch (e.Kind)
        {
            case PlatformEventKind.KeyDown:
            {
                int sc = e.Scancode;
                // Arrows are checked before the repeat test, so a held arrow keeps moving through
                // the menu.
                if (sc == KeyBindings.ScUp) return Result(Menu.Apply(MenuInput.Up));
                if (sc == KeyBindings.ScDown) return Result(Menu.Apply(MenuInput.Down));
                if (sc == KeyBindings.ScLeft) return Result(Menu.Apply(MenuInput.Left));
                if (sc == KeyBindings.ScRight) return Result(Menu.Apply(MenuInput.Right));
                // Select and Back ignore repeats, so a held key cannot fire them twice.
                if (e.Repeat) return FrontAction.None;
                if (sc is KeyBindings.ScReturn or KeyBindings.ScKpEnter or KeyBindings.ScSpace)
                    return Result(Menu.Apply(MenuInput.Select));
                if (sc is KeyBindings.ScEscape or Scancodes.Backspace)
                    return Result(Menu.Apply(MenuInput.Back));
                // a configured Menu key can close it like the pad chord does
                foreach (var t in _table.ForKey(sc))
                    if (t.Host == HostAction.Menu) return Result(Menu.Apply(MenuInput.Back));
                return FrontAction.None;
            }
            case PlatformEventKind.GamepadButtonDown:
            {
                int button = e.Button;
                var g = (GamepadButton)button;
                switch (g)
                {
                    // These fixed buttons are matched before the chord, so pressing one of them
                    // never completes a closing chord, even when it is a chord member.
                    case GamepadButton.DPadUp: return Result(Menu.Apply(MenuInput.Up));
                    case GamepadButton.DPadDown: return Result(Menu.Apply(MenuInput.Down));
                    case GamepadButton.DPadLeft: return Result(Menu.Apply(MenuInput.Left));
                    case GamepadButton.DPadRight: return Result(Menu.Apply(MenuInput.Right));
                    case GamepadButton.South: return Result(Menu.Apply(MenuInput.Select));
                    case GamepadButton.East: return Result(Menu.Apply(MenuInput.Back));
                    default:
                        // a member of the configured Menu chord plus others all held (incl. this
                        // one) closes the menu — the same chord that opens it; its buttons are
                        // swallowed. Matching is by button index, so a second device may supply
                        // a member button.
                        foreach (var ch in _table.MenuChords)
                        {
                            if (!ch.Controls.Any(c => !c.IsAxis && c.Index == button)) continue;
                            // Any device can supply a member, because _padHeld holds button
                            // indices only.
                            if (!ch.Controls.All(c => !c.IsAxis && _padHeld.Contains(c.Index))) continue;
                            foreach (var c in ch.Controls)
                                if (_chordButtons.TryGetValue(c.Index, out var o))
                                    o.Phase = Phase.Swallowed;
                            return Result(Menu.Apply(MenuInput.Back));
                        }
                        // Start selects only after the chord check, so Start as a chord member
                        // closes the menu instead.
                        if (g == GamepadButton.Start) return Result(Menu.Apply(MenuInput.Select));
                        // without these Menu role bindings the pad could open the menu but never close it
                        foreach (var t in _table.ForPad(PadControl.Button(g)))
                            if (t.Host == HostAction.Menu) return Result(Menu.Apply(MenuInput.Back));
                        return FrontAction.None;
                }
            }
            case PlatformEventKind.GamepadButtonUp:
                // only release tracking; a held chord button is swallowed while the menu is open
                if (_chordButtons.TryGetValue(e.Button, out var cb))
                {
                    cb.Held = false;
                    // Only a swallowed release is consumed here. Nothing reaches the game while
                    // the menu is open.
                    cb.Phase = cb.Phase == Phase.Swallowed ? Phase.None : cb.Phase;
                }
                return FrontAction.None;
            case PlatformEventKind.GamepadAxis:
            {
                // sticks navigate: a direction fires once when it crosses the press threshold
                if (e.Axis == 1)
                {
                    int v = e.AxisValue;
                    // Hysteresis: a direction latches past 16000 and unlatches at 10000 or less.
                    // -17000 fires Up, -12000 stays held, and -9000 releases.
                    bool up = _menuStickUp ? -v > InputMapper.AxisRelease : -v > InputMapper.AxisPress;
                    bool down = _menuStickDown ? v > InputMapper.AxisRelease : v > InputMapper.AxisPress;
                    var a = FrontAction.None;
                    if (up && !_menuStickUp) a = Result(Menu.Apply(MenuInput.Up));
                    if (down && !_menuStickDown) a = Result(Menu.Apply(MenuInput.Down));
                    _menuStickUp = up;
                    _menuStickDown = down;
                    return a;
                }
                if (e.Axis == 0)
                {
                    int v = e.AxisValue;
                    bool left = _menuStickLeft ? -v > InputMapper.AxisRelease : -v > InputMapper.AxisPress;
                    bool right = _menuStickRight ? v > InputMapper.AxisRelease : v > InputMapper.AxisPress;
                    var a = FrontAction.None;
                    if (left && !_menuStickLeft) a = Result(Menu.Apply(MenuInput.Left));
                    if (right && !_menuStickRight) a = Result(Menu.Apply(MenuInput.Right));
                    _menuStickLeft = left;
                    _menuStickRight = right;
                    return a;
                }
                return FrontAction.None;
            }
            // Key releases, mouse input and other events are ignored while the menu is open.
            default:
                return FrontAction.None;
        }
    }
}
