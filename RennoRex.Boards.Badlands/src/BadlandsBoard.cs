using RennoRex.Laserdisc;
using RennoRex.M6809;
using RennoRex.Machine.Memory;
using RennoRex.Machine.Scheduling;

namespace RennoRex.Boards.Badlands;

/// <summary>
/// The Badlands board as the emulated 6809 sees it: 16 KiB of program at $C000, 3 KiB of RAM at
/// $4000 with the character map at its start, eight output latches at $1000-$1007, the watchdog
/// at $5800, the player port, the DIP switches and the inputs.
///
/// <para>Latch 4 enables the NMI, latch 6 the field IRQ and latch 7 the FIRQ; writing a 0 to
/// latch 6 or 7 also clears the pending interrupt. Latch 3 is the display enable and latch 5
/// the sound mute.</para>
/// </summary>
public sealed class BadlandsBoard
{
    /// <summary>
    /// The shoot window is two big-endian words in RAM: the low bound at $488D-$488E and the high
    /// bound at $488F-$4890.
    /// </summary>
    public const int WindowLowAddress = 0x488D;
    public const int WindowHighAddress = 0x488F;
    public const int FrameCounterAddress = 0x4805;
    public const int ProgramStart = 0xC000;
    public const int RamStart = 0x4000;
    /// <summary>
    /// 0xC00 bytes is 3 KiB, so RAM spans $4000-$4BFF and the window and frame-counter addresses
    /// fall inside it.
    /// </summary>
    public const int RamSize = 0xC00;
    public const int VideoPageSize = 0x400;

    private readonly byte[] _ram;
    private readonly InterruptLine _irq;
    private readonly InterruptLine _firq;
    private readonly InterruptLine _nmi;
    private readonly BadlandsPlayerPort _playerPort;
    private bool _nmiLatched;
    private readonly AddressSpace _mem = new(16, 0, 0xFF);
    private readonly Queue<(long TimePs, int Chip, byte Value)> _soundWrites = new();
    private readonly byte[] _latch = new byte[8];
    private byte _in = 0xFF;
    private long _windowCheckField = -10;

    /// <summary>Addresses the processor touched that no device claimed. Empty in a healthy run.</summary>
    public List<string> UnmappedLog { get; } = [];

    public BadlandsBoard(BadlandsRoms roms, IDiscTransport transport, BadlandsOptions? options = null)
    {
        Options = options ?? new BadlandsOptions();
        if (roms.Program == null || roms.Program.Length != BadlandsGame.ProgramSize)
        {
            throw new ArgumentException($"the program ROM must be {BadlandsGame.ProgramSize} bytes", nameof(roms));
        }

        Video = new BadlandsVideo(roms.Chars, roms.Palette);
        _machine = new MachineScheduler("badlands");
        // The rate is Den/Num: 60000/1001 is about 59.94 fields per second.
        _machine.SetFrameRate(Options.FieldPeriodDen, Options.FieldPeriodNum);

        _mem.MapRom(ProgramStart, 0xFFFF, roms.Program);
        _ram = _mem.MapRam(RamStart, RamStart + RamSize - 1);

        // ---- input ports ----
        _mem.MapRead(0x0000, 0x0000, _ => Options.DipB);
        _mem.MapRead(0x0800, 0x0800, _ => Options.DipA);
        _mem.MapRead(0x1000, 0x1000, _ => _playerPort.Read());
        // The other seven addresses beside the player port read as 0xFF.
        _mem.MapRead(0x1001, 0x1007, _ => 0xFF);
        _mem.MapRead(0x1800, 0x1800, _ => _in);

        // Reading the window-low byte marks the field in which the program last checked it.
        _mem.MapRead(WindowLowAddress, WindowLowAddress, _ => { _windowCheckField = Field?.Count ?? 0; return _ram[WindowLowAddress - RamStart]; });

        // $9FFF reads as zero.
        _mem.MapRead(0x9FFF, 0x9FFF, _ => 0);

        // ---- output latches ----
        _mem.MapWrite(0x0000, 0x0000, (_, v) => Sound(0, v));
        _mem.MapWrite(0x1800, 0x1800, (_, v) => Sound(1, v));
        _mem.MapWrite(0x0800, 0x0800, (_, v) => _playerPort.Write(v));
        // The mask turns $1000-$1007 into latch numbers 0-7, whether the handler gets an offset or
        // a full address.
        _mem.MapWrite(0x1000, 0x1007, (off, v) => WriteLatch(off & 7, v));

        // ---- watchdog: only counted ----
        _mem.MapWrite(0x5800, 0x5800, (_, _) => Watchdog++);

        _mem.UnmappedAccess = NoteUnmapped;
        Cpu = new M6809Cpu(_mem);
        Main = _machine.AddCpu("6809", new M6809CpuCore(Cpu), Options.CpuClockHz);
        _irq = Main.AddInterrupt("irq", CpuLine.Irq);
        _firq = Main.AddInterrupt("firq", CpuLine.Firq);
        // The player strobe is a pulsed NMI.
        _nmi = Main.AddInterrupt("player-strobe", CpuLine.Nmi, InterruptMode.Edge);

        Transport = transport;
        // The player takes its time from the machine clock, so disc delays follow simulated time,
        // not wall time.
        Player = new LaserdiscPlayer(Transport, () => _machine.CurrentTimePs, Options.Timing);
        _playerPort = new BadlandsPlayerPort(Player) { HitReplay = Options.HitReplay };

        // ---- time ----
        Field = new VBlankDevice("field", Options.FieldPeriodNum, Options.FieldPeriodDen)
        {
            VBlankStarted = OnField
        };
        _machine.AddDevice(Field);
        // The period is Num*2*FirqLines/(Den*525) s. Two fields hold 525 lines, so 32 lines is
        // 1001*64/(60000*525) s, about 2.03 ms, or roughly 8.2 FIRQs per field.
        _machine.AddDevice(new VBlankDevice("firq-16v",
            Options.FieldPeriodNum * 2 * (long)Options.FirqLines, Options.FieldPeriodDen * 525)
        {
            VBlankStarted = OnFirqEdge
        });

        // Reset runs last, once the player, port and devices it resets exist.
        Reset();
    }

    public BadlandsOptions Options { get; }
    public M6809Cpu Cpu { get; }
    public MachineCpu Main { get; }
    public MachineScheduler Machine => _machine;
    private readonly MachineScheduler _machine;
    public VBlankDevice Field { get; }
    public IDiscTransport Transport { get; }
    public LaserdiscPlayer Player { get; }
    public BadlandsPlayerPort PlayerPort => _playerPort;
    public BadlandsVideo Video { get; }

    /// <summary>The whole main RAM.</summary>
    public ReadOnlySpan<byte> Ram => _ram;

    /// <summary>The character map: the first 2 KiB of RAM.</summary>
    public ReadOnlySpan<byte> CharacterMap => _ram.AsSpan(0, 2048);

    /// <summary>The eight output latches, bit 0 of the last write to each.</summary>
    public ReadOnlySpan<byte> Latch => _latch;

    /// <summary>
    /// Big-endian: bytes 0x01, 0x2C read as 300.
    /// </summary>
    private int Word(int address) => (_ram[address - RamStart] << 8) | _ram[address - RamStart + 1];

    /// <summary>The program's big-endian frame counter word in RAM.</summary>
    public int FrameCounter => (_ram[FrameCounterAddress - RamStart] << 8) | _ram[FrameCounterAddress - RamStart + 1];

    /// <summary>
    /// True when the window-low byte was read within the last two fields and the frame counter
    /// lies between the window-low word (inclusive) and the window-high word (exclusive).
    /// </summary>
    public bool ShootWindowOpen
    {
        get
        {
            // A stale check (more than two fields old) closes the window even if the counter still
            // lies between the bounds.
            if (Field.Count - _windowCheckField > 2) return false;
            int t = FrameCounter;
            return t >= Word(WindowLowAddress) && t < Word(WindowHighAddress);
        }
    }

    /// <summary>How often the watchdog address was written.</summary>
    public long Watchdog { get; private set; }

    /// <summary>Each byte the program writes to the player port.</summary>
    public event Action<byte>? PlayerByteTaken
    {
        add => _playerPort.ByteTaken += value;
        remove => _playerPort.ByteTaken -= value;
    }

    public bool DisplayOn => _latch[3] != 0;
    public bool SoundMuted => _latch[5] != 0;

    public long NowPs => _machine.CurrentTimePs;
    public long Fields => Field.Count;
    /// <summary>Changes exactly once per vertical field: the composer's version key.</summary>
    public long VideoVersion => Field.Count;

    /// <summary>Accesses that hit nothing -- open bus. A healthy session has none.</summary>
    public long UnmappedAccesses { get; private set; }

    private void NoteUnmapped(int address, bool write)
    {
        UnmappedAccesses++;
        // The log keeps only the first 24 entries; the counter keeps counting past that.
        if (UnmappedLog.Count < 24) UnmappedLog.Add($"{(write ? "write" : "read")} {address:X4}");
    }

    /// <summary>Power-on: RAM, latches, inputs, the player port, the player, and the machine clock.</summary>
    public void Reset()
    {
        Array.Clear(_ram);
        Array.Clear(_latch);
        _in = 0xFF;
        _nmiLatched = false;
        _windowCheckField = -10;
        // The same lock as TakeSoundWrites, so a drain never sees a half-cleared queue.
        lock (_soundWrites)
        {
            _soundWrites.Clear();
        }
        _playerPort.Reset();
        Player.Reset();
        _machine.Reset();
    }

    /// <summary>Advances the machine to the given simulated time.</summary>
    public void RunUntil(long ps) => _machine.RunUntil(ps);

    /// <summary>
    /// The step is added to the current time, so the argument is a duration, not an absolute time.
    /// </summary>
    public void RunSeconds(double seconds) => RunUntil(_machine.NowPs + MachineTime.FromSeconds(seconds));

    private void OnField()
    {
        // Every field re-asserts the IRQ while latch 6 is set; only writing 0 to latch 6 clears
        // it.
        if (_latch[6] != 0) _irq.Assert();
        if (_latch[4] != 0
            && !_nmiLatched)
        {
            _nmiLatched = true;
            _nmi.Assert();  // once per enable; clearing latch 4 re-arms it
        }
    }

    private void OnFirqEdge()
    {
        if (_latch[7] != 0) _firq.Assert();
    }

    private void WriteLatch(int output, byte v)
    {
        // Only bit 0 of the written byte is kept, so 0xFE turns a latch off.
        byte b = (byte)(v & 1);
        _latch[output] = b;
        // Turning a latch on has no side effect; the next field or FIRQ edge asserts its line.
        if (b != 0) return;
        switch (output)
        {
            case 4:
                _nmiLatched = false;
                break;
            case 6:
                _irq.Clear();
                break;
            case 7:
                _firq.Clear();
                break;
        }
    }

    /// <summary>Sets a push-button on the input port (active low).</summary>
    public void SetInput(BadlandsInput input, bool pressed)
    {
        int bit = (int)input;
        if (pressed)
        {
            // Pressed clears the bit: with Shoot (bit 5) pressed, 0xFF becomes 0xDF.
            _in &= (byte)~(1 << bit);
        }
        else
        {
            _in |= (byte)(1 << bit);
        }
    }

    public bool GetInput(BadlandsInput input) => (_in & (1 << (int)input)) == 0;

    public void ReleaseAllInputs() => _in = 0xFF;

    /// <summary>Reverses the bit order of a byte.</summary>
    private static byte Reverse(byte v)
    {
        int r = 0;
        for (int i = 0; i < 8; i++)
        {
            // 0x01 becomes 0x80 and 0xC0 becomes 0x03.
            if ((v & (1 << i)) != 0) r |= 0x80 >> i;
        }
        return (byte)r;
    }

    private void Sound(int chip, byte v)
    {
        // The queue and the live event both get the reversed value, stamped with the machine time
        // of the write.
        v = Reverse(v);
        lock (_soundWrites)
        {
            _soundWrites.Enqueue((_machine.CurrentTimePs, chip, v));
        }
        SoundWritten?.Invoke(chip, v);
    }

    /// <summary>Drains the sound writes (TimePs, chip 0 or 1, value) accumulated so far.</summary>
    public (long TimePs, int Chip, byte Value)[] TakeSoundWrites()
    {
        lock (_soundWrites)
        {
            (long TimePs, int Chip, byte Value)[] all = _soundWrites.ToArray();
            _soundWrites.Clear();
            return all;
        }
    }

    /// <summary>A sound write as it happens (chip 0 or 1), for live routing.</summary>
    public event Action<int, byte>? SoundWritten;
}
