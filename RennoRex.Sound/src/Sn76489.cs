using System.Numerics;
using System.Runtime.CompilerServices;

namespace RennoRex.Sound;

/// <summary>
/// TI SN76489 PSG. Four channels: three tone (period derived from
/// the clock: <c>period * 16 / clock</c>s per output transition) and one noise (white or
/// periodic, shift rate per /16, /32, /64 or tone-2's rate) driven by an LFSR of configurable
/// width and feedback taps (default 15 bits, taps 0x0003).
///
/// Rendering is band-limited: every output sample is built from four subsamples, each the exact
/// area (integral) of the stepped signal over its own span (so tone pitch, noise spectrum and
/// transition placement carry no quantisation error), which are then decimated through a
/// 64-tap Kaiser-windowed-sinc low-pass.
/// Amplitudes use a logarithmic table: each channel is stepped down 2 dB
/// per attenuation unit, silence (attenuation 15) is exactly 0.
///
/// The internal time base is integer; each <see cref="Render"/> call rebases it to zero at the end,
/// and a host sample-rate change rescales all pending event times in place.
/// </summary>
public sealed class Sn76489
{
    private const int Oversample = 4; // Subsamples per output sample.
    /// <summary>
    /// With 64 taps the FIR's group delay is 63 / 2 / 4 = 7.875 host samples. The delay is
    /// symmetric about the centre tap.
    /// </summary>
    private const int Taps = 64; // FIR length in subsamples.
    private const long Never = long.MaxValue;
    // Group delay of the linear-phase FIR, in host samples.
    public const double LatencySamples = (Taps - 1) / 2.0 / Oversample;

    private readonly int _clock;
    private readonly int _noiseWidth;
    private readonly uint _noiseTaps;

    // ---- Rate-dependent constants (recomputed only when the host sample rate changes). ----
    // Everything runs on an integer time base: a subsample spans _clock units and a chip clock
    // spans _internalRate units, so tone and noise events land exactly - no drift accumulates.
    private long _internalRate;     // Oversample * host rate.
    private int _lastSampleRate;
    private long _samplesRendered;  // Total host samples rendered (monotonic).
    private double _dcR;            // exp(-2*pi*10 / sampleRate) (DC-blocker pole).
    private double _invSub;         // 1 / clock: turns a subsample area into its mean level.
    private double _dcX;            // DC-blocker input history.
    private double _dcY;            // DC-blocker output history.

    /// <summary>
    /// Noise width is limited to 2..31 so that 1u &lt;&lt; (width - 1) fits a uint. Taps must be
    /// non-zero because zero taps always feed back 0 and the white-noise register drains to zero.
    /// </summary>
    public Sn76489(int clockHz, int noiseRegisterBits = 15, uint noiseWhiteTaps = 0x0003u)
    {
        if (clockHz <= 0) throw new ArgumentOutOfRangeException(nameof(clockHz));
        if (noiseRegisterBits is < 2 or > 31) throw new ArgumentOutOfRangeException(nameof(noiseRegisterBits));
        if (noiseWhiteTaps == 0) throw new ArgumentOutOfRangeException(nameof(noiseWhiteTaps));
        _clock = clockHz;
        _noiseWidth = noiseRegisterBits;
        _noiseTaps = noiseWhiteTaps;
        // The time base starts at 48 kHz; the first Render at any other rate rescales it before
        // producing output.
        _internalRate = 48000L * Oversample;
        _lastSampleRate = 48000;
        _invSub = 1.0 / clockHz;
        _dcR = Math.Exp(-2 * Math.PI * 10.0 / 48000);
        Reset();
    }

    public int ClockHz => _clock;

    // ---- Amplifier ---------------------------------------------------------

    /// <summary>Amplifier table (2 dB steps; attenuation 15 is silence).</summary>
    private static readonly double[] Levels = BuildLevels();

    private static double[] BuildLevels()
    {
        var t = new double[16];
        // Each attenuation step is -2 dB. For example, level 1 is 0.794 and level 14 is 10^-1.4,
        // about 0.040.
        for (int i = 0; i < 15; i++) t[i] = Math.Pow(10.0, -2.0 * i / 20.0);
        t[15] = 0.0;
        return t;
    }

    public static IReadOnlyList<double> VolumeTable => Levels;

    // ---- Per-instance static mix: tone channel levels. -----

    /// <summary>Per-tone-channel mix ceiling in [0,1], applied inside the chip rather than as a
    /// host volume multiply; setting it sets all three tone channels.
    /// Noise stays full scale. Default 1.0 is the hardware.</summary>
    public double ToneLevel
    {
        get => _toneLevel[0];
        // The level is recomputed immediately, so the new ceiling applies from the current
        // internal time, not from the next event.
        set { for (int c = 0; c < 3; c++) _toneLevel[c] = Math.Clamp(value, 0.0, 1.0); RecomputeLevels(); _cur = ComputeLevel(); UpdateMin(); }
    }

    public double GetToneLevel(int channel) => _toneLevel[channel];

    public void SetToneLevel(int channel, double level)
    {
        _toneLevel[channel] = Math.Clamp(level, 0.0, 1.0);
        RecomputeLevels();
        _cur = ComputeLevel();
        UpdateMin();
    }

    private readonly double[] _toneLevel = [1.0, 1.0, 1.0];

    /// <summary>Host samples rendered since construction.</summary>
    public long SamplesRendered => _samplesRendered;

    // ---- Registers, noise LFSR and events -----------------------------------

    private readonly int[] _period = new int[3];       // 0..1023; output transition every period*16 clocks (0 counts as 1024).
    private readonly byte[] _atten = new byte[4];      // 0=loudest .. 15=mute
    // Control bits: bit2 = white (0 = periodic), bits1:0 = shift rate (0:/16 1:/32 2:/64 3:tone-2).
    private int _noiseCtl;
    private int _latch;                                // Latched register select (channel * 2 + volume bit).
    private int _toneBits;                             // Current output bit of each tone channel.
    private readonly long[] _toneNext = new long[3];   // Next toggle event time (internal units).
    private long _noiseNext = Never;                   // Never when the noise is locked to tone channel 2.
    private uint _lfsr;
    private long _noiseShifts;
    private long _now;                                 // Current internal time within a render call.
    private double _cur;                               // Current signal level.
    private long _minNext = Never;                     // Earliest pending event.

    // ---- Output/FIR pipeline ----
    private readonly double[] _chanLvl = new double[4];

    private readonly float[] _hb = new float[1024]; // Subsample pipeline as floats (ready for the vector FIR).
    private int _hpos = Taps;   // Write position; the Taps subsamples before it feed the FIR.

    private float[] _scratch = new float[4096];   // Float scratch for the 16-bit render.
    public float MasterVolume { get; set; } = 1f;

    // ---- Timed event queue (writes stamped with a sample offset inside the next render call,
    // applied in order at their sample) --
    private Pending[] _queue = new Pending[64];
    private int _qHead;
    private int _qTail;

    public bool RemoveDc { get; set; } = true;       // One-pole DC blocker on the output.

    /// <summary>Current noise LFSR state.</summary>
    public uint NoiseRegister => _lfsr;

    /// <summary>Number of shift events so far.</summary>
    public long NoiseShifts => _noiseShifts;

    public int NoiseControl => _noiseCtl;

    /// <summary>Last latched 3-bit register select (for chip-spy tooling).</summary>
    public int LatchedRegister => _latch;

    /// <summary>Current 10-bit tone divider of channel 0..2 (for chip-spy tooling).</summary>
    public int GetTonePeriod(int channel) => _period[channel];

    /// <summary>Current 4-bit attenuation of channel 0..3 (for chip-spy tooling).</summary>
    public int GetAttenuation(int channel) => _atten[channel];

    public void Reset()
    {
        _now = 0;
        for (int c = 0; c < 3; c++) _period[c] = 0;
        for (int c = 0; c < 4; c++) _atten[c] = 15;
        _noiseCtl = 0;
        _latch = 0;
        _toneBits = 0b111;
        for (int c = 0; c < 3; c++) _toneNext[c] = ToneInterval(c);
        _lfsr = NoiseInitial;
        _noiseShifts = 0;
        _noiseNext = NoiseInterval();
        _qHead = 0; _qTail = 0;
        Array.Clear(_hb);
        _hpos = Taps;
        _dcX = 0; _dcY = 0;
        RecomputeLevels();
        _cur = ComputeLevel();
        UpdateMin();
    }

    /// <summary>Internal time of 16 chip clocks (one tone divider step).</summary>
    private long TickU => 16L * _internalRate;

    private uint NoiseInitial => 1u << (_noiseWidth - 1);

    /// <summary>
    /// Period 0 behaves as 1024. A period of 254 at a 48 kHz host gives 254 * 16 * 192000 internal
    /// units between toggles.
    /// </summary>
    private long ToneInterval(int c) => (_period[c] == 0 ? 1024 : _period[c]) * TickU;

    /// <summary>
    /// Rates 0..2 shift every 512, 1024 or 2048 chip clocks. Rate 3 has no timer of its own and is
    /// driven from ProcessEvents.
    /// </summary>
    private long NoiseInterval()
        => (_noiseCtl & 3) == 3 ? Never : ((512L << (_noiseCtl & 3)) * _internalRate);

    // ---- Register writes ----------------------------

    public void Write(byte value) => DoWrite(value);

    /// <summary>Schedule a register write at a sample offset inside the next render call
    /// (applied with sample-accurate ordering).</summary>
    public void WriteAt(long sampleOffset, byte value)
    {
        if (_qTail == _queue.Length)
        {
            // Consumed slots are reclaimed before the array grows, so the array only doubles when
            // every slot holds a pending write.
            if (_qHead > 0) { Array.Copy(_queue, _qHead, _queue, 0, _qTail - _qHead); _qTail -= _qHead; _qHead = 0; }
            else Array.Resize(ref _queue, _queue.Length * 2);
        }
        int i = _qTail;
        // Insertion keeps the queue sorted by offset. The strict > means writes with equal offsets
        // stay in the order they were queued.
        while (i > _qHead && _queue[i - 1].Offset > sampleOffset) { _queue[i] = _queue[i - 1]; i--; }
        _queue[i] = new Pending { Offset = sampleOffset, Value = value };
        _qTail++;
    }

    private void DoWrite(byte b)
    {
        bool latch = (b & 0x80) != 0;
        int d;
        if (latch)
        {
            // A latch byte carries the register select in bits 6:4 and 4 data bits in 3:0.
            _latch = (b >> 4) & 7;
            d = b & 0x0f;
        }
        else d = b & 0x3f; // Data byte: 6 bits for the latched register.

        int ch = _latch >> 1;
        if ((_latch & 1) != 0) // Volume: low 4 bits, 0 = loudest.
        {
            _atten[ch] = (byte)(d & 0xf);
            RecomputeLevels();
        }
        else if (ch < 3) // Tone period.
        {
            // Changing a period does not move the toggle already scheduled; the new period first
            // applies at the toggle after it.
            _period[ch] = latch ? (_period[ch] & ~0xf) | d // Low 4 bits.
                                : (_period[ch] & 0xf) | (d << 4); // High 6 bits.
        }
        else // Noise control.
        {
            _noiseCtl = d & 7;
            // The timer restarts at the current internal time, so the first shift after the write
            // is a full interval away.
            _lfsr = NoiseInitial; // Any write to the noise control resets the LFSR to its initial state.
            // Restart the shift timer (Never while locked to tone channel 2).
            _noiseNext = NoiseInterval();
            if (_noiseNext != Never) _noiseNext += _now;
        }
        _cur = ComputeLevel();
        UpdateMin();
    }

    /// <summary>Earliest pending tone or noise event.</summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private void UpdateMin()
    {
        long m = _toneNext[0];
        if (_toneNext[1] < m) m = _toneNext[1];
        if (_toneNext[2] < m) m = _toneNext[2];
        if (_noiseNext < m) m = _noiseNext;
        _minNext = m;
    }

    /// <summary>
    /// Render into a host-rate float span. A host sample-rate change just moves the internal
    /// grid to the new rate in place. Queued writes apply at their sample offsets.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public void Render(Span<float> mono, int sampleRate)
    {
        if (sampleRate <= 0) throw new ArgumentOutOfRangeException(nameof(sampleRate));
        if (sampleRate != _lastSampleRate)
        {
            // The argument is the new internal rate. Rescaling must happen before any subsample
            // of this call is rendered.
            Rescale((long)sampleRate * Oversample);
            // At 48 kHz the pole is exp(-2*pi*10/48000), about 0.99869.
            _dcR = Math.Exp(-2 * Math.PI * 10.0 / sampleRate);
            _lastSampleRate = sampleRate;
        }

        int n = mono.Length;
        int off = 0;
        while (off < n)
        {
            while (_qHead < _qTail && _queue[_qHead].Offset <= off) DoWrite(_queue[_qHead++].Value);
            int end = n;
            // The span is cut at the next write's offset so that write lands exactly on its
            // sample.
            if (_qHead < _qTail && _queue[_qHead].Offset < n) end = (int)_queue[_qHead].Offset;
            // Four channels summed: scale by 1/4; the DC blocker (~10 Hz one-pole) removes
            // the offset of the unipolar channel outputs.
            float scale = 0.25f * MasterVolume;
            for (int i = off; i < end; i++)
            {
                float s = RenderOne();
                if (RemoveDc)
                {
                    // The one-pole high-pass follows y[n] = x[n] - x[n-1] + R*y[n-1].
                    double y = s - _dcX + _dcR * _dcY; _dcX = s; _dcY = y; s = (float)y;
                }
                mono[i] = s * scale;
            }
            off = end;
        }

        // If the queue is empty, both indices return to 0 so the array is reused from the start.
        if (_qHead < _qTail)
            // Writes beyond this buffer carry over with their stamps rebased for the next call.
            for (int i = _qHead; i < _qTail; i++) _queue[i].Offset -= n;
        else _qHead = _qTail = 0;

        _samplesRendered += n;
        // Rebasing every call keeps internal times near zero, so the long arithmetic in Rescale
        // stays far from overflow.
        Rebase();
    }

    public void Render(Span<short> mono, int sampleRate)
    {
        // The scratch buffer only grows, at least doubling, so repeated calls of similar length
        // stop allocating.
        if (_scratch.Length < mono.Length) _scratch = new float[Math.Max(mono.Length, _scratch.Length * 2)];
        var f = _scratch.AsSpan(0, mono.Length);
        Render(f, sampleRate);
        for (int i = 0; i < f.Length; i++)
        {
            float s = f[i] * 32767f;
            // The value is clamped before the cast, because casting an out-of-range float to short
            // does not saturate.
            mono[i] = s >= 32767f ? short.MaxValue : s <= -32768f ? short.MinValue : (short)MathF.Round(s);
        }
    }

    /// <summary>Re-anchor all pending absolute times to zero.</summary>
    private void Rebase()
    {
        long shift = _now;
        if (shift == 0) return;
        for (int c = 0; c < 3; c++) _toneNext[c] -= shift;
        // Never must stay Never; subtracting from it would turn the locked state into a real event
        // time.
        if (_noiseNext != Never) _noiseNext -= shift;
        _now = 0;
        UpdateMin();
    }

    /// <summary>Scale all absolute internal times by newInternalRate/oldInternalRate.</summary>
    private void Rescale(long newRate)
    {
        long old = _internalRate;
        // The multiply comes before the divide so integer truncation loses at most one unit per
        // time.
        for (int c = 0; c < 3; c++) _toneNext[c] = _toneNext[c] * newRate / old;
        if (_noiseNext != Never) _noiseNext = _noiseNext * newRate / old;
        _now = _now * newRate / old;
        _internalRate = newRate;
        UpdateMin();
    }

    /// <summary>
    /// One decimated output sample: compose the four subsamples, then evaluate the 64-tap
    /// windowed-sinc FIR on the pipeline (dot product; SIMD-widened when Vector is hardware
    /// accelerated).
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private float RenderOne()
    {
        // The last Taps subsamples are copied back to the front so the FIR window stays
        // contiguous. _hpos therefore never drops below Taps.
        if (_hpos + Oversample > _hb.Length)
        {
            Array.Copy(_hb, _hpos - Taps, _hb, 0, Taps);
            _hpos = Taps;
        }
        float[] hb = _hb;
        int p0 = _hpos;
        hb[p0]     = SubSample();
        hb[p0 + 1] = SubSample();
        hb[p0 + 2] = SubSample();
        hb[p0 + 3] = SubSample();
        p0 = p0 + Oversample;
        _hpos = p0;
        // The FIR is evaluated once per Oversample subsamples, which is the decimation by 4.
        int off = p0 - Taps;

        // FIR over the last Taps subsamples.
        var f = FirTaps;
        int i = 0;
        float sum = 0f;
        if (Vector.IsHardwareAccelerated)
        {
            int vl = Vector<float>.Count;
            var acc = Vector<float>.Zero;
            // Taps is a multiple of the usual vector widths (4, 8 or 16); the scalar loop below
            // finishes any remainder.
            for (; i <= Taps - vl; i += vl)
                acc += new Vector<float>(f, i) * new Vector<float>(hb, off + i);
            sum = Vector.Sum(acc);
        }

        while (i < Taps) { sum += f[i] * hb[off + i]; i++; }
        return sum;
    }

    /// <summary>
    /// One subsample: the mean of the stepped signal over its span, processing every event
    /// that falls inside it, after which the time is advanced past its end.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private float SubSample()
    {
        long subEnd = _now + _clock;
        // With no event inside this span the level is constant, so its mean equals _cur exactly.
        if (_minNext >= subEnd)
        {
            _now = subEnd;
            return (float)_cur;
        }

        double acc = 0;
        while (_minNext < subEnd)
        {
            long next = _minNext;
            // Level times duration is the area up to the event; the level changes only at event
            // times.
            acc += _cur * (next - _now);
            _now = next;
            ProcessEvents();
            _cur = ComputeLevel();
            UpdateMin();
        }

        acc += _cur * (subEnd - _now);
        _now = subEnd;
        // A subsample spans _clock units, so dividing the area by _clock gives its mean level.
        return (float)(acc * _invSub);
    }

    /// <summary>All events due at the current time (a tone toggle and a noise shift can
    /// coincide).</summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private void ProcessEvents()
    {
        long tick = TickU;
        for (int c = 0; c < 3; c++)
        {
            if (_toneNext[c] > _now) continue;
            _toneBits ^= 1 << c;
            // Adding to the previous event time, not to _now, keeps the cadence exact with no
            // rounding drift.
            _toneNext[c] += (_period[c] == 0 ? 1024 : _period[c]) * tick;
            // With rate 3 the noise shifts only when tone 2's output goes high, that is once per
            // two tone-2 toggles.
            if (c == 2 && (_noiseCtl & 3) == 3 && (_toneBits & 0x4) != 0) ShiftNoise();
        }
        if (_noiseNext <= _now)
        {
            ShiftNoise();
            _noiseNext += NoiseInterval();
        }
    }

    private void ShiftNoise()
    {
        uint s = _lfsr;
        uint fb;
        if ((_noiseCtl & 4) != 0) // White: feedback = parity of the tapped bits.
            fb = (uint)(BitOperations.PopCount(s & _noiseTaps) & 1);
        else // Periodic: bit 0 shifts back round.
            fb = s & 1;
        // The register shifts right with feedback into the top bit, and bit 0 is the output. In
        // periodic mode a 15-bit register starting at 1 << 14 outputs one high every 15 shifts.
        _lfsr = (s >> 1) | (fb << (_noiseWidth - 1));
        _noiseShifts++;
    }

    private void RecomputeLevels()
    {
        // Noise is exempt from the tone ceiling.
        for (int c = 0; c < 4; c++) _chanLvl[c] = Levels[_atten[c]] * (c < 3 ? _toneLevel[c] : 1.0);
    }

    /// <summary>
    /// Sum of the levels of the channels whose output bit is high.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private double ComputeLevel()
    {
        // With all four channels high at full level the sum reaches 4, which is why Render scales
        // by 0.25.
        double s = 0;
        if ((_toneBits & 1) != 0) s += _chanLvl[0];
        if ((_toneBits & 2) != 0) s += _chanLvl[1];
        if ((_toneBits & 4) != 0) s += _chanLvl[2];
        if ((_lfsr & 1) != 0) s += _chanLvl[3];
        return s;
    }

    // Kaiser-windowed sinc (beta 6), cutoff 0.1175 of the subsample rate, normalised to unity DC gain.
    private static readonly float[] FirTaps = BuildFir();

    private static float[] BuildFir()
    {
        const int N = Taps;
        // A cutoff of 0.1175 of the subsample rate is 0.47 of the host rate; for example, 22560 Hz
        // at a 48 kHz host, just below Nyquist.
        double fc = 0.1175, beta = 6;
        var t = new double[N];
        double den = BesselI0(beta), m = N - 1, sum = 0;
        for (int i = 0; i < N; i++)
        {
            // With 64 taps the centre falls at 31.5, so no tap lands exactly on it. The zero guard
            // matters only for an odd length.
            double x = i - m / 2, sinc = Math.Abs(x) < 1e-12 ? 2 * fc : Math.Sin(2 * Math.PI * fc * x) / (Math.PI * x);
            // Math.Max stops rounding at the window ends from giving a negative square-root
            // argument.
            double r = 2.0 * i / m - 1, w = BesselI0(beta * Math.Sqrt(Math.Max(0, 1 - r * r))) / den;
            t[i] = sinc * w;
            sum += t[i];
        }

        var o = new float[N];
        // Normalising the taps to sum to 1 passes a constant level through unchanged.
        for (int i = 0; i < N; i++) { o[i] = (float)(t[i] / sum);}
        return o;
    }

    private static double BesselI0(double x)
    {
        double s = 1, term = 1, y = x * x / 4;
        for (int i = 1; i < 50; i++)
        {
            // Each term is the previous one times (x^2/4) / i^2. The loop stops once a term drops
            // below 1e-16 of the sum, or after 49 terms.
            term *= y / ((double)i * i);
            s += term;
            if (term < 1e-16 * s) break;
        }

        return s;
    }

    private struct Pending
    {
        public long Offset;
        public byte Value;
    }
}
