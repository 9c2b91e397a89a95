using System;

namespace RennoRex.Machine.Scheduling;

/// <summary>
/// A device's notion of time in picoseconds. Conversions use integer arithmetic so that
/// period boundaries don't drift the way accumulated floating point would.
/// </summary>
public static class MachineTime
{
    public const long PsPerSecond = 1_000_000_000_000;
    public const long PsPerMillisecond = 1_000_000_000;
    public const long PsPerMicrosecond = 1_000_000;

    /// <summary>Device cycles -> picoseconds. Up to 18 MHz the remainder product still fits in
    /// 64 unsigned bits; above that the conversion uses 128-bit arithmetic.</summary>
    public static long CyclesToPs(long cycles, long hz)
    {
        // Splitting into whole seconds and a remainder keeps the products within 64 bits. The
        // remainder times 1e12 is at most 1.8e19, which is under 2^64; it wraps in long, but the
        // ulong cast reads it exactly. For example, 3 cycles at 2 MHz give 1,500,000 ps.
        if (hz <= 18_000_000)
            return cycles / hz * PsPerSecond + (long)((ulong)(cycles % hz * PsPerSecond) / (ulong)hz);
        // Above 18 MHz the whole product is widened to 128 bits before dividing.
        return (long)((UInt128)(ulong)cycles * (ulong)PsPerSecond / (ulong)hz);
    }

    /// <summary>Picoseconds -> device cycles, rounded up so an elapsed period always covers its
    /// boundary instead of stalling one cycle short of it.</summary>
    public static long PsToCycles(long ps, long hz) =>
        (long)(((UInt128)(ulong)ps * (ulong)hz + (ulong)(PsPerSecond - 1)) / (ulong)PsPerSecond);

    /// <summary>Exact boundary of the n-th period of the rate numerator/denominator --
    /// computed from the absolute count so rounding never compounds.</summary>
    public static long NthPeriodPs(long n, long periodNum, long periodDen) =>
        (long)((UInt128)(ulong)(n * periodNum) * (ulong)PsPerSecond / (ulong)periodDen);

    public static long FromSeconds(double seconds) => (long)Math.Round(seconds * PsPerSecond);
    public static double ToSeconds(long ps) => ps / (double)PsPerSecond;
}
