using System;
using System.Numerics;
using System.Runtime.CompilerServices;

namespace RennoRex.Sound;

/// <summary>
/// POKEY sound chip core: clock dividers for the 64 kHz / 15 kHz / chip clocks, 16-bit AUDF joins,
/// the poly counters, the mixer and the two high-pass flip-flops, driven per register write and
/// rendered through a 4x-oversampled FIR resampler.
/// </summary>
public sealed class Pokey
{
    /// <summary>Resampler oversampling factor (kernel phase count).</summary>
    private const int Oversample = 4;
    /// <summary>FIR tap count (Kaiser window, beta 6.0, cutoff 0.1175 of the oversampled rate).</summary>
    private const int Taps = 64;
    private const long Never = long.MaxValue;

    /// <summary>Resampler group delay in source samples.</summary>
    public const double LatencySamples = 7.875;

    private static readonly float[] FirTaps = BuildFir();

    private readonly int _clock;

    // -- timebase --------------------------------------------------------
    // Channel events are scheduled in chip clocks and tracked in accumulator
    // units: one chip clock = _r units, _r = 4 x output rate, so one
    // subsample advances the accumulator by the chip clock rate.
    private long _r;
    private long _samplesRendered;
    private int _renderPos;                 // sample offset of the event being applied (render-only)

    // -- registers -------------------------------------------------------
    private readonly byte[] _audf = new byte[4];   // AUDF1-4
    private readonly byte[] _audc = new byte[4];   // AUDC1-4
    private byte _audctl;
    private byte _skctl = 0x03;
    private byte _irqen;
    private byte _irqst = 0xFF;
    private bool _init;

    private struct Chan
    {
        public long NextC;       // next tick, in chip clocks
        public long NextU;       // next tick, in accumulator units (= NextC * r)
        public long PeriodC;     // effective period in chip clocks
        public int Vol;
        public int Dist;
        public int Contrib;      // level currently folded into the adder (0 if silent)
        public bool VolOnly, Dis, Out;
    }
    private readonly Chan[] _ch = new Chan[4];
    private bool _hpff1, _hpff2;

    // -- mixer -----------------------------------------------------------
    private int _sum;        // summed channel levels, 0..60
    /// <summary>
    /// Four channels at volume 15 sum to at most 60, hence 61 entries.
    /// </summary>
    private readonly float[] _mix = new float[61];
    /// <summary>Mix-curve compression drive k: 0 = linear. Changing it rebuilds the level table.</summary>
    public float MixCompression
    {
        get => _compression;
        // Clamping at 0 keeps 1 + k·x at least 1; RefreshLevel re-reads _cur from the rebuilt
        // table.
        set { _compression = MathF.Max(0f, value); BuildMix(); RefreshLevel(); }
    }
    // -- output: 4x-oversampled FIR resampler ----------------------------
    // Each output sample writes 4 consecutive subsample averages into the
    // history and convolves the last Taps of them with the kernel.
    private int _lastSampleRate = 48000;
    private float _cur;      // current mixed level
    private float _compression;
    private bool _irqLine;   // current IRQ line level
    private bool _irqNotify;
    private readonly float[] _hb = new float[1024];
    /// <summary>
    /// The first Taps slots are zero history, so output starts from silence.
    /// </summary>
    private int _hpos = Taps;

    private double _dcR;
    private double _invSub;   // 1 / clock: accumulator units -> subsample average

    // -- render-thread event queue ---------------------------------------
    // Grows on demand; writes at equal offsets keep arrival order.
    private Pending[] _queue = new Pending[64];
    private int _qHead, _qTail;
    private struct Pending
    {
        public long Offset;
        public byte Reg;
        public byte Value;
    }

    /// <summary>KBCODE readback value; 0xFF = nothing pressed.</summary>
    public byte KeyCode { get; set; } = 0xFF;

    /// <summary>SERIN readback value.</summary>
    public byte SerialIn { get; set; }

    /// <summary>Receives SEROUT writes.</summary>
    public System.Action<byte>? SerialOut { get; set; }

    /// <summary>Raised when the IRQ line level changes.</summary>
    public System.Action? IrqChanged { get; set; }

    /// <summary>IRQ line level: set while any IRQST bit is cleared.</summary>
    public bool IrqActive => _irqLine;

    /// <summary>Samples rendered so far.</summary>
    public long SamplesRendered => _samplesRendered;

    /// <summary>Chip clocks elapsed since reset.</summary>
    public long ClockCount => _ccBase + (_now / _r);
    private long _now;                      // accumulator units since the last rebase
    private long _ccBase;                   // chip clocks folded out of _now at block boundaries

    /// <summary>Poly origin in chip-clock time: 0 after reset, rebased when init is released.</summary>
    private long _polyOrigin;

    /// <summary>One-pole DC-blocking high-pass on the output (pole at 10 Hz).</summary>
    public bool RemoveDc { get; set; } = true;
    private double _dcX, _dcY;   // DC high-pass state

    public Pokey(int clockHz)
    {
        if (clockHz <= 0) throw new ArgumentOutOfRangeException(nameof(clockHz));
        _clock = clockHz;
        // Starts at 4 x 48000 to match _lastSampleRate, so a first Render at 48 kHz needs no
        // rescale.
        _r = 192000;                        // 48000 x 4
        _invSub = 1.0 / clockHz;
        // 62.83185307179586 is 2π x 10, so R = exp(-2π·10/rate), about 0.99869 at 48 kHz.
        _dcR = Math.Exp(-62.83185307179586 / 48000.0); // pole at 10 Hz for 48 kHz
        BuildMix();
        Reset();
    }

    /// <summary>Chip clock input in Hz.</summary>
    public int ClockHz => _clock;

    /// <summary>POT0–POT7 reads: callback, 0–255.</summary>
    public Func<int, byte>? PotRead { get; set; }

    public float MasterVolume { get; set; } = 1f;

    internal bool ChannelOutput(int ch) => _ch[ch].Out;

    /// <summary>Kaiser-windowed sinc low-pass, normalized to unity DC gain.</summary>
    private static float[] BuildFir()
    {
        // Cutoff is relative to the oversampled rate: 0.1175 x 4 = 0.47 of the output rate, e.g.
        // 22,560 Hz at 48 kHz, just under Nyquist.
        const double cutoff = 0.1175, beta = 6.0;
        double[] h = new double[Taps];
        double m = Taps - 1, sum = 0;
        for (int n = 0; n < Taps; n++)
        {
            // The kernel is symmetric about (Taps - 1) / 2 = 31.5 subsamples, which is 31.5 / 4 =
            // 7.875 output samples of delay, the LatencySamples value.
            double x = n - m / 2;
            double sinc = Math.Abs(x) < 1e-12 ? 2 * cutoff : Math.Sin(2 * Math.PI * cutoff * x) / (Math.PI * x);
            double t = 2.0 * n / m - 1;
            double w = BesselI0(beta * Math.Sqrt(Math.Max(0, 1 - t * t))) / BesselI0(beta);
            h[n] = sinc * w;
            sum += h[n];
        }
        var taps = new float[Taps];
        // Dividing by the tap sum gives unity DC gain, so a constant level passes through
        // unchanged.
        for (int n = 0; n < Taps; n++) taps[n] = (float)(h[n] / sum);
        return taps;
    }

    private static double BesselI0(double x)
    {
        double sum = 1, term = 1, x2_4 = x * x / 4;
        for (int k = 1; k < 50; k++)
        {
            // Each term is the previous one times (x²/4)/k², the series Σ (x²/4)^k/(k!)²; it stops
            // once a term drops below 1e-16 of the sum.
            term *= x2_4 / ((double)k * k);
            sum += term;
            if (term < 1e-16 * sum) break;
        }
        return sum;
    }

    /// <summary>Level table indexed by the summed channel level 0-60: linear for k = 0, else
    /// LUT[s] = x*(1+k)/(1+k*x) with x = s/60.</summary>
    private void BuildMix()
    {
        for (int s = 0; s <= 60; s++)
        {
            double x = s / 60.0, k = _compression;
            // Maps 0 to 0 and 60 to 1 for any k; with k = 1 and s = 30, x = 0.5 gives 0.5 x 2 /
            // 1.5 ≈ 0.667.
            _mix[s] = k == 0 ? (float)x : (float)(x * (1 + k) / (1 + k * x));
        }
    }

    public void Reset()
    {
        Array.Clear(_audf);
        Array.Clear(_audc);
        _audctl = 0;
        _skctl = 0x03;
        _irqen = 0;
        _irqst = 0xFF;
        _init = false;
        for (int i = 0; i < 4; i++) _ch[i] = default;
        _hpff1 = _hpff2 = false;
        _now = 0;
        _ccBase = 0;
        _polyOrigin = 0;
        _qHead = _qTail = 0;
        Array.Clear(_hb);
        _hpos = Taps;
        _dcX = _dcY = 0;
        // Periods must be set before scheduling, since Schedule uses PeriodC; every channel first
        // ticks one period after chip clock 0.
        for (int i = 0; i < 4; i++) DecodeAudc(i);
        RecalcPeriods();
        for (int i = 0; i < 4; i++) Schedule(i, _ch[i].PeriodC);
        bool wasIrq = _irqLine;
        _irqLine = false;
        RefreshLevel();
        // On reset, IrqChanged fires only if the line was active and drops.
        if (wasIrq) _irqNotify = true;
        FlushIrq();
    }

    /// <summary>Immediate register write.</summary>
    public void Write(int reg, byte value) => DoWrite(reg & 0x0F, value);

    /// <summary>Register read. ALLPOT reads 0; SKSTAT and unmapped registers read 0xFF.</summary>
    public byte Read(int reg)
    {
        reg &= 0x0F;
        // A null PotRead gives 0xFF.
        if (reg < 8) return PotRead?.Invoke(reg) ?? 0xFF;
        switch (reg)
        {
            case 8: return 0x00;            // ALLPOT
            case 9: return KeyCode;         // KBCODE
            case 10:
                return ReadRandom();        // RANDOM
            case 13: return SerialIn;       // SERIN
            case 14: return _irqst;         // IRQST
            case 15: return 0xFF;           // SKSTAT
            default: return 0xFF;
        }
    }

    /// <summary>
    /// RANDOM readback: eight consecutive bits of the 9- or 17-bit poly at the current chip clock,
    /// counted from the poly origin. While init is held, reads return 0xFF.
    /// </summary>
    private byte ReadRandom()
    {
        if (_init) return 0xFF;
        long c = _ccBase + NowC() - _polyOrigin;
        bool bit9 = (_audctl & 0x80) != 0;
        byte[] seq = bit9 ? PokeyPoly.S9 : PokeyPoly.S17;
        int period = seq.Length;
        int offset = bit9 ? 1 : 9;
        int v = 0;
        for (int i = 0; i < 8; i++)
            v |= seq[(int)((c + offset + i) % period)] << i;
        return (byte)v;
    }

    /// <summary>
    /// Queues a write that <see cref="Render"/> applies at the given sample offset; writes at
    /// equal offsets keep their arrival order.
    /// </summary>
    public void WriteAt(long sampleOffset, int reg, byte value)
    {
        if (_qTail == _queue.Length)
        {
            // Compacting reuses space freed by applied writes; the array doubles only when it is
            // full from index 0.
            if (_qHead > 0)
            {
                Array.Copy(_queue, _qHead, _queue, 0, _qTail - _qHead); _qTail -= _qHead; _qHead = 0;
            }
            else Array.Resize(ref _queue, _queue.Length * 2);
        }
        int i = _qTail;
        // Shifting stops at entries with an offset no greater than the new one, so a write lands
        // after earlier writes with the same offset.
        while (i > _qHead && _queue[i - 1].Offset > sampleOffset) { _queue[i] = _queue[i - 1]; i--; }
        _queue[i] = new Pending
        { Offset = sampleOffset, Reg = (byte)(reg & 0x0F), Value = value };
        _qTail++;
    }

    /// <summary>Current position rounded up to the next whole chip clock.</summary>
    private long NowC() => (_now + _r - 1) / _r;

    /// <summary>
    /// Applies a register write at the current position; restarted dividers count their period
    /// from the current chip clock (<see cref="NowC"/>).
    /// </summary>
    private void DoWrite(int reg, byte value)
    {
        switch (reg)
        {
            case 0x0: case 0x2: case 0x4: case 0x6:
                _audf[reg >> 1] = value;
                // A new AUDF only changes PeriodC; a running divider picks it up at its next tick.
                RecalcPeriods();
                break;
            case 0x1: case 0x3: case 0x5: case 0x7:
                _audc[reg >> 1] = value;
                DecodeAudc(reg >> 1);
                break;
            case 0x8:
                _audctl = value;
                RecalcPeriods();
                // Joining stops the lower channel of the pair; leaving the join restarts it from
                // the current chip clock.
                SetDisabled(0, (value & 0x10) != 0);
                SetDisabled(2, (value & 0x08) != 0);
                break;
            case 0x9: // STIMER: restarts all enabled dividers
                if (!_init)
                {
                    // NowC rounds up, so a restarted divider never counts from the part of a chip
                    // clock already elapsed; _now = 1.5 x _r gives 2.
                    long cs = NowC();
                    for (int i = 0; i < 4; i++)
                        if (!_ch[i].Dis) Schedule(i, cs + _ch[i].PeriodC);
                }
                break;
            case 0xD:   // SEROUT
                SerialOut?.Invoke(value);
                break;
            case 0xE: // IRQEN: disabling a source sets its IRQST bit (flag cleared)
                _irqen = value;
                // Enabled bits keep their state; disabled bits are forced to 1, which, with Reset,
                // is the only place a pending bit returns to 1.
                _irqst |= (byte)~value;
                UpdateIrqLine();
                break;
            case 0xF: // SKCTL
                SetSkctl(value);
                break;
        }
        RefreshLevel();
        FlushIrq();
    }

    private void SetSkctl(byte value)
    {
        _skctl = value;
        // Init is held only when both low SKCTL bits are 0; an unchanged state returns early so
        // repeated writes don't restart the dividers.
        bool holdInit = (value & 0x03) == 0;
        if (holdInit == _init) return;
        _init = holdInit;
        if (holdInit)
        {
            // Init held: all dividers stop.
            for (int i = 0; i < 4; i++) { _ch[i].NextC = Never; _ch[i].NextU = Never; }
        }
        else
        {
            // Released: dividers and poly counters restart from the current chip clock.
            long cs = NowC();
            // Poly positions count from this chip clock, so RANDOM and the distortion polys
            // restart at position 0.
            _polyOrigin = _ccBase + cs;
            for (int i = 0; i < 4; i++) if (!_ch[i].Dis) Schedule(i, cs + _ch[i].PeriodC);
        }
    }
    /// <summary>Channel i (0-3): vol = AUDC low nibble, volOnly = AUDC bit 4, dist = AUDC bits 5-7.</summary>
    private void DecodeAudc(int i)
    {
        int c = _audc[i];
        _ch[i].Vol = c & 15; _ch[i].VolOnly = (c & 0x10) != 0; _ch[i].Dist = c >> 5;
    }
    /// <summary>AUDCTL bit 0: 15 kHz base clock (114-div) else 64 kHz (28-div); bit 6 / bit 5:
    /// channel 1 / channel 3 at the chip clock; bit 4: join channels 1+2; bit 3: join 3+4.</summary>
    private void RecalcPeriods()
    {
        int basePer = (_audctl & 0x01) != 0 ? 114 : 28;
        bool join12 = (_audctl & 0x10) != 0, join34 = (_audctl & 0x08) != 0;
        bool ch1ChipClock = (_audctl & 0x40) != 0, ch3ChipClock = (_audctl & 0x20) != 0;
        if (join12)
        {
            int j = (_audf[1] << 8) | _audf[0];
            _ch[1].PeriodC = ch1ChipClock ? j + 7 : (long)basePer * (j + 1);
            _ch[0].PeriodC = 1;
        }
        else
        {
            // Base-clock periods are basePer x (AUDF + 1), e.g. AUDF 0x10 at 64 kHz gives 28 x 17
            // = 476 chip clocks. At the chip clock the period is AUDF + 4 unjoined and the 16-bit
            // value + 7 joined.
            _ch[0].PeriodC = ch1ChipClock ? _audf[0] + 4 : (long)basePer * (_audf[0] + 1);
            _ch[1].PeriodC = (long)basePer * (_audf[1] + 1);
        }
        if (join34)
        {
            int j = (_audf[3] << 8) | _audf[2];
            _ch[3].PeriodC = ch3ChipClock ? j + 7 : (long)basePer * (j + 1);
            _ch[2].PeriodC = 1;
        }
        else
        {
            _ch[2].PeriodC = ch3ChipClock ? _audf[2] + 4 : (long)basePer * (_audf[2] + 1);
            _ch[3].PeriodC = (long)basePer * (_audf[3] + 1);
        }
    }
    /// <summary>Disabling stops the channel's divider; enabling restarts it from the current chip
    /// clock unless init is held.</summary>
    private void SetDisabled(int i, bool d)
    {
        if (_ch[i].Dis == d) return;
        _ch[i].Dis = d;
        if (d) { _ch[i].NextC = Never; _ch[i].NextU = Never; }
        else if (!_init) Schedule(i, NowC() + _ch[i].PeriodC);
    }

    /// <summary>Arms channel <paramref name="i"/> to tick at the given chip-clock time.</summary>
    private void Schedule(int i, long chipClock)
    {
        _ch[i].NextC = chipClock;
        _ch[i].NextU = chipClock * _r;
    }

    private void UpdateIrqLine()
    {
        bool any = _irqst != 0xFF;
        if (any != _irqLine) { _irqLine = any; _irqNotify = true; }
    }

    /// <summary>Raises <see cref="IrqChanged"/> if the line level changed since the last call.</summary>
    private void FlushIrq() { if (_irqNotify) { _irqNotify = false; IrqChanged?.Invoke(); } }

    // -- mixer --------------------------------------------------------------
    // A channel contributes its volume while its output is high; volume-only
    // channels always contribute. With the high-pass enabled (AUDCTL bit 2 for
    // channel 0, bit 1 for channel 1) the output is XORed with the flip-flop.
    private int Contribution(int i)
    {
        ref Chan c = ref _ch[i];
        if (c.Dis) return 0;
        if (c.VolOnly) return c.Vol;
        bool o = c.Out;
        if (i == 0 && (_audctl & 0x04) != 0) o ^= _hpff1;
        else if (i == 1 && (_audctl & 0x02) != 0) o ^= _hpff2;
        return o ? c.Vol : 0;
    }
    private void RefreshLevel()
    {
        int s = 0;
        for (int i = 0; i < 4; i++) { int k = Contribution(i); _ch[i].Contrib = k; s += k; }
        _sum = s;
        _cur = _mix[s];
    }

    /// <summary>Updates the adder for a contribution change on channel i alone.</summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private void Adjust(int i)
    {
        int k = Contribution(i);
        // Patches the sum by the change alone instead of a full RefreshLevel per tick.
        _sum += k - _ch[i].Contrib;
        _ch[i].Contrib = k;
    }

    // =====================================================================
    // Render
    // =====================================================================

    /// <summary>
    /// Renders mono 16-bit audio at the given rate. Queued writes (<see cref="WriteAt"/>) apply at
    /// their sample offsets; <see cref="SamplesRendered"/> advances by <paramref name="mono"/>.Length.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public void Render(Span<short> mono, int sampleRate)
    {
        if (sampleRate <= 0) throw new ArgumentOutOfRangeException(nameof(sampleRate));
        if (sampleRate != _lastSampleRate)
        {
            Rescale((long)sampleRate * Oversample);
            _dcR = Math.Exp(-62.83185307179586 / sampleRate);
            _lastSampleRate = sampleRate;
        }
        int total = mono.Length, pos = 0;
        while (pos < total)
        {
            // Apply all events due at or before this sample, then render up to the next event.
            while (_qHead < _qTail && _queue[_qHead].Offset <= pos)
            {
                // Offsets at or before pos apply here, so negative or already-passed offsets take
                // effect at the start of the block.
                var v = _queue[_qHead++];
                _renderPos = pos;
                DoWrite(v.Reg, v.Value);
            }
            int segEnd = total;
            // The cast is taken only for offsets below total, so it fits in int.
            if (_qHead < _qTail && _queue[_qHead].Offset < total) segEnd = (int)_queue[_qHead].Offset;
            float outScale = 32767f * MasterVolume;
            for (int p = pos; p < segEnd; p++)
            {
                float f = RenderOne();
                if (RemoveDc)
                {
                    // One-pole DC blocker: y[n] = x[n] - x[n-1] + R y[n-1].
                    double y = f - _dcX + _dcR * _dcY; _dcX = f; _dcY = y;
                    f = (float)y;
                }
                f *= outScale;
                // Clamping before the cast pins out-of-range values at full scale; in-range values
                // round to nearest.
                mono[p] = f >= 32767f ? (short)32767 : f <= -32768f ? (short)-32768 : (short)MathF.Round(f);
            }
            pos = segEnd;
        }
        _renderPos = 0;
        // Leftover offsets shift by the block length to count from the next block's start; 1000
        // left after a 960-sample block becomes 40.
        if (_qHead < _qTail) // remaining events rebase to the next block
            for (int p = _qHead; p < _qTail; p++) _queue[p].Offset -= total;
        else _qTail = _qHead = 0;
        _samplesRendered += total;
        Rebase();
    }

    /// <summary>
    /// Folds whole chip clocks out of the accumulator into the global base (ClockCount and
    /// NowC() stay continuous) and rebases pending channel schedules by the same amount.
    /// </summary>
    private void Rebase()
    {
        long chipOfLast = _now / _r;
        // Less than one chip clock accumulated: nothing to fold.
        if (chipOfLast == 0) return;
        _now -= chipOfLast * _r;
        _ccBase += chipOfLast;
        // Subtracting the same count from NextC and the base keeps every tick at its absolute chip
        // clock.
        for (int i = 0; i < 4; i++) if (_ch[i].NextC != Never)
        { _ch[i].NextC -= chipOfLast; _ch[i].NextU = _ch[i].NextC * _r; }
        // Stopped channels stay at Never.
    }

    private void Rescale(long newRate)
    {
        long oldR = _r;
        // Only SubSample advances _now and Rebase ran at the end of the previous Render, so _now
        // is below one chip clock here and the product stays small; the position keeps up to a
        // truncated fraction of a unit.
        _now = (_now * newRate) / oldR;
        _r = newRate;
        // NextC is kept in chip clocks so unit times can be rebuilt exactly for the new rate.
        for (int i = 0; i < 4; i++) if (_ch[i].NextC != Never) _ch[i].NextU = _ch[i].NextC * newRate;
    }

    /// <summary>
    /// Produces four subsamples into the history and convolves the last <see cref="Taps"/> of them
    /// with the FIR kernel.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private float RenderOne()
    {
        // When fewer than four slots remain, the newest Taps subsamples move to the front so the
        // convolution window stays contiguous.
        if (_hpos + Oversample > _hb.Length)
        {
            Array.Copy(_hb, _hpos - Taps, _hb, 0, Taps); _hpos = Taps;
        }
        float[] hb = _hb; int H = _hpos;
        hb[H] = SubSample();
        hb[H + 1] = SubSample();
        hb[H + 2] = SubSample();
        hb[H + 3] = SubSample();
        _hpos = H + Oversample;
        // The window is the Taps subsamples ending at the one just written, H + 3.
        int start = H + Oversample - Taps;
        // Vectorized dot product with a scalar tail.
        float[] ht = FirTaps;
        int k = 0;
        float sum = 0;
        if (Vector.IsHardwareAccelerated)
        {
            int w = Vector<float>.Count;
            var acc = Vector<float>.Zero;
            // Whole vectors go here and the scalar loop finishes the rest; the summation order
            // differs from the scalar path, so low bits can differ between machines.
            for (; k <= Taps - w; k += w)
                acc += new Vector<float>(ht, k) * new Vector<float>(hb, start + k);
            sum = Vector.Sum(acc);
        }
        for (; k < Taps; k++) sum += ht[k] * hb[start + k];
        return sum;
    }

    /// <summary>
    /// One subsample: the time-weighted average of the mixed level across the subsample,
    /// processing every channel tick that falls inside it.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private float SubSample()
    {
        // One subsample spans _clock units, i.e. _clock / _r chip clocks. With a 1,920,000 Hz
        // clock at 48 kHz (_r = 192,000), that is 10 chip clocks, so several ticks can fall inside
        // one subsample.
        long target = _now + _clock;
        long ev = MinNext(out int idx);
        // With every channel stopped ev is Never, so this path just holds the level.
        if (ev >= target) { _now = target; return _cur; }   // no tick inside this subsample
        double area = 0;
        while (ev < target)
        {
            area += _cur * (double)(ev - _now);
            _now = ev;
            Pulse(idx);
            // IrqChanged can fire here, in the middle of a Render call.
            if (_irqNotify) FlushIrq();
            _cur = _mix[_sum];
            ev = MinNext(out idx);
        }
        area += _cur * (double)(target - _now);
        _now = target;
        // area is level x accumulator units; dividing by _clock, the units in one subsample, gives
        // the time-weighted average.
        return (float)(area * _invSub);
    }

    /// <summary>Earliest pending tick; ties resolve to the lowest channel index.</summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private long MinNext(out int idx)
    {
        Chan[] ch = _ch;
        // Ties go to the lower index, so on a shared chip clock channels 0 and 1 update before
        // channels 2 and 3 clock the flip-flops. Stopped channels hold Never and lose every
        // comparison.
        long best = ch[0].NextU; int bi = 0;
        long t; t = ch[1].NextU; if (t < best) { best = t; bi = 1; }
        t = ch[2].NextU; if (t < best) { best = t; bi = 2; }
        t = ch[3].NextU; if (t < best) { best = t; bi = 3; }
        idx = bi;
        return best;
    }

    /// <summary>One tick of channel i: re-arm the divider, update the output from the
    /// distortion setting, patch the adder, clock the high-pass flip-flops, then raise the
    /// timer IRQ.</summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private void Pulse(int i)
    {
        ref Chan c = ref _ch[i];
        long clockValue = c.NextC;
        // Re-arming from the scheduled tick rather than from _now keeps ticks on an exact grid; a
        // period changed by an AUDF write takes effect from this re-arm.
        long next = clockValue + c.PeriodC;
        c.NextC = next; c.NextU = next * _r;
        // Volume-only channels still tick, so they keep clocking the flip-flops and raising timer
        // IRQs, but their output stays unchanged.
        if (!c.VolOnly)
        {
            long cnt = _ccBase + clockValue - _polyOrigin;                 // poly time since init release
            int v = c.Dist; bool o = c.Out;
            // With bit 2 clear the output changes only on ticks where the 5-bit poly reads 1;
            // otherwise it holds.
            if ((v & 0x04) != 0 || PokeyPoly.S5[cnt % PokeyPoly.Period5] != 0)            // bit 2 clear: gated by the 5-bit poly
            {
                if ((v & 0x01) != 0) o = !o;                               // bit 0: pure tone
                else if ((v & 0x02) != 0) o = PokeyPoly.S4[cnt % PokeyPoly.Period4] != 0; // bit 1: 4-bit poly
                else if ((_audctl & 0x80) != 0) o = PokeyPoly.S9[cnt % PokeyPoly.Period9] != 0;
                else o = PokeyPoly.S17[cnt % PokeyPoly.Period17] != 0;
            }
            c.Out = o;
            PulseTrace?.Invoke(i, _ccBase + clockValue, o);
            // Channels 0 and 1 with their high-pass on go through Contribution so the flip-flop
            // XOR applies; others take the direct output-times-volume path.
            if (i < 2 && (_audctl & (0x04 >> i)) != 0) Adjust(i);
            else { int k = o ? c.Vol : 0; _sum += k - c.Contrib; c.Contrib = k; }
        }
        int m = _audctl;
        if ((m & 0x06) != 0)
        {
            // Flip-flop 1 samples channel 0's output on channel 2 ticks, or on channel 3 ticks
            // while channel 2 is disabled by the 3+4 join.
            if ((m & 0x04) != 0 && i == (_ch[2].Dis ? 3 : 2))
            {
                // Adjust(0) reapplies channel 0's XOR against the new flip-flop state.
                bool h1 = _ch[0].Out; if (h1 != _hpff1) { _hpff1 = h1; Adjust(0); }
            }
            if ((m & 0x02) != 0 && i == 3)
            {
                bool h2 = _ch[1].Out; if (h2 != _hpff2) { _hpff2 = h2; Adjust(1); }
            }
        }
        // Timer bits: channel 0 to bit 0, channel 1 to bit 1, channel 3 to bit 2; channel 2 raises
        // none. IRQST is active low, so the bit is cleared.
        int bit = i switch { 2 => -1, 3 => 2, _ => i };
        if (bit >= 0 && (_irqen & (1 << bit)) != 0) { _irqst &= (byte)~(1 << bit); UpdateIrqLine(); }
    }

    /// <summary>
    /// Channel tick observer: channel index, chip-clock position, output state at that tick.
    /// </summary>
    internal System.Action<int, long, bool>? PulseTrace;
}

/// <summary>
/// 4/5/9/17-bit poly sequences and periods, computed by register simulation.
/// </summary>
internal static class PokeyPoly
{
    public const int Period4 = 15, Period5 = 31, Period9 = 511, Period17 = 131071;

    /// <summary>Feedback taps per poly length.</summary>
    public static (int Out1, int Out2) Taps(int bits) => bits switch
    {
        4 => (4, 1), 5 => (5, 2), 9 => (9, 5), 17 => (17, 5), _ => throw new ArgumentOutOfRangeException(nameof(bits)),
    };

    /// <summary>Bit sequence of the given poly; read at position <c>cnt % period</c>.</summary>
    public static byte[] Sequence(int bits) => bits switch { 4 => S4, 5 => S5, 9 => S9, 17 => S17, _ => throw new ArgumentOutOfRangeException(nameof(bits)) };
    private static byte[] Build(int bits, int tap)
    {
        int period = (1 << bits) - 1;
        int ext = period + bits;
        byte[] b = new byte[ext];
        for (int i = 0; i < bits; i++) b[i] = 1;
        // Each new bit XORs the bit `bits` places back with the one `tap` places after it; the
        // all-ones seed keeps the register out of the all-zero state, which would stay zero. For 4
        // bits, tap 1: period 15 in a 19-slot array, of which the first 15 are kept.
        for (int i = 0; i < period; i++) b[i + bits] = (byte)(b[i] ^ b[i + tap]);
        var s = new byte[period];
        System.Array.Copy(b, s, period);
        return s;
    }
    public static readonly byte[] S4 = Build(4, 1), S5 = Build(5, 2), S9 = Build(9, 5), S17 = Build(17, 5);
}
