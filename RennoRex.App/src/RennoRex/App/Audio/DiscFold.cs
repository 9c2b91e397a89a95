namespace RennoRex.App.Audio;

/// <summary>
/// Folds the disc's two audio channels into one signal that plays on both speakers.
/// </summary>
/// <remarks>
/// Identical channels give their average (the stored level); a track with its sound on one
/// channel only plays that channel at full level; channels in anti-phase add instead of
/// cancelling. To do that the fold follows, over about <see cref="WindowSeconds"/>, the
/// channels' correlation (which says whether the right channel is added or subtracted) and
/// their levels (the sum is scaled to the level of the louder channel), which is why it knows the
/// sample rate. The result goes through the soft limiter of <see cref="DiscGain"/>.
/// </remarks>
public sealed class DiscFold
{
    /// <summary>The time over which correlation and levels are followed.</summary>
    public const double WindowSeconds = 0.05;

    private readonly double _alpha;
    private double _corr, _powL, _powR, _powSum;

    public DiscFold(int sampleRate)
    {
        // A one-pole smoother with a time constant of WindowSeconds.
        _alpha = 1 - Math.Exp(-1.0 / (WindowSeconds * sampleRate));
    }

    /// <summary>Linear gain applied after folding, 1 by default.</summary>
    public double Gain { get; set; } = 1;

    /// <summary>Folds an interleaved stereo block in place.</summary>
    public void Process(Span<short> stereo)
    {
        for (int i = 0; i + 1 < stereo.Length; i += 2)
        {
            double left = stereo[i], right = stereo[i + 1];
            _corr += _alpha * (left * right - _corr);
            _powL += _alpha * (left * left - _powL);
            _powR += _alpha * (right * right - _powR);
            // Anti-phase channels are subtracted, so they add up instead of cancelling.
            double sum = _corr < 0 ? left - right : left + right;
            _powSum += _alpha * (sum * sum - _powSum);
            // The sum is brought to the level of the louder channel: half for two equal ones,
            // whole for one channel alone.
            double target = Math.Max(_powL, _powR);
            double scale = _powSum > 1 ? Math.Sqrt(target / _powSum) : 0.5;
            short s = DiscGain.Limit(sum * Math.Clamp(scale, 0.5, 1.0) * Gain);
            stereo[i] = s;
            stereo[i + 1] = s;
        }
    }
}
