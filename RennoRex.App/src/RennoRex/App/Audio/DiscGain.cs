namespace RennoRex.App.Audio;

/// <summary>
/// A gain on a block of 16-bit disc samples, through a soft limiter: transparent below −6 dBFS,
/// above that the peaks bend smoothly towards full scale and never clip.
/// </summary>
public static class DiscGain
{
    /// <summary>The limiter's knee, as a fraction of full scale (−6 dBFS).</summary>
    public const double Knee = 0.5;

    /// <summary>
    /// Decibels as a linear factor: 0 dB gives 1, +6 dB about 2 and −6 dB about 0.5.
    /// </summary>
    public static double DbToLinear(double db) => Math.Pow(10, db / 20.0);

    /// <summary>Multiplies every sample by <paramref name="gain"/> and soft-limits the result.</summary>
    public static void Apply(Span<short> samples, double gain)
    {
        for (int i = 0; i < samples.Length; i++)
            samples[i] = Limit(samples[i] * gain);
    }

    /// <summary>
    /// The soft limiter on one sample value: below the knee it passes unchanged; above it the
    /// rest of the range is approached by a tanh curve, so twice full scale still stays below it.
    /// </summary>
    public static short Limit(double v)
    {
        double a = Math.Abs(v) / 32767.0;
        if (a > Knee)
            a = Knee + (1.0 - Knee) * Math.Tanh((a - Knee) / (1.0 - Knee));
        return (short)Math.Clamp(Math.Round(Math.Sign(v) * a * 32767.0), short.MinValue, short.MaxValue);
    }
}
