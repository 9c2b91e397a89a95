namespace RennoRex.Video;

/// <summary>
/// A monotonically increasing tick source with its frequency. Implementations must be
/// safe to read from any thread.
/// </summary>
public interface IPlayerClock
{
    /// <summary>Current time in ticks.</summary>
    long Ticks { get; }
    /// <summary>Ticks per second.</summary>
    long Frequency { get; }
}

/// <summary>The player's transport state.</summary>
public enum PlayerState
{
    Stopped,
    Paused,
    Playing
}
