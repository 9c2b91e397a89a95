namespace RennoRex.App.Input;

/// <summary>
/// What an action does on the host's side: None for an input the emulated game receives, or
/// one of ace's own functions.
/// </summary>
public enum HostAction
{
    None,
    Menu,
    Fullscreen,
    Quit,
}

/// <summary>What the window loop must do after an event went through <see cref="InputFront"/>.</summary>
public enum FrontAction
{
    None,
    Quit,
    ToggleFullscreen,
    /// <summary>Restart the game (the pause menu's Restart, which also applies changed DIP switches).</summary>
    Restart,
}
