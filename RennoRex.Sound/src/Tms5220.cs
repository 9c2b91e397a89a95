using System.Runtime.CompilerServices;

namespace RennoRex.Sound;

/// <summary>
/// Texas Instruments TMS5220 LPC speech synthesizer.
///
/// Data path: a 16-byte write FIFO (Speak External) or a VSM ROM image feeds a frame decoder -
/// 4-bit energy (0 silent, 15 stop), 1-bit repeat, 6-bit pitch (0 unvoiced), then K1..K4
/// (unvoiced) or K1..K10 (voiced) coefficient fields. Parameters interpolate every 25 samples,
/// eight steps per 200-sample frame, and drive a ten-stage lattice filter clamped to +/-16383;
/// the output is clipped to 12 bits and scaled by 16. The native rate is the ROM clock / 80
/// (8 kHz at 640 kHz), resampled to the host rate by cubic interpolation.
/// </summary>
public sealed class Tms5220
{
    public const int FifoSize = 16;
    public const int SamplesPerFrame = 200;      // 25 ms at the 8 kHz chip output rate.
    public const int SamplesPerInterpolation = 25;
    public const int InterpolationSteps = 8;     // 200 / 25.
    public const int StartThreshold = 9;         // FIFO bytes that start Speak External synthesis.

    private const int ExcitationShift = 7; // Excitation * energy scaling shift.
    private const int NoiseAmplitude = 64; // Unvoiced excitation magnitude.
    private const int StateLimit = 16383; // Lattice state clamp.
    private const int VsmAddressMask = 0x3FFF; // VSM addresses wrap at 14 bits.

    private readonly int _nativeRate;     // ROM clock / 80 Hz.
    private int _head;           // Byte index of the next FIFO read.
    private int _count;          // FIFO occupancy (bytes).
    private int _bitsTaken;      // Bits already taken from the head byte (0..7).
    private bool _talk;          // Talk status.
    private bool _speakExternal; // Sourcing from the FIFO (vs VSM ROM).
    private bool _speakVsm;
    private bool _started;        // Has crossed the 9-byte threshold.
    private bool _int;
    private bool _underflow;     // Set when a bit read finds no data.
    private readonly byte[] _fifo = new byte[FifoSize];

    /// <summary>Raised when the interrupt line changes.</summary>
    public Action InterruptChanged { get; set; }
    /// <summary>Raised when READY changes.</summary>
    public Action ReadyChanged { get; set; }
    public bool Interrupt => _int;

    // VSM (ROM-sourced) mode.
    private int _vsmAddr;
    private int _vsmBit;
    private int _loadNibbles; // Next address nibble to load (0..3), lowest first.
    public float MasterVolume { get; set; } = 1.0f;
    public bool LsbFirst { get; set; } = true; // Bit order of the speech data.
    // Frame-engine state.
    private int _curEnergy, _curPitch;
    private int _tgtEnergy, _tgtPitch;
    private readonly int[] _curK = new int[10];
    private readonly int[] _tgtK = new int[10];
    private bool _inhibit;       // Set when a frame switches voiced/unvoiced or leaves silence.
    private readonly int[] _kCode = new int[10];
    private ushort _rng = 0x1FFF;            // 13-bit noise LFSR.
    private int _ip, _t;         // Current interpolation period (0..7), sample in period (0..24).
    private int _pitchCount;

    // Lattice filter state.
    private readonly int[] _u = new int[11];
    private readonly int[] _x = new int[10];
    private float _p0, _p1, _p2, _p3;      // Last four native samples for resampling.
    private long _frac;                  // Fractional-sample accumulator for render output.

    public Tms5220(int romClockHz = 640000)
    {
        if (romClockHz < 80) throw new ArgumentOutOfRangeException(nameof(romClockHz));
        // At 640 kHz the native rate is 8000 Hz. The minimum clock of 80 keeps the rate at 1 or
        // more.
        _nativeRate = romClockHz / 80;
        Reset();
    }

    /// <summary>Native (1:1) output sample rate: the ROM clock / 80.</summary>
    public int NativeSampleRate => _nativeRate;

    /// <summary>Writes dropped because the FIFO was full.</summary>
    public int OverflowedWrites { get; private set; }
    /// <summary>Speaks stopped by an empty FIFO read.</summary>
    public int UnderflowStops { get; private set; }

    /// <summary>VSM ROM image (null when none is loaded).</summary>
    public byte[] Vsm { get; set; }

    /// <summary>READY. High while speak is inactive or the FIFO has a free byte.</summary>
    public bool Ready => !_speakExternal || !_talk || _count < FifoSize;

    public int FifoCount => _count;
    public bool Talking => _talk;

    internal Action FrameDecoded { get; set; }
    internal Tms5220FrameKind LastFrameKind { get; private set; }
    internal int LastFrameBits { get; private set; }
    internal int LastEnergyCode { get; private set; }
    internal int LastPitchCode { get; private set; }
    internal bool LastRepeat { get; private set; }
    public long FramesDecoded { get; private set; }
    internal long InterpolationUpdates { get; private set; }

    internal bool Inhibited => _inhibit;

    /// <summary>Diagnostic hold: no frames are decoded; interpolation keeps stepping toward
    /// the current targets.</summary>
    internal bool HoldParameters { get; set; }

    internal int CurrentEnergy => _curEnergy;
    internal int CurrentPitch => _curPitch;
    internal int TargetEnergy => _tgtEnergy;
    internal int TargetPitch => _tgtPitch;
    internal int CurrentK(int i) => _curK[i];
    internal int TargetK(int i) => _tgtK[i];

    internal int KCode(int i) => _kCode[i];

    internal int NoiseRegister => _rng;

    /// <summary>Advance the noise LFSR once and return its state.</summary>
    internal int StepNoise()
    {
        StepRng();
        return _rng;
    }

    internal int LatticeStateMagnitude()
    {
        int m = 0;
        for (int i = 0; i < 10; i++) m = Math.Max(m, Math.Abs(_x[i]));
        return m;
    }

    /// <summary>Diagnostic: seed the synthesis engine as if a frame had been decoded and speak had started.</summary>
    internal void ForceTarget(int energy, int pitch, ReadOnlySpan<int> kValues, bool snap = true)
    {
        _talk = true; _started = true; _speakExternal = true; HoldParameters = true;
        _tgtEnergy = energy; _tgtPitch = pitch;
        for (int i = 0; i < 10; i++) _tgtK[i] = i < kValues.Length ? kValues[i] : 0;
        _ip = 1; _t = 1;
        if (snap) { _curEnergy = energy; _curPitch = pitch; for (int i = 0; i < 10; i++) _curK[i] = _tgtK[i]; }
    }

    public void Reset()
    {
        _talk = _speakExternal = _speakVsm = _started = false;
        _count = _head = _bitsTaken = 0;
        _vsmAddr = _vsmBit = _loadNibbles = 0;
        _readByteLatch = -1;
        _rng = 0x1FFF;
        ClearSynthState();
        _lastBl = true;
        SetInterrupt(false);
        UpdateReady();
    }

    private void ClearSynthState()
    {
        _curEnergy = _curPitch = _tgtEnergy = _tgtPitch = 0;
        Array.Clear(_curK); Array.Clear(_tgtK); Array.Clear(_kCode);
        Array.Clear(_u); Array.Clear(_x);
        _ip = _t = _pitchCount = 0;
        _inhibit = false;
        LastFrameKind = Tms5220FrameKind.None;
    }

    /// <summary>Data bus write: a FIFO byte during Speak External, otherwise a command.</summary>
    public void WriteData(byte value)
    {
        // While Speak External is talking, every byte goes to the FIFO; no command, not even reset
        // (0x70), is decoded until speech ends.
        if (_speakExternal && _talk)
        {
            // The FIFO is a ring buffer: the write slot is _head + _count modulo 16.
            if (_count < FifoSize) { _fifo[(_head + _count) % FifoSize] = value; _count++; }
            else OverflowedWrites++; // Full: the byte is dropped.
            // Synthesis waits for 9 buffered bytes; until then NextNative outputs 0.
            if (!_started && _count >= StartThreshold) _started = true;
            UpdateFlags();
            return;
        }

        // Only bits 6:4 select the command; any other bits are ignored.
        switch (value & 0x70)
        {
            case 0x10: _readByteLatch = ReadVsmByte(); break;
            case 0x40:
                {
                    int shift = 4 * _loadNibbles;
                    if (_loadNibbles == 0) _vsmAddr = 0;
                    // Nibbles load lowest first. For example, writes carrying 4, 3, 2, 1 give
                    // address 0x1234, and the first nibble of each group of four clears the old
                    // address.
                    _vsmAddr = (_vsmAddr & ~(0xF << shift)) | ((value & 0xF) << shift);
                    _loadNibbles = (_loadNibbles + 1) & 3;
                    _vsmBit = 0;
                    break;
                }
            case 0x50:
                if (Vsm is null) break; // No ROM image: the command is ignored.
                BeginSpeech();
                _speakVsm = true;
                // ROM speech needs no FIFO threshold, so it starts at once.
                _started = true;
                _vsmBit = 0;
                UpdateFlags();
                break;
            // Speak External (0x60): synthesize from the FIFO.
            case 0x60:
                BeginSpeech();
                _speakExternal = true;
                UpdateFlags();
                break;
            case 0x70: Reset(); break;
        }
    }

    private void BeginSpeech()
    {
        // A new speak discards any bytes still in the FIFO along with the previous synthesis
        // state.
        _count = _head = _bitsTaken = 0;
        ClearSynthState();
        _talk = true;
        _speakExternal = _speakVsm = _started = false;
        SetInterrupt(false);
    }

    /// <summary>VSM read (command 0x10): the ROM byte at the address counter, auto-incremented per read; 0xFF without a ROM.</summary>
    private int ReadVsmByte()
    {
        var v = Vsm;
        if (v is null || v.Length == 0) return 0xFF;
        byte b = v[_vsmAddr % v.Length];
        // The address wraps at 14 bits through VsmAddressMask. Indexing modulo the image length also
        // wraps images shorter than 16 KB.
        _vsmAddr = (_vsmAddr + 1) & VsmAddressMask;
        return b;
    }

    private int _readByteLatch = -1;

    /// <summary>
    /// Board read: the byte latched by a Read Byte command (0x10) if one is pending; otherwise
    /// status: TS on bit 7 while talking, buffer low (FIFO &lt;= 8 bytes) on bit 6, buffer empty
    /// on bit 5. A status read clears the interrupt.
    /// </summary>
    public byte ReadStatus()
    {
        // A latched byte is returned once, in place of status, and leaves the interrupt untouched.
        if (_readByteLatch >= 0) { byte v = (byte)_readByteLatch; _readByteLatch = -1; return v; }
        int s = 0;
        if (_talk) s |= 0x80;
        if (_count <= 8) s |= 0x40;
        if (_count == 0) s |= 0x20; // Buffer empty.
        SetInterrupt(false);
        return (byte)s;
    }

    private void SetInterrupt(bool v)
    {
        if (_int == v) return;
        _int = v;
        InterruptChanged?.Invoke();
    }

    private void UpdateReady()
    {
        bool ready = Ready;
        if (ready == _lastReady) return;
        _lastReady = ready;
        ReadyChanged?.Invoke();
    }

    private bool _lastBl = true;
    private bool _lastReady = true;
    private void UpdateFlags()
    {
        bool bl = _count <= 8;
        // The interrupt fires only on the transition from more than 8 bytes to 8 or fewer, not
        // while the count stays low.
        if (bl && !_lastBl && _talk && _started) // Buffer falling to low while speaking raises the interrupt.
            SetInterrupt(true);
        _lastBl = bl;
        UpdateReady();
    }

    private void EndSpeech()
    {
        _talk = _speakExternal = _speakVsm = _started = false;
        _count = _head = _bitsTaken = 0;
        // Only energy and filter state are cleared here; K and pitch targets persist until the
        // next BeginSpeech clears them.
        for (var i = 0; i < 11; i++) _u[i] = 0;
        for (var i = 0; i < 10; i++) _x[i] = 0;
        _curEnergy = _tgtEnergy = 0;
        _ip = _t = _pitchCount = 0;
        _lastBl = true;
        SetInterrupt(true);
        UpdateReady();
    }

    /// <summary>Next data bit from the VSM ROM or the FIFO; flags underflow when none is left.</summary>
    private int NextBit()
    {
        if (_speakVsm)
        {
            var rom = Vsm;
            if (rom is null || rom.Length == 0) { _underflow = true; return 0; }
            byte b = rom[_vsmAddr % rom.Length];
            int bit = LsbFirst ? ((b >> _vsmBit) & 1) : ((b >> (7 - _vsmBit)) & 1);
            if (++_vsmBit == 8) { _vsmBit = 0; _vsmAddr = (_vsmAddr + 1) & VsmAddressMask; }
            return bit;
        }

        // An empty FIFO returns 0 bits and sets _underflow. Callers finish reading a field group
        // and then check the flag.
        if (_count == 0) { _underflow = true; return 0; }
        byte h = _fifo[_head];
        int bitOut = LsbFirst ? ((h >> _bitsTaken) & 1) : ((h >> (7 - _bitsTaken)) & 1);
        if (++_bitsTaken == 8)
        {
            _bitsTaken = 0;
            _head = (_head + 1) % FifoSize;
            _count--;
            UpdateFlags();
        }
        return bitOut;
    }

    private int Bits(int n)
    {
        int v = 0;
        // The first bit read becomes the field's most significant bit. For example, 1,0,1,1 gives
        // 11.
        for (int i = 0; i < n; i++) v = (v << 1) | NextBit();
        LastFrameBits += n;
        return v;
    }

    /// <summary>Decode the next frame and begin its interpolation. Returns false when a stop frame or underflow ends the speak.</summary>
    private bool DecodeFrame()
    {
        _underflow = false;
        LastFrameBits = 0;
        int eCode = Bits(4);
        // A speak that runs dry at a frame boundary counts as an underflow stop.
        if (_underflow) { UnderflowStops++; EndSpeech(); return false; }

        LastEnergyCode = eCode;
        LastRepeat = false;
        LastPitchCode = -1;
        if (eCode == 0xF) { LastFrameKind = Tms5220FrameKind.Stop; FramesDecoded++; FrameDecoded?.Invoke(); EndSpeech(); return false; }

        int tgtEnergy = Tms5220Tables.Energy[eCode];
        int tgtPitch = _tgtPitch;      // Unchanged unless a pitch field rewrites it.
        Tms5220FrameKind kind;

        // A silent frame reads no further fields, so the pitch and K targets stay unchanged and
        // only energy goes to zero.
        if (eCode == 0)
        {
            kind = Tms5220FrameKind.Silent; // Silent frame: no pitch or K fields.
        }
        else
        {
            bool repeat = Bits(1) != 0;
            int pCode = Bits(6);
            tgtPitch = Tms5220Tables.Pitch[pCode];
            LastRepeat = repeat;
            LastPitchCode = pCode;
            // A repeat frame keeps the previous K targets and updates only energy and pitch.
            if (repeat) { kind = Tms5220FrameKind.Repeat; }
            else
            {
                int count = pCode == 0 ? 4 : 10;
                for (int i = 0; i < count; i++)
                {
                    _kCode[i] = Bits(Tms5220Tables.KBits[i]);
                }
                // The K targets are written only after this check, so a truncated frame leaves the
                // previous targets intact.
                if (_underflow) { UnderflowStops++; EndSpeech(); return false; }
                for (int i = 0; i < count; i++) _tgtK[i] = Tms5220Tables.K[i][_kCode[i]];
                // Unvoiced frames carry only K1..K4: the rest are zeroed.
                for (int i = count; i < 10; i++) { _kCode[i] = 0; _tgtK[i] = 0; }
                kind = pCode == 0 ? Tms5220FrameKind.Unvoiced : Tms5220FrameKind.Voiced;
            }
            if (_underflow) { UnderflowStops++; EndSpeech(); return false; }
        }

        // Switching between voiced and unvoiced, or leaving silence, inhibits interpolation:
        // the parameters jump straight to their targets.
        bool was = _tgtPitch == 0, now = tgtPitch == 0;
        // The old state is taken from the previous targets, so this comparison must run before the
        // targets are overwritten below.
        bool eWasMute = _tgtEnergy == 0, eMute = tgtEnergy == 0;
        _inhibit = was != now || (eWasMute && !eMute);
        _tgtEnergy = tgtEnergy;
        _tgtPitch = tgtPitch;
        LastFrameKind = kind;
        FramesDecoded++;
        FrameDecoded?.Invoke();
        return true;
    }

    private void InterpolateStep()
    {
        // A shift of 0 makes the full difference apply, so an inhibited step jumps straight to the
        // target.
        int sh = _inhibit ? 0 : Tms5220Tables.InterpShift[_ip];
        _curEnergy += (_tgtEnergy - _curEnergy) >> sh;
        _curPitch += (_tgtPitch - _curPitch) >> sh;
        for (int i = 0; i < 10; i++) _curK[i] += (_tgtK[i] - _curK[i]) >> sh;
        InterpolationUpdates++;
    }

    private void StepRng()
    {
        // A 13-bit LFSR: bits 12, 3, 2 and 0 are XORed into the new bit 0. The state is seeded at
        // 0x1FFF.
        int bit = ((_rng >> 12) ^ (_rng >> 3) ^ (_rng >> 2) ^ _rng) & 1;
        _rng = (ushort)(((_rng << 1) | bit) & 0x1FFF);
    }

    // ---------------------------------------------------------------- synthesis

    private static int Clip(int v, int lim) => v > lim ? lim : v < -lim ? -lim : v;

    /// <summary>One native output sample.</summary>
    private short NextNative()
    {
        if (!_talk || !_started) return 0;

        // At each interpolation boundary: decode the next frame at the frame start, then step the parameters.
        if (_t == 0)
        {
            // Frames are decoded only at the first sample of interpolation step 0, which is every
            // 200 native samples. Parameters step every 25.
            if (_ip == 0 && !HoldParameters) { if (!DecodeFrame()) return 0; }
            InterpolateStep();
        }

        int innov;
        if (_curPitch == 0) // Unvoiced: the 13-bit LFSR noise.
        {
            innov = (_rng & 1) != 0 ? NoiseAmplitude : -NoiseAmplitude;
            StepRng();
            // Resetting the pitch counter makes the next voiced stretch start at the beginning of
            // the chirp.
            _pitchCount = 0;
        }
        else // Voiced: the chirp ROM repeated every pitch period.
        {
            // Past index 40 the excitation holds entry 51 for the rest of the pitch period.
            int r = _pitchCount < 41 ? _pitchCount : 51;
            innov = Tms5220Tables.Chirp[r];
            // The pitch is a period in native samples; for example, 80 at 8 kHz gives 100 Hz.
            if (++_pitchCount >= _curPitch) _pitchCount = 0;
        }

        // The excitation is innov * energy >> 7, so the noise magnitude of 64 gives half the
        // energy value. K values are applied in units of 1/512 (>> 9).
        var u = _u;
        var x = _x;
        var k = _curK;

        // Ten-stage lattice: forward pass, then backward pass.
        u[10] = Clip(innov * _curEnergy >> ExcitationShift, StateLimit);
        for (int i = 9; i >= 0; i--) u[i] = Clip(u[i + 1] - ((k[i] * x[i]) >> 9), StateLimit); // Forward.
        // The loop runs downward so each x[i - 1] still holds the previous sample's value when it
        // is read.
        for (int i = 9; i >= 1; i--) x[i] = Clip(x[i - 1] + ((k[i - 1] * u[i - 1]) >> 9), StateLimit); // Backward (X[0] is loaded from U[0]).
        // x[0] is loaded last because the backward pass reads the old x[0] when it computes x[1].
        x[0] = u[0];

        int y = u[0]; // 12-bit output stage.
        if (y > 2047) y = 2047;
        else if (y < -2048) y = -2048;

        // Advance the native timers: 25 samples / interpolation period, 8 interpolation periods / frame.
        if (++_t == SamplesPerInterpolation) { _t = 0; if (++_ip == InterpolationSteps) _ip = 0; }

        // The factor 16 lifts the 12-bit range to 16 bits: 2047 * 16 = 32752.
        return (short)(y * 16);
    }

    /// <summary>Advance the chip by a number of native samples without producing output.</summary>
    public void Advance(int nativeSamples)
    {
        // The skipped samples bypass the resampler history, so the next Render still interpolates
        // from the last four samples it fetched.
        for (int i = 0; i < nativeSamples; i++) NextNative();
    }

    /// <summary>Resample to the host rate by Catmull-Rom cubic interpolation over four native samples.</summary>
    public void Render(Span<short> mono, int sampleRate)
    {
        if (sampleRate <= 0) throw new ArgumentOutOfRangeException(nameof(sampleRate));
        float gain = MasterVolume;
        long nativeRate = _nativeRate;
        for (int i = 0; i < mono.Length; i++)
        {
            // _frac / sampleRate is the position between p1 and p2, in [0, 1). At 8 kHz native and
            // a 48 kHz host it steps by 1/6.
            float t = (float)((double)_frac / sampleRate);
            float p0 = _p0, p1 = _p1, p2 = _p2, p3 = _p3;
            // Catmull-Rom passes through p1 at t = 0 and p2 at t = 1, so the output runs about two
            // native samples behind the newest, p3.
            float c = p1 + 0.5f * t * (p2 - p0 + t * (2 * p0 - 5 * p1 + 4 * p2 - p3 + t * (3 * (p1 - p2) + p3 - p0)));
            c *= gain;
            mono[i] = c >= 32767f ? short.MaxValue : c <= -32768f ? short.MinValue : (short)c;
            _frac += nativeRate;
            // Each time a full native period has elapsed, one new native sample is pulled in and
            // the four-sample window shifts.
            while (_frac >= sampleRate) { _frac -= sampleRate; _p0 = _p1; _p1 = _p2; _p2 = _p3; _p3 = NextNative(); }
        }
    }
}
