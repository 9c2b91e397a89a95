using RennoRex.I8088;
using RennoRex.Laserdisc;
using RennoRex.Machine.Scheduling;

namespace RennoRex.Boards.Mach3;

/// <summary>The board's inputs.</summary>
public enum Mach3Input
{
    /// <summary>
    /// Values must stay numbered from zero without gaps, since each one indexes the held-state
    /// array.
    /// </summary>
    Test,
    Select,
    Coin1, Coin2,
    Start1, Start2,
    Fire,
    Fire2,
    Down, Up, Left, Right,
}

/// <summary>
/// The M.A.C.H. 3 main board.
///
/// An Intel 8088 runs a 40 KB program at 0x6000. RAM, the foreground,
/// tile and auxiliary layers, the colour registers and the memory-mapped
/// ports share the rest of the address space. At the start of every
/// field the board raises the field interrupt and takes a copy of the
/// layers, the colours and the control byte for display.
/// </summary>
public sealed class Mach3Board : IBus8088
{
    /// <summary>
    /// RAM fills 0x0000–0x2FFF, so the foreground layer begins directly after it.
    /// </summary>
    public const int RamSize = 0x3000;
    public const int ForegroundAddress = 0x3000;
    public const int TileAddress = 0x3800;
    public const int ColourAddress = 0x5000;
    public const int PortAddress = 0x5800;

    public Mach3Options Options { get; }
    public Mach3Sound   Sound    { get; }
    public Mach3Roms Roms { get; }
    public I8088Cpu  Cpu  { get; }
    public MachineCpu       Main { get; }

    private readonly MachineScheduler     _machine;
    public  MachineScheduler Machine => _machine;
    private readonly byte[]  _rom;

    private readonly InterruptLine _nmi;

    /// <summary>The field timer, which starts each vertical blank.</summary>
    public VBlankDevice Field { get; }

    public IDiscTransport Transport { get; }
    public LaserdiscPlayer Player { get; }
    public Mach3PlayerPort PlayerPort { get; }
    public Mach3Video Video { get; }

    public long NowPs => _machine.CurrentTimePs;
    public long Fields => Field.Count;
    /// <summary>The last byte written to port three.</summary>
    public byte Control => _control;
    /// <summary>
    /// Bits 2 and 3 of the live control byte; the display uses the per-field copy in
    /// SnapshotControl.
    /// </summary>
    public bool VideoOn => (_control & 0x04) != 0;
    public bool ShowsDisc => (_control & 0x08) != 0;
    public ReadOnlySpan<byte> SnapshotForeground => _snapFg;
    public ReadOnlySpan<byte> SnapshotTiles      => _snapTiles;
    public ReadOnlySpan<byte> SnapshotColour     => _snapColour;
    public byte SnapshotControl => _snapControl;
    public ReadOnlySpan<byte> Ram => _ram;
    /// <summary>Raised with each byte written to the sound latch.</summary>
    public event Action<byte>? SoundCommandSent;
    /// <summary>Most recent sound command.</summary>
    public byte SoundCommand => _soundLatch;

    /// <summary>
    /// Reads and writes outside the mapped areas; the first 24 are
    /// kept in <see cref="UnmappedLog"/>.
    /// </summary>
    public long UnmappedAccesses { get; private set; }
    public List<string> UnmappedLog { get; } = new();
    private void NoteUnmapped(string kind, int address)
    {
        UnmappedAccesses++;
        // Counting goes on after the log fills at 24 entries.
        if (UnmappedLog.Count < 24) UnmappedLog.Add($"{kind} {address:X4}");
    }

    public Mach3Board(Mach3Roms roms, IDiscTransport transport, Mach3Options? options = null)
    {
        Options = options ?? new Mach3Options();
        // With exactly 0xa000 bytes the ROM ends at 0xFFFF, so every address from 0x6000 up
        // indexes it in range.
        if (roms.Program.Length != Mach3Game.ProgramSize) throw new ArgumentException("the program ROM has the wrong size", nameof(roms));
        _rom = roms.Program;
        Roms = roms;
        Video = new Mach3Video(roms.Background, roms.Foreground);
        _machine = new MachineScheduler("mach3");
        _machine.SetFrameRate(Options.FieldPeriodDen, Options.FieldPeriodNum);
        Cpu = new I8088Cpu(this);
        Main = _machine.AddCpu("main", new I8088CpuCore(Cpu), Options.CpuClockHz);
        _nmi = Main.AddInterrupt("field", CpuLine.Nmi, InterruptMode.Edge);
        Sound = new Mach3Sound(_machine, roms.SoundA, roms.SoundB, Options.SoundBoard);

        Transport = transport;
        // Both take a clock delegate, so they read the scheduler time when they ask, not a value
        // fixed at construction.
        Player = new LaserdiscPlayer(Transport, () => _machine.CurrentTimePs, Options.Timing);
        PlayerPort = new Mach3PlayerPort(Player, roms.Target, () => _machine.CurrentTimePs, Options);

        Field = new VBlankDevice("field", Options.FieldPeriodNum, Options.FieldPeriodDen, 0) { VBlankStarted = OnField };
        _machine.AddDevice(Field);
        // Reset touches PlayerPort, Player and the scheduler, so it can run only once all of them
        // exist.
        Reset();
    }

    private readonly byte[] _ram = new byte[RamSize];
    private readonly byte[] _fg = new byte[0x400];
    private readonly byte[] _tiles = new byte[0x400];
    private readonly byte[] _aux = new byte[0x400];
    private readonly byte[] _colour = new byte[32];
    private readonly byte[] _snapFg = new byte[0x400];
    private readonly byte[] _snapTiles = new byte[0x400];
    private readonly byte[] _snapColour = new byte[32];
    private byte _snapControl;

    public void Reset()
    {
        Array.Clear(_ram); Array.Clear(_fg); Array.Clear(_tiles); Array.Clear(_aux);
        Array.Clear(_colour); Array.Clear(_snapFg); Array.Clear(_snapTiles); Array.Clear(_snapColour); _snapControl = 0;
        ReleaseAllInputs();
        _control = 0;
        _soundLatch = 0;
        PlayerPort.Reset();
        Player.Reset();
        _machine.Reset();
        // FFFF:0000 is the 8088 reset address; masked to 16 bits, the first fetch falls at 0xFFF0,
        // inside the program ROM.
        Cpu.SetSeg(I8088Cpu.CS, 0xffff); Cpu.IP = 0;
    }

    public void RunUntil(long ps) => _machine.RunUntil(ps);
    public void RunSeconds(double seconds) => RunUntil(_machine.NowPs + MachineTime.FromSeconds(seconds));

    // ---- Video ----

    private void OnField()
    {
        _nmi.Assert();
        // The display reads these copies, so it sees the layers as they stood when the field
        // began, not while the program rewrites them.
        Array.Copy(_fg, _snapFg, _fg.Length);
        Array.Copy(_tiles, _snapTiles, _tiles.Length);
        Array.Copy(_colour, _snapColour, _colour.Length);
        _snapControl = _control;
    }

    // ---- Controls ----

    private static (int port, int bit, bool active_low) Position(Mach3Input i) => i switch
    {
        Mach3Input.Test => (0, 0, true),
        Mach3Input.Select => (0, 1, false),
        Mach3Input.Coin1 => (0, 2, false),
        Mach3Input.Coin2 => (0, 3, false),
        Mach3Input.Start1 => (1, 7, false),
        Mach3Input.Start2 => (1, 7, false),
        Mach3Input.Fire => (1, 5, false),
        Mach3Input.Fire2 => (1, 6, false),
        Mach3Input.Down => (1, 0, false),
        Mach3Input.Up => (1, 1, false),
        Mach3Input.Left => (1, 2, false),
        Mach3Input.Right => (1, 3, false),
        _ => throw new ArgumentOutOfRangeException(nameof(i)),
    };

    public void SetInput(Mach3Input input, bool pressed) => _held[(int)input] = pressed;
    private readonly bool[] _held = new bool[Enum.GetValues<Mach3Input>().Length];
    // Extra bits ORed into the two control ports.
    public byte[] DebugOr { get; } = new byte[2];
    public bool GetInput(Mach3Input input) => _held[(int)input];
    public void ReleaseAllInputs()
    {
        // Every input except the test switch is released; Test keeps the state it had, across Reset
        // as well, since the program reads it at start-up.
        for (int i = 0; i < _held.Length; i++) if (i != (int)Mach3Input.Test) _held[i] = false;
    }

    private static readonly byte[] IdleBits = { 0x21, 0x00 };

    private byte ReadControls(int port)
    {
        // Start from the idle byte and change only the held inputs of this group. Example: group 0
        // with Coin1 and Test held gives 0x21 | 0x04 = 0x25, then clearing bit 0 gives 0x24.
        // Start1 and Start2 share bit 7 of group 1, so either one sets it.
        int b = IdleBits[port];
        foreach (var input in Enum.GetValues<Mach3Input>())
        {
            var (p, bit, active_low) = Position(input);
            if (p != port || !_held[(int)input]) continue;
            if (active_low) b &= ~(1 << bit); else b |= 1 << bit;
        }
        return (byte)b;
    }

    private byte ReadPort1() => ReadControls(0);

    private byte _control;
    private byte _soundLatch;
    /// <summary>
    /// The bit each switch of the eight-way switch block is wired to.
    /// </summary>
    private static readonly int[] SwitchBit = { 3, 0, 4, 2, 5, 1, 6, 7 };

    /// <summary>
    /// Port zero is the switch block: a switch that is on reads back
    /// as 1 on its wired bit.
    /// </summary>
    private byte ReadDip()
    {
        // Example: the default 0x49 turns on switches 0, 3 and 6, which land on bits 3, 2 and 6,
        // so the port reads 0x4C.
        int v = 0;
        for (int i = 0; i < SwitchBit.Length; i++)
            if ((Options.Dip & (1 << i)) != 0) v |= 1 << SwitchBit[i];
        return (byte)v;
    }

    public byte ReadMem(int address)
    {
        // Addresses fold to 16 bits, so the whole 8088 space mirrors this 64 KB map.
        int a = address & 0xffff;
        if (a < RamSize) return _ram[a];
        if (a >= Mach3Game.ProgramBase) return _rom[a - Mach3Game.ProgramBase];
        // Each test relies on the earlier ranges being ruled out, so reordering them changes the
        // map. 0x3000–0x37FF holds the 1 KB foreground twice over; tiles sit at 0x3800–0x3BFF and
        // the auxiliary layer at 0x3C00–0x3FFF.
        if (a < TileAddress) return _fg[a & 0x3ff];
        if (a < TileAddress + 0x400) return _tiles[a - TileAddress];
        if (a < TileAddress + 0x800) return _aux[a - TileAddress - 0x400];
        // Ports fill 0x5800–0x5FFF but decode only three bits, so the eight ports repeat every 8
        // bytes; the 32 colour registers repeat the same way across 0x5000–0x57FF.
        if ((a & 0xf800) == PortAddress) return ReadPortByte(a & 0x7);
        if ((a & 0xf800) == ColourAddress) return _colour[a & 0x1f];
        // Only 0x4000–0x4FFF reaches here.
        NoteUnmapped("read", a);
        return 0xff;
    }

    /// <summary>
    /// Called with the address and value of every memory write, before
    /// the write lands.
    /// </summary>
    public Action<int, byte>? WriteTrace { get; set; }

    public void WriteMem(int address, byte value)
    {
        int a = address & 0xffff;
        // The trace sees every masked write, including those to ROM or unmapped space that are
        // then dropped.
        WriteTrace?.Invoke(a, value);
        if (a < RamSize) { _ram[a] = value; return; }
        // Writes to the program ROM are dropped without being counted as unmapped.
        if (a >= Mach3Game.ProgramBase) return;
        if (a < TileAddress) { _fg[a & 0x3ff] = value; return; }
        if (a < TileAddress + 0x400) { _tiles[a - TileAddress] = value; return; }
        if (a < TileAddress + 0x800) { _aux[a - TileAddress - 0x400] = value; return; }
        if ((a & 0xf800) == PortAddress) { WritePortByte(a & 0x7, value); return; }
        if ((a & 0xf800) == ColourAddress) { _colour[a & 0x1f] = value; return; }
        NoteUnmapped("write", a);
    }

    // The board decodes no I/O ports: reads return all ones.
    public byte ReadPort(int port) => 0xff;
    public void WritePort(int port, byte value) { }

    /// <summary>
    /// Control groups 0 and 1 appear at ports 1 and 4. Ports 2 and 3 are write-only and read back
    /// 0xff.
    /// </summary>
    private byte ReadPortByte(int port) => port switch
    {
        0 => ReadDip(),
        1 => (byte)(ReadPort1() | DebugOr[0]),
        4 => (byte)(ReadControls(1) | DebugOr[1]),
        5 => PlayerPort.ReadLow(),
        6 => PlayerPort.ReadMid(),
        7 => PlayerPort.ReadStatus(),
        _ => 0xff,
    };

    private void WritePortByte(int port, byte value)
    {
        // Writes to ports 0, 1, 4 and 7 are ignored.
        switch (port)
        {
            case 2:
                // The latch is set before the event fires, so handlers reading SoundCommand see
                // the new value.
                _soundLatch = value;
                Sound.WriteCommand(value);
                SoundCommandSent?.Invoke(value);
                break;
            case 3: _control = value; break;
            case 5: PlayerPort.WriteCommand(value); break;
            case 6: PlayerPort.WriteMode(value); break;
        }
    }
}
