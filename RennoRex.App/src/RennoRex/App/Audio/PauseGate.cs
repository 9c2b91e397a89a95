namespace RennoRex.App.Audio;

/// <summary>
/// The host's pause: on while the player has paused the game (the pause key) or while the pause
/// menu is open, and the time spent paused, so that machine time can leave it out.
/// </summary>
public sealed class PauseGate
{
    private bool _user;
    private bool _paused;
    private long _pausedSince;

    /// <summary>True while the game is held.</summary>
    public bool Paused => _paused;

    /// <summary>True while the player's own pause (not the menu) is on.</summary>
    public bool UserPaused => _user;

    /// <summary>
    /// Clock ticks spent paused in the pauses that have ended. A pause still running is added
    /// when <see cref="Update"/> ends it.
    /// </summary>
    public long PausedTicks { get; private set; }

    /// <summary>The pause key: turns the player's pause on or off. <see cref="Update"/> applies it.</summary>
    public void ToggleUser() => _user = !_user;

    /// <summary>
    /// Works out the pause from the player's pause and the menu; true only when it changed.
    /// </summary>
    /// <param name="menuOpen">True while the pause menu is shown.</param>
    /// <param name="nowTicks">The clock's current tick count.</param>
    public bool Update(bool menuOpen, long nowTicks)
    {
        bool paused = _user || menuOpen;
        if (paused == _paused) return false;
        _paused = paused;
        if (paused) _pausedSince = nowTicks;
        else PausedTicks += nowTicks - _pausedSince;
        return true;
    }
}
