using RennoRex.Laserdisc;
using RennoRex.Machine.Memory;
using RennoRex.Machine.Scheduling;
using RennoRex.Z80;

namespace RennoRex.Boards.Esh;

/// <summary>
/// The Esh board: a Z80 with 16 KB of program ROM, 2 KB of RAM and 2 KB of
/// memory mapped video RAM.  Four read only input ports, the laserdisc port,
/// the misc port and an eight bit output latch sit in the port space.
///
/// The field interrupt runs at 60 Hz, the laserdisc strobe at the 59.94 Hz
/// field frequency.</summary>
public sealed class EshBoard
{
    /// <summary>
    /// Board constants here fix the 2 KB RAM window at 0xE000..0xE7FF; EshOptions.SettingsAddress
    /// must fall inside it.
    /// </summary>
    public const int RamStart = 0xE000;
    public const int RamSize = 0x800;
    public const int VideoStart = 0xF000;
    public const int VideoSize = 0x800;
    public const int PortInput0 = 0xF0;
    public const int PortPlayer = 0xF4;
    public const int PortMisc = 0xF5;
    public const int PortLatch = 0xF8;

    readonly MachineScheduler _machine;
    readonly AddressSpace _mem = new(16, 8, 0xFF);
    readonly AddressSpace _ports = new(8, 0, 0xFF);
    readonly byte[] _ram;
    readonly byte[] _video = new byte[VideoSize];
    readonly InterruptLine _int, _nmi;
    readonly EshPlayerPort _playerPort;
    readonly byte[] _pressed = new byte[4];

    /// <summary>The test switch's bit in input port 0.</summary>
    const byte TestMask = 0x10;
    bool _settingsDue;

    int _fieldIndex;
    byte _miscEven;
    byte _miscOdd;
    byte _misc;

    byte _latchBits = 0xFF;
    byte _statusBuffer = 0xFF;
    long _videoVersion;

    readonly Queue<(long, byte)> _miscWrites = new();

    public List<string> UnmappedLog { get; } = new();

    public EshBoard(EshRoms roms, RennoRex.Laserdisc.IDiscTransport transport, EshOptions? options = null)
    {
        Options = options ?? new EshOptions();
        if (roms.Program == null || roms.Program.Length != EshGame.ProgramSize)
            throw new ArgumentException($"the program ROM must be {EshGame.ProgramSize} bytes", nameof(roms));

        Video = new EshVideo(roms.Tiles, roms.Palette);

        _machine = new MachineScheduler("esh");
        // The arguments are in rate order, 60000 / 1001, about 59.94 per second: the reverse of
        // the period fields the strobe device takes below.
        _machine.SetFrameRate(Options.FieldPeriodDen, Options.FieldPeriodNum);

        _mem.MapRom(0x0000, 0x3FFF, roms.Program);
        _ram = _mem.MapRam(RamStart, RamStart + RamSize - 1);
        // Video RAM is mapped as I/O so that writes can be counted. The mask works because
        // VideoSize is a power of two; for example 0xF123 & 0x7FF gives 0x123.
        _mem.MapIo(VideoStart, VideoStart + VideoSize - 1,
            _ => _video[_ & (VideoSize - 1)],
            (_, v) =>
            {
                int index = _ & (VideoSize - 1);
                // The version moves only when a byte actually changes, so rewriting the same value
                // does not force a redraw.
                if (_video[index] != v) { _video[index] = v; _videoVersion++; }
            });
        _mem.UnmappedAccess = (a, w) => NoteUnmapped("memory", a, w);
        MapPorts();
        _ports.UnmappedAccess = (a, w) => NoteUnmapped("port", a, w);

        Cpu = new Z80Cpu(_mem, _ports);
        Main = _machine.AddCpu("z80", new Z80CpuCore(Cpu), Options.CpuClockHz);
        _int = Main.AddInterrupt("field", CpuLine.Irq, InterruptMode.Level);
        _nmi = Main.AddInterrupt("player-strobe", CpuLine.Nmi, InterruptMode.Level);

        Transport = transport;
        Player = new LaserdiscPlayer(Transport, () => _machine.CurrentTimePs, Options.Timing);
        _playerPort = new EshPlayerPort(Player, Options.BusyStrobes);

        // The field device has a 1/60 s period and the strobe 1001/60000 s. They slip by one tick
        // every 1001/60, about 16.7 seconds, so field and strobe interrupts are not paired.
        Field = new VBlankDevice("field", 1, 60)
        { VBlankStarted = OnField };
        _machine.AddDevice(Field);
        Strobe = new VBlankDevice("strobe", Options.FieldPeriodNum, Options.FieldPeriodDen)
        { VBlankStarted = OnStrobe };
        _machine.AddDevice(Strobe);

        // Reset must run last: it resets the player port, the player and the scheduler, which all
        // exist only from this point on.
        Reset();
    }

    public EshOptions Options { get; }
    public Z80Cpu Cpu { get; }
    public MachineCpu Main { get; }
    public MachineScheduler Machine => _machine;
    public VBlankDevice Field { get; }
    public VBlankDevice Strobe { get; }
    public RennoRex.Laserdisc.IDiscTransport Transport { get; }
    public RennoRex.Laserdisc.LaserdiscPlayer Player { get; }
    public EshPlayerPort PlayerPort => _playerPort;

    public EshVideo Video { get; }
    public ReadOnlySpan<byte> VideoMemory => _video;
    public ReadOnlySpan<byte> Ram => _ram;
    public long VideoVersion => _videoVersion;

    /// <summary>The last value written to the misc port (0xF5).  It is sampled once per
    /// field into the even or the odd field's copy, which <see cref="FieldMisc"/> returns.</summary>
    public byte Misc => _misc;
    public (byte Even, byte Odd) FieldMisc => (_miscEven, _miscOdd);
    public byte LatchOutputs => _latchBits;
    public long NowPs => _machine.CurrentTimePs;
    public long Fields => Field.Count;
    public long UnmappedAccesses { get; private set; }

    void NoteUnmapped(string kind, int address, bool write)
    {
        UnmappedAccesses++;
        // Only the first 24 accesses are logged, but UnmappedAccesses keeps counting past that.
        if (UnmappedLog.Count < 24)
            UnmappedLog.Add($"{kind} {(write ? "write" : "read")} {address:X4}");
    }

    /// <summary>Power on: RAM and video RAM, the command protocol and
    /// every input released.</summary>
    public void Reset()
    {
        Array.Clear(_ram);
        Array.Clear(_video);
        // Bumped so that renderers treat the cleared video RAM as a change.
        _videoVersion++;
        ReleaseAllInputs();
        ApplySettings();
        // The settings are written now and again at the first field. The second write lands after
        // the CPU has run from reset.
        _settingsDue = true;
        _misc = 0;
        _miscEven = _miscOdd = 0;
        _fieldIndex = 0;
        // All outputs on, so latch bits 6 and 7 let the field and strobe interrupts through from
        // power on.
        _latchBits = 0xFF;
        _statusBuffer = 0xFF;
        // The queue is only ever touched under its own lock, the same one TakeMiscWrites uses.
        lock (_miscWrites) _miscWrites.Clear();
        _playerPort.Reset();
        Player.Reset();
        _machine.Reset();
    }

    public void RunUntil(long ps) => _machine.RunUntil(ps);
    public void RunSeconds(double seconds) => RunUntil(_machine.NowPs + MachineTime.FromSeconds(seconds));

    /// <summary>One field's interrupt.  The misc value is sampled into the even and
    /// the odd field's copy by turn; the interrupt is raised while latch output 6 is set.</summary>
    void OnField()
    {
        if (_settingsDue) { _settingsDue = false; ApplySettings(); }
        // Post-increment, so the first field after reset samples into the even copy.
        if ((_fieldIndex++ & 1) == 0)
        {
            if (_miscEven != _misc) { _miscEven = _misc; _videoVersion++; }
        }
        else if (_miscOdd != _misc)
        {
            _miscOdd = _misc;
            _videoVersion++;
        }
        // Output 6 is port 0xFE. Writing it with bit 0 clear also drops a pending interrupt in
        // WriteLatch.
        if ((_latchBits & 0x40) != 0) _int.Assert();
    }

    /// <summary>Write the machine settings into RAM at 58463..58469.  Called at reset
    /// and at the first field after it; external editors may call it directly.</summary>
    public void ApplySettings(byte[]? settings = null)
    {
        if (settings != null) Options.Settings = (byte[])settings.Clone();
        var s = Options.Settings;
        // The offset is 0xE45F - 0xE000 = 0x45F. At most seven bytes are copied; a shorter array
        // writes only its length and leaves the rest of RAM as it was.
        for (int i = 0; i < EshOptions.SettingsCount && i < s.Length; i++) _ram[(EshOptions.SettingsAddress - RamStart) + i] = s[i];
    }

    void OnStrobe()
    {
        // The status buffer and the player advance on every strobe, even while output 7 keeps the
        // NMI off.
        _statusBuffer = _playerPort.Strobe();
        if ((_latchBits & 0x80) != 0) _nmi.Assert();
    }

    /// <summary>
    /// No input maps to port 2, so 0xF2 always reads 0xFF.
    /// </summary>
    static (int Port, int Bit) Position(EshInput i) => i switch
    {
        EshInput.Coin1 => (0, 0),
        EshInput.Coin2 => (0, 1),
        EshInput.Start1 => (0, 2),
        EshInput.Start2 => (0, 3),
        EshInput.Test => (0, 4),
        EshInput.Up => (1, 0),
        EshInput.Down => (1, 1),
        EshInput.Left => (1, 2),
        EshInput.Right => (1, 3),
        EshInput.Action => (1, 4),
        EshInput.Action2 => (1, 5),
        EshInput.Spare1 => (3, 0),
        EshInput.Spare2 => (3, 1),
        EshInput.Spare3 => (3, 2),
        _ => throw new ArgumentOutOfRangeException(nameof(i)),
    };

    public void SetInput(EshInput input, bool pressed)
    {
        var (port, bit) = Position(input);
        if (pressed) _pressed[port] |= (byte)(1 << bit);
        else _pressed[port] &= (byte)~(1 << bit);
    }

    public bool GetInput(EshInput input)
    {
        var (port, bit) = Position(input);
        return (_pressed[port] & (1 << bit)) != 0;
    }

    /// <summary>Releases every input except the test switch, which keeps its state.</summary>
    public void ReleaseAllInputs()
    {
        // The test switch survives Reset and release, so it stays held across a reboot.
        var test = (byte)(_pressed[0] & TestMask);
        Array.Clear(_pressed);
        _pressed[0] = test;
    }

    /// <summary>Ports 0xF0..0xF3, read only and negative logic.</summary>
    public byte ReadInputPort(int port) => (byte)~_pressed[port & 3];

    public (long TimePs, byte Value)[] TakeMiscWrites()
    {
        lock (_miscWrites) { var copy = _miscWrites.ToArray(); _miscWrites.Clear(); return copy; }
    }

    void MapPorts()
    {
        var io = _ports;
        for (int p = 0; p < 4; p++)
        {
            // Copied so that each lambda captures its own port number rather than the shared loop
            // variable.
            int port = p;
            io.MapPortRead(PortInput0 + port, _ => ReadInputPort(port));
        }
        io.MapPort(PortPlayer, _ => _statusBuffer, (_, v) => _playerPort.Write(v));
        io.MapPort(PortMisc, null, (_, v) =>
        {
            _misc = v;
            _videoVersion++;
            lock (_miscWrites) _miscWrites.Enqueue((_machine.CurrentTimePs, v));
        });
        for (int b = 0; b < 8; b++)
        {
            int bit = b;
            // Each latch output is its own port, 0xF8..0xFF, and only bit 0 of the written byte
            // counts.
            io.MapPort(PortLatch + bit, null, (_, v) => WriteLatch(bit, (v & 1) != 0));
        }
    }

    void WriteLatch(int output, bool on)
    {
        if (on) _latchBits |= (byte)(1 << output);
        else _latchBits &= (byte)~(1 << output);
        // Turning an output off drops a pending interrupt. Turning it on raises nothing until the
        // next field or strobe.
        if (output == 6 && !on) _int.Clear();
        if (output == 7 && !on) _nmi.Clear();
    }
}
