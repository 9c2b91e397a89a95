using RennoRex.Laserdisc;
using RennoRex.Machine.Memory;
using RennoRex.Machine.Scheduling;
using RennoRex.Z80;

namespace RennoRex.Boards.Sdq;

/// <summary>
/// The Super Don Quix-ote board as the emulated Z80 sees it: 16 KiB of program at $0000, 2 KiB of
/// RAM at $4000, the two 1 KiB character memories at $5800 and $5C00, and in the port space the
/// player port (0), the stick (1), the DIP switches (2, 3), the buttons and the control latch
/// (4), the SN76489 (8) and the CRT controller (C, D).
///
/// <para>The field IRQ is held until the program writes the control latch with bit 6 set; bit 1
/// of the latch picks the colour PROM bank.</para>
/// </summary>
public sealed class SdqBoard
{
    public const int RamStart = 0x4000;
    public const int RamSize = 0x800;
    public const int CharacterMemory2Start = 0x5800;
    public const int CharacterMemoryStart = 0x5C00;

    private readonly MachineScheduler _machine;
    private readonly AddressSpace _mem = new(16, 8, 0xFF);
    private readonly AddressSpace _ports = new(8, 0, 0xFF);
    private readonly byte[] _ram;
    private readonly byte[] _chars = new byte[SdqVideo.MapSize];
    private readonly byte[] _chars2 = new byte[SdqVideo.MapSize];
    private readonly byte[] _in = { 0xFF, 0xFF };
    private readonly InterruptLine _irq;
    private readonly SdqPlayerPort _playerPort;
    private readonly Queue<(long TimePs, byte Value)> _soundWrites = new();

    /// <summary>Addresses the processor touched that no device claimed. Empty in a healthy run.</summary>
    public List<string> UnmappedLog { get; } = [];

    public SdqBoard(SdqRoms roms, IDiscTransport transport, SdqOptions? options = null)
    {
        Options = options ?? new SdqOptions();
        if (roms.Program == null || roms.Program.Length != SdqGame.ProgramSize)
        {
            throw new ArgumentException($"the program ROM must be {SdqGame.ProgramSize} bytes", nameof(roms));
        }

        Video = new SdqVideo(roms.Chars, roms.Palette);
        _machine = new MachineScheduler("sdq");
        // The rate is Den/Num: 60000/1001 is about 59.94 fields per second.
        _machine.SetFrameRate(Options.FieldPeriodDen, Options.FieldPeriodNum);

        _mem.MapRom(0x0000, 0x3FFF, roms.Program);
        _ram = _mem.MapRam(RamStart, RamStart + RamSize - 1);
        _mem.MapRam(CharacterMemory2Start, CharacterMemory2Start + SdqVideo.MapSize - 1, _chars2);
        _mem.MapRam(CharacterMemoryStart, CharacterMemoryStart + SdqVideo.MapSize - 1, _chars);
        _mem.UnmappedAccess = (a, w) => NoteUnmapped("memory", a, w);

        _ports.MapPort(0x00, _ => _playerPort.Read(), (_, v) => _playerPort.Write(v));
        _ports.MapPortRead(0x01, _ => _in[0]);
        _ports.MapPortRead(0x02, _ => Options.DipA);
        _ports.MapPortRead(0x03, _ => Options.DipB);
        _ports.MapPort(0x04, _ => _in[1], (_, v) => WriteControl(v));
        _ports.MapPort(0x08, null, (_, v) => Sound(v));
        // The CRT controller's address and data registers: the program sets the timing once.
        _ports.MapPort(0x0C, null, (_, _) => { });
        _ports.MapPort(0x0D, null, (_, _) => { });
        _ports.UnmappedAccess = (a, w) => NoteUnmapped("port", a, w);

        Cpu = new Z80Cpu(_mem, _ports);
        Main = _machine.AddCpu("z80", new Z80CpuCore(Cpu), Options.CpuClockHz);
        _irq = Main.AddInterrupt("field", CpuLine.Irq, InterruptMode.Level);

        Player = new LaserdiscPlayer(transport, () => _machine.CurrentTimePs, Options.Timing);
        _playerPort = new SdqPlayerPort(Player, () => _machine.CurrentTimePs, Options);

        Field = new VBlankDevice("field", Options.FieldPeriodNum, Options.FieldPeriodDen)
        {
            VBlankStarted = OnField
        };
        _machine.AddDevice(Field);

        // Reset runs last, once the player, port and devices it resets exist.
        Reset();
    }

    public SdqOptions Options { get; }
    public Z80Cpu Cpu { get; }
    public MachineCpu Main { get; }
    public VBlankDevice Field { get; }
    public LaserdiscPlayer Player { get; }
    public SdqVideo Video { get; }

    /// <summary>The main RAM ($4000-$47FF), indexed from its start.</summary>
    public ReadOnlySpan<byte> Ram => _ram;

    /// <summary>The character memory at $5C00: the overlay's 32x32 character map.</summary>
    public ReadOnlySpan<byte> CharacterMemory => _chars;

    /// <summary>The second character memory, at $5800.</summary>
    public ReadOnlySpan<byte> CharacterMemory2 => _chars2;

    /// <summary>Each byte the player takes from the port.</summary>
    public event Action<byte>? PlayerByteTaken
    {
        add => _playerPort.ByteTaken += value;
        remove => _playerPort.ByteTaken -= value;
    }

    public long FrameRequests => _playerPort.FrameRequests;
    public long ClampedFrameRequests => _playerPort.ClampedFrameRequests;
    public long HeldEnters => _playerPort.HeldEnters;

    public long NowPs => _machine.CurrentTimePs;
    public long Fields => Field.Count;
    /// <summary>Changes exactly once per vertical field: the composer's version key.</summary>
    public long VideoVersion => Field.Count;

    /// <summary>Accesses that hit nothing -- open bus. A healthy session has none.</summary>
    public long UnmappedAccesses { get; private set; }

    private void NoteUnmapped(string kind, int address, bool write)
    {
        UnmappedAccesses++;
        // The log keeps only the first 24 entries; the counter keeps counting past that.
        if (UnmappedLog.Count < 24) UnmappedLog.Add($"{kind} {(write ? "write" : "read")} {address:X4}");
    }

    /// <summary>Power-on: RAM, character memories, the latches, the player and the machine clock.
    /// The cabinet's switches keep their state.</summary>
    public void Reset()
    {
        Array.Clear(_ram);
        Array.Clear(_chars);
        Array.Clear(_chars2);
        Video.ColourBank = 0;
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

    private void OnField()
    {
        _playerPort.Field();
        _irq.Assert();
    }

    /// <summary>Port 4: bit 6 acknowledges the field IRQ, bit 1 is the colour bank; bits 2 and
    /// 3 drive the coin counters.</summary>
    private void WriteControl(byte v)
    {
        if ((v & 0x40) != 0) _irq.Clear();
        Video.ColourBank = (v >> 1) & 1;
    }

    /// <summary>Presses or releases a switch (active low).</summary>
    public void SetInput(SdqInput input, bool pressed)
    {
        int port = (int)input >> 3, bit = (int)input & 7;
        if (pressed) _in[port] &= (byte)~(1 << bit);
        else _in[port] |= (byte)(1 << bit);
    }

    public bool GetInput(SdqInput input) => (_in[(int)input >> 3] & (1 << ((int)input & 7))) == 0;

    private void Sound(byte v)
    {
        lock (_soundWrites)
        {
            _soundWrites.Enqueue((_machine.CurrentTimePs, v));
        }
    }

    /// <summary>Drains the SN76489 writes (TimePs, value) accumulated so far.</summary>
    public (long TimePs, byte Value)[] TakeSoundWrites()
    {
        lock (_soundWrites)
        {
            (long TimePs, byte Value)[] all = _soundWrites.ToArray();
            _soundWrites.Clear();
            return all;
        }
    }
}
