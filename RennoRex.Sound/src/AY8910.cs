using System;
using System.Collections.Generic;
using System.Numerics;
using System.Runtime.CompilerServices;

namespace RennoRex.Sound;

/// <summary>
/// Yamaha YM2149F / AY-3-8910 programmable sound generator, event-driven.
/// Volume table in 1/sqrt(2) steps. Rendered at a fixed 4x oversampling and
/// decimated back to the host rate through a Kaiser-windowed sinc FIR.
///
/// <para><b>Timer timebase.</b> Every tone/noise/envelope timer counts in
/// units where one sub-sample is <see cref="ClockHz"/> units and one register
/// period step is <c>8 * InternalRate</c> units, so all edge times are exact
/// integers. Register changes retime a pending edge by the period delta
/// without restarting its phase.</para>
/// </summary>
public sealed class Ay8910
{
    /// <summary>
    /// RenderOne writes exactly four sub-samples, so it must change together with this constant.
    /// </summary>
    private const int Oversample = 4;
    // 64 taps of Kaiser-windowed sinc at beta=6 for the 4x->1x decimation.
    private const int Taps = 64;
    /// <summary>
    /// Marks a stopped timer. As the largest long it never becomes the minimum in UpdateMin, and
    /// Retime, Rebase and Rescale leave it untouched.
    /// </summary>
    private const long Never = long.MaxValue;
    /// <summary>
    /// Group delay of the symmetric FIR in host samples: (64 - 1) / 2 / 4 = 7.875.
    /// </summary>
    public const double LatencySamples = (Taps - 1) / 2.0 / Oversample;

    /// <summary>Length of the 17-bit noise LFSR's cycle.</summary>
    private const int LfsrStates = 131071;

    private readonly int _clock;
    private long _internalRate;       // Hz; host rate * Oversample
    private int _lastSampleRate;
    private long _samplesRendered;
    private int _renderPos;

    /// <summary>Kaiser-windowed sinc for the 4x->1x decimation. Normalised to unity DC gain.</summary>
    private static readonly float[] FirTaps = BuildFir();

    /// <summary>
    /// Each written value is ANDed with its register's entry before it is stored or logged, so
    /// reads and the log see masked values.
    /// </summary>
    private static readonly byte[] WriteMask =
        { 0xff,0x0f, 0xff,0x0f, 0xff,0x0f, 0x1f, 0xff, 0x1f,0x1f,0x1f, 0xff,0xff,0x0f, 0xff,0xff };

    private static readonly double[] Levels = BuildLevels();

    private readonly byte[] _regs = new byte[16];
    private byte _selected;

    private readonly long[] _toneNext = new long[3];
    /// <summary>
    /// Effective periods start at 1, matching the Math.Max(1, ...) floor in DoWrite, so the first
    /// Retime delta is measured from 1.
    /// </summary>
    private readonly int[] _toneEff = { 1, 1, 1 };
    private int _toneBits;
    private int _noiseEff = 1;
    private long _noiseNext;
    /// <summary>
    /// Must stay nonzero: NextNoise maps 0 to 0, so the noise bit would freeze.
    /// </summary>
    private uint _lfsr = 1u;
    private long _envNext = Never;
    private int _envEff = 1;
    private int _envPos;
    private bool _envAttack;
    private readonly double[] _chanLvl = new double[3];

    /// <summary>
    /// While a tone or the noise is gated off, its timer is parked. The time left to its next edge
    /// and the park time are kept so the phase can be caught up on re-enable.
    /// </summary>
    private readonly bool[] _toneParked = new bool[3];
    private readonly long[] _toneRemain = new long[3];
    private readonly long[] _toneParkedAt = new long[3];
    private long _noiseRemain, _noiseParkedAt;
    private bool _noiseRunning = true;

    /// <summary>
    /// Local phase, in internal ticks, at the START of the sample period
    /// currently being built. Tone, noise and envelope timers all live in
    /// this frame and are rebased to zero at the end of every Render call,
    /// so timers stay small regardless of how long the machine has run.
    /// </summary>
    private long _now;
    /// <summary>
    /// Mixed level in effect since the last event. SubSample weights it by elapsed units.
    /// </summary>
    private double _cur;
    /// <summary>
    /// Earliest pending edge of any timer. UpdateMin must refresh it after any timer changes.
    /// </summary>
    private long _minNext;
    private double _invSub;

    /// <summary>
    /// State of a one-pole high-pass, y = x - x1 + R * y1.
    /// </summary>
    private double _dcX, _dcY, _dcR = 0.999;

    /// <summary>
    /// Sub-sample history for the FIR. When the write index reaches the end,
    /// the last <see cref="Taps"/> entries are copied back to the start.
    /// </summary>
    private readonly float[] _hb = new float[1024];
    /// <summary>
    /// Starts at Taps so the first filter window reads zeros instead of running off the front.
    /// </summary>
    private int _hpos = Taps;

    /// <summary>
    /// Offset is in host samples, relative to the start of the next Render.
    /// </summary>
    private struct Pending { public long Offset; public byte Reg, Value; }
    private Pending[] _queue = new Pending[64];
    /// <summary>
    /// Live entries are [_qHead, _qTail), kept sorted by Offset.
    /// </summary>
    private int _qHead, _qTail;

    public float MasterVolume { get; set; } = 1f;
    public bool RemoveDc { get; set; } = true;

    /// <param name="clockHz">Chip clock, e.g. 1_000_000 (Spectrum 128k) or 1_750_000.</param>
    public Ay8910(int clockHz)
    {
        if (clockHz <= 0) throw new ArgumentOutOfRangeException(nameof(clockHz));
        _clock = clockHz;
        // Assumes a 48 kHz host until the first Render at another rate rescales.
        _internalRate = 48000L * Oversample;
        _lastSampleRate = 48000;
        _invSub = 1.0 / clockHz;
        // Example: exp(-2*pi*10/48000) is about 0.99869.
        _dcR = Math.Exp(-2 * Math.PI * 10 / 48000);  // updated in Render when the host rate changes
        Reset();
    }

    public int ClockHz => _clock;

    public Func<byte>? PortARead { get; set; }
    public Func<byte>? PortBRead { get; set; }
    public Action<byte>? PortAWrite { get; set; }
    public Action<byte>? PortBWrite { get; set; }

    /// <summary>
    /// Optional capture of every register write the program makes, in
    /// program order, tagged with a machine-global sample count.
    /// </summary>
    public AyRegisterLog? RegisterLog { get; set; }

    /// <summary>Total host samples rendered since construction - the same
    /// axis <see cref="AyRegisterLog"/> stamps writes on.</summary>
    public long SamplesRendered => _samplesRendered;

    /// <summary>
    /// Current 4-bit hardware envelope step, 0 (silence) .. 15 (full).
    /// </summary>
    public int EnvelopeLevel => _envPos;

    /// <summary>Current 17-bit noise LFSR register.</summary>
    public uint NoiseRegister => _lfsr;


    public void Reset()
    {
        Array.Clear(_regs);
        _selected = 0;
        _now = 0;
        // The first tone edge comes one period step after reset.
        for (int c = 0; c < 3; c++) { _toneEff[c] = 1; _toneNext[c] = TickU; }
        _toneBits = 0;
        Array.Clear(_toneParked);
        // Noise steps are twice the tone unit, so its first step is at 2 * TickU.
        _noiseEff = 1; _lfsr = 1; _noiseNext = 2 * TickU; _noiseRunning = true;
        // The envelope stays stopped until register 13 is written.
        _envEff = 1; _envPos = 0; _envAttack = false; _envNext = Never;
        _qHead = _qTail = 0;
        Array.Clear(_hb);
        _hpos = Taps;
        _dcX = _dcY = 0;
        RecomputeChannelLevels();
        _cur = ComputeLevel(); UpdateMin();
    }

    /// <summary>One register period step in timer units.</summary>
    private long TickU => 8L * _internalRate;

    // -------------------------------------------------------------------

    public void WriteRegister(int reg, byte value) => DoWrite(reg & 0x0f, value);

    public byte ReadRegister(int reg)
    {
        reg &= 0x0f;
        // Bit 6 of register 7 clear means port A is an input, so the callback is read, or 0xff is
        // returned with none. Otherwise the latched output value is returned.
        if (reg == 14) return (_regs[7] & 0x40) == 0 ? PortARead?.Invoke() ?? 0xff : _regs[14];
        if (reg == 15) return (_regs[7] & 0x80) == 0 ? PortBRead?.Invoke() ?? 0xff : _regs[15];
        return _regs[reg];
    }

    public void SelectRegister(byte reg) => _selected = (byte)(reg & 0x0f);
    public void WriteData(byte value) => DoWrite(_selected, value);
    public byte ReadData() => ReadRegister(_selected);

    /// <param name="sampleOffset">
    /// Position within the NEXT Render call's output, in host samples.
    /// </param>
    public void WriteRegisterAt(long sampleOffset, int reg, byte value)
    {
        // The queue grows only when live entries fill the whole array. Dead space before _qHead is
        // reclaimed first.
        if (_qTail == _queue.Length)
        {
            // Compact WITHOUT resizing if dead space exists: only grow when
            // live entries genuinely fill the queue.
            if (_qHead > 0)
            {
                Array.Copy(_queue, _qHead, _queue, 0, _qTail - _qHead);
                _qTail -= _qHead; _qHead = 0;
            }
            else Array.Resize(ref _queue, _queue.Length * 2);
        }

        int i = _qTail;
        // Insertion from the tail keeps the queue sorted. The strict > keeps writes at equal
        // offsets in call order.
        while (i > _qHead && _queue[i - 1].Offset > sampleOffset) { _queue[i] = _queue[i - 1]; i--; }
        _queue[i] = new Pending { Offset = sampleOffset, Reg = (byte)(reg & 0x0f), Value = value };
        _qTail++;
    }

    private void DoWrite(int reg, byte value)
    {
        value = (byte)(value & WriteMask[reg]);
        // _renderPos is a queued write's host-sample index inside Render and 0 otherwise, so
        // direct writes between renders are stamped at the start of the next block.
        RegisterLog?.Add(_samplesRendered + _renderPos, reg, value);
        byte old = _regs[reg];
        _regs[reg] = value;

        switch (reg)
        {
            case 0: case 1: case 2: case 3: case 4: case 5:
            {
                int ch = reg >> 1;
                // A period of 0 behaves as 1.
                int p = Math.Max(1, _regs[ch * 2] | (_regs[ch * 2 + 1] << 8));
                // This shifts the pending edge by the period change without restarting its phase.
                // For example, 100 -> 40 pulls it 60 steps earlier, clamped to _now so an edge
                // already passed fires at once.
                Retime(ref _toneNext[ch], p - _toneEff[ch], TickU);
                _toneEff[ch] = p;
                break;
            }
            case 6:
            {
                int p = Math.Max(1, (int)value);
                Retime(ref _noiseNext, p - _noiseEff, 2 * TickU);
                _noiseEff = p;
                break;
            }
            case 7:
                // Gates are settled before the port callbacks run.
                UpdateNoiseGate();
                UpdateToneGates();
                // A port switching to output pushes its latched value to the callback.
                if ((value & 64) != 0 && (old & 64) == 0) PortAWrite?.Invoke(_regs[14]);
                if ((value & 128) != 0 && (old & 128) == 0) PortBWrite?.Invoke(_regs[15]);
                break;
            case 11: case 12:
            {
                int p = Math.Max(1, _regs[11] | (_regs[12] << 8));
                Retime(ref _envNext, p - _envEff, 2 * TickU);
                _envEff = p;
                break;
            }
            case 13:
                // Any write to register 13 restarts the envelope, even with an unchanged value.
                // Bit 2 picks the start at 0 (attack) or 15, and the first step comes one full
                // envelope period later.
                _envAttack = (value & 0x04) != 0;
                _envPos = _envAttack ? 0 : 15;
                _envNext = _now + 2L * _envEff * TickU;
                RecomputeChannelLevels();
                break;
            case 14:
                if ((_regs[7] & 0x40) != 0) PortAWrite?.Invoke(value);
                break;
            case 15:
                if ((_regs[7] & 0x80) != 0) PortBWrite?.Invoke(value);
                break;
            case 8:
            case 9:
            case 10:
                RecomputeChannelLevels();
                break;
        }

        // Any write can change the mixer, a volume or the envelope, so the level and the earliest
        // edge are both refreshed.
        _cur = ComputeLevel();
        UpdateMin();
    }

    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private void UpdateMin()
    {
        long m = _toneNext[0];
        if (_toneNext[1] < m) m = _toneNext[1];
        if (_toneNext[2] < m) m = _toneNext[2];
        if (_noiseNext < m) m = _noiseNext;
        if (_envNext < m) m = _envNext;
        _minNext = m;
    }

    private void UpdateToneGates()
    {
        for (int ch = 0; ch < 3; ch++)
        {
            // A set bit in register 7 disables that channel's tone.
            bool on = (_regs[7] & (1 << ch)) == 0;
            if (!on && !_toneParked[ch])
            {
                _toneParked[ch] = true;
                // Parking stops edge processing. The disabled tone reads as 1 in ComputeLevel
                // anyway.
                _toneParkedAt[ch] = _now;
                _toneRemain[ch] = _toneNext[ch] - _now;
                _toneNext[ch] = Never;
            }
            else if (on && _toneParked[ch])
            {
                _toneParked[ch] = false;
                // Catches up the edges missed while parked. Example: with 5 units left, period 10
                // and 27 units parked, edges fell at 5, 15 and 25. Three toggles flip the bit, and
                // the next edge is at now + 8.
                long p = _toneEff[ch] * TickU, span = Math.Max(0L, _now - _toneParkedAt[ch]);
                if (span < _toneRemain[ch])
                    _toneNext[ch] = _now + (_toneRemain[ch] - span);
                else
                {
                    long extra = span - _toneRemain[ch];
                    if (((1 + extra / p) & 1L) != 0) _toneBits ^= 1 << ch;
                    _toneNext[ch] = _now + p - (extra % p);
                }
            }
        }
    }

    private void UpdateNoiseGate()
    {
        // Noise runs while any channel has it enabled in bits 3-5.
        bool run = (_regs[7] & 0x38) != 0x38;
        if (!run && _noiseRunning)
        {
            _noiseRunning = false; _noiseParkedAt = _now; _noiseRemain = _noiseNext - _now; _noiseNext = Never;
        }
        else if (run && !_noiseRunning)
        {
            _noiseRunning = true;
            long p = 2L * _noiseEff * TickU, span = Math.Max(0L, _now - _noiseParkedAt);
            if (span < _noiseRemain) _noiseNext = _now + (_noiseRemain - span);
            else
            {
                long extra = span - _noiseRemain;
                // Missed LFSR steps are reduced modulo the cycle length, so a long park costs at
                // most LfsrStates - 1 steps.
                for (long steps = (1 + extra / p) % LfsrStates, k = 0; k < steps; k++)
                    _lfsr = NextNoise(_lfsr);
                _noiseNext = _now + p - (extra % p);
            }
        }
    }

    private void Retime(ref long next, int deltaPeriod, long unitU)
    {
        if (next == Never) return;
        next += deltaPeriod * unitU;
        if (next < _now) next = _now;
    }

    // -------------------------------------------------------------------

    /// <summary>Renders <c>mono.Length</c> samples at <paramref name="sampleRate"/>.</summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public void Render(Span<short> mono, int sampleRate)
    {
        if (sampleRate <= 0) throw new ArgumentOutOfRangeException(nameof(sampleRate));

        // Timers are rescaled to the new internal rate before rendering so their phase survives
        // the change.
        if (sampleRate != _lastSampleRate)
        {
            Rescale((long)sampleRate * Oversample);
            _dcR = Math.Exp(-2 * Math.PI * 10 / sampleRate);  // ~10 Hz, block-rate independent
            _lastSampleRate = sampleRate;
        }

        int n = mono.Length, i = 0;
        // Three channels at 1.0 sum to 3.0, which maps to full scale. FIR overshoot or the
        // high-pass can exceed this, hence the clamp below.
        float amp = (float)(32768.0 / 3.0);     // Levels tops out at 1.0
        while (i < n)
        {
            // Writes at or before i, including negative offsets, are applied before sample i.
            while (_qHead < _qTail && _queue[_qHead].Offset <= i)
            {
                var w = _queue[_qHead++];
                _renderPos = i; DoWrite(w.Reg, w.Value);
            }
            int end = n;
            // Renders in runs up to the next queued write so each write lands on its exact sample.
            if (_qHead < _qTail && _queue[_qHead].Offset < end) end = (int)_queue[_qHead].Offset;

            float gain = amp * MasterVolume;
            for (int k = i; k < end; k++)
            {
                float v = RenderOne();
                if (RemoveDc)
                {
                    double o = v - _dcX + _dcR * _dcY;
                    _dcX = v; _dcY = o; v = (float)o;
                }
                float f = v * gain;
                mono[k] = f >= 32767f ? (short)32767 : f <= -32768f ? (short)-32768 : (short)MathF.Round(f);
            }
            i = end;
        }
        _renderPos = 0;
        // Writes past this block are shifted to be relative to the next one. An empty queue resets
        // its indices to reclaim space.
        if (_qHead < _qTail)
        {
            for (int q = _qHead; q < _qTail; q++) _queue[q].Offset -= n;
        }
        else _qHead = _qTail = 0;
        _samplesRendered += n;
        // _now holds the block's length in timer units. Rebase makes every timer relative to the
        // next block.
        Rebase();
    }

    /// <summary>
    /// Subtract the elapsed block from every timer so phase stays zero at the
    /// start of the next block, keeping tick counts small.
    /// </summary>
    private void Rebase()
    {
        long d = _now;
        if (d == 0) return;
        for (int c = 0; c < 3; c++)
        {
            // Parked timers hold Never, so only their park time moves.
            if (_toneParked[c]) _toneParkedAt[c] -= d;
            else _toneNext[c] -= d;
        }
        if (_noiseRunning) _noiseNext -= d; else _noiseParkedAt -= d;
        if (_envNext != Never) _envNext -= d;
        _now = 0;
        UpdateMin();
    }

    /// <summary>
    /// Rebase every timer from the old internal rate to a new one, keeping
    /// elapsed phase identical. Called when the host rate changes between
    /// runs.
    /// </summary>
    private void Rescale(long newRate)
    {
        long o = _internalRate;
        for (int c = 0; c < 3; c++)
        {
            // Integer scaling truncates, which may move an edge by less than one new unit.
            if (_toneParked[c]) { _toneRemain[c] = _toneRemain[c] * newRate / o; _toneParkedAt[c] = _toneParkedAt[c] * newRate / o; }
            else _toneNext[c] = _toneNext[c] * newRate / o;
        }
        if (_noiseRunning) _noiseNext = _noiseNext * newRate / o;
        else { _noiseRemain = _noiseRemain * newRate / o; _noiseParkedAt = _noiseParkedAt * newRate / o; }
        if (_envNext != Never) _envNext = _envNext * newRate / o;
        // Rescale is called only from Render after the previous Rebase, so _now is 0 here.
        _now = _now * newRate / o;
        _internalRate = newRate;
        UpdateMin();
    }

    /// <summary>
    /// Produces one host sample. Four sub-samples are written into the
    /// history buffer, whose last <see cref="Taps"/> entries are then dotted
    /// against the filter taps. Change neither the sub-sample count nor the
    /// filter without auditing the other.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private float RenderOne()
    {
        // When four more sub-samples would not fit, the last Taps entries move to the front,
        // keeping a full filter window.
        if (_hpos + Oversample > _hb.Length)
        {
            Array.Copy(_hb, _hpos - Taps, _hb, 0, Taps);
            _hpos = Taps;
        }
        _hb[_hpos    ] = SubSample();
        _hb[_hpos + 1] = SubSample();
        _hb[_hpos + 2] = SubSample();
        _hb[_hpos + 3] = SubSample();
        _hpos += Oversample;
        // The window is the newest Taps sub-samples. The kernel is symmetric, so tap order against
        // time does not matter.
        int hOff = _hpos - Taps;

        var coef = FirTaps;
        int j = 0;
        float result = 0f;
        if (Vector.IsHardwareAccelerated)
        {
            int w = Vector<float>.Count;
            var acc = Vector<float>.Zero;
            for (; j <= Taps - w; j += w)
                acc += new Vector<float>(coef, j) * new Vector<float>(_hb, hOff + j);
            result = Vector.Sum(acc);
        }
        // Scalar path for leftover taps, or for the whole sum without SIMD.
        for (; j < Taps; j++) result += coef[j] * _hb[hOff + j];
        return result;
    }

    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private float SubSample()
    {
        // One sub-sample spans _clock timer units.
        long end = _now + _clock;
        // With no edge inside this sub-sample, the level is constant.
        if (_minNext >= end) { _now = end; return (float)_cur; }

        // Box-filters the level by weighting each value by how long it held. For example, 1.0 for
        // the first quarter and 0 after gives 0.25.
        double acc = 0;
        while (_minNext < end)
        {
            long t = _minNext;
            acc += _cur * (t - _now);
            _now = t;
            ProcessEvents();
            _cur = ComputeLevel();
            UpdateMin();
        }
        acc += _cur * (end - _now);
        _now = end;
        return (float)(acc * _invSub);
    }

    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private void ProcessEvents()
    {
        long p = TickU;
        for (int c = 0; c < 3; c++)
            if (_toneNext[c] <= _now) { _toneBits ^= 1 << c; _toneNext[c] += _toneEff[c] * p; }

        if (_noiseNext <= _now)
        {
            _lfsr = NextNoise(_lfsr);
            _noiseNext += 2 * _noiseEff * p;
        }

        if (_envNext <= _now) StepEnvelope();
    }

    /// <summary>One step of the 17-bit noise LFSR: feedback is bit 0 XOR bit 3, shifted into bit 16.</summary>
    internal static uint NextNoise(uint r) => (r >> 1) | (((r ^ (r >> 3)) & 1u) << 16);

    private void StepEnvelope()
    {
        StepEnvelopeCore();
        RecomputeChannelLevels();
    }

    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private void StepEnvelopeCore()
    {
        long p = 2L * _envEff * TickU;
        bool atEnd = _envAttack ? _envPos == 15 : _envPos == 0;

        // Mid-ramp: one step up or down.
        if (!atEnd)
        {
            _envPos += _envAttack ? 1 : -1;
            _envNext += p;
            return;
        }

        byte shape = _regs[13];
        bool toContinue = (shape & 0x08) != 0;

        // With bit 3 clear, the output drops to 0 after one ramp and the envelope stops.
        if (!toContinue)
        {
            // Holds at the bottom until the shape is re-written.
            _envPos = 0;
            _envNext = Never;
            return;
        }

        // Bit 0 holds and bit 1 alternates. With hold, alternate ends on the opposite level.
        bool toHold = (shape & 0x01) != 0;
        bool toAlt = (shape & 0x02) != 0;

        if (toHold)
        {
            if (toAlt) _envPos = _envAttack ? 0 : 15;
            _envNext = Never;
            return;
        }

        // For repeating shapes, alternate reverses direction. Otherwise the ramp restarts from its
        // start level.
        if (toAlt)
        {
            _envAttack = !_envAttack;
        }
        _envPos = _envAttack ? 0 : 15;
        _envNext += p;
    }

    /// <summary>
    /// A channel's effective volume only changes at envelope events or
    /// register writes, never per 4x sub-sample - so it is baked here once
    /// and the hot loop's ComputeLevel just sums the gated channels.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private void RecomputeChannelLevels()
    {
        for (int ch = 0; ch < 3; ch++)
        {
            int vol = _regs[8 + ch];
            // Bit 4 of a volume register selects the envelope level instead of the fixed 4-bit
            // volume.
            _chanLvl[ch] = Levels[(vol & 0x10) != 0 ? _envPos : vol & 0x0f];
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private double ComputeLevel()
    {
        int mixer = _regs[7];
        // A disabled source reads as 1, so it never gates the channel. With both sources disabled,
        // the channel outputs its level constantly.
        int tone = _toneBits | (mixer & 0x07);
        // LFSR bit 0 is shared by all three channels.
        int noise = ((_lfsr & 1u) != 0u ? 7 : 0) | ((mixer >> 3) & 0x07);
        int gated = tone & noise;
        double v = 0;
        if ((gated & 1) != 0) v += _chanLvl[0];
        if ((gated & 2) != 0) v += _chanLvl[1];
        if ((gated & 4) != 0) v += _chanLvl[2];
        return v;
    }

    private static double[] BuildLevels()
    {
        // Level 15 is 1.0, each step down is 1/sqrt(2); level 0 is silence.
        var t = new double[16];
        // Example: level 13 is 0.5, and level 1 is 2^-7, about 0.0078.
        for (int i = 1; i < 16; i++) t[i] = Math.Pow(2, -(15 - i) / 2.0);
        return t;
    }

    public static IReadOnlyList<double> VolumeTable => Levels;

    /// <summary>
    /// The decimation kernel: a <see cref="Taps"/>-tap sinc lowpass with
    /// Kaiser window (beta 6), normalised to unity DC gain.
    /// </summary>
    private static float[] BuildFir()
    {
        // Cutoff in cycles per sub-sample: 0.47 of the host rate, about 22.6 kHz at 48 kHz, just
        // under the host Nyquist.
        const double Fc = 0.47 / Oversample;
        const double Beta = 6.0;
        var h = new double[Taps];
        double m = Taps - 1, sum = 0;
        for (int i = 0; i < Taps; i++)
        {
            double x = i - m / 2;
            // Guards the sinc's limit of 2*Fc at x = 0. With an even tap count, x is never exactly
            // 0.
            double sinc = Math.Abs(x) < 1e-12 ? 2 * Fc : Math.Sin(2 * Math.PI * Fc * x) / (Math.PI * x);
            // Math.Max keeps rounding at the ends from putting a tiny negative under the square
            // root.
            double r = 2.0 * i / m - 1, w = BesselI0(Beta * Math.Sqrt(Math.Max(0, 1 - r * r))) / BesselI0(Beta);
            h[i] = sinc * w; sum += h[i];
        }
        var f = new float[Taps];
        // Dividing by the tap sum gives unity DC gain.
        for (int i = 0; i < Taps; i++) f[i] = (float)(h[i] / sum);
        return f;
    }

    private static double BesselI0(double x)
    {
        // Power series of I0 with terms (x^2/4)^k / (k!)^2, stopping once a term falls below 1e-16
        // of the sum.
        double sum = 1, term = 1, xx = x * x / 4;
        for (int k = 1; k < 50; k++) { term *= xx / ((double)k * k); sum += term; if (term < 1e-16 * sum) break; }
        return sum;
    }
}

/// <summary>
/// One captured register write: which register, the written (masked) value, and
/// the machine-global sample position it should replay at.
/// </summary>
public readonly record struct AyRegisterWrite(long Sample, int Register, byte Value);

/// <summary>
/// Append-only capture of an AY chip's every real register write, for replay.
/// </summary>
public sealed class AyRegisterLog
{
    private readonly List<AyRegisterWrite> _entries = new();

    /// <summary>Raised after each write has been appended.</summary>
    public event Action<AyRegisterWrite>? Written;

    public IReadOnlyList<AyRegisterWrite> Entries => _entries;
    public int Count => _entries.Count;

    public void Clear() => _entries.Clear();

    internal void Add(long sample, int reg, byte value)
    {
        // The chip calls this for every write, direct or queued, with the masked value.
        var e = new AyRegisterWrite(sample, reg, value);
        _entries.Add(e);
        Written?.Invoke(e);
    }

    /// <summary>
    /// Replays every entry into <paramref name="chip"/> as a timestamped queue
    /// write (<see cref="Ay8910.WriteRegisterAt"/>), rebased so the first
    /// entry lands at <paramref name="startOffset"/>. Every entry is queued
    /// up front - the chip's own sample-accurate dispatch fires each one at
    /// its relative position in the following render calls.
    /// </summary>
    public void ReplayInto(Ay8910 chip, long startOffset = 0)
    {
        if (_entries.Count == 0) return;
        // Stamps are rebased to the first entry, and the chip reads queue offsets relative to its
        // next Render.
        long baseSample = _entries[0].Sample;
        foreach (var e in _entries)
            chip.WriteRegisterAt(startOffset + (e.Sample - baseSample), e.Register, e.Value);
    }

    public override string ToString()
    {
        var sb = new System.Text.StringBuilder();
        foreach (var e in _entries)
            sb.Append(e.Sample).Append(" R").Append(e.Register.ToString("X")).Append('=').Append(e.Value.ToString("X2")).Append('\n');
        return sb.ToString();
    }
}
