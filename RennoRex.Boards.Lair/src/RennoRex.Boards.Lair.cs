/*
 * Defines two games that share one Z80 board and builds that board. Each game is a GameProfile
 * holding its ROM layout and every setting that differs; AceBoard and LairBoard only force their
 * profile onto the options before handing them to LairFamilyBoard. The board constructor maps ROM,
 * RAM and I/O handlers into a 16-bit address space, adds the CPU and the tick interrupt to a
 * scheduler, defines the inputs, and then creates the AY-3-8910, disc transport, player and port
 * interface. Callers then advance time with RunUntil, RunFor or RunSeconds, feed inputs with
 * SetInput, and pull sound with RenderAudio.
 */
using RennoRex.Laserdisc;
using RennoRex.Machine;
using RennoRex.Machine.Input;
using RennoRex.Machine.Memory;
using RennoRex.Machine.Roms;
using RennoRex.Machine.Scheduling;
using RennoRex.Sound;
using RennoRex.Z80;

namespace RennoRex.Boards.Lair;

/// <summary>
/// Space Ace on the shared board. The memory map and the interface are the same as
/// Dragon's Lair's; only the ROM set and the game profile differ.
/// </summary>
public sealed class AceBoard : LairFamilyBoard
{
    /// <summary>
    /// The transport is used as given; the factory ignores the board it is passed.
    /// </summary>
    public AceBoard(byte[] rom, IDiscTransport transport, LairOptions? options = null)
        : base(rom, _ => transport, ForAce(options)) { }

    /// <summary>
    /// Used by CreateSimulated, whose transport needs the board it belongs to; the factory is only
    /// called inside the base constructor, after the scheduler exists.
    /// </summary>
    private AceBoard(byte[] rom, Func<LairFamilyBoard, IDiscTransport> transportFactory, LairOptions options)
        : base(rom, transportFactory, ForAce(options)) { }

    /// <summary>
    /// A null argument gets fresh Ace options; otherwise the caller's object is changed in place
    /// and its Profile overwritten with Ace, so defaults such as the CPU clock and DIP settings
    /// become Space Ace's unless they were set explicitly.
    /// </summary>
    private static LairOptions ForAce(LairOptions? o)
    {
        o ??= LairOptions.For(GameProfile.Ace);
        o.Profile = GameProfile.Ace;
        return o;
    }

    /// <summary>
    /// Gives the Ace defaults: a 4 MHz CPU and DIP bytes 0x01 and 0x98.
    /// </summary>
    public static LairOptions DefaultOptions() => LairOptions.For(GameProfile.Ace);

    /// <summary>Builds the board with a simulated disc.</summary>
    public static AceBoard CreateSimulated(byte[] rom, LairOptions? options = null,
        int firstFrame = 2, int lastFrame = 36000)
        => new(rom, self => new SimulatedDiscTransport(() => self.Machine.CurrentTimePs,
            firstFrame, lastFrame, 30_000, 1001), options);
}

public static class AceGame
{
    public const string Name = "ace";
    public const string Region = "maincpu";
    /// <summary>
    /// Five 0x2000-byte chips laid end to end fill 0xa000 bytes.
    /// </summary>
    public const int RomSize = 0xa000;

    /// <summary>
    /// Each RomFile gives the chip's file name, its offset and size within the region, and the
    /// CRC-32 that LoadLoose compares against Crc32.Compute.
    /// </summary>
    public static GameDefinition Definition { get; } = new(Name,
        [
            new RomRegion(Region, RomSize,
            [
                new RomFile("sa_a3_u1.bin", 0x0000, 0x2000, 1114972880u),
                new RomFile("sa_a3_u2.bin", 0x2000, 0x2000, 416294445u),
                new RomFile("sa_a3_u3.bin", 0x4000, 0x2000, 1179026221u),
                new RomFile("sa_a3_u4.bin", 0x6000, 0x2000, 1473981049u),
                new RomFile("sa_a3_u5.bin", 0x8000, 0x2000, 2244726212u),
            ])
        ],
        "Space Ace (revision A3), program ROMs");

    public static string ToJson() => GameDefinitionJson.Serialize(Definition);

    /// <summary>
    /// Same three sources as GameProfile.LoadRom, with Space Ace's zip name and sizes.
    /// </summary>
    public static byte[] LoadRom(string zipOrFolder) => GameProfile.Ace.LoadRom(zipOrFolder);
}

/// <summary>
/// What makes two games on this board different, and nothing else.
///
/// The inputs are the same, bit for bit, except that Space Ace has skill buttons.
/// </summary>
public sealed class GameProfile
{
    public string Name { get; }
    public string Title { get; }
    public GameDefinition Definition { get; }
    public string ZipName { get; }
    public int RomSize { get; }

    /// <summary>
    /// The power-up DIP settings, so a game starts as it was set up. Read through
    /// <see cref="LairOptions.DipA"/>.
    /// </summary>
    public byte DefaultDipA { get; private init; }
    public byte DefaultDipB { get; private init; }

    /// <summary>4 MHz on Space Ace, 3.9 MHz on Dragon's Lair.</summary>
    public long DefaultCpuClockHz { get; private init; }
    /// <summary>CPU cycles in one disc frame.</summary>
    public long CyclesPerTick { get; private init; }
    public bool TickFollowsPictureRate { get; private init; }
    /// <summary>The CPU-clock multiplier for the tick; 1 for games that run at their own speed.</summary>
    public double TickRateScale { get; private init; } = 1;
    /// <summary>The starting level of the sound board's AY-3-8910.</summary>
    public double DefaultAyVolume { get; private init; } = 0.5;
    public byte TestModeMask { get; private init; } = 0x80;
    public bool TestModeInBankB { get; private init; }
    public bool TestModeWhenSet { get; private init; } = true;
    public int LampValue { get; private init; } = -1;

    /// <summary>
    /// The bit of DIP bank B that selects the disc interface; HandshakeWhenSet says which level of
    /// that bit means Handshake.
    /// </summary>
    public byte InterfaceMask { get; private init; }
    public bool HandshakeWhenSet { get; private init; }

    public double BootSpeed { get; private init; } = 24;
    public ushort BlankMask { get; private init; }
    public bool HasSkillButtons { get; private init; }
    /// <summary>Space Ace's joystick has eight positions; the other is the original four-way.</summary>
    public bool EightWay { get; private init; }

    public int SimulatedFirstFrame { get; private init; }
    public int SimulatedLastFrame { get; private init; }

    public int SdFileOffset { get; private init; }
    public int FileShiftFrom { get; private init; } = int.MaxValue;
    public int FileShiftBy { get; private init; }

    /// <summary>
    /// The constructor is private and the class is sealed, so Lair and Ace below are the only
    /// profiles; their init blocks fill the game-specific properties, and anything left out keeps
    /// the default given above.
    /// </summary>
    private GameProfile(string name, string title, GameDefinition definition, string zipName, int romSize)
    {
        (Name, Title, Definition, ZipName, RomSize) = (name, title, definition, zipName, romSize);
    }

    /// <summary>
    /// DipA 0x67 has bit 7 clear, and Lair reads test mode from that bit active-high, so the game
    /// starts in normal play; DipB 0xc8 has bit 3 set, which with HandshakeWhenSet true selects the
    /// handshake interface.
    /// </summary>
    public static GameProfile Lair { get; } = new("lair", "Dragon's Lair", LairGame.Definition, "lair.zip", LairGame.RomSize)
    {
        DefaultDipA = 0x67, DefaultDipB = 0xc8,
        DefaultCpuClockHz = 3_900_000, CyclesPerTick = 130_100, TickFollowsPictureRate = true,
        TickRateScale = 1.1, DefaultAyVolume = 2.0,
        TestModeInBankB = false, TestModeMask = 0x80, TestModeWhenSet = true,
        InterfaceMask = 0x08, HandshakeWhenSet = true,
        BlankMask = 0x8000,
        SimulatedFirstFrame = 151, SimulatedLastFrame = 31713,
        SdFileOffset = 151,
    };

    /// <summary>
    /// Ace reads test mode from DipB bit 7 active-low, and 0x98 has it set, so it starts in normal
    /// play. Its interface bit is bit 0, clear in 0x98, and with HandshakeWhenSet false that also
    /// selects the handshake interface.
    /// </summary>
    public static GameProfile Ace { get; } = new("ace", "Space Ace", AceGame.Definition, "ace.zip", AceGame.RomSize)
    {
        DefaultDipA = 0x01, DefaultDipB = 0x98,
        DefaultCpuClockHz = 4_000_000, CyclesPerTick = 133_467, TickFollowsPictureRate = false,
        BootSpeed = 24,
        DefaultAyVolume = 2.0,
        TestModeInBankB = true, TestModeMask = 0x80, TestModeWhenSet = false,
        InterfaceMask = 0x01, HandshakeWhenSet = false,
        BlankMask = 0x8400,
        LampValue = 0x0c,
        HasSkillButtons = true, EightWay = true, SimulatedFirstFrame = 2, SimulatedLastFrame = 36000,
        SdFileOffset = 2,
        FileShiftFrom = 31_500, FileShiftBy = 1,
    };

    /// <summary>Which interface the disc player's port runs, from DIP bank B.</summary>
    public LdpInterfaceVariant VariantFor(byte dipB)
    {
        bool set = (dipB & InterfaceMask) != 0;
        // Flipping InterfaceMask in bank B switches between the two variants; the board applies
        // the result at construction and at each Reset.
        return set == HandshakeWhenSet ? LdpInterfaceVariant.Handshake : LdpInterfaceVariant.TimedStrobe;
    }

    public bool IsTestMode(byte dipA, byte dipB)
    {
        // Picks the bank, isolates the mask bit and compares it with the active level. For Ace
        // with DipB 0x18, the bit is false, which equals TestModeWhenSet, so test mode is on.
        bool bit = ((TestModeInBankB ? dipB : dipA) & TestModeMask) != 0;
        return bit == TestModeWhenSet;
    }

    /// <summary>
    /// Loads the program ROM, from the zip, from a folder with the zip's contents, and
    /// from a folder with the loose chip images. The first is identified by checksums on
    /// top of the names, so a loose folder that has none of them still loads.
    /// </summary>
    public byte[] LoadRom(string zipOrFolder)
    {
        string p = zipOrFolder;
        // A folder is searched for the game's zip first; the loose chip files are read only when
        // that zip is absent.
        if (Directory.Exists(p))
        {
            string zip = Path.Combine(p, ZipName);
            if (File.Exists(zip)) p = zip; else return LoadLoose(p);
        }

        // A path that is not a folder, or the zip found in one, goes to RomLoader, and a failed
        // load throws rather than returning a partial image.
        var r = RomLoader.Load(Definition, p);
        r.ThrowIfFailed();
        // Each game has a single region, so its first region is the whole program image.
        return r.GetRegion(Definition.Regions[0].Name);
    }

    private byte[] LoadLoose(string folder)
    {
        // Chips are copied at their offsets into a zero-filled image of the full ROM size; for
        // both games the listed chips cover it end to end.
        byte[] image = new byte[RomSize];
        foreach (var f in Definition.Regions[0].Files)
        {
            // A missing chip file throws here, with no fallback to other names.
            byte[] d = File.ReadAllBytes(Path.Combine(folder, f.Name));
            // Size is checked before the checksum, so a truncated file is reported with its
            // length.
            if (d.Length != f.Size) throw new InvalidDataException($"{f.Name}: expected {f.Size} bytes, found {d.Length}");
            if (Crc32.Compute(d) != f.Crc) throw new InvalidDataException($"{f.Name}: checksum mismatch");
            d.CopyTo(image, f.Offset);
        }
        return image;
    }

    /// <summary>
    /// Matching ignores case, so "ACE" finds Space Ace; an unknown name gives null instead of
    /// throwing.
    /// </summary>
    public static GameProfile? ByName(string name) => name.ToLowerInvariant() switch
    {
        "lair" => Lair,
        "ace" => Ace,
        _ => null,
    };

    public override string ToString() => Name;
}

/// <summary>
/// Dragon's Lair on the shared board. Load a 32 KB image from lair.zip (use
/// <see cref="LairGame.LoadRom"/> rather than knowing the file names).
/// </summary>
public sealed class LairBoard : LairFamilyBoard
{
    public LairBoard(byte[] rom, IDiscTransport transport, LairOptions? options = null)
        : base(rom, _ => transport, ForLair(options)) { }

    private LairBoard(byte[] rom, Func<LairFamilyBoard, IDiscTransport> transportFactory, LairOptions options)
        : base(rom, transportFactory, ForLair(options)) { }

    /// <summary>
    /// Unlike ForAce, a null argument gets plain new LairOptions, whose Profile already defaults to
    /// Lair; a supplied object has its Profile overwritten in place.
    /// </summary>
    private static LairOptions ForLair(LairOptions? o)
    {
        o ??= new LairOptions();
        o.Profile = GameProfile.Lair;
        return o;
    }

    /// <summary>Builds the board with a simulated disc.</summary>
    public static LairBoard CreateSimulated(byte[] rom, LairOptions? options = null,
        int firstFrame = 151, int lastFrame = 31713)
        => new(rom, self => new SimulatedDiscTransport(() => self.Machine.CurrentTimePs,
            firstFrame, lastFrame, 30_000, 1001), options);
}

public static class LairGame
{
    public const string Name = "lair";
    public const string Region = "maincpu";
    /// <summary>
    /// Four 0x2000-byte chips make 32 KB, so on this game addresses 0x8000 to 0x9fff below RAM are
    /// unmapped.
    /// </summary>
    public const int RomSize = 0x8000;

    public static GameDefinition Definition { get; } = new(Name,
        [
            new RomRegion(Region, RomSize,
            [
                new RomFile("dl_f2_u1.bin", 0x0000, 0x2000, 4125768605u),
                new RomFile("dl_f2_u2.bin", 0x2000, 0x2000, 3703693298u),
                new RomFile("dl_f2_u3.bin", 0x4000, 0x2000, 2874232411u),
                new RomFile("dl_f2_u4.bin", 0x6000, 0x2000, 4125893586u),
            ])
        ],
        "Dragon's Lair (board revision F2), program ROMs");

    public static string ToJson() => GameDefinitionJson.Serialize(Definition);

    public static byte[] LoadRom(string zipOrFolder) => GameProfile.Lair.LoadRom(zipOrFolder);
}

/// <summary>
/// Runs either game from its profile; the two subclasses differ only in the profile they force.
/// </summary>
public class LairFamilyBoard
{
    /// <summary>
    /// RAM runs from 0xa000 to 0xa7ff; on Space Ace it starts right where the ROM ends.
    /// </summary>
    public const int RamStart = 0xa000;
    public const int RamSize = 0x0800;

    /// <summary>Which game this is. Every game-specific choice below comes from here.</summary>
    public GameProfile Profile { get; }

    public LairOptions Options { get; }

    public Z80Cpu Cpu { get; }
    public MachineCpu Main { get; }
    public MachineScheduler Machine => _machine;
    public VBlankDevice Tick { get; }
    public LedDisplay Led => _led;

    /// <summary>The sound board's AY-3-8910.</summary>
    public Ay8910 Psg { get; }
    /// <summary>
    /// Called from the emulation thread with each register write to the
    /// AY-3-8910, when set. For diagnosing the sound board's behaviour.
    /// </summary>
    public Action<int, byte>? PsgWriteTrace { get; set; }

    public IDiscTransport Transport { get; }
    public LaserdiscPlayer Player { get; }
    public LdpPortInterface Port { get; }

    /// <summary>
    /// A read-only view of the array that MapRam returned, so callers can inspect RAM without bus
    /// side effects.
    /// </summary>
    public ReadOnlySpan<byte> Ram => _ram;
    public long NowPs => _machine.CurrentTimePs;
    public long CoinCounterPulses => _coinCounterPulses;
    public byte ControlLatch => _control;

    /// <summary>The DIP switches, read by the game through the AY-3-8910's ports.</summary>
    public byte DipA { get => Options.DipA; set => Options.DipA = value; }
    /// <summary>
    /// Both DIP properties write through to Options, so a change persists there and is seen at the
    /// next AY-3-8910 port read; the disc interface variant picks up DipB only at Reset.
    /// </summary>
    public byte DipB { get => Options.DipB; set => Options.DipB = value; }
    /// <summary>
    /// Counts accesses that hit no mapping in either memory or the I/O port space; no port handlers
    /// are mapped, so every port access is counted.
    /// </summary>
    public long UnmappedAccesses { get; private set; }

    private readonly MachineScheduler _machine;
    private readonly AddressSpace _mem = new(16, 0, 0xff);
    private readonly AddressSpace _ports = new(8, 0, 0xff);
    private readonly byte[] _ram;
    /// <summary>
    /// Guards every Psg call, because RenderAudio and the CPU's bus handlers both use the chip.
    /// </summary>
    private readonly object _psgLock = new();
    /// <summary>
    /// Both ports idle at 0xff because every input is defined active-low: a press clears its bit.
    /// </summary>
    private readonly InputPort _controls = new("controls (C008)", 0xff);
    private readonly InputPort _switches = new("switches (C010)", 0xff);
    private readonly InputBit[] _inputBits;
    private readonly LedDisplay _led;
    /// <summary>
    /// Starts with bit 4 high, so a first write with that bit low counts as one coin counter pulse.
    /// </summary>
    private byte _control = 0x10;
    private long _coinCounterPulses;
    private bool _traceIo;
    /// <summary>
    /// The low four bits of the last register select, kept only to label PsgWriteTrace calls.
    /// </summary>
    private byte _selected;

    /// <summary>
    /// A null options is accepted; the protected constructor replaces it with defaults.
    /// </summary>
    public LairFamilyBoard(byte[] rom, IDiscTransport transport, LairOptions? options = null)
        : this(rom, _ => transport, options!) { }

    /// <summary>
    /// The order matters: the ROM size check comes first, then the LED, scheduler and memory map,
    /// the CPU and tick, the inputs and the AY-3-8910, and last the transport, player and port,
    /// which use the scheduler's clock.
    /// </summary>
    protected LairFamilyBoard(byte[] rom, Func<LairFamilyBoard, IDiscTransport> transportFactory, LairOptions options)
    {
        Options = options ?? new LairOptions();
        Profile = Options.Profile;
        // A Dragon's Lair image must be exactly 0x8000 bytes and a Space Ace one 0xa000.
        if (rom == null || rom.Length != Profile.RomSize)
            throw new ArgumentException($"the program ROM must be {Profile.RomSize} bytes", nameof(rom));

        _led = new LedDisplay(Profile.BlankMask, Profile.LampValue);

        _machine = new MachineScheduler(Profile.Name);
        // The interrupt period's numerator and denominator are passed swapped, so the default
        // 1001/30000 s becomes 30000/1001, about 29.97 per second.
        _machine.SetFrameRate(Options.InterruptPeriodDen, Options.InterruptPeriodNum);
        _mem.MapRom(0, Profile.RomSize - 1, rom, 0, 0);
        _ram = _mem.MapRam(RamStart, RamStart + RamSize - 1);

        // Reads sit at 0xc000 to 0xc020 and writes at 0xe000 to 0xe03f, each at a single address
        // except the LED block.
        _mem.MapRead(0xc000, 0xc000, _ => ReadPsg());
        _mem.MapRead(0xc008, 0xc008, _ => _controls.Value);
        _mem.MapRead(0xc010, 0xc010, _ => ReadSwitches());
        _mem.MapRead(0xc020, 0xc020, _ => Port.ReadStatus());
        _mem.MapWrite(0xe000, 0xe000, (_, v) => WritePsgData(v));
        _mem.MapWrite(0xe008, 0xe008, (_, v) => WriteControl(v));
        _mem.MapWrite(0xe010, 0xe010, (_, v) => WritePsgSelect(v));
        _mem.MapWrite(0xe020, 0xe020, (_, v) => Port.WriteData(v));
        // All sixteen addresses from 0xe030 to 0xe03f go to the LED display, which gets the
        // handler's first argument along with the value.
        _mem.MapWrite(0xe030, 0xe03f, (o, v) => _led.Write(o, v));
        _mem.UnmappedAccess = (_, _) => UnmappedAccesses++;
        _ports.UnmappedAccess = (_, _) => UnmappedAccesses++;

        Cpu = new Z80Cpu(_mem, _ports);
        // The clock comes from Options, which falls back to the profile's 3.9 MHz for Dragon's
        // Lair or 4 MHz for Space Ace.
        Main = _machine.AddCpu("z80", new Z80CpuCore(Cpu), Options.CpuClockHz);

        // The game's periodic tick interrupt, once per interrupt period.
        var tick = Main.AddInterrupt("tick", CpuLine.Irq, InterruptMode.Edge);
        // Uses the same period fraction as the scheduler and drives an edge-triggered IRQ.
        Tick = new("tick", Options.InterruptPeriodNum, Options.InterruptPeriodDen) { Interrupt = tick };
        _machine.AddDevice(Tick);

        // The digital inputs, in the game's own bits. Dragon's Lair has no
        // skill buttons, so those bits are not defined.
        _inputBits = new InputBit[Enum.GetValues<LairInput>().Length];
        // The four direction bits come from the configurable wiring, while the sword, start, coin
        // and skill inputs sit on fixed bits; an entry left undefined stays null.
        var jw = Options.Joystick;
        _inputBits[(int)LairInput.Up] = _controls.Define("up", jw.UpBit, activeLow: true);
        _inputBits[(int)LairInput.Down] = _controls.Define("down", jw.DownBit, activeLow: true);
        _inputBits[(int)LairInput.Left] = _controls.Define("left", jw.LeftBit, activeLow: true);
        _inputBits[(int)LairInput.Right] = _controls.Define("right", jw.RightBit, activeLow: true);
        _inputBits[(int)LairInput.Sword] = _controls.Define("sword", 4, activeLow: true);
        _inputBits[(int)LairInput.Start1] = _switches.Define("start1", 0, activeLow: true);
        _inputBits[(int)LairInput.Start2] = _switches.Define("start2", 1, activeLow: true);
        _inputBits[(int)LairInput.Coin1] = _switches.Define("coin1", 2, activeLow: true);
        _inputBits[(int)LairInput.Coin2] = _switches.Define("coin2", 3, activeLow: true);
        // On Dragon's Lair the three skill entries stay null, and controls bits 5 to 7 then stay
        // at 1.
        if (Profile.HasSkillButtons)
        {
            _inputBits[(int)LairInput.Skill0] = _controls.Define("skill0", 5, activeLow: true);
            _inputBits[(int)LairInput.Skill1] = _controls.Define("skill1", 6, activeLow: true);
            _inputBits[(int)LairInput.Skill2] = _controls.Define("skill2", 7, activeLow: true);
        }

        // The DIP banks are fetched through the board's properties on each port read, so they are
        // never cached in the chip.
        Psg = new Ay8910(Options.AyClockHz)
        {
            PortARead = () => DipA,
            PortBRead = () => DipB,
        };

        Func<long> now = () => _machine.CurrentTimePs;
        // The factory is only called now, after the scheduler exists, so a simulated transport can
        // capture the machine's clock.
        Transport = transportFactory(this);
        Player = new LaserdiscPlayer(Transport, now, Options.Timing);
        // The interface variant is taken from DipB here and again on each Reset.
        Port = new LdpPortInterface(Player, now, VariantFor(Options.DipB), Options.InterfaceTiming);

        _machine.Reset();
    }

    public LdpInterfaceVariant VariantFor(byte dipB) => Profile.VariantFor(dipB);

    public bool TestMode => Profile.IsTestMode(DipA, DipB);

    public bool ToggleTestMode()
    {
        // Flipping the mask bit in the profile's bank inverts TestMode whatever its active level;
        // the result is returned.
        if (Profile.TestModeInBankB) DipB ^= Profile.TestModeMask;
        else DipA ^= Profile.TestModeMask;
        return TestMode;
    }

    /// <summary>
    /// Returns the board to its power-up state but keeps the DIP settings, options and
    /// unmapped-access count; the disc variant is re-read from the current DipB.
    /// </summary>
    public void Reset()
    {
        Array.Clear(_ram);
        _led.Clear();
        _control = 0x10;
        _coinCounterPulses = 0;
        lock (_psgLock) Psg.Reset();
        Player.Reset();
        Port.Variant = VariantFor(Options.DipB);
        _controls.ReleaseAll();
        _switches.ReleaseAll();
        // The scheduler is reset last, after every device is back in its initial state.
        _machine.Reset();
    }

    public void RunUntil(long ps)
    {
        // Player.Update is called once, after the scheduler reaches ps.
        _machine.RunUntil(ps);
        Player.Update();
    }

    /// <summary>
    /// Measured from the scheduler's current time, so running for one second from the 2 s mark
    /// stops at 3 s.
    /// </summary>
    public void RunFor(long ps) => RunUntil(_machine.NowPs + ps);

    public void RunSeconds(double seconds) => RunFor(MachineTime.FromSeconds(seconds));

    /// <summary>
    /// Setting a button the current game lacks, such as a skill button on Dragon's Lair, is
    /// ignored.
    /// </summary>
    public void SetInput(LairInput input, bool pressed)
    {
        var b = _inputBits[(int)input];
        if (b != null) b.Pressed = pressed;
    }

    public bool GetInput(LairInput input) => _inputBits[(int)input]?.Pressed ?? false;

    public void ReleaseAllInputs()
    {
        _controls.ReleaseAll();
        _switches.ReleaseAll();
    }

    /// <summary>The controls register at C008, without reading it through the bus.</summary>
    public byte ControlsRegister => _controls.Value;

    /// <summary>
    /// Takes the same lock as the bus handlers, so rendering never sees a register write half done.
    /// </summary>
    public void RenderAudio(Span<short> mono, int sampleRate)
    {
        lock (_psgLock) Psg.Render(mono, sampleRate);
    }

    private byte ReadPsg()
    {
        lock (_psgLock) return Psg.ReadData();
    }

    private void WritePsgSelect(byte v)
    {
        lock (_psgLock) Psg.SelectRegister(v);
        // Only the low nibble is kept, so selecting 0x17 reports register 7 to PsgWriteTrace.
        _selected = (byte)(v & 0x0f);
    }

    private void WritePsgData(byte v)
    {
        lock (_psgLock) Psg.WriteData(v);
        // The trace runs after the write and outside the lock.
        PsgWriteTrace?.Invoke(_selected, v);
    }

    /// <summary>
    /// The switch inputs pass through the disc port interface, which returns the byte the CPU reads
    /// at 0xc010.
    /// </summary>
    private byte ReadSwitches() => Port.ReadLines(_switches.Value);

    private void WriteControl(byte v)
    {
        // A falling edge on bit 4 pulses the coin counter. Counted for diagnostics only.
        if ((_control & 0x10) != 0 && (v & 0x10) == 0) _coinCounterPulses++;
        // The latch is stored before the port sees the value; the disc interface receives every
        // write, not just changes.
        _control = v;
        Port.WriteControl(v);
    }

}
