using System;

namespace RennoRex.Video;

/// <summary>Exact rational, so the NTSC 30000/1001 rate is never held as a float.</summary>
/// <param name="Num">Numerator.</param>
/// <param name="Den">Denominator.</param>
public readonly record struct Rational(long Num, long Den)
{
    /// <summary>Floating-point view for display/math that tolerates rounding; never for timing.</summary>
    public double ToDouble() => Den == 0 ? 0.0 : (double)Num / Den;
    /// <summary>Divided through by the gcd (canonical form).</summary>
    public Rational Reduced()
    {
        // Abs keeps the gcd positive, so the signs stay on Num and Den; gcd(0,0) is 0 and leaves
        // the value unchanged.
        long g = Gcd(Math.Abs(Num), Math.Abs(Den));
        // E.g. 1250/1000 becomes 5/4; 30000/1001 has gcd 1 and is returned as is.
        return g > 1 ? new Rational(Num / g, Den / g) : this;
    }

    /// <summary>Euclid's algorithm (gcd(0,b)=b).</summary>
    public static long Gcd(long a, long b)
    {
        while (b != 0) (a, b) = (b, a % b);
        return a;
    }

    public override string ToString() => $"{Num}/{Den}";
}

/// <summary>Decoder's picture metadata; immutable after open.</summary>
/// <param name="Width">Luma width in pixels.</param>
/// <param name="Height">Luma height in pixels.</param>
/// <param name="FrameRate">Native rate, exact rational (NTSC 30000/1001 preserved, never a float).</param>
/// <param name="FrameCount">Frames advertised by the source.</param>
/// <param name="DisplayAspectRatio">Display aspect ratio, e.g. 4:3 = 4/3.</param>
/// <param name="ProgressiveSequence">Sequence-level progressive flag, independent of FieldOrder.</param>
/// <param name="FieldOrder">Decoder-reported field dominance.</param>
public sealed record VideoInfo(
    int Width,
    int Height,
    Rational FrameRate,
    int FrameCount,
    Rational DisplayAspectRatio,
    bool ProgressiveSequence,
    FieldOrder FieldOrder)
{
    /// <summary>1/FrameRate in seconds (for display; timing uses rational ticks).</summary>
    public double FramePeriodSeconds => (double)FrameRate.Den / FrameRate.Num;
    /// <summary>FrameCount/FrameRate in seconds.</summary>
    public double DurationSeconds => FrameCount * FramePeriodSeconds;

    /// <summary>
    /// Pixel aspect ratio derived from the display aspect ratio, so a 720x480
    /// frame with 4:3 intent reports 8/9:
    /// <c>DAR = SAR * width / height</c> => <c>SAR = DAR * height / width</c>.
    /// </summary>
    public Rational SampleAspectRatio =>
        new Rational(DisplayAspectRatio.Num * Height,
                     DisplayAspectRatio.Den * Width).Reduced();
}

/// <summary>
/// Field dominance as the decoder reports it; when the decoder cannot tell,
/// <see cref="Unknown"/> rather than a silent default.
/// </summary>
public enum FieldOrder
{
    /// <summary>Progressive source (no field split).</summary>
    Progressive,
    /// <summary>Top field first.</summary>
    TopFieldFirst,
    /// <summary>Bottom field first.</summary>
    BottomFieldFirst,
    /// <summary>Decoder cannot report field dominance.</summary>
    Unknown,
}

/// <summary>Transport state; <see cref="Stopped"/> is the initial state.</summary>
public enum PlayerState
{
    /// <summary>
    /// First member, so default(PlayerState) is Stopped, which is the player's starting state.
    /// </summary>
    Stopped,
    Playing,
    Paused,
}
