using System;
using System.Collections.Generic;
using RennoRex.Laserdisc;
using RennoRex.M6502;
using RennoRex.Machine.Memory;
using RennoRex.Machine.Scheduling;
using RennoRex.Sound;

namespace RennoRex.Boards.Cobra;

/// <summary>
/// The Cobra Command board: two 6502s (MAIN and SECOND), the 6850 ACIA that links MAIN to the LDP-1000
/// laserdisc player, and two AY-8910 sound chips, all sharing one <see cref="MachineScheduler"/>.
/// <para>
/// Coin wiring: a coin press pulses the MAIN NMI and holds its coin bit at 0x1001 for
/// <see cref="CobraOptions.CoinPulseFields"/> fields; the hold counts down at each field start.
/// </para>
/// </summary>
public sealed class CobraBoard
{
    /// <summary>The MAIN work RAM: 4 KiB at 0x0000-0x0FFF.</summary>
    public const int RamSize = 0x1000;

    // The MAIN and SECOND memory spaces.
    private readonly AddressSpace _mem = new(16, 0, 0x00);
    private readonly AddressSpace _sndMem = new(16, 0, 0xFF);
    private readonly MachineScheduler _machine;
    private readonly byte[] _ram;
    private readonly byte[] _tileRam;
    private readonly byte[] _paletteRam;
    private readonly byte[] _sndRam;
    private readonly InterruptLine _irq;
    private readonly InterruptLine _coinNmi;
    private readonly InterruptLine _sndIrq;
    private readonly InterruptLine _sndNmi;
    private readonly object _ayLock = new();
    /// <summary>
    /// Indexed by (int)CobraInput, so the enum values must run from 0 to Count-1.
    /// </summary>
    private readonly bool[] _held = new bool[Enum.GetValues<CobraInput>().Length];
    private readonly int[] _coinHold = new int[2];
    private readonly HashSet<(int Addr, bool Write)> _unmappedSeen = new();
    private byte _dip1002;
    private byte _dip1001;
    private byte _out1003;
    private byte _soundLatch;
    private byte _ayAddr1;
    private byte _ayAddr2;
    private byte _sndControl;
    private byte _out1000 = 0xFF;
    private short[] _mix1 = new short[1024];
    private short[] _mix2 = new short[1024];

    public CobraBoard(CobraRoms roms, IDiscTransport transport, CobraOptions? options = null)
        : this(roms, _ => transport, options)
    {
    }

    public float AyVolume { get; set; } = 0.5f;

    /// <summary>
    /// Private so the transport factory can capture the board itself. CreateSimulated's transport
    /// reads this board's scheduler time, and it is built by the transportFactory(this) call, after
    /// _machine exists.
    /// </summary>
    private CobraBoard(CobraRoms roms, Func<CobraBoard, IDiscTransport> transportFactory, CobraOptions? options)
    {
        Options = options ?? new CobraOptions();
        // Only these three sizes are accepted, so the ROM start passed to _mem.MapRom is always
        // 0x4000, 0x8000 or 0xC000.
        if (roms.Main.Length is not (CobraGame.MainSize or CobraGame.MainSizeShort or CobraGame.MainSizeLong))
        {
            throw new ArgumentException(
                $"the main program ROM must be {CobraGame.MainSize} bytes (Cobra Command), {CobraGame.MainSizeShort} bytes (Road Blaster, same board) or {CobraGame.MainSizeLong} bytes (Bega's Battle, same board)", nameof(roms));
        }
        if (roms.Sound.Length != CobraGame.SoundSize)
        {
            throw new ArgumentException($"the sound program ROM must be {CobraGame.SoundSize} bytes", nameof(roms));
        }
        _dip1002 = Options.DipRaw1002;
        // Only the low nibble is kept, because the upper bits of 0x1001 are the Start and coin
        // inputs.
        _dip1001 = (byte)(Options.DipRaw1001 & 0x0F);

        // A quantum of 250,000,000 ps is 250 µs.
        _machine = new MachineScheduler("cobra") { QuantumPs = 250_000_000L };
        // The period's numerator and denominator go in swapped, because the frame rate is the
        // inverse of the field period.
        _machine.SetFrameRate(Options.FieldPeriodDen, Options.FieldPeriodNum);

        _ram = _mem.MapRam(0x0000, 0x0FFF);
        Scores = new ScoreTable(_ram, ScoreTableOffset, ScoreTableLength, ScoreTableValid);
        _paletteRam = new byte[64];
        _tileRam = new byte[8192];
        _mem.MapRam(0x1800, 0x183F, _paletteRam);            // BG0_COL: 64 bytes
        _mem.MapRam(0x2000, 0x3FFF, _tileRam);               // BG0/SP_TILE: 8 KiB bank
        // The ROM always ends at 0xFFFF. A 0x4000-byte image sits at 0xC000-0xFFFF and a
        // 0xC000-byte image at 0x4000-0xFFFF, both above the tile RAM's 0x3FFF.
        _mem.MapRom(0x10000 - roms.Main.Length, 0xFFFF, roms.Main);

        // Board I/O at 0x1000-0x1007.
        // 0x1000: read the controls, write the 0x1000 output latch.
        // 0x1001: read the coin inputs, Start1/Start2 and the low DIP nibble; writes are ignored.
        // 0x1002: read the raw eight-way DIP word.
        // 0x1003: read VBLANK in bit 7, write the 0x1003 output latch.
        // 0x1004: write-only sound latch.
        // 0x1006: read ACIA status, write ACIA control.
        // 0x1007: read ACIA received data, write ACIA transmit data.
        _mem.MapRead(0x1000, 0x1000, _ => ReadControls());
        _mem.MapWrite(0x1000, 0x1000, (_, v) => _out1000 = v);
        _mem.MapRead(0x1001, 0x1001, _ => ReadCoinsAndStart());
        // A MAIN write to the coin port is accepted and has no effect.
        _mem.MapWrite(0x1001, 0x1001, (_, _) => IgnoreCoinPortWrite());
        _mem.MapRead(0x1002, 0x1002, _ => _dip1002);
        // Only bit 7 carries VBLANK, and the other bits always read 0.
        _mem.MapRead(0x1003, 0x1003, _ => Field.InVBlank ? (byte)0x80 : (byte)0x00);
        _mem.MapWrite(0x1003, 0x1003, (_, v) => _out1003 = v);
        _mem.MapWrite(0x1004, 0x1004, (_, v) => SoundCommandWritten(v));
        _mem.MapRead(0x1006, 0x1006, _ => Acia.ReadStatus());
        _mem.MapWrite(0x1006, 0x1006, (_, v) => Acia.WriteControl(v));
        _mem.MapRead(0x1007, 0x1007, _ => Acia.ReadData());
        _mem.MapWrite(0x1007, 0x1007, (_, v) => Acia.WriteData(v));
        _mem.UnmappedAccess = (a, w) =>
        {
            UnmappedAccesses++;
            LastUnmapped = a;
            // The cap limits growth to 64 distinct pairs, and a repeated pair does not grow the
            // set. The counter and last address keep updating past the cap.
            if (_unmappedSeen.Count < 64)
            {
                _unmappedSeen.Add((a, w));
            }
        };

        // NMOS opcode set for both CPUs.
        Cpu = new M6502Cpu(_mem, undocumentedOpcodes: true);
        Main = _machine.AddCpu("6502-main", new M6502CpuCore(Cpu), Options.MainClockHz);
        _irq = Main.AddInterrupt("acia", CpuLine.Irq);
        _coinNmi = Main.AddInterrupt("coin", CpuLine.Nmi, InterruptMode.Edge);

        // The SECOND 6502 memory map, in 8 KiB windows:
        // 2 KiB RAM at $0000-$07FF mirrored through $1FFF; AY #1 data at $2000, AY #1 address at $4000,
        // AY #2 data at $6000, AY #2 address at $8000; the sound latch at $A000 (read; any write
        // acknowledges the IRQ); the sound-control latch at $C000; the 8 KiB program ROM at $E000-$FFFF.
        _sndRam = _sndMem.MapRam(0x0000, 0x07FF, 0x1800);
        _sndMem.MapWrite(0x2000, 0x3FFF, (_, v) => AyData(1, v));
        _sndMem.MapWrite(0x4000, 0x5FFF, (_, v) => AyAddress(1, v));
        _sndMem.MapWrite(0x6000, 0x7FFF, (_, v) => AyData(2, v));
        _sndMem.MapWrite(0x8000, 0x9FFF, (_, v) => AyAddress(2, v));
        _sndMem.MapRead(0xA000, 0xBFFF, _ =>                        // the sound latch
        {
            // With the option off, a read returns only the low nibble and leaves the IRQ asserted.
            // The IRQ then clears only on a write in this window.
            if (!Options.SoundLatchReadClearsIrq)
            {
                return (byte)(_soundLatch & 0x0F);
            }
            // _sndIrq is assigned by Sound.AddInterrupt("command", ...), after this handler is
            // registered, hence the null check.
            _sndIrq?.Clear();
            return _soundLatch;
        });
        _sndMem.MapWrite(0xA000, 0xBFFF, (_, _) => _sndIrq?.Clear());  // any write in the window acks the IRQ
        _sndMem.MapWrite(0xC000, 0xDFFF, (_, v) =>
        {
            // The sound-control write: latched, not otherwise used.
            _sndControl = v;
        });
        _sndMem.MapRom(0xE000, 0xFFFF, roms.Sound);
        _sndMem.UnmappedAccess = (_, _) => SoundUnmappedAccesses++;

        SoundCpu = new M6502Cpu(_sndMem, undocumentedOpcodes: true);
        Sound = _machine.AddCpu("6502-sound", new M6502CpuCore(SoundCpu), Options.SoundClockHz);
        _sndIrq = Sound.AddInterrupt("command", CpuLine.Irq);
        _sndNmi = Sound.AddInterrupt("tick", CpuLine.Nmi, InterruptMode.Edge);

        Ay1 = new Ay8910(Options.AyClockHz);
        Ay2 = new Ay8910(Options.AyClockHz);

        Acia = new Acia6850(_machine)
        {
            CharacterTimePs = CharacterTime(Options.BaudRate),
            IrqChanged = level => _irq.Set(level),
        };

        Transport = transportFactory(this);
        // A reply is delivered at the current scheduler time plus the player's delay, not at once.
        Player = new Ldp1000Player(Transport, () => _machine.CurrentTimePs, Options.Timing)
        {
            // A player reply reaches the ACIA receiver after the player's own delay.
            SendReply = (b, delayPs) => Acia.Deliver(b, _machine.CurrentTimePs + delayPs),
        };
        // Set here because the player must exist before the ACIA can forward bytes to it.
        Acia.Transmitted = b => Player.ReceiveByte(b);

        // The score table counts as initialised once the first search starts.
        Player.SearchStarted += _ => Scores.PowerOnDone();

        Video = new CobraVideo(roms.Gfx0, roms.Gfx1, _tileRam, _paletteRam)
        {
            PlaneOrder = Options.PlaneOrder,
            PaletteRule = Options.PaletteRule,
            SpritesTransposed = Options.TransposedFrame,
            LayerCSet = Options.LayerCSet,
            LayerCBank = Options.LayerCBank,
            LayerCPalette = Options.LayerCPalette,
            LayerCGate = Options.LayerCGate,
            SpritePalette = Options.SpritePalette,
            ColourModel = Options.ColourModel,
            SpriteColourOrder = Options.SpriteColourOrder,
            ColourOrder = Options.ColourOrder,
            SpriteDx = Options.SpriteDx,
            SpriteDy = Options.SpriteDy,
            InvertPalette = Options.InvertPalette,
            PaletteZeroAs = Options.PaletteZeroAs,
        };

        // The video field and its vertical blanking, as a fraction of the field period.
        var fieldPs = MachineTime.NthPeriodPs(1, Options.FieldPeriodNum, Options.FieldPeriodDen);
        Field = new VBlankDevice("field", Options.FieldPeriodNum, Options.FieldPeriodDen,
                                 (long)(fieldPs * Options.VBlankFraction))
        {
            VBlankStarted = OnFieldStart,
            // Snapshot the display RAM once per field, when vertical blanking ends.
            VBlankEnded = () => Video.Snapshot(),
        };
        _machine.AddDevice(Field);

        // The sound CPU's NMI clock, at Options.SoundNmiHz.
        var nmiMilliHz = (long)Math.Round(Options.SoundNmiHz * 1000.0);
        // The period is 1000/nmiMilliHz seconds, which is 1/SoundNmiHz. For example, 60 Hz gives 60000
        // and a period of 1000/60000 s. Math.Max keeps the denominator at 1 or more when the rate
        // rounds to zero or below. The zero blanking length means only VBlankStarted is used, to
        // pulse the NMI.
        SoundTick = new VBlankDevice("sound-nmi", 1000, Math.Max(1, nmiMilliHz), 0)
        {
            VBlankStarted = () => _sndNmi.Assert(),
        };
        _machine.AddDevice(SoundTick);

        // Reset is called last because it touches Scores, Acia, Player and Video, all of which
        // must exist by then.
        Reset();
    }

    /// <summary>The time of one ten-bit character at <paramref name="baud"/> (at least 50), in ps.</summary>
    private static long CharacterTime(int baud) => (long)Math.Round(10.0 / Math.Max(50, baud) * 1e12);

    /// <summary>
    /// Builds a board on a simulated disc that covers frames <paramref name="firstFrame"/> to
    /// <paramref name="lastFrame"/> at 30000/1001 frames per second.
    /// </summary>
    public static CobraBoard CreateSimulated(CobraRoms roms, CobraOptions? options = null, int firstFrame = 1, int lastFrame = 46200)
        => new(roms, self => new SimulatedDiscTransport(() => self._machine.CurrentTimePs, firstFrame, lastFrame, 30000, 1001), options);

    // ------------------------------------------------------------- components

    public CobraOptions Options { get; }
    public M6502Cpu Cpu { get; }   // the MAIN CPU
    public M6502Cpu SoundCpu { get; }   // the sound CPU
    public MachineCpu Main { get; }
    public MachineCpu Sound { get; }
    public MachineScheduler Machine => _machine;
    public VBlankDevice Field { get; }
    public VBlankDevice SoundTick { get; }
    public Acia6850 Acia { get; }
    public CobraVideo Video { get; }
    public IDiscTransport Transport { get; }
    public Ldp1000Player Player { get; }
    public Ay8910 Ay1 { get; }
    public Ay8910 Ay2 { get; }
    public AddressSpace MainMemory => _mem;
    public AddressSpace SoundMemory => _sndMem;
    public ReadOnlySpan<byte> Ram => _ram;

    /// <summary>The high-score table: five 10-byte entries at $0270 in MAIN RAM, each eight printable
    /// initials followed by two BCD bytes.</summary>
    public const int ScoreTableOffset = 624;
    public const int ScoreTableLength = 50;
    public ScoreTable Scores { get; }

    private static bool ScoreTableValid(byte[] t)
    {
        if (t.Length != ScoreTableLength) return false;
        for (int i = 0; i < 5; i++)
        {
            int e = i * 10;
            for (int k = 0; k < 8; k++) if (t[e + k] is < 0x20 or > 0x7E) return false; // initial block printable
            // Each nibble must be 0-9, so 0x99 passes and 0x9A fails.
            for (int k = 8; k < 10; k++) if ((t[e + k] >> 4) > 9 || (t[e + k] & 0xF) > 9) return false; // BCD digits
        }
        return true;
    }
    /// <summary>The BG0 tile RAM — 8 KiB at 0x2000-0x3FFF.</summary>
    public ReadOnlySpan<byte> TileRam => _tileRam;
    public ReadOnlySpan<byte> PaletteRam => _paletteRam;
    /// <summary>The SECOND RAM: 2 KiB at $0000-$07FF, mirrored through $1FFF.</summary>
    public ReadOnlySpan<byte> SoundRam => _sndRam;

    /// <summary>MAIN accesses that fell through the memory map (open bus).</summary>
    public long UnmappedAccesses { get; private set; }

    /// <summary>The most recent unmapped address.</summary>
    public int LastUnmapped { get; private set; }

    /// <summary>The distinct unmapped (address, write) pairs seen, up to 64 (diagnostic only).</summary>
    public IReadOnlyCollection<(int Addr, bool Write)> UnmappedSeen => _unmappedSeen;

    /// <summary>SECOND's accesses that fell through its memory map.</summary>
    public long SoundUnmappedAccesses { get; private set; }

    // ------------------------------------------------------------- commands

    /// <summary>Commands that reached SECOND (every MAIN write to 0x1004).</summary>
    public long SoundCommands { get; private set; }

    /// <summary>The last command value written by MAIN.</summary>
    public byte LastSoundCommand { get; private set; }

    /// <summary>Fired when MAIN writes a command to the sound latch — the scheduler time in ps
    /// and the byte.</summary>
    public event Action<long, byte>? SoundCommandSent;

    public byte Output1000 => _out1000;
    public byte Output1003 => _out1003;
    public long AyWrites { get; private set; }

    public long NowPs => _machine.CurrentTimePs;
    public long Fields => Field.Count;

    // ------------------------------------------------------------ lifecycle

    public void Reset()
    {
        // OnReset runs before the RAM is cleared, so it still sees the table as it was before the
        // reset.
        Scores.OnReset();
        Array.Clear(_ram);
        Array.Clear(_tileRam);
        Array.Clear(_paletteRam);
        Array.Clear(_sndRam);
        Array.Clear(_held);
        Array.Clear(_coinHold);
        _rawLow = 0;
        // Matches the field initialiser, so 0x1000 output reads 0xFF after both construction and
        // reset.
        _out1000 = 0xFF;
        _out1003 = 0;
        _soundLatch = 0;
        _ayAddr1 = _ayAddr2 = 0;
        lock (_ayLock) { Ay1.Reset(); Ay2.Reset(); }
        Acia.Reset();
        Player.Reset();
        _machine.Reset();
        // The snapshot is taken after clearing, so the displayed frame matches the cleared RAM
        // until the first VBlank ends.
        Video.Snapshot();
    }

    // --------------------------------------------------------------- clock

    /// <summary>
    /// Runs until the hardware time has reached <paramref name="ps"/> (global scheduler time — a value
    /// in the past is a no-op).
    /// </summary>
    public void RunUntil(long ps) => _machine.RunUntil(ps);
    public void RunFor(long ps) => RunUntil(_machine.NowPs + ps);
    public void RunSeconds(double seconds) => RunFor(MachineTime.FromSeconds(seconds));
    public void RunFields(int fields)
    {
        // Steps are 1 ms, so the run can end up to 1 ms past the target field start. A count of
        // zero or less returns at once.
        long target = Field.Count + fields;
        while (Field.Count < target)
        {
            RunFor(MachineTime.PsPerMillisecond); // 1 ms per step
        }
    }

    /// <summary>
    /// At each field start: counts the coin holds down and ticks the player.
    /// </summary>
    private void OnFieldStart()
    {
        for (int i = 0; i < 2; i++)
        {
            // The hold stops at zero.
            if (_coinHold[i] > 0) _coinHold[i]--;
        }
        Player.Tick();
    }

    // --------------------------------------------------------------- input

    /// <summary>
    /// Holds a Cobra Command panel input. A coin press holds its coin bit for
    /// <see cref="CobraOptions.CoinPulseFields"/> fields and pulses the MAIN NMI.
    /// </summary>
    public void SetInput(CobraInput input, bool pressed)
    {
        bool was = _held[(int)input];
        _held[(int)input] = pressed;
        // Edge-triggered: only a new press refills the coin hold and pulses the NMI. Repeated
        // calls with pressed=true do neither.
        if (pressed && !was)
        {
            // With CoinPulseFields at 0, the coin bit reads high only while the input is actually
            // held.
            if (input == CobraInput.Coin1) { _coinHold[0] = Options.CoinPulseFields; _coinNmi.Assert(); }
            else if (input == CobraInput.Coin2) { _coinHold[1] = Options.CoinPulseFields; _coinNmi.Assert(); }
        }
    }

    /// <summary>The held state of a panel input — for an on-screen instrument.</summary>
    public bool GetInput(CobraInput input) => _held[(int)input];

    /// <summary>
    /// Coin holds and raw-low bits are left as they are.
    /// </summary>
    public void ReleaseAllInputs() => Array.Clear(_held);

    private bool Down(CobraInput i) => _held[(int)i];

    /// <summary>Raw control bits forced low on every 0x1000 read; bit n is bit n of the control byte.</summary>
    private byte _rawLow;
    public void SetRawControl(int bit, bool pressed)
    {
        // The uint cast also rejects negative bits.
        if ((uint)bit > 7) throw new ArgumentOutOfRangeException(nameof(bit));
        if (pressed) _rawLow |= (byte)(1 << bit);
        else _rawLow &= (byte)~(1 << bit);
    }

    /// <summary>
    /// Reads the 0x1000 control block.
    /// </summary>
    public byte ReadControls()
    {
        // Normal panel: Left 0, Right 1, Up 2, Down 3, Fire1 4, Missile 5, Fire2 6, Tilt 7.
        // Transposed: Up 0, Down 1, Left 2, Right 3; the rest are the same bits either way.
        // Inputs are active low.
        int v = 0xFF;
        // A transposed frame swaps the axes. Left and Right move to bits 2 and 3, and Up and Down
        // to bits 0 and 1.
        if (Down(CobraInput.Left)) v &= Options.TransposedFrame ? ~0x04 : ~0x01;
        if (Down(CobraInput.Right)) v &= Options.TransposedFrame ? ~0x08 : ~0x02;
        if (Down(CobraInput.Up)) v &= Options.TransposedFrame ? ~0x01 : ~0x04;
        if (Down(CobraInput.Down)) v &= Options.TransposedFrame ? ~0x02 : ~0x08;
        if (Down(CobraInput.Fire1)) v &= ~0x10;
        if (Down(CobraInput.Missile)) v &= ~0x20;
        if (Down(CobraInput.Fire2)) v &= ~0x40;
        if (Down(CobraInput.Tilt)) v &= ~0x80;

        // With neither Left nor Right held and the game running (RAM 0x70 == 1,
        // 0xB6 non-zero), the steering value at 0x2B is pushed back towards the centre.
        if (Options.SteeringAutoCenter && !Down(CobraInput.Left) && !Down(CobraInput.Right)
            && _ram[0x70] == 1 && _ram[0xb6] != 0)
        {
            int steer = _ram[0x2b];
            if (steer >= 0x84) v &= Options.TransposedFrame ? ~0x04 : ~0x01;
            else if (steer <= 0x7C) v &= Options.TransposedFrame ? ~0x08 : ~0x02;
        }

        // Applied last, so a raw-low bit overrides both the panel and the auto-centre.
        return (byte)(v & ~_rawLow);
    }

    /// <summary>
    /// Reads the 0x1001 coin inputs and Start.
    /// </summary>
    public byte ReadCoinsAndStart()
    {
        // Coin bits are active high, and the Start bits are active low. With nothing held and a
        // DIP nibble of 0x5 this reads 0x35.
        int v = 0x30 | (_dip1001 & 0x0F);       // Start bits rest high over the DIP nibble
        if (Down(CobraInput.Coin1) || _coinHold[0] > 0) v |= 0x40;
        if (Down(CobraInput.Coin2) || _coinHold[1] > 0) v |= 0x80;
        if (Down(CobraInput.Start1)) v &= ~0x20;
        if (Down(CobraInput.Start2)) v &= ~0x10;
        return (byte)v;
    }

    /// <summary>
    /// A MAIN write to 0x1001 — accepted and ignored; the coin holds count down per field.
    /// </summary>
    private void IgnoreCoinPortWrite()
    {
    }

    /// <summary>
    /// Service mode is DIP bit 0x1002.7, active low.
    /// </summary>
    public bool ServiceMode => (_dip1002 & 0x80) == 0;

    /// <summary>Flips the service-mode switch at 0x1002.7.</summary>
    public bool ToggleServiceMode() { _dip1002 ^= 0x80; return ServiceMode; }

    /// <summary>
    /// Sets the two DIP ports: <paramref name="port1002"/> is the raw eight-way DIP word at 0x1002, and
    /// <paramref name="port1001Low"/> is the low nibble read at 0x1001.
    /// </summary>
    public void SetDip(byte port1002, byte port1001Low)
    {
        _dip1002 = port1002;
        _dip1001 = (byte)(port1001Low & 0x0F);
    }

    /// <summary>The raw eight-way DIP word at 0x1002.</summary>
    public byte Dip1002 => _dip1002;

    /// <summary>The low nibble of the 0x1001 read.</summary>
    public byte Dip1001 => _dip1001;

    // --------------------------------------------------------- sound bus

    /// <summary>
    /// MAIN writes the sound latch: the command is recorded, <see cref="SoundCommandSent"/> fires and the
    /// sound CPU's IRQ is asserted. Unless <see cref="CobraOptions.SoundLatchReadClearsIrq"/> is set, a
    /// latch read returns only <c>command &amp; 0x0F</c>.
    /// </summary>
    private void SoundCommandWritten(byte v)
    {
        _soundLatch = v;
        SoundCommands++;
        LastSoundCommand = v;
        SoundCommandSent?.Invoke(_machine.CurrentTimePs, v);
        // Asserted after the event, so handlers see the counters already updated.
        _sndIrq.Assert();
    }

    private void AyAddress(int chip, byte v)
    {
        // This is the lock RenderAudio and Reset use, so a render never runs between a register
        // select and its data write.
        lock (_ayLock)
        {
            // The stored copy keeps only the low nibble, but the chip gets the full byte.
            if (chip == 1) { _ayAddr1 = (byte)(v & 0x0F); Ay1.SelectRegister(v); }
            else { _ayAddr2 = (byte)(v & 0x0F); Ay2.SelectRegister(v); }
        }
    }

    private void AyData(int chip, byte v)
    {
        lock (_ayLock)
        {
            AyWrites++;
            if (chip == 1) Ay1.WriteData(v); else Ay2.WriteData(v);
        }
    }

    // ------------------------------------------------------ audio render

    /// <summary>
    /// Mixes the two sound chips into the mono stream at <paramref name="sampleRate"/>, each at half
    /// of <see cref="AyVolume"/>.
    /// </summary>
    public void RenderAudio(Span<short> mono, int sampleRate)
    {
        int n = mono.Length;
        // The buffers only grow, and both are resized together so a and b always have length n.
        if (_mix1.Length < n) { _mix1 = new short[n]; _mix2 = new short[n]; }
        var a = _mix1.AsSpan(0, n);
        var b = _mix2.AsSpan(0, n);
        lock (_ayLock) { Ay1.Render(a, sampleRate); Ay2.Render(b, sampleRate); }
        float vol = AyVolume * 0.5f; // half each chip
        for (int i = 0; i < n; i++)
        {
            // With AyVolume 0.5, vol is 0.25, and samples of 20000 and 20000 give 10000. With
            // AyVolume 2, the same samples give 40000, which the clamp turns into 32767 rather
            // than letting it wrap.
            float m = (a[i] + b[i]) * vol;
            mono[i] = (short)Math.Clamp((int)MathF.Round(m), short.MinValue, short.MaxValue);
        }
    }
}
