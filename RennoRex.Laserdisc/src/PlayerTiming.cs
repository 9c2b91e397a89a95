/*
 * Converts a search distance in frames into a search time in seconds.
 */
namespace RennoRex.Laserdisc;

public sealed class PlayerTiming
{
    public double MinSearchSeconds { get; set; } = 0.004;
    public double BaseSearchSeconds { get; set; } = 0.3;
    public double FullStrokeSeconds { get; set; } = 0.95;
    public int FullStrokeFrames { get; set; } = 30000;

    /// <summary>
    /// Interpolates from BaseSearchSeconds to FullStrokeSeconds by distance over FullStrokeFrames,
    /// clamped to 0..1: 15000 frames gives 0.3 + 0.65 × 0.5 = 0.625 s.
    /// </summary>
    public double SearchSeconds(int distanceFrames)
    {
        double strokeFraction = Math.Clamp(
            Math.Abs((double)distanceFrames) / Math.Max(1, FullStrokeFrames), 0, 1);
        double seconds = BaseSearchSeconds
            + (FullStrokeSeconds - BaseSearchSeconds) * strokeFraction;
        return Math.Max(MinSearchSeconds, seconds);
    }

    /// <summary>
    /// Still returns MinSearchSeconds, 0.004 s by default, rather than zero.
    /// </summary>
    public static PlayerTiming Instant => new() { BaseSearchSeconds = 0, FullStrokeSeconds = 0 };

    public static PlayerTiming Fixed(double seconds) =>
        new() { BaseSearchSeconds = seconds, FullStrokeSeconds = seconds };
}
