namespace RennoRex.Laserdisc;

/// <summary>
/// Timing knobs for the LDP-1000 search model: a fixed latency plus a per-frame
/// seek time, bounded by a minimum and maximum search duration.
/// </summary>
public sealed class Ldp1000Timing
{
    public double SearchLatencySeconds { get; set; } = 0.60;
    public double MinSeekSeconds { get; set; } = 1.00;
    public double? FixedSeconds { get; set; }
    public double SeekFramesPerMs { get; set; } = 40.0;
    public double MaxSearchSeconds { get; set; } = 12.0;
    public double AckLatencySeconds { get; set; } = 1.3e-3;

    /// <summary>
    /// With defaults, 24000 frames gives 0.6 + 0.6 = 1.2 s. Short jumps rise to 1.0 s and long ones
    /// stop at 12 s.
    /// </summary>
    public double SearchSeconds(int distanceFrames)
    {
        if (FixedSeconds is { } fixedSeconds)
            return fixedSeconds;
        var travelSeconds = SeekFramesPerMs > 0
            ? Math.Abs(distanceFrames) / SeekFramesPerMs / 1000.0
            : 0.0;
        return Math.Min(MaxSearchSeconds, Math.Max(MinSeekSeconds, SearchLatencySeconds + travelSeconds));
    }

    public static Ldp1000Timing Fixed(double seconds) => new() { FixedSeconds = seconds };
}
