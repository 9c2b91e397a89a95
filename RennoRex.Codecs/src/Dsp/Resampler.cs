using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;

namespace RennoRex.Codecs.Dsp;

/// <summary>Resamples an interleaved 16 bit PCM stream with wide bandlimited sinc interpolation.</summary>
/// <remarks>
/// Every output sample is the convolution of the input around the ideal resampling position with a
/// Kaiser windowed sinc low pass kernel. The cutoff is at 0.475 times the lower rate, the transition
/// band is 0.05 times the lower rate, and the Kaiser window comes from the design attenuation.
///
/// The reduced ratio l/m gives the filter phases with <c>l  = outputRate / gcd</c>,
/// <c>m = inputRate / gcd</c>. Output frame n, computed as <c>x = n * m</c>, is centered on input
/// position <c>q = x / l</c> with phase <c>p = x % l</c>, so adjacent output frames step the input
/// position by <c>m / l</c> and the phase by <c>m % l</c>.
///
/// Every method takes output frame indices, <see cref="Seek"/> returns the input frame to feed from
/// for an output frame, and <see cref="OutputPositionForInput"/> maps back from input frames.
/// </remarks>
public sealed class Resampler
{
    /// <summary>The design attenuation of the kernel's stop band, in dB.</summary>
    public const double DesignAttenuationDb = 91;

    /// <summary>
    /// Bounds the coefficient table, taps * phases floats.
    /// </summary>
    private const int MaxTableSize = 1 << 21;
    private const int MaxTaps = 1 << 16;
    private const long MaxPosition = 1L << 48;
    /// <summary>
    /// Input frames a refill may add beyond one filter window.
    /// </summary>
    private const int BlockFrames = 4096;

    private readonly int _channels;
    private readonly int _l, _m, _mDiv, _mMod;
    private readonly int _half; // filter half width: taps are q - half + 1 .. q + half
    private readonly float[] _coeffs; // [phase][taps], used by the generic path
    private readonly float[] _vec; // vector inputs: [phase][taps * channels rounded to 16] for channels <= 2
    private readonly int _vecStride;
    private readonly float[] _buf; // input window, bufCapacity * channels floats plus slack
    private readonly int _bufCapacity;

    private long _n; // next output frame
    private long _q; // input position of output frame _n, n * m / l
    private int _p; // _n * m % l
    private long _bufStart; // input frame index held in _buf[0], may be negative during priming
    private int _bufCount;
    private bool _flushing;
    private long _flushEnd;

    public Resampler(int inputRate, int outputRate, int channels)
        : this(inputRate, outputRate, channels, DesignAttenuationDb, 0)
    {
    }

    internal Resampler(int inputRate, int outputRate, int channels, double attenuationDb, int tapsOverride)
    {
        if (inputRate <= 0)
        {
            throw new ArgumentException("The input rate must be positive.", nameof(inputRate));
        }

        if (outputRate <= 0)
        {
            throw new ArgumentException("The output rate must be positive.", nameof(outputRate));
        }

        if (channels is < 1 or > 8)
        {
            throw new ArgumentException("Channels must be 1 to 8.", nameof(channels));
        }

        InputRate = inputRate;
        OutputRate = outputRate;
        _channels = channels;

        // For example, 44100 to 48000 Hz: gcd 300, l = 160, m = 147, so _mDiv 0 and _mMod 147.
        int g = Gcd(inputRate, outputRate);
        _l = outputRate / g;
        _m = inputRate / g;
        _mDiv = _m / _l;
        _mMod = _m % _l;

        // Equal rates leave _half and _p at 0 and allocate no buffers. Every path must check
        // IsPassThrough before it touches the filter.
        if (inputRate == outputRate)
        {
            IsPassThrough = true;
            Taps = 0;
            _coeffs = [];
            _vec = [];
            _buf = [];
            return;
        }

        double lowRate = Math.Min(inputRate, outputRate);
        // Fractions are of the input rate because the kernel's tau is in input frames. For
        // example, 48000 to 44100 Hz gives a cutoff of 0.475 * 44100 / 48000 = 0.436.
        double cutoffFraction = 0.475 * lowRate / inputRate;
        double fadeFraction = 0.05 * lowRate / inputRate;
        // This is Kaiser's length estimate (A - 8) / (2.285 * 2 pi * df), with 14.357... = 2.285 *
        // 2 pi. At 91 dB and a fade of 0.05 that is 115.6, so taps = 116 and _half = 58.
        double halfWidth = (attenuationDb - 8) / (14.357078426905355 * fadeFraction);
        // The negated comparison also rejects NaN.
        if (!(halfWidth < MaxTaps))
        {
            throw new ArgumentException("The rate ratio needs too long a filter.", nameof(inputRate));
        }

        // Taps are always even, so the window q - half + 1 .. q + half has exactly taps frames.
        int taps = tapsOverride > 0 ? tapsOverride : 2 * (int)Math.Ceiling(halfWidth / 2);
        // The product is taken in long so it cannot overflow int.
        if ((long)taps * _l > MaxTableSize)
        {
            throw new ArgumentException("The rate ratio needs too many filter phases.", nameof(outputRate));
        }

        Taps = taps;
        _half = taps / 2;
        Beta = KaiserBeta(attenuationDb);
        _coeffs = new float[taps * _l];
        double i0Beta = BesselI0(Beta);
        for (int p = 0; p < _l; p++)
        {
            double frac = (double)p / _l;
            for (int k = 0; k < taps; k++)
            {
                // The distance from output position q + p / l to tap k's input frame q - half + 1
                // + k. The center tap k = half - 1 sits at tau = frac.
                double tau = frac + _half - 1 - k;
                _coeffs[p * taps + k] = (float)Kernel(tau, cutoffFraction, _half, Beta, i0Beta);
            }
        }

        if (channels <= 2)
        {
            // The stride is rounded up to 16 floats, two Vector256 loads per step. The padding
            // coefficients stay zero, so the extra products add nothing.
            _vecStride = (taps * channels + 15) & ~15;
            _vec = new float[_vecStride * _l];
            for (int p = 0; p < _l; p++)
            {
                for (int k = 0; k < taps; k++)
                {
                    for (int ch = 0; ch < channels; ch++)
                    {
                        // Each coefficient is repeated per channel so that it lines up with
                        // interleaved samples. For stereo, even lanes are left and odd lanes are
                        // right.
                        _vec[(p * _vecStride) + (k * channels) + ch] = _coeffs[(p * taps) + k];
                    }
                }
            }
        }
        else
        {
            _vec = [];
        }

        _bufCapacity = taps + BlockFrames;
        // The vector loop reads up to 15 floats past a window's taps * channels. A window ending
        // at _bufCapacity still stays inside the array.
        _buf = new float[(_bufCapacity * channels) + 16]; // slack for partial vector reads at the buffer end
        Reset();
    }

    /// <summary>The input rate, in Hz.</summary>
    public int InputRate { get; }

    /// <summary>The output rate, in Hz.</summary>
    public int OutputRate { get; }

    /// <summary>True when the two rates are equal and the filter is not used.</summary>
    public bool IsPassThrough { get; }

    /// <summary>The filter length, in taps. Zero for a pass-through resampler.</summary>
    public int Taps { get; }

    /// <summary>The Kaiser window shape parameter of the kernel.</summary>
    public double Beta { get; }

    /// <summary>The number of filter phases, l = outputRate / gcd(inputRate, outputRate).</summary>
    public int Phases => _l;

    /// <summary>The kernels of all phases, [phase][taps], with the center tap of each at index taps / 2 - 1. Test access.</summary>
    internal ReadOnlySpan<float> Coefficients => _coeffs;

    /// <summary>The output frame nearest to the position of an input frame.</summary>
    public static long OutputPositionForInput(long inputFrame, int inputRate, int outputRate)
    {
        if (inputRate <= 0)
        {
            throw new ArgumentException("The input rate must be positive.", nameof(inputRate));
        }

        if (outputRate <= 0)
        {
            throw new ArgumentException("The output rate must be positive.", nameof(outputRate));
        }

        // outputPosition = inputFrame * outputRate / inputRate + 0.5, floored.
        Int128 numerator = ((Int128)inputFrame * outputRate * 2) + inputRate;
        Int128 denominator = (Int128)inputRate * 2;
        return (long)FloorDiv(numerator, denominator);
    }

    /// <summary>Resets the resampler so that output frame 0 is next.</summary>
    public void Reset()
    {
        Seek(0);
    }

    /// <summary>Repositions so that the next produced frame is the given output frame, and returns the input frame to feed from.</summary>
    /// <remarks>Input frames left of frame 0 read as zero.</remarks>
    public long Seek(long outputFrame)
    {
        if (outputFrame is < 0 or > MaxPosition)
        {
            throw new ArgumentOutOfRangeException(nameof(outputFrame));
        }

        _flushing = false;
        _flushEnd = 0;
        _n = outputFrame;

        if (IsPassThrough)
        {
            _q = outputFrame;
            return outputFrame;
        }

        // The product is taken in Int128 because outputFrame may be up to 2^48.
        Int128 x = (Int128)outputFrame * _m;
        _q = (long)(x / _l);
        _p = (int)(x % _l);

        // Tau is the first input frame of the window. When it is negative, the buffer is primed
        // with -tau zero frames for the frames before 0, and feeding starts at 0. For example,
        // half 58 and frame 0 give 57 zero frames.
        long tau = _q - _half + 1;
        if (tau >= 0)
        {
            _bufStart = tau;
            _bufCount = 0;
            return tau;
        }

        _bufStart = tau;
        _bufCount = (int)-tau;
        Array.Clear(_buf, 0, _bufCount * _channels);
        return 0;
    }

    /// <summary>Resamples interleaved frames from input into output and returns the number of output frames produced.</summary>
    public int Process(ReadOnlySpan<short> input, Span<short> output, out int inputConsumed)
    {
        if (_flushing)
        {
            throw new InvalidOperationException("Process after Flush: call Reset or Seek first.");
        }

        // A trailing partial frame in either span is ignored.
        int inFrames = input.Length / _channels;
        int outFrames = output.Length / _channels;

        if (IsPassThrough)
        {
            int n = Math.Min(inFrames, outFrames);
            input.Slice(0, n * _channels).CopyTo(output);
            _n += n;
            inputConsumed = n;
            return n;
        }

        return Run(input.Slice(0, inFrames * _channels), false, output.Slice(0, outFrames * _channels), long.MaxValue, out inputConsumed);
    }

    /// <summary>Flushes the remainder of the input zero extended past its end and returns the output frames produced.</summary>
    /// <remarks>
    /// Output runs up to output frame ceil(inputFrames * l / m); call until it returns 0. A pass-through resampler produces
    /// nothing here. <see cref="Process"/> after a flush throws until <see cref="Reset"/> or <see cref="Seek"/> is called.
    /// </remarks>
    public int Flush(Span<short> output)
    {
        int outFrames = output.Length / _channels;

        if (IsPassThrough)
        {
            _flushing = true;
            return 0;
        }

        if (!_flushing)
        {
            _flushing = true;
            long total = _bufStart + _bufCount;
            // The end is ceil(total * l / m), where total is the input frames received, so 44100
            // frames at 44100 to 48000 Hz flush to 48000. It is computed only on the first call,
            // because _flushing stays set.
            _flushEnd = total <= 0 ? 0 : (long)FloorDiv((Int128)total * _l + _m - 1, _m);
        }

        if (_n >= _flushEnd)
        {
            return 0;
        }

        return Run(ReadOnlySpan<short>.Empty, true, output.Slice(0, outFrames * _channels), _flushEnd, out _);
    }

    /// <summary>
    /// Computes output frames from the buffered input, refilling the buffer from the input until it ends.
    /// Output frame n needs input frames q - half + 1 .. q + half with q = n * m / l, and q never decreases,
    /// so the buffer is a sliding window; frames left of the stream start are zero during priming.
    /// When padZeros is true, zeros stand in for the input past its end.
    /// </summary>
    private int Run(ReadOnlySpan<short> input, bool padZeros, Span<short> output, long nLimit, out int inputConsumed)
    {
        int ch = _channels;
        int inFrames = input.Length / ch;
        int outCap = output.Length / ch;
        int inPos = 0;
        int outPos = 0;
        while (outPos < outCap && _n < nLimit)
        {
            long start = _q - _half + 1L;
            long end = _q + _half; // inclusive
            // With a large m / l, the next window can start past all buffered data. Those input
            // frames are counted as consumed but not stored.
            if (start >= _bufStart + _bufCount)
            {
                // Skip the input frames before this output frame's window without buffering them.
                long skip = start - (_bufStart + _bufCount);
                int skipped = (int)Math.Min(skip, padZeros ? skip : inFrames - inPos);
                inPos += padZeros ? 0 : skipped;
                _bufStart += _bufCount + skipped;
                _bufCount = 0;
                // The input ran out mid-skip. _bufStart records the partial skip, and the next
                // call continues it.
                if (_bufStart < start)
                {
                    break;
                }
            }

            // The window is fully buffered. The position advances by m / l, and the carry keeps _p
            // in 0 .. l - 1.
            if (end < _bufStart + _bufCount)
            {
                ComputeOne(output.Slice(outPos * ch, ch), (int)(start - _bufStart));
                outPos++;
                _n++;
                _q += _mDiv;
                _p += _mMod;
                if (_p >= _l)
                {
                    _p -= _l;
                    _q++;
                }

                continue;
            }

            if (!padZeros && inPos == inFrames)
            {
                break;
            }

            // Slide the window, then read more input, up to what the remaining outputs need and the buffer room left.
            int drop = (int)(start - _bufStart);
            if (drop > 0)
            {
                int kept = _bufCount - drop;
                Array.Copy(_buf, drop * ch, _buf, 0, kept * ch);
                _bufStart = start;
                _bufCount = kept;
            }

            // Reading stops at the last input frame the remaining outputs can use, so
            // inputConsumed never includes frames that later calls need. After the slide, fewer
            // than taps frames remain, so at least BlockFrames of room is free. End is at or past
            // the buffer end, so fill is at least 1 and the loop always advances.
            long lastOut = Math.Min(_n + (outCap - outPos), nLimit) - 1;
            long neededEnd = (long)((Int128)lastOut * _m / _l) + _half + 1;
            int fill = (int)Math.Min(neededEnd - (_bufStart + _bufCount), _bufCapacity - _bufCount);
            if (!padZeros)
            {
                fill = Math.Min(fill, inFrames - inPos);
            }

            int offset = _bufCount * ch;
            if (padZeros)
            {
                Array.Clear(_buf, offset, fill * ch);
            }
            else
            {
                ReadOnlySpan<short> src = input.Slice(inPos * ch, fill * ch);
                for (int i = 0; i < src.Length; i++)
                {
                    _buf[offset + i] = src[i];
                }

                inPos += fill;
            }

            _bufCount += fill;
        }

        inputConsumed = inPos;
        return outPos;
    }

    /// <summary>One output frame: the sum of taps * channels products, accumulated in float.</summary>
    private void ComputeOne(Span<short> dst, int start)
    {
        int ch = _channels;
        if (ch <= 2)
        {
            // There is no bounds check here; the stride and the _buf slack keep the loads in
            // range.
            ref float coeff = ref Unsafe.Add(ref MemoryMarshal.GetArrayDataReference(_vec), _p * _vecStride);
            ref float sample = ref Unsafe.Add(ref MemoryMarshal.GetArrayDataReference(_buf), start * ch);
            Vector256<float> acc0 = Vector256<float>.Zero;
            Vector256<float> acc1 = Vector256<float>.Zero;
            int stride = _vecStride; // multiple of 16
            for (int i = 0; i < stride; i += 16)
            {
                // Fixed structure: no load ever reads past the slack after the frame's taps * channels floats.
                acc0 += Vector256.LoadUnsafe(ref coeff, (nuint)i) * Vector256.LoadUnsafe(ref sample, (nuint)i);
                acc1 += Vector256.LoadUnsafe(ref coeff, (nuint)(i + 8)) * Vector256.LoadUnsafe(ref sample, (nuint)(i + 8));
            }

            // The fixed lane summation order keeps results identical from run to run.
            Vector256<float> acc = acc0 + acc1;
            if (ch == 2)
            {
                dst[0] = ToShort(acc.GetElement(0) + acc.GetElement(2) + (acc.GetElement(4) + acc.GetElement(6)));
                dst[1] = ToShort(acc.GetElement(1) + acc.GetElement(3) + (acc.GetElement(5) + acc.GetElement(7)));
            }
            else
            {
                dst[0] = ToShort(acc.GetElement(0) + acc.GetElement(1) + (acc.GetElement(2) + acc.GetElement(3))
                    + (acc.GetElement(4) + acc.GetElement(5) + (acc.GetElement(6) + acc.GetElement(7))));
            }

            return;
        }

        int taps = Taps;
        ReadOnlySpan<float> kernel = _coeffs.AsSpan(_p * taps, taps);
        ReadOnlySpan<float> src = _buf.AsSpan(start * ch, taps * ch);
        for (int out_ch = 0; out_ch < ch; out_ch++)
        {
            float sum = 0;
            for (int k = 0; k < kernel.Length; k++)
            {
                sum += kernel[k] * src[(k * ch) + out_ch];
            }

            dst[out_ch] = ToShort(sum);
        }
    }

    /// <summary>Rounds to the nearest integer, ties to even, and saturates to the 16 bit range.</summary>
    private static short ToShort(float v)
    {
        float r = MathF.Round(v);
        if (r > 32767)
        {
            return 32767;
        }

        if (r < -32768)
        {
            return -32768;
        }

        return (short)r;
    }

    /// <summary>The Kaiser-windowed sinc at tau input frames from the center, with the given cutoff fraction and window.</summary>
    /// <param name="cutoff">The filter cutoff as a fraction of the input rate.</param>
    /// <param name="half">The filter half width in input frames.</param>
    /// <param name="beta">The Kaiser window shape parameter.</param>
    /// <param name="i0Beta">The zeroth order modified Bessel function of beta, precomputed.</param>
    internal static double Kernel(double tau, double cutoff, int half, double beta, double i0Beta)
    {
        // The kernel is zero outside half input frames from the center.
        double u = tau / half;
        if (u is < -1 or > 1)
        {
            return 0;
        }

        // Max(0, ...) absorbs rounding that would make 1 - u * u slightly negative at the edges.
        double window = BesselI0(beta * Math.Sqrt(Math.Max(0, 1 - (u * u)))) / i0Beta;
        // Scaling by 2 * cutoff gives unit gain at DC.
        return 2 * cutoff * Sinc(2 * cutoff * tau) * window;
    }

    private static double Sinc(double x)
    {
        if (x == 0)
        {
            return 1;
        }

        double px = Math.PI * x;
        return Math.Sin(px) / px;
    }

    /// <summary>The Kaiser shape parameter for a stop band attenuation, from Kaiser's empirical formula.</summary>
    internal static double KaiserBeta(double a)
    {
        // For example, 91 dB gives beta = 0.1102 * 82.3 = 9.07.
        if (a > 50)
        {
            return 0.1102 * (a - 8.7);
        }

        return a < 21 ? 0.0 : (0.5842 * Math.Pow(a - 21, 0.4)) + (0.07886 * (a - 21));
    }

    /// <summary>The zeroth order modified Bessel function of the first kind, by its power series.</summary>
    internal static double BesselI0(double z)
    {
        double sum = 1;
        double term = 1;
        double half = z / 2;
        for (int k = 1; k < 500; k++)
        {
            double ratio = half / k;
            // term_k = ((z / 2)^k / k!)^2, built from the previous term. The loop stops once terms
            // no longer change the sum, or after 500 terms.
            term *= ratio * ratio;
            sum += term;
            if (term < sum * 1e-17)
            {
                break;
            }
        }

        return sum;
    }

    private static int Gcd(int a, int b)
    {
        while (b != 0)
        {
            (a, b) = (b, a % b);
        }

        return a;
    }

    /// <summary>Integer division that rounds toward negative infinity.</summary>
    private static Int128 FloorDiv(Int128 a, Int128 b)
    {
        Int128 q = a / b;
        // C# division truncates toward zero. For example, -3 / 2 is -1, and the floor is -2.
        return a % b != 0 && (a < 0) != (b < 0) ? q - 1 : q;
    }
}
