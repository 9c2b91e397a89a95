namespace RennoRex.Singe;

/// <summary>
/// Timing starts at construction; Seconds is the monotonic time elapsed since then.
/// </summary>
public sealed class StopwatchClock : IClock
{
    private readonly System.Diagnostics.Stopwatch _sw = System.Diagnostics.Stopwatch.StartNew();
    public double Seconds => _sw.Elapsed.TotalSeconds;
}

/// <summary>
/// Host capability surface for the Singe VM runtime: disc, overlay, sound, clock.
/// </summary>
public sealed class SingeServices
{
    public required IDiscService Disc { get; init; }
    public required IOverlayService Overlay { get; init; }
    public required ISoundService Sound { get; init; }
    public required IClock Clock { get; init; }

    /// <summary>Optional input seam.</summary>
    public IInputService? Input { get; init; }
}

/// <summary>Result of invoking an (optionally missing) plugin callback.</summary>
public readonly record struct CallbackResult(
    bool Called,
    bool Ok,
    double? Value,
    string? Error)
{
    /// <summary>
    /// A missing callback counts as success. Because OverlayChanged is false only for a value of
    /// exactly 0, this result and any null Value report a changed overlay.
    /// </summary>
    public static readonly CallbackResult NotPresent = new(false, true, null, null);

    /// <summary>True unless the callback returned 0.</summary>
    public bool OverlayChanged => Value is not 0;
}
