namespace RennoRex.Video;

public enum PlayerState
{
    /// <summary>
    /// As the first member, it is what default(PlayerState) gives.
    /// </summary>
    Stopped,
    Paused,
    Playing,
}

/// <summary>The main loop's view of the clock.</summary>
public interface IPlayerClock
{
    long Ticks { get; }
    long Frequency { get; }
}
