/*
 * Emulates the Cliff Hanger main board: a Z80 with 40 KiB of program ROM at 0x0000 and 4 KiB of
 * RAM at 0xE000, a TMS9918 video chip, a switch matrix and a laserdisc player, all stepped by one
 * MachineScheduler. The Z80 reaches each peripheral through the port handlers wired in MapPorts,
 * which forward to the VDP, the player, the switch rows or the output latches. The player drives
 * the level IRQ and the game clears it through the acknowledge port, while the VDP's interrupt
 * output asserts the edge NMI. Each field from the VBlank device ticks the VDP and then the
 * player.
 */
using RennoRex.Core;
using RennoRex.Laserdisc;
using RennoRex.Machine.Memory;
using RennoRex.Machine.Scheduling;
using RennoRex.Vdp;
using RennoRex.Z80;

namespace RennoRex.Boards.Cliff;

public sealed class CliffBoard
{
    public const int RamStart = 0xE000;
    public const int RamSize = 0x1000;

    public const int PortCommandStrobe = 0x39;  // 57  — IN
    public const int PortVdpDataWrite = 0x44;   // 68  — OUT
    public const int PortVdpDataRead = 0x45;    // 69  — IN
    public const int PortLatchA = 0x46;         // 70  — OUT, latch
    public const int PortFrameDigits45 = 0x50;  // 80  — IN, frame digit 4 + 5
    public const int PortFrameDigits23 = 0x51;  // 81  — IN, frame digit 2 + 3
    public const int PortFrameDigit1 = 0x52;    // 82  — IN, frame digit 1
    public const int PortIntEndStrobe = 0x53;   // 83  — IN, end-of-int strobe
    public const int PortVdpControl = 0x54;     // 84  — OUT
    public const int PortVdpStatus = 0x55;      // 85  — IN
    public const int PortIntAck = 0x57;         // 87  — OUT, interrupt acknowledge
    public const int PortMatrixSelect = 0x60;   // 96  — OUT
    public const int PortMatrixData = 0x62;     // 98  — IN
    public const int PortLatchB = 0x64;         // 100 — OUT, latch
    public const int PortBurstGate = 0x66;      // 102 — OUT
    public const int PortCoinMeter = 0x68;      // 104 — OUT
    public const int PortCarrier = 0x6A;        // 106 — OUT
    public const int PortStrobeA = 0x6E;        // 110 — OUT
    public const int PortStrobeB = 0x6F;        // 111 — OUT

    private readonly MachineScheduler _machine;
    private readonly AddressSpace _mem = new(16, 8);
    private readonly AddressSpace _ports = new(8, 0);
    private readonly byte[] _ram;
    /// <summary>
    /// The board's own copy of Options.DipRaw, indexed by matrix row; SetRowRaw and
    /// ToggleServiceMode change only this copy, and ResetDipSwitches restores it.
    /// </summary>
    private readonly byte[] _dip;
    private readonly InterruptLine _int;
    private readonly InterruptLine _nmi;
    /// <summary>
    /// Pressed inputs per matrix row, 1 meaning pressed, which the game reads inverted; sixteen
    /// entries cover any 4-bit row select.
    /// </summary>
    private readonly byte[] _pressed = new byte[16];
    /// <summary>
    /// Row chosen by the last PortMatrixSelect write; 15 lies outside 0..9, so a read before any
    /// selection gives 0xFF.
    /// </summary>
    private int _matrixSelect = 15;
    private bool _gate;
    private byte _latchA;
    private byte _latchB;
    private byte _coinMeter;
    private volatile bool _beep;
    private volatile bool _boop;
    private long _coinMeterPulses;
    private long _strobeKicks;
    private long _bursts;

    // Where the high-score table sits in game RAM.
    public const int ScoreTableOffset = 0x50;
    /// <summary>
    /// Ten 8-byte records, so the table spans RAM addresses 0xE050 to 0xE09F.
    /// </summary>
    public const int ScoreTableLength = 0x50;

    public CliffBoard(byte[] rom, IDiscTransport transport, CliffOptions? options = null)
        : this(rom, _ => transport, options)
    {
    }

    /// <summary>
    /// RAM is mapped before the score table wraps it, and the scheduler exists before the transport
    /// factory runs, because the simulated transport reads its clock. Port handlers reach Vdp and
    /// Player only when called, so mapping them before those exist works until the CPU runs. Reset
    /// comes last.
    /// </summary>
    private CliffBoard(byte[] rom, Func<CliffBoard, IDiscTransport> transportFactory, CliffOptions? options)
    {
        Options = options ?? new CliffOptions();
        if (rom is null || rom.Length != CliffGame.RomSize)
            throw new ArgumentException($"the program ROM must be {CliffGame.RomSize} bytes", nameof(rom));

        _dip = (byte[])Options.DipRaw.Clone();
        _machine = new MachineScheduler("cliff");
        _machine.SetFrameRate(Options.FieldPeriodDen, Options.FieldPeriodNum);

        _mem.MapRom(0x0000, 0x9FFF, rom);
        _ram = _mem.MapRam(RamStart, 0xEFFF);
        Scores = new ScoreTable(_ram, ScoreTableOffset, ScoreTableLength, ScoreTableValid);
        _mem.UnmappedAccess = (_, _) => UnmappedAccesses++;

        MapPorts();
        _ports.UnmappedAccess = (_, _) => UnmappedAccesses++;

        Cpu = new Z80Cpu(_mem, _ports);
        Main = _machine.AddCpu("z80", new Z80CpuCore(Cpu), Options.CpuClockHz);
        _int = Main.AddInterrupt("frame-code", CpuLine.Irq, InterruptMode.Level);
        _nmi = Main.AddInterrupt("vdp", CpuLine.Nmi, InterruptMode.Edge);

        Vdp = new Tms9918();
        // Only a rising VDP interrupt output asserts the NMI; a falling level is ignored.
        Vdp.InterruptOutputChanged += level => { if (level) _nmi.Assert(); };

        Transport = transportFactory(this);
        Player = new CliffLaserdiscPlayer(Transport, () => _machine.CurrentTimePs, Options.Timing)
        {
            InterruptRequested = level => _int.Set(level),
        };
        // A command sent to the player marks the power-on session as done.
        Player.CommandReceived += _ => Scores.PowerOnDone();

        Field = new VBlankDevice("field", Options.FieldPeriodNum, Options.FieldPeriodDen) { VBlankStarted = OnField };
        _machine.AddDevice(Field);

        Reset();
    }

    /// <summary>
    /// The factory form lets the SimulatedDiscTransport, spanning firstFrame to lastFrame, read
    /// this board's own scheduler clock.
    /// </summary>
    public static CliffBoard CreateSimulated(byte[] rom, CliffOptions? options = null,
        int firstFrame = 1, int lastFrame = 54000)
    {
        return new CliffBoard(rom, b => new SimulatedDiscTransport(() => b._machine.CurrentTimePs, firstFrame, lastFrame), options);
    }

    public CliffOptions Options { get; }
    public Z80Cpu Cpu { get; }
    public MachineCpu Main { get; }
    public MachineScheduler Machine => _machine;
    public VBlankDevice Field { get; }
    public Tms9918 Vdp { get; }
    public IDiscTransport Transport { get; }
    public CliffLaserdiscPlayer Player { get; }

    public ReadOnlySpan<byte> Ram => _ram;

    // The high-score table as the game keeps it.
    public ScoreTable Scores { get; }

    /// <summary>
    /// Passes only if each of the ten records has three printable ASCII name bytes (32..126), four
    /// BCD bytes with both nibbles at most 9, and an eighth byte making the record's sum end in
    /// 0xFF, and some BCD byte is nonzero. Example: ABC sums to 198, BCD 00 00 12 50 adds 98 for
    /// 296, so the last byte must be 215, giving 511, or 0x1FF.
    /// </summary>
    private static bool ScoreTableValid(byte[] t)
    {
        if (t.Length != ScoreTableLength) return false;

        const int Count = 10, Rec = 8, NameLen = 3, PairLen = 4;
        bool anyData = false;
        for (int i = 0; i < Count; i++)
        {
            int b = i * Rec;

            for (int j = 0; j < NameLen; j++)
                if (t[b + j] < 32 || t[b + j] > 126) return false;

            for (int j = 0; j < PairLen; j++)
            {
                int o = b + NameLen + j;
                if ((t[o] >> 4) > 9 || (t[o] & 0xF) > 9) return false;
                if (t[o] != 0) anyData = true;
            }

            int s = 0;
            for (int j = 0; j < Rec; j++) s += t[b + j];
            if ((s & 0xFF) != 0xFF) return false;
        }
        return anyData;
    }

    public long NowPs => _machine.CurrentTimePs;
    public long UnmappedAccesses { get; private set; }
    public long Fields => Field.Count;

    public bool BeepOn => _beep;
    public bool BoopOn => _boop;
    public byte LatchA => _latchA;
    public bool ExternalVideoLatch => (_latchA & 0x10) != 0;

    public long CoinMeterPulses => _coinMeterPulses;
    public long StrobeKicks => _strobeKicks;
    public long Bursts => _bursts;

    public void Reset()
    {
        // Called while RAM still holds its previous contents, before it is zeroed; the DIP switch
        // copy is not touched by Reset.
        Scores.OnReset();
        Array.Clear(_ram);
        Array.Clear(_pressed);
        _matrixSelect = 15;
        _gate = false;
        _latchA = _latchB = _coinMeter = 0;
        bool wasOn = _beep || _boop;
        _boop = _beep = false;
        // Listeners hear the beeps go off only if one was sounding.
        if (wasOn) BeepsChanged?.Invoke(false, false);
        Vdp.Reset();
        Player.Reset();
        _machine.Reset();
    }

    // Restores the switch banks to the configured values.
    public void ResetDipSwitches() => Array.Copy(Options.DipRaw, _dip, _dip.Length);

    public event Action<bool, bool>? BeepsChanged;

    public void RunUntil(long ps) => _machine.RunUntil(ps);
    public void RunFor(long ps) => RunUntil(_machine.NowPs + ps);
    public void RunSeconds(double seconds) => RunFor(MachineTime.FromSeconds(seconds));

    /// <summary>
    /// Runs one-millisecond slices until the field counter has advanced by the requested count, so
    /// it may overshoot by up to a millisecond; zero or a negative count returns at once.
    /// </summary>
    public void RunFields(int fields)
    {
        long target = Field.Count + fields;
        while (Field.Count < target) RunFor(MachineTime.PsPerMillisecond);
    }

    private void OnField()
    {
        Vdp.VerticalBlank();
        Player.FieldTick();
    }

    // Where each input sits in the switch matrix: its row and bit.
    private static (int Bank, int Bit) Position(CliffInput i) => i switch
    {
        CliffInput.Coin1    => (5, 0),
        CliffInput.Coin2    => (5, 1),
        CliffInput.Player1  => (5, 2),
        CliffInput.Player2  => (5, 3),
        CliffInput.Hand1    => (5, 4),
        CliffInput.Hand2    => (5, 5),
        CliffInput.Tilt     => (5, 7),
        CliffInput.Up       => (6, 0),
        CliffInput.Right    => (6, 1),
        CliffInput.Down     => (6, 2),
        CliffInput.Left     => (6, 3),
        _ => throw new ArgumentOutOfRangeException(nameof(i)),
    };

    /// <summary>
    /// Inputs sit only in rows 5 and 6, read inverted, so a pressed Coin1 makes row 5 read 0xFE.
    /// </summary>
    public void SetInput(CliffInput input, bool pressed)
    {
        var (row, bit) = Position(input);
        if (pressed) _pressed[row] |= (byte)(1 << bit);
        else _pressed[row] &= (byte)~(1 << bit);
    }

    public bool GetInput(CliffInput input)
    {
        var (row, bit) = Position(input);
        return (_pressed[row] & (1 << bit)) != 0;
    }

    public void ReleaseAllInputs() => Array.Clear(_pressed);

    // A switch row as the game reads it, selected by its matrix number 0..9, zero
    // pressed. Rows 1..4 are the DIP banks; the other rows carry momentary inputs.
    public void SetRowRaw(int row, byte raw)
    {
        if ((uint)row > 9) throw new ArgumentOutOfRangeException(nameof(row));
        // DIP rows keep the raw byte, while other rows are stored inverted as pressed bits, so
        // RowValue returns the same byte for either kind.
        if (row >= 1 && row <= 4) _dip[row] = raw; else _pressed[row] = (byte)~raw;
    }

    public byte RowValue(int row)
    {
        // Rows above 9, including select values 10..15, read as all switches open.
        if ((uint)row > 9) return 0xFF;
        // DIP rows combine the bank with any pressed bits, both active low; other rows are the
        // inverted pressed bits.
        return row >= 1 && row <= 4 ? (byte)(_dip[row] & ~_pressed[row]) : (byte)~_pressed[row];
    }

    // The service switch is bit 0 of DIP row 3, active low.
    public bool ServiceMode => (_dip[3] & 0x01) == 0;

    public bool ToggleServiceMode()
    {
        _dip[3] ^= 0x01;
        return ServiceMode;
    }

    private void MapPorts()
    {
        var p = _ports;
        // The command strobe and end-of-interrupt strobe ports read a constant 0xFF.
        p.MapPortRead(PortCommandStrobe, _ => 0xFF);
        p.MapPort(PortVdpDataWrite, null, (_, v) => Vdp.WriteData(v));
        p.MapPort(PortVdpDataRead, _ => Vdp.ReadData(), null);
        p.MapPort(PortLatchA, null, (_, v) => WriteLatchA(v));
        // The frame-code ports are answered by the player.
        p.MapPortRead(PortFrameDigits45, _ => Player.ReadFrameCodePort(PortFrameDigits45));
        p.MapPortRead(PortFrameDigits23, _ => Player.ReadFrameCodePort(PortFrameDigits23));
        p.MapPortRead(PortFrameDigit1, _ => Player.ReadFrameCodePort(PortFrameDigit1));
        p.MapPortRead(PortIntEndStrobe, _ => 0xFF);
        p.MapPort(PortVdpControl, null, (_, v) => Vdp.WriteControl(v));
        p.MapPort(PortVdpStatus, _ => Vdp.ReadStatus(), null);
        // Any write value drops the level IRQ raised by the player.
        p.MapPort(PortIntAck, null, (_, _) => _int.Clear());
        // Only the low nibble selects a row.
        p.MapPort(PortMatrixSelect, null, (_, v) => _matrixSelect = v & 0x0F);
        p.MapPort(PortMatrixData, _ => RowValue(_matrixSelect), null);
        p.MapPort(PortLatchB, null, (_, v) => _latchB = v);
        p.MapPort(PortBurstGate, null, (_, v) => WriteGate(v));
        p.MapPort(PortCoinMeter, null, (_, v) => WriteCoinMeter(v));
        p.MapPort(PortCarrier, null, (_, _) => { });   // nothing attached
        p.MapPort(PortStrobeA, null, (_, _) => _strobeKicks++);
        p.MapPort(PortStrobeB, null, (_, _) => _strobeKicks++);
    }

    private void WriteLatchA(byte v)
    {
        // The whole byte is kept for LatchA and ExternalVideoLatch, and BeepsChanged fires only
        // when bit 0 or bit 1 changes.
        _latchA = v;
        bool beep = (v & 0x01) != 0;
        bool boop = (v & 0x02) != 0;
        if (beep == _beep && boop == _boop) return;
        _beep = beep;
        _boop = boop;
        BeepsChanged?.Invoke(beep, boop);
    }

    // A rising edge on bit 0 sends a burst to the player.
    private void WriteGate(byte v)
    {
        bool gate = (v & 0x01) != 0;
        if (gate && !_gate)
        {
            _bursts++;
            // The player receives the CPU cycle count at the moment of the rising edge.
            Player.Burst(Main.Cycles);
        }
        _gate = gate;
    }

    private void WriteCoinMeter(byte v)
    {
        // Counts rising edges on bit 6: writes 0x00, 0x40, 0x40, 0x00, 0x40 give two pulses.
        if ((v & 0x40) != 0 && (_coinMeter & 0x40) == 0) _coinMeterPulses++;
        _coinMeter = v;
    }
}
