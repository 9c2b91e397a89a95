/*
 * Emulates a sound board with two 6502 CPUs, each with its own address space whose handlers latch
 * sample, volume, AY register, speech and timer writes. Command strobes from the main CPU are
 * queued and delivered on scheduler events that raise both CPUs' IRQs. The hardware callbacks
 * produce no audio themselves: they timestamp AY register writes and DAC levels into queues shared
 * under a lock. RenderMono advances its own time cursor one buffer at a time, drains the writes
 * due in that window, renders both AY chips, rebuilds and high-passes the DAC waveform and adds
 * speech; Render scales that mono mix into 16-bit stereo.
 */
using RennoRex.Machine.Memory;
using RennoRex.Machine.Scheduling;
using RennoRex.M6502;
using RennoRex.Sound;

namespace RennoRex.Boards.Mach3;

/// <summary>
/// The Mach-3 sound board: two 6502s sharing the command latch. The DAC CPU writes an
/// 8-bit sample and a volume; the music CPU runs a timer as its NMI and drives twin
/// AY-3-8910s and the speech chip.
/// </summary>
public sealed class Mach3Sound : IDevice
{
    private readonly MachineScheduler _machine;
    private readonly Mach3SoundOptions _o;
    private readonly byte[] _dRam;
    private readonly byte[] _yRam;
    private readonly InterruptLine _dIrq;
    private readonly InterruptLine _yIrq;
    private readonly InterruptLine _yNmi;
    private readonly TimedEvent _tick;
    /// <summary>
    /// Index of the next event in _cmdEvents to schedule; it wraps modulo 32, so consecutive
    /// strobes go on distinct events.
    /// </summary>
    private int _cmdNext;
    private readonly Ay8910[] _ay;
    private byte _ayData;
    private byte _ctl;
    private byte _spData;
    private byte _cmd;
    private byte _timerPreload;
    /// <summary>
    /// DAC level left at the end of the previous render, so a level held across a buffer boundary
    /// carries on.
    /// </summary>
    private double _dacCur;
    /// <summary>
    /// Previous input and output of the DC-blocking high-pass.
    /// </summary>
    private double _dcX, _dcY;
    private readonly AddressSpace _dMem = new(16, 8, 0xFF);
    private readonly AddressSpace _yMem = new(16, 8, 0xFF);
    /// <summary>
    /// Ring of events, one per strobe in flight; each firing pops one value from _cmdPending, so
    /// strobes apply in write order.
    /// </summary>
    private readonly TimedEvent[] _cmdEvents = new TimedEvent[32];
    private readonly Queue<byte> _cmdPending = new();
    /// <summary>
    /// Guards the AY and DAC queues, the audio cursor and _chipReset, which both the hardware
    /// callbacks and RenderMono touch.
    /// </summary>
    private readonly object _lock = new();
    private readonly Queue<(long T, byte Chip, byte Addr, byte Val)> _ayQueue = new();
    private readonly Queue<(long T, float V)> _dacQueue = new();
    private readonly byte[] _ayAddr = new byte[2];
    private byte _dacCode = 128;
    private byte _dacVolume = 255;
    /// <summary>
    /// Start of the next audio buffer in picoseconds; -1 means unset, and the next render anchors
    /// it to simulated time.
    /// </summary>
    private long _cursorPs = -1;
    /// <summary>
    /// Set at construction and by Reset; the next RenderMono resets both AY chips, the DAC level,
    /// the filter and the speech audio, then clears the flag.
    /// </summary>
    private bool _chipReset = true;
    private float[] _fbuf = new float[2048];
    private float[] _spbuf = new float[2048];
    private short[] _sbuf0 = new short[2048];
    private short[] _sbuf1 = new short[2048];

    public Mach3Sound(MachineScheduler machine, byte[] dacProgram, byte[] musicProgram, Mach3SoundOptions? options = null)
    {
        _machine = machine;
        _o = options ?? new Mach3SoundOptions();
        // Each program fills the 4 KiB ROM window at 0xF000-0xFFFF of its CPU.
        if (dacProgram.Length != Mach3Game.SoundSize || musicProgram.Length != Mach3Game.SoundSize)
            throw new ArgumentException("each sound program must be 4 KiB");

        // ---- DAC board: the sample generator ------------------------------
        _dRam = _dMem.MapRam(0x0000, 0x03FF, 0x1C00);
        // Even offsets in the window set the volume and odd offsets the sample; either write
        // re-queues the combined DAC level.
        _dMem.MapWrite(0x4000, 0x47FF, (o, v) => { if ((o & 1) == 0) DacVolume(v); else DacSample(v); },
            mirror: 0);
        // Reading the command latch drops the DAC CPU's IRQ, acknowledging the strobe.
        _dMem.MapRead(0x8000, 0x87FF, _ => { _dIrq?.Clear(); return _cmd; }, mirror: 0);
        _dMem.MapRom(0xF000, 0xFFFF, dacProgram);
        // Accesses outside the mapped ranges are only counted.
        _dMem.UnmappedAccess = (_, _) => DacUnmapped++;
        _yRam = _yMem.MapRam(0x0000, 0x03FF, 0x1C00);
        _yMem.MapWrite(0x2000, 0x27FF, (_, v) => _spData = v);
        _yMem.MapWrite(0x4000, 0x47FF, (_, v) => Control(v));
        _yMem.MapRead(0x6000, 0x67FF, _ => Status());
        _yMem.MapWrite(0x8000, 0x87FF, (_, v) => _ayData = v);
        _yMem.MapWrite(0xA000, 0xA7FF, (_, v) => SetTimer(v));
        // Both CPUs read the same _cmd latch, and each read clears only that CPU's own IRQ line.
        _yMem.MapRead(0xA800, 0xAFFF, _ => { _yIrq?.Clear(); return _cmd; });
        _yMem.MapWrite(0xB000, 0xB7FF, (_, v) => { PulsePort++; LastPulse = v; });
        _yMem.MapRom(0xF000, 0xFFFF, musicProgram);
        _yMem.UnmappedAccess = (_, _) => MusicUnmapped++;

        DacCpu = new M6502Cpu(_dMem);
        MusicCpu = new M6502Cpu(_yMem);
        Dac = machine.AddCpu("6502-dac", new M6502CpuCore(DacCpu), _o.CpuClockHz);
        Music = machine.AddCpu("6502-music", new M6502CpuCore(MusicCpu), _o.CpuClockHz);
        _dIrq = Dac.AddInterrupt("command", CpuLine.Irq, InterruptMode.Level);
        _yIrq = Music.AddInterrupt("command", CpuLine.Irq, InterruptMode.Level);
        _yNmi = Music.AddInterrupt("tick", CpuLine.Nmi, InterruptMode.Edge);
        for (var i = 0; i < _cmdEvents.Length; i++)
            _cmdEvents[i] = new TimedEvent("sound-command", ApplyCommand);
        // Each timer expiry asserts an edge-triggered NMI on the music CPU.
        _tick = new TimedEvent("sound-tick", () => { Ticks++; _yNmi.Assert(); });

        _ay = [new Ay8910(_o.AyClockHz), new Ay8910(_o.AyClockHz)];
        Speech = new Mach3Speech { Enabled = _o.SpeechEnabled };
        machine.AddDevice(this);
    }

    public string Name => "mach3-sound";
    public M6502Cpu DacCpu { get; }
    public M6502Cpu MusicCpu { get; }
    public MachineCpu Dac { get; }
    public MachineCpu Music { get; }
    public Mach3Speech Speech { get; }
    public Mach3SoundOptions Options => _o;

    public long Commands { get; private set; }
    public long AyWrites { get; private set; }
    public long DacWrites { get; private set; }
    /// <summary>Writes to the music board's pulse port.</summary>
    public long PulsePort { get; private set; }
    public byte LastPulse { get; private set; }
    public long DacUnmapped { get; private set; }
    public long MusicUnmapped { get; private set; }
    /// <summary>Music-timer expirations.</summary>
    public long Ticks { get; private set; }
    /// <summary>The music board's control latch.</summary>
    public byte ControlLatch => _ctl;
    /// <summary>DAC and music board RAM, and the DAC's latched sample and volume.</summary>
    public ReadOnlySpan<byte> DacRam => _dRam;
    public ReadOnlySpan<byte> MusicRam => _yRam;
    public byte DacCode => _dacCode;
    public byte DacLoudness => _dacVolume;

    public void Attach(MachineScheduler machine) { }

    public void Reset()
    {
        Array.Clear(_dRam); Array.Clear(_yRam);
        _ayAddr[0] = _ayAddr[1] = 0;
        _ayData = _ctl = _spData = 0;
        // 0xFF is the idle command value; ApplyCommand clears both IRQs for it.
        _cmd = 0xFF;
        _timerPreload = 0;
        _dacCode = 128; _dacVolume = 0xFF;
        Commands = AyWrites = DacWrites = Ticks = PulsePort = 0;
        _cmdPending.Clear(); _cmdNext = 0; CommandLog.Clear();
        Speech.Reset();
        lock (_lock)
        {
            // Queued writes from before the reset are dropped, and the cursor re-anchors on the
            // next render.
            _ayQueue.Clear(); _dacQueue.Clear(); _chipReset = true; _cursorPs = -1;
        }
    }

    /// <summary>Strobe a command byte to both sound CPUs.</summary>
    public void WriteCommand(byte value)
    {
        Commands++;
        // Strobes past 4096 are still counted and applied but not logged until Reset clears the
        // log.
        if (CommandLog.Count < 4096) CommandLog.Add((_machine.CurrentTimePs, value));
        // Applied on a separate scheduler event after the main-CPU write.
        _cmdPending.Enqueue(value);
        // A delay of 0 runs ApplyCommand as its own scheduler event rather than inside the main
        // CPU's write.
        _machine.Schedule(_cmdEvents[_cmdNext], 0);
        _cmdNext = (_cmdNext + 1) % _cmdEvents.Length;
    }

    /// <summary>Applies a queued command strobe.</summary>
    private void ApplyCommand()
    {
        // Events and queued values pair one to one; an empty queue simply returns.
        if (!_cmdPending.TryDequeue(out var value)) return;
        _cmd = value;
        // Any value other than 0xFF holds both IRQs asserted until each CPU reads the latch.
        if (value == 0xFF) { _dIrq.Clear(); _yIrq.Clear(); }
        else { _dIrq.Assert(); _yIrq.Assert(); }
    }

    // ---- Hardware callbacks ---------------------------------------------
    private void DacVolume(byte v) { _dacVolume = v; PushDac(); }

    private void DacSample(byte v)
    {
        _dacCode = v;
        DacWrites++;
        PushDac();
    }

    private void PushDac()
    {
        // 128 is the 8-bit midpoint.
        var amplitude = (_dacCode - 128) / 128f * (_dacVolume / 255f);
        lock (_lock) _dacQueue.Enqueue((_machine.CurrentTimePs, amplitude));
    }

    /// <summary>
    /// Reads 0xFF when speech is ready and 0x7F otherwise.
    /// </summary>
    private byte Status()
        // Speech ready in bit 7, the other bits high.
        => (byte)(0x7F | (Speech.Ready(_machine.CurrentTimePs) ? 0x80 : 0));

    private void Control(byte v)
    {
        var old = _ctl;
        _ctl = v;
        // D3 selects the AY chip; D2 and D4 latch the address or write the data.
        var chip = (v & 8) == 0 ? 1 : 0;
        // Bits 2 and 4 (mask 20) act only on a transition into a state, so rewriting the same
        // value does nothing. Both set latches the low nibble of _ayData as the register; bit 2
        // alone queues a data write. For example, 0x1C then 0x0C latches and then writes on chip
        // 0.
        int address = v & 20, oldAddress = old & 20;
        if (address == 20 && oldAddress != 20) _ayAddr[chip] = (byte)(_ayData & 0x0F);
        else if (address == 4 && oldAddress != 4)
        {
            AyWrites++;
            // The write carries its simulated time so RenderMono can place it at the matching
            // sample.
            lock (_lock) _ayQueue.Enqueue((_machine.CurrentTimePs, (byte)chip, _ayAddr[chip], _ayData));
        }
        // Speech starts on the rising edge of D6.
        if ((v & 0x40) != 0 && (old & 0x40) == 0)
            Speech.Load(_machine.CurrentTimePs, _spData);
    }

    private void SetTimer(byte preload)
    {
        _timerPreload = preload;
        // The period is (256 − preload) × 256 timer clocks: preload 240 gives 4096 clocks, which
        // is 16.384 ms at 250 kHz, and preload 0 gives about 262 ms. Each write reschedules the
        // tick.
        var divisor = (long)Math.Max(1, 256 - preload);
        _machine.SchedulePeriodic(_tick, divisor * 256L, _o.TimerClockHz);
    }

    /// <summary>
    /// Uses the same formula as SetTimer, in seconds, without touching the timer.
    /// </summary>
    public double TickPeriodSeconds(byte preload) => Math.Max(1, 256 - preload) * 256.0 / _o.TimerClockHz;

    // ---- Audio generation -----------------------------------------------

    /// <summary>
    /// Render the board's mono output, resampled to <paramref name="sampleRate"/>,
    /// and add it to both channels of <paramref name="stereo"/>.
    /// </summary>
    public void Render(Span<short> stereo, int sampleRate, double volume = 1.0, bool mute = false)
    {
        var frames = stereo.Length / 2;
        if (frames == 0) return;
        // The scratch buffers grow to the largest request and are reused after that.
        if (_fbuf.Length < frames) { _fbuf = new float[frames]; _sbuf0 = new short[frames]; _sbuf1 = new short[frames]; }
        var mix = _fbuf.AsSpan(0, frames);
        mix.Clear();
        RenderMono(mix, sampleRate);
        // When muted, rendering still runs, so the cursor advances and queued writes are consumed;
        // only the stereo mix is skipped.
        if (mute) return;
        var gain = (float)volume * 32767f;
        for (var i = 0; i < frames; i++)
        {
            // The mix is clamped to ±1 before scaling, and each channel add saturates at the short
            // range instead of wrapping.
            var value = (int)Math.Round(Math.Clamp(mix[i], -1f, 1f) * gain);
            stereo[2 * i] = (short)Math.Clamp(stereo[2 * i] + value, short.MinValue, short.MaxValue);
            stereo[2 * i + 1] = (short)Math.Clamp(stereo[2 * i + 1] + value, short.MinValue, short.MaxValue);
        }
    }

    /// <summary>Render mono normalized components: AY first, then DAC and speech.</summary>
    public void RenderMono(Span<float> mix, int sampleRate)
    {
        var numSamples = mix.Length;
        mix.Clear();
        var nowPs = _machine.NowPs;
        // Audio runs on its own cursor behind simulated time; queued writes keep their timestamps.
        long periodPs;
        long t0;
        (long T, byte Chip, byte Addr, byte Val)[] ayWrites;
        (long T, float V)[] dacWrites;
        lock (_lock)
        {
            if (_chipReset)
            {
                // Reset the chips and filters after a board reset.
                _chipReset = false;
                _ay[0].Reset(); _ay[1].Reset();
                _dacCur = 0; _dcX = _dcY = 0;
                Speech.ResetAudio();
            }
            // If the cursor is unset, more than 250 ms behind, or ahead of now, it jumps to 40 ms
            // before now (never below 0) instead of catching up.
            if (_cursorPs < 0 || nowPs - _cursorPs > 250_000_000_000L || _cursorPs > nowPs)
                                    _cursorPs = Math.Max(0, nowPs - 40_000_000_000L);
            t0 = _cursorPs;
            // For example, 1024 samples at 48 kHz give about 21,333,333,333 ps.
            periodPs = (long)(numSamples * 1e12 / sampleRate);
            _cursorPs += periodPs;
            var t1 = t0 + periodPs;
            // Every write stamped before the buffer end is taken, including writes older than t0;
            // later writes wait for a following call.
            var dueAy = new List<(long T, byte Chip, byte Addr, byte Val)>();
            while (_ayQueue.Count > 0 && _ayQueue.Peek().T < t1) dueAy.Add(_ayQueue.Dequeue());
            ayWrites = dueAy.ToArray();
            var dueDac = new List<(long T, float V)>();
            while (_dacQueue.Count > 0 && _dacQueue.Peek().T < t1) dueDac.Add(_dacQueue.Dequeue());
            dacWrites = dueDac.ToArray();
        }

        foreach (var w in ayWrites)
        {
            // Writes from before t0 clamp to index 0.
            var i = (long)((w.T - t0) * (double)sampleRate / 1e12);
            _ay[w.Chip].WriteRegisterAt(Math.Clamp(i, 0, numSamples - 1), w.Addr, w.Val);
        }
        var first = _sbuf0.AsSpan(0, numSamples);
        var second = _sbuf1.AsSpan(0, numSamples);
        _ay[0].Render(first, sampleRate);
        _ay[1].Render(second, sampleRate);
        // Each chip is scaled by AyVolume/32768, so at 0.6 two full-scale chips can sum past ±1
        // before Render's clamp.
        var gain = (float)_o.AyVolume / 32768f;
        for (var i = 0; i < numSamples; i++) mix[i] = (first[i] + second[i]) * gain;   // the two AY outputs, mixed equally

        // A first-order high-pass removes the DAC's DC offset.
        var coeff = Math.Exp(-50.26548245743669 / sampleRate);
        // Each output sample averages the stepwise DAC level over its span: half at 0 and half at
        // 0.5 gives 0.25. At 48 kHz, coeff is about 0.99895.
        var psPerSample = 1e12 / sampleRate;
        var d = 0;
        var v = _dacCur;
        var ampScale = (float)_o.DacVolume;
        for (var i = 0; i < numSamples; i++)
        {
            var s0 = t0 + (long)(i * psPerSample);
            var end = t0 + (long)((i + 1) * psPerSample);
            double acc = 0;
            var prev = s0;
            for (; d < dacWrites.Length && dacWrites[d].T < end; d++)
            {
                var at = Math.Max(dacWrites[d].T, s0);
                acc += v * (at - prev);
                prev = at;
                v = dacWrites[d].V;
            }
            acc += v * (end - prev);
            var amplitude = acc / Math.Max(1, end - s0);
            // This is y = x − x_prev + coeff·y_prev, so a constant level decays by coeff each
            // sample.
            var dc = amplitude - _dcX + coeff * _dcY;
            // Tiny outputs are flushed to exactly zero, so a held level settles to silence.
            if (Math.Abs(dc) < 1e-12) dc = 0;
            _dcX = amplitude; _dcY = dc;
            mix[i] += (float)(dc * ampScale);
        }
        // The final level is kept, and the next buffer starts out holding it.
        _dacCur = v;
        if (_o.SpeechEnabled && _o.SpeechVolume > 0)
        {
            if (_spbuf.Length < numSamples) _spbuf = new float[numSamples];
            var sp = _spbuf.AsSpan(0, numSamples);
            sp.Clear();
            // Speech renders from the same t0, so it stays aligned with the AY and DAC parts.
            Speech.Render(sp, sampleRate, t0);
            var spVol = (float)_o.SpeechVolume;
            for (var i = 0; i < numSamples; i++) mix[i] += sp[i] * spVol;
        }
    }
    public List<(long T, byte V)> CommandLog { get; } = [];
}

/// <summary>
/// Clocks and mix levels of the sound board.
/// </summary>
public sealed class Mach3SoundOptions
{
    public long CpuClockHz { get; set; } = 1_000_000;
    public int AyClockHz { get; set; } = 2_000_000;
    /// <summary>
    /// The clock that SetTimer's divisor counts; CpuClockHz drives both 6502s and AyClockHz drives
    /// both AY chips.
    /// </summary>
    public long TimerClockHz { get; set; } = 250_000;
    /// <summary>External clock of the speech chip.</summary>
    public long SpeechClockHz { get; set; } = 3_120_000;
    public bool SpeechEnabled { get; set; } = true;
    /// <summary>AY mix level.</summary>
    public double AyVolume { get; set; } = 0.6;
    /// <summary>Scale of the high-passed DAC output.</summary>
    public double DacVolume { get; set; } = 0.4;
    /// <summary>Speech mix level.</summary>
    public double SpeechVolume { get; set; } = 0.4;
}
