/*
 * Emulates a three-Z80 board, all clocked by one MachineScheduler: a game CPU, a controller CPU
 * that talks to the laserdisc player through InterstellarPlayerBus, and a sound CPU. The
 * constructor maps each CPU's memory and ports, registers the CPUs and their edge-triggered
 * interrupt lines, and adds a field device. Each field start raises the game and controller IRQs
 * and copies work and sprite RAM into a snapshot for the video. The game CPU reaches the other two
 * CPUs only through one-byte mailboxes, and a write to a mailbox raises the receiver's NMI. Sound
 * chip writes are queued with timestamps for a consumer to drain, and the panel inputs are kept as
 * two bit banks that are read through ports.
 */
using RennoRex.Laserdisc;
using RennoRex.Machine.Memory;
using RennoRex.Machine.Scheduling;
using RennoRex.Z80;

namespace RennoRex.Boards.Interstellar;

public sealed class InterstellarBoard
{
    /// <summary>
    /// Work RAM sits directly above the program ROM at 0xA000–0xAFFF, and the sprite area follows
    /// at 0xB000–0xB1FF.
    /// </summary>
    public const int RamStart = 0xA000;
    public const int RamSize = 0x1000;
    public const int SpriteStart = 0xB000;
    public const int SpriteSize = 0x200;

    private readonly MachineScheduler _machine;
    private readonly byte[] _ram;
    private readonly byte[] _spriteRam;
    private readonly byte[] _ctlRam;
    private readonly byte[] _sndRam;
    private readonly InterruptLine _gameInt;
    private readonly InterruptLine _gameNmi;
    private readonly InterruptLine _ctlInt;
    private readonly InterruptLine _ctlNmi;
    private readonly InterruptLine _sndNmi;

    /// <summary>
    /// One-byte mailboxes and output latches shared by the port handlers of the three CPUs; Reset
    /// sets them back, with _fromController starting at 0xFC rather than zero.
    /// </summary>
    private byte _toController, _fromController, _soundCommand, _out4, _out2;

    private readonly AddressSpace _gameMem = new(16, 8, 0xFF);
    private readonly AddressSpace _gamePorts = new(8, 0, 0xFF);
    private readonly AddressSpace _ctlMem = new(16, 8, 0xFF);
    private readonly AddressSpace _ctlPorts = new(8, 0, 0xFF);
    private readonly AddressSpace _sndMem = new(16, 8, 0xFF);
    private readonly AddressSpace _sndPorts = new(8, 0, 0xFF);

    /// <summary>
    /// Copy of work RAM followed by sprite RAM, taken at each field start, so VideoRam stays fixed
    /// for a field while the game CPU keeps writing; bytes 0x000–0xFFF are RAM and 0x1000–0x11FF
    /// are sprites.
    /// </summary>
    private readonly byte[] _snapshot = new byte[RamSize + SpriteSize];
    /// <summary>
    /// Held inputs as bit masks, laid out by Position: bank 0 holds the flight controls, and bank 1
    /// holds coins, starts and test.
    /// </summary>
    private readonly byte[] _pressed = new byte[2];
    /// <summary>
    /// Sound chip writes waiting for TakeSoundWrites, each stamped with the scheduler time; every
    /// access goes through a lock on the queue itself.
    /// </summary>
    private readonly Queue<(long Ps, int Chip, byte Data)> _soundWrites = new();

    public List<string> UnmappedLog { get; } = new();

    public InterstellarBoard(InterstellarRoms roms, Laserdisc.IDiscTransport transport,
        InterstellarOptions? options = null)
    {
        Options = options ?? new InterstellarOptions();
        // Only the program ROM is size-checked here, and it must fill 0x0000 up to RamStart
        // exactly.
        if (roms.Program.Length != InterstellarGame.ProgramSize)
        {
            throw new ArgumentException("the program ROM has the wrong size", nameof(roms));
        }
        Video = new InterstellarVideo(roms.Tiles, roms.Proms);
        _machine = new MachineScheduler("interstellar");
        _machine.SetFrameRate(Options.FieldPeriodDen, Options.FieldPeriodNum);

        // MapRam returns the backing arrays, and the board keeps them so that Reset can clear them
        // and OnField can copy them.
        _gameMem.MapRom(0x0000, RamStart - 1, roms.Program);
        _ram = _gameMem.MapRam(RamStart, RamStart + RamSize - 1);
        _spriteRam = _gameMem.MapRam(SpriteStart, SpriteStart + SpriteSize - 1);
        _gameMem.UnmappedAccess = (a, w) => NoteUnmapped("game memory", a, w);

        // Controller CPU layout: ROM at 0x0000–0x1BFF, RAM at 0x1C00–0x1FFF, and a 0xC000–0xC0FF
        // read window that always returns 0xFF.
        _ctlMem.MapRom(0x0000, 0x1BFF, roms.Controller);
        _ctlRam = _ctlMem.MapRam(0x1C00, 0x1FFF);
        _ctlMem.MapRead(0xC000, 0xC0FF, _ => 0xFF);
        _ctlMem.UnmappedAccess = (a, w) => NoteUnmapped("controller memory", a, w);

        _sndMem.MapRom(0x0000, 0x1FFF, roms.Sound);
        _sndRam = _sndMem.MapRam(0x4000, 0x47FF);
        // High sound RAM at 0xFF00–0xFFFF; the board does not keep its array.
        _sndMem.MapRam(0xFF00, 0xFFFF);
        _sndMem.UnmappedAccess = (a, w) => NoteUnmapped("sound memory", a, w);

        MapPorts();
        _gamePorts.UnmappedAccess = (a, w) => NoteUnmapped("game port", a, w);
        _ctlPorts.UnmappedAccess = (a, w) => NoteUnmapped("controller port", a, w);
        _sndPorts.UnmappedAccess = (a, w) => NoteUnmapped("sound port", a, w);

        GameCpu = new Z80Cpu(_gameMem, _gamePorts);
        ControllerCpu = new Z80Cpu(_ctlMem, _ctlPorts);
        SoundCpu = new Z80Cpu(_sndMem, _sndPorts);

        Game = _machine.AddCpu("game", new Z80CpuCore(GameCpu), Options.CpuClockHz);
        Controller = _machine.AddCpu("controller", new Z80CpuCore(ControllerCpu), Options.CpuClockHz);
        Sound = _machine.AddCpu("sound", new Z80CpuCore(SoundCpu), Options.CpuClockHz);

        // All five lines are edge-triggered, so each Assert delivers one interrupt. The field
        // drives both IRQs, while coin, mail and command are NMIs.
        _gameInt = Game.AddInterrupt("field", CpuLine.Irq, InterruptMode.Edge);
        _gameNmi = Game.AddInterrupt("coin", CpuLine.Nmi, InterruptMode.Edge);
        _ctlInt = Controller.AddInterrupt("tick", CpuLine.Irq, InterruptMode.Edge);
        _ctlNmi = Controller.AddInterrupt("mail", CpuLine.Nmi, InterruptMode.Edge);
        _sndNmi = Sound.AddInterrupt("command", CpuLine.Nmi, InterruptMode.Edge);

        Transport = transport;
        // The player reads the scheduler's current time, so its timing follows the emulated clock.
        Player = new LaserdiscPlayer(Transport, () => _machine.CurrentTimePs, Options.Timing);
        PlayerBus = new InterstellarPlayerBus(Player);

        Field = new VBlankDevice("field", Options.FieldPeriodNum, Options.FieldPeriodDen)
        {
            VBlankStarted = OnField,
        };
        _machine.AddDevice(Field);

        // Reset runs last because it calls into PlayerBus and Player, which are null until they
        // are assigned above.
        Reset();
    }

    public InterstellarOptions Options { get; }
    public Z80Cpu GameCpu { get; }
    public Z80Cpu ControllerCpu { get; }
    public Z80Cpu SoundCpu { get; }
    public MachineCpu Game { get; }
    public MachineCpu Controller { get; }
    public MachineCpu Sound { get; }
    public MachineScheduler Machine => _machine;
    public VBlankDevice Field { get; }
    public IDiscTransport Transport { get; }
    public LaserdiscPlayer Player { get; }
    public InterstellarPlayerBus PlayerBus { get; }
    public InterstellarVideo Video { get; }
    public ReadOnlySpan<byte> VideoRam => _snapshot;
    public ReadOnlySpan<byte> Ram => _ram;
    public long NowPs => _machine.CurrentTimePs;
    public long Fields => Field.Count;
    public byte Output4 => _out4;
    public byte Lamps => _out2;
    /// <summary>
    /// Bit 7 of the last byte the game CPU wrote to port 4.
    /// </summary>
    public bool HidesDisc => (_out4 & 0x80) != 0;

    /// <summary>Raised when the game CPU writes a command for the sound CPU.</summary>
    public event Action<byte>? SoundCommandSent;

    public long UnmappedAccesses { get; private set; }

    /// <summary>
    /// Every unmapped access is counted, but only the first 24 are logged as text, for example
    /// "sound port read 0003".
    /// </summary>
    private void NoteUnmapped(string kind, int address, bool write)
    {
        UnmappedAccesses++;
        if (UnmappedLog.Count < 24)
        {
            UnmappedLog.Add($"{kind} {(write ? "write" : "read")} {address:X4}");
        }
    }

    public void Reset()
    {
        Array.Clear(_ram);
        Array.Clear(_spriteRam);
        Array.Clear(_ctlRam);
        Array.Clear(_sndRam);
        Array.Clear(_snapshot);
        // The test switch keeps its state here, as ReleaseAllInputs preserves it.
        ReleaseAllInputs();
        _toController = 0;
        _fromController = 0xFC;
        _soundCommand = 0;
        _out4 = 0;
        _out2 = 0;
        lock (_soundWrites) _soundWrites.Clear();
        PlayerBus.Reset();
        Player.Reset();
        _machine.Reset();
    }

    public void RunUntil(long ps) => _machine.RunUntil(ps);
    /// <summary>
    /// Converts the seconds to scheduler time and runs to that point counted from now;
    /// RunSeconds(1.0), for example, advances the machine by one emulated second.
    /// </summary>
    public void RunSeconds(double seconds) => RunUntil(_machine.NowPs + MachineTime.FromSeconds(seconds));

    private void OnField()
    {
        // Both CPUs get their periodic IRQ at the start of every field.
        _gameInt.Assert();
        _ctlInt.Assert();
        // The Min always yields RamSize, because the snapshot holds RamSize + SpriteSize bytes;
        // the sprites then go right after the RAM, at offset 0x1000.
        _ram.AsSpan(0, Math.Min(RamSize, _snapshot.Length)).CopyTo(_snapshot);
        _spriteRam.AsSpan(0, SpriteSize).CopyTo(_snapshot.AsSpan(RamSize));
    }

    // ------------------------------------------------------------------ control panel

    private static (int Bank, int Bit) Position(InterstellarInput i) => i switch
    {
        InterstellarInput.Right => (0, 0),
        InterstellarInput.Left => (0, 1),
        InterstellarInput.FlapRight => (0, 2),
        InterstellarInput.FlapLeft => (0, 3),
        InterstellarInput.Fazer => (0, 4),
        InterstellarInput.Burn => (0, 5),
        InterstellarInput.Coin1 => (1, 0),
        InterstellarInput.Coin2 => (1, 1),
        InterstellarInput.Start1 => (1, 2),
        InterstellarInput.Start2 => (1, 3),
        InterstellarInput.Test => (1, 4),
        _ => throw new ArgumentOutOfRangeException(nameof(i)),
    };

    public void SetInput(InterstellarInput input, bool pressed)
    {
        var (bank, bit) = Position(input);
        // The old state is recorded so that the coin NMI below fires only on a new press and not
        // on a repeated SetInput(..., true).
        var was = (_pressed[bank] & (1 << bit)) != 0;
        if (pressed)
        {
            _pressed[bank] |= (byte)(1 << bit);
        }
        else
        {
            _pressed[bank] &= (byte)~(1 << bit);
        }

        // The coin input drives the game CPU's NMI line, which fires on the
        // edge - holding coin will not insert a stream of credits.
        if (pressed && !was && input is InterstellarInput.Coin1 or InterstellarInput.Coin2)
        {
            _gameNmi.Assert();
        }
    }

    public bool GetInput(InterstellarInput input)
    {
        var (bank, bit) = Position(input);
        return (_pressed[bank] & (1 << bit)) != 0;
    }

    // The test switch keeps its state; everything else is released.
    public void ReleaseAllInputs()
    {
        // 0x10 is the Test bit of bank 1, as laid out by Position.
        var test = _pressed[1] & 0x10;
        Array.Clear(_pressed);
        _pressed[1] = (byte)test;
    }

    /// <summary>
    /// The flight controls read active high in bits 0–5, and bits 6 and 7 always read 0.
    /// </summary>
    private byte ReadPort0() => (byte)(_pressed[0] & 0x3F);

    /// <summary>
    /// Dsw1 bits 0–5 go to bits 0–5 and Dsw2 bits 0–1 go to bits 6–7; for example, Dsw1 = 0xFF and
    /// Dsw2 = 0x02 give 0x3F | 0x80 = 0xBF.
    /// </summary>
    private byte ReadPort2() => (byte)((Options.Dsw1 & 0x3F) | ((Options.Dsw2 & 0x03) << 6));

    /// <summary>
    /// Dsw2 bits 2–4 land in bits 0–2. Test (bit 3), Start2 (bit 6) and Start1 (bit 7) read active
    /// high, while Coin2 (bit 4) and Coin1 (bit 5) read 1 when released. With nothing pressed and
    /// Dsw2 = 0, the port reads 0x30.
    /// </summary>
    private byte ReadPort3() =>
        (byte)(((Options.Dsw2 >> 2) & 0x07)
             | (((_pressed[1] & 0x10) != 0 ? 0x08 : 0))
             | (((_pressed[1] & 0x02) != 0 ? 0 : 0x10))
             | (((_pressed[1] & 0x01) != 0 ? 0 : 0x20))
             | (((_pressed[1] & 0x08) != 0 ? 0x40 : 0))
             | (((_pressed[1] & 0x04) != 0 ? 0x80 : 0)));

    // ------------------------------------------------------------------ sound

    private static byte Reverse(byte v)
    {
        // Mirrors the bit order, moving bit i to bit 7 − i; for example, 0x01 becomes 0x80 and
        // 0x06 becomes 0x60.
        var r = 0;
        for (var i = 0; i < 8; i++)
        {
            r |= ((v >> i) & 1) << (7 - i);
        }
        return (byte)r;
    }

    private void WriteChip(int chip, byte v)
    {
        // Consumers get the reversed byte, not the byte the sound CPU wrote.
        var data = Reverse(v);
        lock (_soundWrites)
        {
            // The time stamp lets each write be placed at its point in emulated time.
            _soundWrites.Enqueue((_machine.CurrentTimePs, chip, data));
        }
    }

    public (long Ps, int Chip, byte Data)[] TakeSoundWrites()
    {
        lock (_soundWrites)
        {
            // The copy and the clear happen under one lock, so a write enqueued meanwhile is
            // neither lost nor returned twice; an empty queue yields an empty array.
            var all = _soundWrites.ToArray();
            _soundWrites.Clear();
            return all;
        }
    }

    // ------------------------------------------------------------------ wiring

    private void MapPorts()
    {
        var g = _gamePorts;
        // Game CPU inputs: port 0 is the panel, ports 2 and 3 are the switches plus coin, start
        // and test, port 4 always reads 0, and port 5 is the controller's reply byte.
        g.MapPortRead(0, _ => ReadPort0());
        g.MapPortRead(2, _ => ReadPort2());
        g.MapPortRead(3, _ => ReadPort3());
        g.MapPortRead(4, _ => 0);
        g.MapPortRead(5, _ => _fromController);
        // A port 0 write hands a command to the sound CPU: the byte is latched for its port 0
        // read, the event fires, and the NMI prompts the sound CPU to read it. SoundCommandSent
        // handlers run inside the game CPU's port write.
        g.MapPort(0, null, (_, v) =>
        {
            _soundCommand = v;
            SoundCommandSent?.Invoke(v);
            _sndNmi.Assert();
        });
        // Writes to ports 1 and 3 are accepted and dropped, so they are not counted as unmapped.
        g.MapPort(1, null, (_, _) => { });
        g.MapPort(2, null, (_, v) => _out2 = v);
        g.MapPort(3, null, (_, _) => { });
        g.MapPort(4, null, (_, v) => _out4 = v);
        // Port 5 is the mailbox to the controller, which is signalled by NMI and reads the byte on
        // its port 1.
        g.MapPort(5, null, (_, v) =>
        {
            _toController = v;
            _ctlNmi.Assert();
        });

        var c = _ctlPorts;
        // Controller port 0 is the laserdisc player bus: reads return its status, and writes pass
        // a byte to it.
        c.MapPort(0, _ => PlayerBus.Status, (_, v) => PlayerBus.Write(v));
        // Port 1 is the two-way mailbox: reads fetch the game CPU's byte, and writes set the reply
        // the game CPU reads on its port 5. The reply raises no interrupt.
        c.MapPort(1, _ => _toController, (_, v) => _fromController = v);
        c.MapPortRead(2, _ => 0xFF);
        c.MapPort(2, null, (_, _) => { });
        c.MapPort(3, null, (_, _) => { });

        var s = _sndPorts;
        // Sound port 0 returns the latched command and ignores writes, while ports 1 and 2 feed
        // chips 0 and 1.
        s.MapPort(0, _ => _soundCommand, (_, _) => { });
        s.MapPortRead(1, _ => 0xFF);
        s.MapPort(1, null, (_, v) => WriteChip(0, v));
        s.MapPort(2, null, (_, v) => WriteChip(1, v));
    }
}
