namespace RennoRex.M6809;

using RennoRex.Core;

// Motorola 6809 CPU core. Directly step-testable through its register
// properties and Step.

public sealed partial class M6809Cpu
{
    // Flag-set masks for the ALU helpers.
    private const int NZVC = 0x0F;
    private const int NZV = 0x0E;
    private const int NZ = 0x0C;
    private const int NZC = 0x0D;
    private const int HNZVC = 0x2F;

    // Unary-sweep columns that exist (NEG COM LSR ROR ASR LSL ROL DEC INC TST CLR).
    private const int RmwLegalMask = 0xB7D9;

    // Condition-code flag bits (CC: E F H I N Z V C).
    public const byte FlagC = 0x01, FlagV = 0x02, FlagZ = 0x04, FlagN = 0x08;
    public const byte FlagI = 0x10, FlagH = 0x20, FlagF = 0x40, FlagE = 0x80;

    // Interrupt vector addresses.
    public const ushort VectorReserved = 0xFFF0;
    public const ushort VectorSwi3 = 0xFFF2;
    public const ushort VectorSwi2 = 0xFFF4;
    public const ushort VectorFirq = 0xFFF6;
    public const ushort VectorIrq = 0xFFF8;
    public const ushort VectorSwi = 0xFFFA;
    public const ushort VectorNmi = 0xFFFC;
    public const ushort VectorReset = 0xFFFE;

    private readonly IMemoryBus _bus;

    // Registers.
    private byte _a, _b, _dp, _cc;
    private ushort _x, _y, _u, _s, _pc;

    // External interrupt lines (level-sensitive: consumer holds asserted while
    // the device's condition exists).
    private bool _irq, _firq, _nmiLine;
    private bool _nmiPending;  // latched on the line's false→true edge
    private bool _nmiArmed;    // NMI recognised since the last S write (6809 quirk)

    // Wait state: 0 = running, 1 = SYNC, 2 = CWAI (waiting for an interrupt).
    private int _wait;

    // Extra cycles added by the indexed addressing mode of the current instruction.
    private int _extra;

    public M6809Cpu(IMemoryBus bus)
    {
        _bus = bus;
    }

    /// <summary>
    /// Sum of every value Step has returned since construction; Reset does not clear it.
    /// </summary>
    public long TotalCycles { get; private set; }

    // Registers.
    public byte A { get => _a; set => _a = value; }
    public byte B { get => _b; set => _b = value; }

    public ushort D
    {
        // A is the high byte, so A=$12 and B=$34 read as $1234.
        get => (ushort)((_a << 8) | _b);
        set
        {
            _a = (byte)(value >> 8);
            _b = (byte)value;
        }
    }

    public ushort X { get => _x; set => _x = value; }
    public ushort Y { get => _y; set => _y = value; }
    public ushort U { get => _u; set => _u = value; }

    // Writing S arms NMI recognition.
    public ushort S
    {
        get => _s;
        set
        {
            _s = value;
            // Any write arms NMI, even of the same value; only Reset disarms it again.
            _nmiArmed = true;
        }
    }

    public ushort PC { get => _pc; set => _pc = value; }
    public byte DP { get => _dp; set => _dp = value; }
    public byte CC { get => _cc; set => _cc = value; }

    // Individual condition-code flags.
    public bool E { get => (_cc & FlagE) != 0; set => SetCc(FlagE, value); }
    public bool F { get => (_cc & FlagF) != 0; set => SetCc(FlagF, value); }
    public bool H { get => (_cc & FlagH) != 0; set => SetCc(FlagH, value); }
    public bool I { get => (_cc & FlagI) != 0; set => SetCc(FlagI, value); }
    public bool N { get => (_cc & FlagN) != 0; set => SetCc(FlagN, value); }
    public bool Z { get => (_cc & FlagZ) != 0; set => SetCc(FlagZ, value); }
    public bool V { get => (_cc & FlagV) != 0; set => SetCc(FlagV, value); }
    public bool C { get => (_cc & FlagC) != 0; set => SetCc(FlagC, value); }

    /// <summary>
    /// Only the bits in mask change; every other flag keeps its state.
    /// </summary>
    private void SetCc(byte mask, bool on)
        => _cc = on ? (byte)(_cc | mask) : (byte)(_cc & ~mask);

    // Interrupt lines.
    public bool Irq { get => _irq; set => _irq = value; }
    public bool Firq { get => _firq; set => _firq = value; }

    // NMI is edge-triggered: a rising edge latches a pending NMI once armed.
    public bool Nmi
    {
        get => _nmiLine;
        set
        {
            // An edge seen while unarmed is dropped, not held until S is written. A line already
            // high must fall and rise again once armed.
            if (value && !_nmiLine && _nmiArmed)
                _nmiPending = true;
            _nmiLine = value;
        }
    }

    /// <summary>
    /// Latches an NMI without edge detection, whatever the line level, but still only once armed.
    /// </summary>
    public void TriggerNmi()
    {
        if (_nmiArmed)
            _nmiPending = true;
    }

    public bool NmiArmed => _nmiArmed;
    public bool NmiPending => _nmiPending;

    /// <summary>
    /// _wait only ever holds 0, 1 or 2, so a waiting CPU is either syncing or in CWAI.
    /// </summary>
    public bool IsWaiting => _wait != 0;
    public bool IsSyncing => _wait == 1;
    public bool IsInCwai => _wait == 2;

    // Addressing-mode fetch helpers.
    private ushort Ea(int mode, int immSize)
    {
        // immSize is the operand width the immediate form skips: 1 for 8-bit ops, 2 for 16-bit.
        // The other modes ignore it and consume their own operand bytes.
        switch (mode)
        {
            case 0: // immediate: operand follows the opcode inline
                ushort a = _pc;
                _pc = (ushort)(_pc + immSize);
                return a;
            case 1:
                return DirectEa();
            case 2:
                return IndexedEa();
            default:
                // Any other mode (3 in use) is extended: the operand is a 16-bit absolute address.
                return Fetch16();
        }
    }

    /// <summary>
    /// DP supplies the high byte, so DP=$20 with operand $10 gives $2010.
    /// </summary>
    private ushort DirectEa() => (ushort)((_dp << 8) | Fetch8());


    /// <summary>
    /// Returns a reference so the auto-increment and auto-decrement modes update the register
    /// itself. Only the low two bits of sel count.
    /// </summary>
    private ref ushort IndexReg(int sel)
    {
        switch (sel & 3)
        {
            case 0: return ref _x;
            case 1: return ref _y;
            case 2: return ref _u;
            default: return ref _s;
        }
    }

    // Decode the postbyte (plus extra bytes and indirect step). _extra
    // accumulates the mode's extra cycles; reserved modes yield address 0
    // and count into IllegalPostbyteCount.
    private ushort IndexedEa()
    {
        var pb = (int)Fetch8();
        // Bit 7 clear is the 5-bit offset form; bits 6:5 pick the register.
        if ((pb & 0x80) == 0)
        {
            // Example: postbyte $1F is X with offset 31-32 = -1.
            var off = pb & 0x1F;
            if (off >= 16)
                off -= 32;  // sign-extend the 5-bit offset
            _extra += 1;
            return (ushort)(IndexReg(pb >> 5) + off);
        }

        // Bit 4 asks for indirection through the computed address. Bits 6:5 still pick the
        // register.
        bool ind = (pb & 0x10) != 0;
        ref ushort r = ref IndexReg(pb >> 5);
        var mode = pb & 0x0F;
        ushort addr;
        switch (mode)
        {
            case 0x0: // ,R+  auto-increment by 1 (applied even indirect)
                addr = r;
                r = (ushort)(r + 1);
                _extra += 2;
                break;
            case 0x1: // ,R++ auto-increment by 2
                addr = r;
                r = (ushort)(r + 2);
                _extra += 3;
                break;
            case 0x2: // ,R-  auto-decrement by 1
                r = (ushort)(r - 1);
                addr = r;
                _extra += 2;
                break;
            case 0x3: // ,R-- auto-decrement by 2
                r = (ushort)(r - 2);
                addr = r;
                _extra += 3;
                break;
            case 0x4: // ,R no offset
                addr = r;
                break;
            case 0x5: // B,R
                addr = (ushort)(r + (sbyte)_b);
                _extra += 1;
                break;
            case 0x6: // A,R
                addr = (ushort)(r + (sbyte)_a);
                _extra += 1;
                break;
            case 0x8: // n8,R
                addr = (ushort)(r + (sbyte)Fetch8());
                _extra += 1;
                break;
            case 0x9: // n16,R
                addr = (ushort)(r + (short)Fetch16());
                _extra += 4;
                break;
            case 0xB: // D,R
                addr = (ushort)(r + D);
                _extra += 4;
                break;
            case 0xC: // n8,PCR  (base PC = address of the next instruction)
                {
                    var d8 = (sbyte)Fetch8();
                    // _pc is already past the offset byte here, so the displacement counts from
                    // the end of the instruction.
                    addr = (ushort)(_pc + d8);
                    _extra += 1;
                    break;
                }
            case 0xD: // n16,PCR
                {
                    var d16 = (short)Fetch16();
                    addr = (ushort)(_pc + d16);
                    _extra += 5;
                    break;
                }
            case 0xF:
                if (!ind)
                {
                    IllegalPostbyteCount++;
                    return 0;  // invalid direct reserved postbyte
                }
                // Indirect only: the 16-bit operand is itself the pointer, and the indirect read
                // below makes it [n16].
                addr = Fetch16();
                _extra += 2;
                break;
            default: // reserved: counted, effective address 0
                IllegalPostbyteCount++;
                return 0;
        }

        // Indirection reads a big-endian pointer at addr and costs 3 more cycles. Any
        // auto-increment or decrement has already been applied to the register.
        if (ind)
        {
            _extra += 3;
            addr = Rd16(addr);
        }
        return addr;
    }

    // NZ-family flag helpers (H/I/F/E preserved).
    private void SetFlags(int mask, int bits)
        => _cc = (byte)((_cc & ~mask) | bits);

    /// <summary>
    /// Moves bit 7 onto FlagN (bit 3): r=$80 gives $08, r=$00 gives FlagZ ($04). Bits above 7 are
    /// ignored for Z.
    /// </summary>
    private static int Nz8(int r)
        => ((r >> 4) & FlagN) | ((r & 0xFF) == 0 ? FlagZ : 0);

    /// <summary>
    /// Same for 16 bits: bit 15 shifted down 12 lands on FlagN.
    /// </summary>
    private static int Nz16(int r)
        => ((r >> 12) & FlagN) | ((r & 0xFFFF) == 0 ? FlagZ : 0);

    /// <summary>
    /// Loads, stores and logic ops clear V and leave C alone.
    /// </summary>
    private void Logic8(byte r) => SetFlags(FlagN | FlagZ | FlagV, Nz8(r));

    private void Logic16(ushort r) => SetFlags(FlagN | FlagZ | FlagV, Nz16(r));

    private byte Add8(byte a, byte b, int carry)
    {
        // sum can reach $1FF. Bit 8 is the carry, and the shift puts it on FlagC (bit 0).
        var sum = a + b + carry;
        var r = (byte)sum;
        // H is the carry into bit 4, read back as bit 4 of a^b^r. V is set when both inputs share
        // a sign the result lacks: $7F+$01 gives $80 with V set.
        var bits = Nz8(r)
            | (((a ^ b ^ r) & 0x10) != 0 ? FlagH : 0)
            | ((~(a ^ b) & (a ^ r) & 0x80) != 0 ? FlagV : 0)
            | ((sum >> 8) & FlagC);
        SetFlags(FlagH | FlagN | FlagZ | FlagV | FlagC, bits);
        return r;
    }

    /// <summary>
    /// H is outside the mask, so subtraction leaves H as it was.
    /// </summary>
    private byte Sub8(byte a, byte b, int borrow)
    {
        // A borrow makes d negative, and the arithmetic shift keeps bit 0 of d>>8 set, so C=1
        // means borrow: $00-$01 gives $FF with C set. V needs operands of different sign and a
        // result whose sign differs from a.
        var d = a - b - borrow;
        var r = (byte)d;
        var bits = Nz8(r)
            | (((a ^ b) & (a ^ r) & 0x80) != 0 ? FlagV : 0)
            | ((d >> 8) & FlagC);
        SetFlags(FlagN | FlagZ | FlagV | FlagC, bits);
        return r;
    }

    private ushort Add16(ushort a, ushort b)
    {
        // Same carry rule as Add8, one byte higher; there is no H at 16 bits.
        var sum = a + b;
        var r = (ushort)sum;
        var bits = Nz16(r)
            | ((~(a ^ b) & (a ^ r) & 0x8000) != 0 ? FlagV : 0)
            | ((sum >> 16) & FlagC);
        SetFlags(FlagN | FlagZ | FlagV | FlagC, bits);
        return r;
    }

    private ushort Sub16(ushort a, ushort b)
    {
        var d = a - b;
        var r = (ushort)d;
        var bits = Nz16(r)
            | (((a ^ b) & (a ^ r) & 0x8000) != 0 ? FlagV : 0)
            | ((d >> 16) & FlagC);
        SetFlags(FlagN | FlagZ | FlagV | FlagC, bits);
        return r;
    }

    // 8-bit ALU row (low nibble selects the op): N Z V C.
    private byte Alu8(int col, byte r, byte m)
    {
        // Only columns 0-2, 4, 5 and 8-B arrive from ExecAlu; column B takes the default ADD.
        switch (col)
        {
            case 0x0: return Sub8(r, m, 0); // SUB
            // CMP and BIT return r unchanged and only set flags.
            case 0x1: Sub8(r, m, 0); return r; // CMP
            case 0x2: return Sub8(r, m, _cc & FlagC); // SBC
            case 0x4: r &= m; Logic8(r); return r; // AND
            case 0x5: Logic8((byte)(r & m)); return r; // BIT
            case 0x8: r ^= m; Logic8(r); return r; // EOR
            case 0x9: return Add8(r, m, _cc & FlagC); // ADC
            case 0xA: r |= m; Logic8(r); return r; // OR
            default: return Add8(r, m, 0); // ADD
        }
    }

    // Unary sweep row (0=NEG 3=COM 4=LSR 6=ROR 7=ASR 8=LSL 9=ROL 10=DEC
    // 12=INC 13=TST). H is preserved on every one. The register forms come
    // through the same routine.
    private byte Rmw8(int kind, byte v)
    {
        switch (kind)
        {
            case 0x0: // NEG
                {
                    // V only for $80, whose negation is itself. C is set for any nonzero input.
                    var r = (-v) & 0xFF;
                    SetFlags(FlagN | FlagZ | FlagV | FlagC,
                        Nz8(r) | (v == 0x80 ? FlagV : 0) | (v != 0 ? FlagC : 0));
                    return (byte)r;
                }
            case 0x3: // COM
                {
                    // COM always sets C and clears V.
                    var r = (~v) & 0xFF;
                    SetFlags(FlagN | FlagZ | FlagV | FlagC,
                        Nz8(r) | FlagC);
                    return (byte)r;
                }
            case 0x4: // LSR   N←0
                {
                    // The shifted-out bit 0 goes to C; V is left unchanged.
                    var r = v >> 1;
                    SetFlags(FlagN | FlagZ | FlagC,
                        Nz8(r) | (v & 1));
                    return (byte)r;
                }
            case 0x6: // ROR
                {
                    // The old C enters bit 7; FlagC is bit 0, so <<7 puts it there.
                    var r = (v >> 1) | ((_cc & FlagC) << 7);
                    SetFlags(FlagN | FlagZ | FlagC,
                        Nz8(r) | (v & 1));
                    return (byte)r;
                }
            case 0x7: // ASR   N←b7
                {
                    var r = (v >> 1) | (v & 0x80);
                    SetFlags(FlagN | FlagZ | FlagC,
                        Nz8(r) | (v & 1));
                    return (byte)r;
                }
            case 0x8: // LSL/ASL
                {
                    var r = (v << 1) & 0xFF;
                    // C is the old bit 7, and V is bit 7 XOR bit 6 of the input: $40 gives $80
                    // with V set and C clear.
                    var b = Nz8(r) | (v >> 7)
                        | (((v ^ (v << 1)) & 0x80) != 0 ? FlagV : 0);
                    SetFlags(FlagN | FlagZ | FlagV | FlagC, b);
                    return (byte)r;
                }
            case 0x9: // ROL
                {
                    var r = ((v << 1) | (_cc & FlagC)) & 0xFF;
                    var b = Nz8(r) | (v >> 7)
                        | (((v ^ (v << 1)) & 0x80) != 0 ? FlagV : 0);
                    SetFlags(FlagN | FlagZ | FlagV | FlagC, b);
                    return (byte)r;
                }
            case 0xA: // DEC
                {
                    // C is left unchanged; V is set only for $80 going to $7F.
                    var r = (v - 1) & 0xFF;
                    SetFlags(FlagN | FlagZ | FlagV,
                        Nz8(r) | (v == 0x80 ? FlagV : 0));
                    return (byte)r;
                }
            case 0xC: // INC
                {
                    var r = (v + 1) & 0xFF;
                    // C is left unchanged; V is set only for $7F going to $80.
                    SetFlags(FlagN | FlagZ | FlagV,
                        Nz8(r) | (v == 0x7F ? FlagV : 0));
                    return (byte)r;
                }
            case 0xD: // TST (memory form)
                Logic8(v);
                return v;
            default: // CLR — always cleared, and writes zero
                SetFlags(FlagN | FlagZ | FlagV | FlagC, FlagZ);
                return 0;
        }
    }

    // Branch condition selected by the low nibble of a branch opcode; shared
    // by short and long branches.
    private bool Condition(int cc)
    {
        bool c = (_cc & FlagC) != 0, z = (_cc & FlagZ) != 0;
        bool n = (_cc & FlagN) != 0, v = (_cc & FlagV) != 0;
        switch (cc & 0x0F)
        {
            case 0x0: return true;                    // BRA
            case 0x1: return false;                   // BRN
            case 0x2: return !(c || z);               // HI  BHI
            case 0x3: return c || z;                  // LS  BLS
            case 0x4: return !c;                      // HS  BCC BHS
            case 0x5: return c;                       // LO  BCS BLO
            case 0x6: return !z;                      // NE  BNE
            case 0x7: return z;                       // EQ  BEQ
            case 0x8: return !v;                      // VC  BVC
            case 0x9: return v;                       // VS  BVS
            case 0xA: return !n;                      // PL  BPL
            case 0xB: return n;                       // MI  BMI
            case 0xC: return n == v;                  // GE  BGE
            case 0xD: return n != v;                  // LT  BLT
            case 0xE: return !z && n == v;            // GT  BGT
            default: return z || n != v;              // LE  BLE
        }
    }

    // DAA: BCD-adjust A after an addition. C is only ever set here, by a
    // carry out of the adjusted sum.
    private void Daa()
    {
        // Example: A=$9A with H and C clear. The low nibble above 9 adds $06, and high $90 with
        // low above 9 adds $60. $9A+$66=$100, so A=$00 with Z and C set. V is not touched.
        byte old = _a;
        var lo = old & 0x0F;
        var hi = old & 0xF0;
        var adjust = 0;
        if ((_cc & FlagH) != 0 || lo > 9)
            adjust |= 0x06;
        if ((_cc & FlagC) != 0 || hi > 0x90 || (hi > 0x80 && lo > 9))
            adjust |= 0x60;
        var sum = old + adjust;
        _a = (byte)sum;
        SetFlags(FlagN | FlagZ, Nz8(_a));
        if ((sum & 0x100) != 0)
            _cc |= FlagC;
    }
}
