using RennoRex.Core;
using RennoRex.Laserdisc;
using RennoRex.M6502;
using RennoRex.M6809;
using RennoRex.Machine.Memory;
using RennoRex.Machine.Scheduling;
using RennoRex.Sound;

namespace RennoRex.Boards.Firefox;

/// <summary>
/// The Firefox board: a 6809 main CPU with a banked ROM window, 12 KB of RAM, 256 bytes of NVRAM,
/// the panel inputs and stick ADCs, the laserdisc player interface, and a 6502 sound CPU with four
/// POKEYs and a speech chip — all driven by a single deterministic scheduler.
/// </summary>
public sealed class FirefoxBoard
{
    /// <summary>0x0000-0x2FFF main RAM.</summary>
    public const int RamSize = 12 * 1024;

    /// <summary>The program's fuel count in main RAM.</summary>
    public const int FuelAddress = 0x7F;

    // One-byte pages: the I/O and latch addresses are decoded one by one.
    private readonly AddressSpace _mem = new(16, 0, 0xFF);
    private readonly AddressSpace _sndMem = new(16, 0, 0xFF);
    private readonly MachineScheduler _machine;
    private readonly byte[] _ram;
    private readonly byte[] _nvram = new byte[256];
    private readonly byte[] _outLatch = new byte[256];
    private readonly byte[] _banks;
    private readonly byte[] _sndRam;
    private readonly byte[] _snd0800 = new byte[256];
    private readonly object _audioLock = new();
    /// <summary>
    /// Both arrays are indexed by the enum value, so the members must be numbered 0 to N-1.
    /// </summary>
    private readonly bool[] _held = new bool[Enum.GetValues<FirefoxButton>().Length];
    private readonly int[] _holdLeft = new int[Enum.GetValues<FirefoxButton>().Length];
    private readonly byte[] _adc = { 0x80, 0x80 };
    private readonly Pokey[] _pokey = new Pokey[4];
    private readonly InterruptLine _irq, _firq, _sndIrq, _sndNmi;
    private ISpeechChip _speech;
    private readonly HashSet<(int, bool)> _unmappedSeen = new();
    public List<byte> SoundCommandLog { get; } = new();
    public long[] PokeyWrites { get; } = new long[4];

    /// <summary>User gain for the POKEY mix, applied as each chip's master volume.</summary>
    public float ChipVolume { get; set; } = 0.5f;

    /// <summary>User speech-voice gain.</summary>
    public float SpeechVolume { get; set; } = 2.0f;

    // Machine-time speech: the chip is clocked by machine time into a ring, and RenderAudio
    // consumes that ring after a fixed lag.
    private short[] _spRing = Array.Empty<short>();
    private long _spWritten; // samples written to the ring so far
    private long _spRead;    // samples consumed from the ring so far
    private int _spRate;     // monitor rate; 0 = real-time mode (no speech ring wired)
    private int _spLagSamples;
    private long _spPad;     // output samples to emit as silence before consuming the ring
    private long _spProduced;

    private short[] _chipScratch = new short[1024];
    private short[] _mixS = new short[1024];
    private int[] _accL = new int[1024];
    private int[] _accR = new int[1024];
    private bool _soundHeld = true;

    public FirefoxBoard(FirefoxRoms roms, IDiscTransport transport,
        FirefoxOptions? options = null, ISpeechChip? speech = null) : this(
        roms,
        _ => transport,
        options,
        speech)
    { }
    private int _bankReg;
    private int _adcSel;
    private int _irqCount;
    private bool _syncBit;
    private bool _serviceMode;
    private bool _cmdPending, _replyFull, _strobePrev;
    private byte _cmdLatch, _replyLatch, _speechLatch;

    private FirefoxBoard(FirefoxRoms roms, Func<FirefoxBoard, IDiscTransport> transportFactory,
        FirefoxOptions? options, ISpeechChip? speech)
    {
        Options = options ?? new FirefoxOptions();
        // The sizes match the windows: 0xC000 bytes cover 0x4000-0xFFFF, and 0x8000 bytes cover
        // the sound CPU's 0x8000-0xFFFF.
        if (roms.Main.Length != FirefoxGame.MainSize) throw new ArgumentException($"the main program ROM must be {FirefoxGame.MainSize} bytes", nameof(roms));
        if (roms.Banks.Length != FirefoxGame.BanksSize) throw new ArgumentException($"the banked ROM image must be {FirefoxGame.BanksSize} bytes", nameof(roms));
        if (roms.Sound.Length != FirefoxGame.SoundSize) throw new ArgumentException($"the sound program ROM must be {FirefoxGame.SoundSize} bytes", nameof(roms));

        _banks = roms.Banks;
        _speech = speech ?? new Tms5220Speech(640_000);

        _machine = new MachineScheduler("firefox") { QuantumPs = 250_000_000 };
        // The arguments are swapped because the rate is the inverse of the Num/Den period.
        _machine.SetFrameRate(Options.FieldPeriodDen, Options.FieldPeriodNum);

        // ---- Main address space. ----
        _mem.MapRom(0x4000, 0xFFFF, roms.Main);
        _ram = _mem.MapRam(0x0000, RamSize - 1);

        _mem.MapWrite(0x2F00, 0x2F00, (_, v) => { PageRegister = v; Video.Page = v; });
        // The 0x3000-0x3FFF window shows one 4 KB bank chosen by the low 5 bits of the bank
        // register. 32 banks of 0x1000 bytes fill the 0x20000-byte image. For example, bank 3 at
        // offset 0x010 reads image byte 0x3010.
        _mem.MapRead(RamSize, 0x3FFF, off => _banks[((_bankReg & 0x1F) << 12) | off]);

        _mem.MapRam(0x4000, 0x40FF, _nvram);
        // Every NVRAM write marks the image dirty so the host knows to persist it.
        _mem.MapWrite(0x4000, 0x40FF, (off, v) => { _nvram[off] = v; NvramDirty = true; });
        _mem.MapRead(0x4100, 0x4100, _ => ReadButtons());
        _mem.MapRead(0x4101, 0x4101, _ => ReadStatus());
        _mem.MapRead(0x4102, 0x4102, _ =>
        {
            // Bit 7 reads low while the player has a byte ready. The other bits read 1.
            byte v = (byte)(0x7F | (Player.ByteReady ? 0 : 0x80));
            IoTrace?.Invoke($"R 4102 -> {v:X2}");
            return v;
        });
        _mem.MapRead(0x4103, 0x4103, _ => Options.Dip4103);
        _mem.MapRead(0x4104, 0x4104, _ => Options.Dip4104);
        _mem.MapRead(0x4105, 0x4105, _ =>
        {
            IoTrace?.Invoke($"R 4105 -> {Player.Latch:X2}");
            return Player.Latch;
        });
        _mem.MapRead(0x4106, 0x4106, _ => ReadReply());
        _mem.MapRead(0x4107, 0x4107, _ => _adc[_adcSel]);
        _mem.MapRead(0x4108, 0x42FF, off =>
        {
            // off is relative to 0x4108.
            int a = 0x4108 + off;
            // 0x4200-0x42FF is the output latch; nothing else is decoded here.
            if (a < 0x4200)
            {
                UnmappedAccesses++;
                LastUnmapped = a;
                // The distinct-address set is capped at 64 entries. The counter keeps counting
                // past that.
                if (_unmappedSeen.Count < 64) _unmappedSeen.Add((a, false));
            }
            return 0xFF;
        });
        _mem.MapWrite(0x4200, 0x42FF, (off, v) => WriteOutput(off, v));
        _mem.UnmappedAccess = (a, w) =>
        {
            UnmappedAccesses++;
            LastUnmapped = a;
            if (_unmappedSeen.Count < 64) _unmappedSeen.Add((a, w));
        };

        Cpu = new M6809Cpu(_mem);
        Main = _machine.AddCpu("6809-main", new M6809CpuCore(Cpu), Options.MainClockHz);
        _irq = Main.AddInterrupt("irq", CpuLine.Irq, InterruptMode.Level);
        _firq = Main.AddInterrupt("player", CpuLine.Firq, InterruptMode.Level);

        // ---- Sound address space. ----
        _sndRam = _sndMem.MapRam(0x0000, 0x07FF);
        _sndMem.MapRead(0x0800, 0x08FF, off => SoundLatchRead(off));
        _sndMem.MapWrite(0x0800, 0x08FF, (off, v) => SoundLatchWrite(off, v));
        // The read has a side effect: it consumes the command.
        _sndMem.MapRead(0x1000, 0x1000, _ => { _cmdPending = false; return _cmdLatch; });
        _sndMem.MapWrite(0x1800, 0x1800, (_, v) => { _replyLatch = v; _replyFull = true; });
        _sndMem.MapRead(0x2000, 0x3FFF, off => PokeyRead(off));
        _sndMem.MapWrite(0x2000, 0x3FFF, (off, v) => PokeyWrite(off, v));
        _sndMem.MapRom(0x8000, 0xFFFF, roms.Sound);
        _sndMem.UnmappedAccess = (_, _) => SoundUnmappedAccesses++;

        SoundCpu = new M6502Cpu(_sndMem);
        Sound = _machine.AddCpu("6502-sound", new M6502CpuCore(SoundCpu), Options.SoundClockHz);
        _sndIrq = Sound.AddInterrupt("timer", CpuLine.Irq, InterruptMode.Level);
        _sndNmi = Sound.AddInterrupt("command", CpuLine.Nmi, InterruptMode.Edge);

        for (int i = 0; i < 4; i++) _pokey[i] = new Pokey(Options.PokeyClockHz);

        // _machine is already set here, which a transport factory such as the simulated one relies
        // on to read machine time.
        Transport = transportFactory(this);
        Player = new FirefoxPlayer(Transport, Options.PlayerTiming);
        Video = new FirefoxVideo(roms.Gfx0, roms.Gfx1, roms.Chars, _ram) { Options = Options };

        // The field period is FieldPeriodNum/FieldPeriodDen, passed to the device as a ratio.
        MachineTime.NthPeriodPs(1, Options.FieldPeriodNum, Options.FieldPeriodDen);
        Field = new VBlankDevice("field", Options.FieldPeriodNum, Options.FieldPeriodDen)
        {
            VBlankStarted = OnFieldStart,
        };
        // When the IRQ rate is a whole multiple of the field rate, derive its period exactly from
        // the field period; otherwise fall back to a period expressed in millihertz.
        double perField = Options.IrqHz * Options.FieldPeriodNum / (double)Options.FieldPeriodDen;
        long whole = (long)Math.Round(perField);
        IrqTimer = Math.Abs(perField - whole) < 0.01 * Math.Max(1, whole) && whole >= 1
            ? new VBlankDevice("irq", Options.FieldPeriodNum, Options.FieldPeriodDen * whole)
            : new VBlankDevice("irq", 1000, Math.Max(1, (long)Math.Round(Options.IrqHz * 1000.0)));
        IrqTimer.VBlankStarted = OnIrqTick;
        _machine.AddDevice(IrqTimer);
        _machine.AddDevice(Field);

        // The sound CPU's periodic timer IRQ at SoundIrqHz.
        SoundTimer = new VBlankDevice("sound-irq", 1000, Math.Max(1,
            (long)Math.Round(Options.SoundIrqHz * 1000.0)))
        {
            VBlankStarted = () => _sndIrq.Assert(),
        };
        _machine.AddDevice(SoundTimer);

        Reset();
    }

    /// <summary>
    /// A board whose disc is simulated over the given frame range and timed by the machine clock,
    /// so the game runs without a physical disc.
    /// </summary>
    public static FirefoxBoard CreateSimulated(FirefoxRoms roms, FirefoxOptions? options = null,
        ISpeechChip? speech = null, int firstFrame = 1, int lastFrame = 54084)
        => new(roms, self => new SimulatedDiscTransport(() => self._machine.CurrentTimePs,
            firstFrame, lastFrame), options, speech);

    public FirefoxOptions Options { get; }
    public M6809Cpu Cpu { get; }
    public M6502Cpu SoundCpu { get; }
    public MachineCpu Main { get; }
    public MachineCpu Sound { get; }
    public MachineScheduler Machine => _machine;
    public VBlankDevice Field { get; }
    public VBlankDevice IrqTimer { get; }
    public VBlankDevice SoundTimer { get; }
    public IDiscTransport Transport { get; }
    public FirefoxPlayer Player { get; }
    public FirefoxVideo Video { get; }
    public ISpeechChip Speech => _speech;
    public AddressSpace MainMemory => _mem;
    public AddressSpace SoundMemory => _sndMem;
    public ReadOnlySpan<byte> Ram => _ram;
    public ReadOnlySpan<byte> OutputLatches => _outLatch;
    public ReadOnlySpan<byte> SoundRam => _sndRam;
    public ReadOnlySpan<byte> Nvram => _nvram;

    public bool NvramDirty { get; private set; }
    public void ClearNvramDirty() => NvramDirty = false;

    /// <summary>The platform's battery-save path: the 0x4000-0x40FF RAM backs the game's own
    /// settings, so it persists between runs instead of resetting every launch.</summary>
    public void LoadNvram(ReadOnlySpan<byte> data)
    {
        Array.Clear(_nvram);
        data[..Math.Min(data.Length, _nvram.Length)].CopyTo(_nvram);

        // An all-zero or empty image is left cleared and gets no DIP bytes. Data longer than 256
        // bytes is cut off, and shorter data leaves the rest zero.
        if (data.ContainsAnyExcept((byte)0))
            SyncNvramWithDips();

        NvramDirty = false;
    }

    /// <summary>Keep the live NVRAM mirror of cabinet DIPs consistent with the external panel:
    /// writes both DIP bytes and their checksum into the two NVRAM copies.</summary>
    public void SyncNvramWithDips()
    {
        byte dipA = Options.Dip4103;
        byte dipB = Options.Dip4104;
        byte[] factory = { dipA, dipB, 0x00 };
        // The checksum is an add with end-around carry: any carry out of bit 7 is added back in.
        // For example, 0x11 + 0xF0 = 0x101 becomes 0x02, then + 0x20 gives 0x22, and + 0x00 leaves
        // 0x22.
        int sum = 17;
        foreach (byte v in factory)
        {
            sum += v;
            if (sum > 0xFF)
                sum = (sum & 0xFF) + 1;
        }
        byte crc = (byte)sum;

        // The two copies, at 0-3 and at 247-250, are written identically.
        _nvram[0] = _nvram[247] = dipA;
        _nvram[1] = _nvram[248] = dipB;
        _nvram[2] = _nvram[249] = 0;
        _nvram[3] = _nvram[250] = crc;
    }

    public long NowPs => _machine.CurrentTimePs;
    public long Fields => Field.Count;
    public byte PageRegister { get; private set; }
    public int BankRegister => _bankReg;
    public long UnmappedAccesses { get; private set; }
    public int LastUnmapped { get; private set; }
    public IReadOnlyCollection<(int Address, bool Write)> UnmappedSeen => _unmappedSeen;
    public long SoundUnmappedAccesses { get; private set; }
    public long WatchdogKicks { get; private set; }
    public long SoundCommands { get; private set; }
    public byte LastSoundCommand { get; private set; }
    public long SoundReplies { get; private set; }
    public event Action<long, byte>? SoundCommandSent;
    public long SpeechBytes { get; private set; }
    public Action<long, int, int, byte>? PokeyWriteHook { get; set; }
    public Action<long, int, byte>? LatchWriteHook { get; set; }
    /// <summary>True while the sound CPU is held in reset (the default — the game releases it by
    /// writing 0 to 0x4281).</summary>
    public bool SoundHeldInReset => _soundHeld;

    // ------------------------------------------------------------------ reset

    public void Reset()
    {
        Array.Clear(_ram);
        Array.Clear(_sndRam);
        Array.Clear(_snd0800);
        Array.Clear(_outLatch);
        Array.Clear(_held);
        Array.Clear(_holdLeft);
        _adc[0] = _adc[1] = 0x80;
        _adcSel = _bankReg = PageRegister = 0;
        Video.Page = 0;
        _irqCount = 0;
        _syncBit = false;
        _soundHeld = true;
        _cmdPending = _replyFull = false;
        _cmdLatch = _replyLatch = _speechLatch = 0;
        _strobePrev = false;
        SpeechBytes = SoundReplies = SoundCommands = WatchdogKicks = 0;
        SoundCommandLog.Clear();
        Array.Clear(PokeyWrites);
        // Locked because RenderAudio uses the POKEYs and the speech chip.
        lock (_audioLock)
        {
            foreach (var pk in _pokey)
            {
                pk.Reset(); pk.MasterVolume = ChipVolume;
            }

            _speech.Reset();
            if (_spRate != 0)
            {
                _spProduced = 0;
                _spWritten = 0;
                ResyncSpeechLocked();
            }
        }
        Player.Reset();
        _machine.Reset();
        // The sound CPU stays held until the game releases it through the 0x4281 latch.
        Sound.Enabled = false;
        Video.Snapshot();
    }

    /// <summary>Swap the speech engine.</summary>
    public void SetSpeech(ISpeechChip speech)
    {
        lock (_audioLock)
        {
            _speech = speech;
            speech.Reset();
            if (_spRate != 0) ResyncSpeechLocked();
        }
    }

    // ------------------------------------------------------------------ running

    /// <summary>
    /// Advance the whole board to an absolute machine time. With machine-time speech enabled, the
    /// scheduler runs in steps of at most 1 ms and speech is brought up to date after each step.
    /// </summary>
    public void RunUntil(long ps)
    {
    if (_spRate == 0) { _machine.RunUntil(ps); return; }
    while (_machine.CurrentTimePs < ps)
    {
        // Each step is 1 ms, so each speech catch-up is only a few dozen samples.
        _machine.RunUntil(Math.Min(ps, _machine.CurrentTimePs + MachineTime.PsPerMillisecond));
        AdvanceSpeech();
    }
    }

    /// <summary>
    /// Enable the speech ring and switch RenderAudio to ring consumption. Call before the first
    /// audio pull, at the monitor's rate. The lag is the output-side target depth in milliseconds.
    /// </summary>
    public void EnableMachineTimeSpeech(int sampleRate, int lagMs = 40)
    {
        lock (_audioLock)
        {
            // 2^17 samples, a power of two so indices wrap with Length - 1. That is about 2.7 s at
            // 48 kHz.
            _spRing = new short[1 << 17];
            _spRate = sampleRate;
            // For example, 48000 Hz with 40 ms gives 1920 samples.
            _spLagSamples = sampleRate * lagMs / 1000;
            // Dividing picoseconds down to microseconds before multiplying by the rate keeps the
            // product inside a long. For example, 2 s is 2e12 ps, which gives 2e6 µs, times 48000
            // and divided by 1e6, giving 96000 samples. Multiplying first would overflow after
            // about 190 s at 48 kHz.
            _spProduced = _machine.CurrentTimePs / 1_000_000L * sampleRate / 1_000_000L;
            ResyncSpeechLocked();
        }
    }

    /// <summary>Drop pending chip samples and rebuild the output-side buffer — for after a seek or
    /// speech enable, where the chip has jumped and the queued audio is stale.</summary>
    public void ResyncSpeech()
    {
        lock (_audioLock) ResyncSpeechLocked();
    }

    private void ResyncSpeechLocked()
    {
        // Unread chip samples are discarded, and output is silence for one lag before the ring is
        // consumed again.
        _spRead = _spWritten;
        _spPad = _spLagSamples; // hold for the lag before consuming the next chip sample
    }

    /// <summary>
    /// Clock the chip forward to the machine's current time at the monitor rate and append the
    /// samples to the ring, never catching up more than 4800 samples at once.
    /// </summary>
    private void AdvanceSpeech()
    {
        // Same picosecond-to-sample conversion as at enable time. The target is the count of
        // samples owed up to the current machine time.
        long target = _machine.CurrentTimePs / 1_000_000L * _spRate / 1_000_000L;
        const long keep = 4800;
        // When the chip falls more than 4800 samples behind (100 ms at 48 kHz), the older samples
        // are skipped rather than rendered in one burst.
        if (target - _spProduced > keep) _spProduced = target - keep;
        int n = (int)(target - _spProduced);
        // Zero when machine time has not advanced a whole output sample since the last call.
        if (n <= 0) return;
        // _spTmp only grows.
        if (_spTmp.Length < n) _spTmp = new short[n];
        var seg = _spTmp.AsSpan(0, n);
        lock (_audioLock)
        {
            _speech.Render(seg, _spRate);
            for (int i = 0; i < n; i++)
                _spRing[(int)((_spWritten + i) & (_spRing.Length - 1))] = seg[i];
            _spWritten += n;
        }
        _spProduced += n;
    }

    private short[] _spTmp = new short[512];

    /// <summary>
    /// Called only under _audioLock from RenderAudio. The ring length is a power of two, so masking
    /// wraps the index.
    /// </summary>
    private void ReadSpeech(Span<short> dst)
    {
        int mask = _spRing.Length - 1;
        for (int i = 0; i < dst.Length; i++)
        {
            if (_spPad > 0)
            {
                _spPad--;
                dst[i] = 0;
            }
            else if (_spRead >= _spWritten)
            {
                // An underrun re-arms the full lag of silence, so the ring refills to depth
                // instead of producing one-sample gaps.
                dst[i] = 0;    // underrun: pad and wait for the lag to refill
                _spPad = _spLagSamples;
            }
            else
            {
                // Bounds latency. With a 1920-sample lag, a backlog above 6720 makes the read
                // position jump to 1920 samples behind the write position.
                if (_spWritten - _spRead > _spLagSamples + 4800)
                    _spRead = _spWritten - _spLagSamples;
                dst[i] = _spRing[_spRead & mask];
                _spRead++;
            }
        }
    }

    /// <summary>Run the board forward by a machine-time interval.</summary>
    public void RunFor(long ps) => RunUntil(_machine.NowPs + ps);

    /// <summary>Run the board forward by a number of seconds of machine time.</summary>
    public void RunSeconds(double seconds) => RunFor(MachineTime.FromSeconds(seconds));

    /// <summary>Run by a number of output fields.</summary>
    public void RunFields(int fields)
    {
        // Runs in 1 ms steps, so it can overshoot the target field by up to one step.
        long until = Field.Count + fields;
        while (Field.Count < until) RunFor(MachineTime.PsPerMillisecond);
    }

    // ------------------------------------------------------------------ timers

    private void OnFieldStart()
    {
        // Hold countdowns are measured in fields.
        for (int i = 0; i < _holdLeft.Length; i++) if (_holdLeft[i] > 0) _holdLeft[i]--;
        // The fuel cheat: a fuel count (BCD) below its start value of 80 is filled up again.
        if (Options.UnlimitedFuelTimer && _ram[FuelAddress] is > 0 and < 0x80) _ram[FuelAddress] = 0x80;
        if (Player.Tick())
        {
            _firq.Assert();
            IoTrace?.Invoke($"FIRQ");
        }
        Video.Snapshot();
    }

    private void OnIrqTick()
    {
        // The count is taken before the increment, so the trace prints _irqCount - 1, which is the
        // same index. The sync bit is true on every fourth IRQ, shifted by SyncIrqOffset. With an
        // offset of 1, IRQs 1, 5, 9 and so on set it.
        _syncBit = ((_irqCount++ - Options.SyncIrqOffset) & 3) == 0;
        _irq.Assert();
        IoTrace?.Invoke($"IRQ#{_irqCount - 1} sync={_syncBit}");
    }

    // ------------------------------------------------------------------ panel inputs

    public void SetButton(FirefoxButton button, bool pressed)
    {
        int i = (int)button;
        bool was = _held[i];
        _held[i] = pressed;
        // Only a new press starts the countdown. Enum members from CoinLeft onward get the coin
        // pulse length, so coin entries must stay after CoinLeft in the enum.
        if (pressed && !was)
            _holdLeft[i] = (int)button >= (int)FirefoxButton.CoinLeft
                ? Options.CoinPulseFields : Options.ButtonMinFields;
    }

    /// <summary>
    /// A press shorter than its minimum still reads as pressed until the per-field countdown ends.
    /// </summary>
    public bool GetButton(FirefoxButton button)
        => _held[(int)button] || _holdLeft[(int)button] > 0;

    public void ReleaseAllInputs()
    {
        // Pending minimum-hold countdowns are left running, so a short press still completes.
        Array.Clear(_held);
        _adc[0] = _adc[1] = 0x80; // centred
    }

    /// <summary>The stick ADCs: 0x80-centred bytes, axis0 = x, axis1 = y.</summary>
    public void SetStick(byte x, byte y) { _adc[0] = x; _adc[1] = y; }
    public (byte X, byte Y) Stick => (_adc[0], _adc[1]);

    /// <summary>4100: panel buttons, active low.</summary>
    public byte ReadButtons()
    {
        int v = 0xFF;
        if (GetButton(FirefoxButton.LeftTrigger))  v &= ~0x80;
        if (GetButton(FirefoxButton.RightTrigger)) v &= ~0x40;
        if (GetButton(FirefoxButton.LeftThumb))    v &= ~0x20;
        if (GetButton(FirefoxButton.RightThumb))   v &= ~0x10;
        // D2 is the service switch, active low.
        if (_serviceMode)                          v &= ~0x04;
        return (byte)v;
    }

    /// <summary>4101: coin switches (active low), the sync bit and the sound command/reply flags.</summary>
    public byte ReadStatus()
    {
        // Bits 0-4 idle high (coins are active low). Bits 5-7 start low and are set only by the
        // flags below.
        int v = 0x1F;
        if (GetButton(FirefoxButton.CoinLeft))  v &= ~0x01;
        if (GetButton(FirefoxButton.CoinRight)) v &= ~0x02;
        if (GetButton(FirefoxButton.CoinAux))   v &= ~0x04;
        if (_syncBit)   v |= 0x20;
        // Each poll while a command is pending costs the main CPU just over one scheduler quantum
        // of cycles. For example, at 1 MHz, 1e6 × 250e6 / 1e12 = 250, plus 1, gives 251 cycles.
        if (_cmdPending) { v |= 0x80; Main.StealCycles((int)(Options.MainClockHz
            * _machine.QuantumPs / MachineTime.PsPerSecond) + 1); }
        if (_replyFull)  v |= 0x40;
        return (byte)v;
    }

    // ------------------------------------------------------------------ service mode

    /// <summary>The service/test switch.</summary>
    public bool ServiceMode => _serviceMode;
    public bool ToggleServiceMode() => _serviceMode = !_serviceMode;
    public void SetServiceMode(bool on) => _serviceMode = on;

    private byte ReadReply()
    {
        // Reading the reply clears the full flag, so any read of 0x4106 consumes it.
        _replyFull = false;
        SoundReplies++;
        return _replyLatch;
    }

    // ------------------------------------------------------------------ 42xx output latch

    /// <summary>Optional trace of selected I/O accesses and interrupts.</summary>
    public Action<string>? IoTrace { get; set; }

    private void WriteOutput(int offset, byte v)
    {
        _outLatch[offset] = v;
        if (IoTrace != null && offset is (0x00 or 0x08 or 0x18 or 0x87 or 0xA0))
            IoTrace.Invoke($"W 42{offset:X2} = {v:X2}");
        switch (offset)
        {
            // IRQ and FIRQ are level lines. They stay asserted until the game writes these
            // addresses.
            case 0x00: _irq.Clear(); break;                     // /CLEAR_INT_A
            case 0x08: _firq.Clear(); break;                    // /CLEAR_INT_B
            case 0x10: WatchdogKicks++; break;                  // watchdog
            case 0x18: Player.Strobe(); break;                  // player strobe
            case 0x20: _adcSel = 0; break;
            case 0x21: _adcSel = 1; break;
            // A nonzero value holds the sound CPU in reset, and zero releases it.
            case 0x81: SoundResetLine(v != 0); break;
            case 0x87 when v == 0xFF:
                // Hand the byte latched at 0x42A0 to the player.
                Player.WriteCommandByte(_outLatch[0xA0]);
                break;
            // The whole byte is stored, but the bank window uses only its low 5 bits.
            case 0x90: _bankReg = v; break;
            case 0x98: SoundCommandWritten(v); break;
        }
    }

    // ------------------------------------------------------------------ sound CPU

    private void SoundResetLine(bool held)
    {
        // While held, the flags and the timer IRQ are cleared so nothing is pending at release.
        if (held)
        {
            _soundHeld = true;
            Sound.Enabled = false;
            _cmdPending = _replyFull = false;
            _sndIrq.Clear();
        }
        else if (_soundHeld)
        {
            _soundHeld = false;
            // Releasing reset restarts the sound CPU from its reset vector.
            Sound.Core.Reset();
            Sound.Enabled = true;
        }
    }

    /// <summary>Inject a byte as if the main CPU had written the sound command latch (0x4298).</summary>
    public void SendSoundCommand(byte command) => SoundCommandWritten(command);

    private void SoundCommandWritten(byte v)
    {
        SoundCommands++;
        LastSoundCommand = v;
        if (SoundCommandLog.Count < 4096) SoundCommandLog.Add(v);
        SoundCommandSent?.Invoke(_machine.CurrentTimePs, v);
        // Dropped while the sound CPU is held in reset.
        if (_soundHeld) return;
        _cmdLatch = v;
        _cmdPending = true;
        // A pulse NMI per command. Reading 0x1000 takes the byte and clears the pending flag.
        _sndNmi.Assert();
    }

    private byte SoundLatchRead(int offset)
    {
        // Offset 0x80 reads back live status instead of the stored byte. Other offsets return the
        // last value written.
        if (offset == 0x80)
        {
            int v = (_cmdPending ? 0x80 : 0) | (_replyFull ? 0x40 : 0)
                    | (Options.SoundStatusBit4 ? 0x10 : 0);
            // D2 reflects the speech chip's ready line, in the configured polarity.
            if (_speech.Ready == Options.SpeechReadyIsHigh) v |= 0x04;
            return (byte)v;
        }
        return _snd0800[offset];
    }

    private void SoundLatchWrite(int offset, byte v)
    {
        _snd0800[offset] = v;
        LatchWriteHook?.Invoke(_machine.CurrentTimePs, offset, v);
        switch (offset)
        {
            case 0x82: _speechLatch = v; break;                 // speech data byte
            case 0x80:
            {
                // The latched speech byte is written on the falling edge of D0.
                bool strobe = (v & 1) != 0;
                if (_strobePrev && !strobe)
                {
                    SpeechBytes++;
                    lock (_audioLock)
                    {
                        _speech.WriteData(_speechLatch);
                    }
                }
                _strobePrev = strobe;
                break;
            }
            case 0x97: _sndIrq.Clear(); break;                  // timer IRQ acknowledge
        }
    }

    // Four POKEYs at 0x2000-0x3FFF, 0x800 bytes apart: chip = offset>>11 & 3.

    private int ChipOf(int offset) => (offset >> 11) & 3;

    private byte PokeyRead(int offset)
    {
        lock (_audioLock)
        {
            return _pokey[ChipOf(offset)].Read(offset & 0x0F);
        }
    }

    private void PokeyWrite(int offset, byte v)
    {
        int chip = ChipOf(offset), reg = offset & 0x0F;
        PokeyWrites[chip]++;
        PokeyWriteHook?.Invoke(_machine.CurrentTimePs, chip, reg, v);
        lock (_audioLock)
        {
            _pokey[chip].Write(reg, v);
        }
    }

    // ------------------------------------------------------------------ audio out

    /// <summary>Render one stereo buffer: POKEYs 0-1 on the left, 2-3 on the right, speech
    /// centred. Speech comes from the machine-time ring when it was enabled at this rate (see
    /// <see cref="EnableMachineTimeSpeech"/>), otherwise it is rendered directly.</summary>
    public void RenderAudio(Span<short> stereo, int sampleRate)
    {
        int n = stereo.Length / 2;
        if (n == 0) return;
        if (_chipScratch.Length < n)
        {
            // The mix buffers only grow.
            _chipScratch = new short[n]; _mixS = new short[n];
            _accL = new int[n]; _accR = new int[n];
        }
        // _chipScratch is reused for each chip in turn. The accumulators hold the sums.
        var mixC = _chipScratch.AsSpan(0, n);
        var sp = _mixS.AsSpan(0, n);
        var accL = _accL.AsSpan(0, n);
        var accR = _accR.AsSpan(0, n);
        accL.Clear(); accR.Clear();
        lock (_audioLock)
        {
            for (int i = 0; i < 4; i++)
            {
                // The volume is re-applied on every render, so a change takes effect on the next
                // buffer.
                _pokey[i].MasterVolume = ChipVolume;
                _pokey[i].Render(mixC, sampleRate);
                var acc = i < 2 ? accL : accR;
                for (int j = 0; j < n; j++) acc[j] += mixC[j];
            }
            // The ring samples are at _spRate, so any other output rate renders speech directly.
            if (_spRate != 0 && sampleRate == _spRate)
            {
                ReadSpeech(sp);
            }
            else _speech.Render(sp, sampleRate);
        }
        float sv = SpeechVolume;
        for (int i = 0; i < n; i++)
        {
            int s = (int)(sp[i] * sv);
            // Each side is the sum of its two chips, halved, plus the scaled speech, then clamped
            // to 16 bits.
            stereo[2 * i] = (short)Math.Clamp(accL[i] / 2 + s, -32768, 32767);
            stereo[2 * i + 1] = (short)Math.Clamp(accR[i] / 2 + s, -32768, 32767);
        }
    }
}
