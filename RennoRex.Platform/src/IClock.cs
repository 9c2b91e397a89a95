namespace RennoRex.Platform;

/// <summary>
/// High-resolution monotonic time, for emulation pacing.
/// </summary>
public interface IClock
{
    /// <summary>The current monotonic tick count.</summary>
    long Ticks { get; }

    /// <summary>The number of ticks in one second.</summary>
    long TicksPerSecond { get; }
}
