namespace RennoRex.M6809;

using System;

// Main dispatch and the decode tables.

public sealed partial class M6809Cpu
{
    // Base cycles by effective-address mode (0 imm / 1 dir / 2 idx / 3 ext).
    private static readonly int[] Base8 = { 2, 4, 4, 5 };      // imm dir idx ext
    private static readonly int[] Base16 = { 4, 6, 6, 7 };      // 16-bit arithmetic/compare
    private static readonly int[] BaseLd16 = { 3, 5, 5, 6 };    // D/X/Y/S/U loads
    /// <summary>
    /// JSR only; BSR (mode 0) is timed separately.
    /// </summary>
    private static readonly int[] BaseJsr = { 7, 7, 7, 8 };

    // Interrupt entry costs in cycles.
    private const int IrqCycles = 19, FirqCycles = 10, NmiCycles = 19, VectorOnlyCycles = 3;
    /// <summary>
    /// Charged for each Step spent waiting when nothing is taken.
    /// </summary>
    private const int WaitTickCycles = 1;

    private int _opcode;  // current (possibly prefixed) opcode, for the hook
    private ushort _opPc;

    // Illegal opcodes executed, with the last one and its address.
    public long IllegalOpcodeCount { get; private set; }
    /// <summary>
    /// -1 until the first illegal opcode. Prefixed ones are stored as $10xx or $11xx.
    /// </summary>
    public int LastIllegalOpcode { get; private set; } = -1;
    public ushort LastIllegalPc { get; private set; }

    // IllegalPostbyteCount counts reserved indexed postbytes executed.
    public long IllegalPostbyteCount { get; private set; }

    /// <summary>
    /// Raised with the opcode's address and value, after the counters and Last* properties are
    /// updated.
    /// </summary>
    public event Action<ushort, int>? IllegalOpcode;

    // Reset zeroes DP, sets CC=$50 (F and I masked), and loads PC from $FFFE.
    public void Reset()
    {
        // $50 sets F (bit 6) and I (bit 4), masking FIRQ and IRQ until software clears them. A, B,
        // X, Y, U and S keep their values.
        _cc = 0x50;
        _dp = 0;
        _wait = 0;
        // NMI stays unrecognised until S is written, and any latched request is dropped.
        _nmiArmed = false;
        _nmiPending = false;
        // The reset vector is big-endian: $FFFE holds the high byte.
        _pc = Rd16(VectorReset);
    }

    // Step runs one instruction (or serves one interrupt, or ticks a wait
    // state) and returns the cycles it took.
    public int Step()
    {
        int cycles;
        // While waiting, no opcode is fetched; StepWaiting decides whether the wait ends.
        if (_wait != 0)
        {
            cycles = StepWaiting();
        }
        else
        {
            // Interrupts are checked before each instruction, so an enabled line preempts the next
            // opcode. A result of 0 means none was taken.
            cycles = ServiceInterrupts();
            if (cycles == 0)
                cycles = Execute();
        }
        TotalCycles += cycles;
        return cycles;
    }

    private byte Rd(ushort a) => _bus.Read(a);

    private void Wr(ushort a, byte v) => _bus.Write(a, v);

    /// <summary>
    /// Big-endian; a+1 wraps to $0000 when a is $FFFF.
    /// </summary>
    private ushort Rd16(ushort a) => (ushort)((_bus.Read(a) << 8) | _bus.Read((ushort)(a + 1)));

    private void Wr16(ushort a, ushort v)
    {
        _bus.Write(a, (byte)(v >> 8));
        _bus.Write((ushort)(a + 1), (byte)v);
    }

    private byte Fetch8()
    {
        var v = _bus.Read(_pc);
        _pc++;
        return v;
    }

    private ushort Fetch16()
    {
        var hi = _bus.Read(_pc);
        _pc++;
        var lo = _bus.Read(_pc);
        _pc++;
        return (ushort)((hi << 8) | lo);
    }

    // Illegal opcode: counted, recorded and reported, then executed as a
    // 2-cycle NOP. PC has already advanced past it.
    private int Illegal()
    {
        IllegalOpcodeCount++;
        LastIllegalOpcode = _opcode;
        LastIllegalPc = _opPc;
        IllegalOpcode?.Invoke(_opPc, _opcode);
        return 2;
    }

    private int Execute()
    {
        // Reset for each instruction. Indexed decoding adds to it, and handlers add it to their
        // base count.
        _extra = 0;
        // Kept for the illegal-opcode report, since _pc moves on during decode.
        _opPc = _pc;
        var op = Fetch8();
        _opcode = op;
        if (op >= 0x80)
            return ExecAlu(op);
        var col = op & 0x0F;
        switch (op >> 4)
        {
            case 0x0: // direct ALU and unary sweep
                if (col == 0xE) // JMP direct
                {
                    _pc = DirectEa();
                    return 3;
                }
                // Bit n of RmwLegalMask marks column n as a real unary op. $B7D9 has bits 0, 3, 4,
                // 6-A, C, D and F set, so columns 1, 2, 5 and B are illegal; E is JMP, handled
                // above.
                if ((RmwLegalMask >> col & 1) == 0)
                    return Illegal();
                RmwMem(col, DirectEa());
                return 6;
            case 0x1: // misc, timing, register sweep
                return ExecMisc(op);
            case 0x2: // conditional branches
                {
                    // The displacement counts from after the offset byte. Short branches cost 3
                    // cycles whether taken or not.
                    var d = (sbyte)Fetch8();
                    if (Condition(col))
                        _pc = (ushort)(_pc + d);
                    return 3;
                }
            case 0x3: // stack, index, multiply, SWI
                return ExecStack(op);
            // Accumulator forms of the unary sweep (A for $4x, B for $5x).
            case 0x4:
            case 0x5:
                if ((RmwLegalMask >> col & 1) == 0)
                    return Illegal();
                // $4x works on A and $5x on B.
                if (op < 0x50)
                    _a = Rmw8(col, _a);
                else
                    _b = Rmw8(col, _b);
                return 2;
            case 0x6: // indexed ALU and unary sweep
                if (col == 0xE) // JMP indexed
                {
                    _pc = IndexedEa();
                    return 3 + _extra;
                }
                if ((RmwLegalMask >> col & 1) == 0)
                    return Illegal();
                RmwMem(col, IndexedEa());
                return 6 + _extra;
            default: // extended ALU and unary sweep
                if (col == 0xE) // JMP extended
                {
                    _pc = Fetch16();
                    return 4;
                }
                if ((RmwLegalMask >> col & 1) == 0)
                    return Illegal();
                RmwMem(col, Fetch16());
                return 7;
        }
    }

    // Read-modify-write over memory; TST only reads.
    private void RmwMem(int kind, ushort ea)
    {
        var v = Rd(ea);
        var r = Rmw8(kind, v);
        // TST ($xD) never writes back, so no write reaches the bus.
        if (kind != 0xD)
            Wr(ea, r);
    }

    // The $10-$1F page: prefixes, NOP, SYNC, long branches, DAA, CC ops,
    // SEX and EXG/TFR.
    private int ExecMisc(byte op)
    {
        switch (op)
        {
            case 0x10:
                return ExecPrefixed(2);  // page 2 prefix
            case 0x11:
                return ExecPrefixed(3);  // page 3 prefix
            case 0x12:
                return 2;                // NOP
            // PC is already past the opcode, so when SYNC ends without vectoring, execution
            // resumes at the next instruction.
            case 0x13:
                // SYNC: wait for an interrupt line.
                _wait = 1;
                return 2;
            case 0x16: // LBRA
                {
                    var d = (short)Fetch16();
                    _pc = (ushort)(_pc + d);
                    return 5;
                }
            case 0x17: // LBSR
                {
                    var d = (short)Fetch16();
                    // Pushed after the offset is fetched, so the return address is the next
                    // instruction.
                    Push16S(_pc);
                    _pc = (ushort)(_pc + d);
                    return 9;
                }
            case 0x19: // DAA
                Daa();
                return 2;
            case 0x1A: // ORCC
                // ORCC and ANDCC can change any CC bit, including E and the masks.
                _cc |= Fetch8();
                return 3;
            case 0x1C: // ANDCC
                _cc &= Fetch8();
                return 3;
            case 0x1D: // SEX  (A ← sign(B))
                _a = ((_b & 0x80) != 0) ? (byte)0xFF : (byte)0x00;
                // Flags come from the full 16-bit D, so N follows B's bit 7 through A, and Z needs
                // B zero.
                SetFlags(FlagN | FlagZ, Nz16((_a << 8) | _b));
                return 2;
            case 0x1E: // EXG
                Exg(Fetch8());
                return 8;
            case 0x1F: // TFR
                Tfr(Fetch8());
                return 6;
            default:
                return Illegal();
        }
    }

    /// <summary>
    /// 8-bit registers read as $FF00|value, so TFR A,X with A=$12 leaves X=$FF12. Writing an 8-bit
    /// register keeps only the low byte.
    /// </summary>
    private int GetRegByCode(int code) => code switch
    {
        0x0 => D,
        0x1 => _x,
        0x2 => _y,
        0x3 => _u,
        0x4 => _s,
        0x5 => _pc,
        0x8 => 0xFF00 | _a,
        0x9 => 0xFF00 | _b,
        0xA => 0xFF00 | _cc,
        0xB => 0xFF00 | _dp,
        _ => 0xFFFF, // undocumented codes: open bus
    };

    private void SetRegByCode(int code, int v)
    {
        switch (code)
        {
            case 0x0: D = (ushort)v; break;
            case 0x1: _x = (ushort)v; break;
            case 0x2: _y = (ushort)v; break;
            case 0x3: _u = (ushort)v; break;
            // Goes through the S property, so TFR or EXG into S arms NMI.
            case 0x4: S = (ushort)v; break;
            case 0x5: _pc = (ushort)v; break;
            case 0x8: _a = (byte)v; break;
            case 0x9: _b = (byte)v; break;
            case 0xA: _cc = (byte)v; break;
            case 0xB: _dp = (byte)v; break;
            default: break; // undocumented codes: NOP
        }
    }

    /// <summary>
    /// The high nibble is the source and the low nibble the destination.
    /// </summary>
    private void Tfr(int pb) => SetRegByCode(pb & 0x0F, GetRegByCode(pb >> 4));

    private void Exg(int pb)
    {
        var a = pb >> 4;
        var b = pb & 0x0F;
        // Both values are read before either write, so the swap uses the old contents.
        var va = GetRegByCode(a);
        var vb = GetRegByCode(b);
        SetRegByCode(b, va);
        SetRegByCode(a, vb);
    }

    // The $30-$3F page: LEA / stack transfers / RTS / ABX / RTI / CWAI /
    // MUL / SWI.
    private int ExecStack(byte op)
    {
        switch (op)
        {
            case 0x30:
                {
                    var v = IndexedEa();
                    _x = v;
                    // LEAX and LEAY set only Z; LEAS and LEAU below change no flags.
                    SetFlags(FlagZ, v == 0 ? FlagZ : 0);
                    return 4 + _extra;
                }
            case 0x31:
                {
                    var v = IndexedEa();
                    _y = v;
                    SetFlags(FlagZ, v == 0 ? FlagZ : 0);
                    return 4 + _extra;
                }
            case 0x32:
                {
                    // Written through the property, so LEAS arms NMI.
                    S = IndexedEa();
                    return 4 + _extra;
                }
            case 0x33:
                {
                    _u = IndexedEa();
                    return 4 + _extra;
                }
            case 0x34:
                // 5 cycles plus one per byte moved: PSHS with $FF costs 5+12=17.
                return 5 + PushRegs(Fetch8(), viaS: true);
            case 0x35:
                return 5 + PullRegs(Fetch8(), viaS: true);
            case 0x36:
                return 5 + PushRegs(Fetch8(), viaS: false);
            case 0x37:
                return 5 + PullRegs(Fetch8(), viaS: false);
            case 0x39:
                _pc = Pop16S();
                return 5;
            case 0x3A:
                // B is added unsigned, and no flags change.
                _x = (ushort)(_x + _b);
                return 3;
            case 0x3B:
                return Rti();
            case 0x3C:
                // The immediate byte is ANDed into CC before the push, so the stacked CC carries
                // the new masks with E set.
                _cc &= Fetch8();
                _cc |= FlagE;
                PushAllS();
                _wait = 2;     // CWAI: stack is out before the wait
                return 20;     // includes the AND and the long push
            case 0x3D:
                {
                    // p is at most $FE01 (255*255), so it always fits D.
                    var p = _a * _b;
                    D = (ushort)p;
                    // C mirrors bit 7 of the result, which is bit 7 of B: $10*$08=$0080 sets C.
                    SetFlags(FlagZ | FlagC, ((p == 0) ? FlagZ : 0) | ((p >> 7) & 1));
                    return 11;
                }
            case 0x3F:
                _cc |= FlagE;
                PushAllS();
                _cc |= FlagF | FlagI;
                _pc = Rd16(VectorSwi);
                return 19;
            default:
                return Illegal();
        }
    }

    // The $80-$FF half: $C0 and up selects B (or D/U), bits 5:4 the
    // addressing mode, the low nibble the op. Stores with an immediate
    // operand are illegal.
    private int ExecAlu(byte op)
    {
        // Example: $AB is ADDA indexed (mode 2, column B, A selected), and $E6 is LDB indexed.
        var mode = (op >> 4) & 3;
        var col = op & 0x0F;
        var accB = op >= 0xC0;
        switch (col)
        {
            case 0x0: case 0x1: case 0x2: case 0x4: case 0x5:
            case 0x8: case 0x9: case 0xA: case 0xB:
                {
                    // immSize 1: the immediate operand here is one byte.
                    var m = Rd(Ea(mode, 1));
                    if (accB)
                        _b = Alu8(col, _b, m);
                    else
                        _a = Alu8(col, _a, m);
                    return Base8[mode] + _extra;
                }
            case 0x6: // LDA/LDB
                {
                    var m = Rd(Ea(mode, 1));
                    if (accB) _b = m; else _a = m;
                    Logic8(m);
                    return Base8[mode] + _extra;
                }
            case 0x7: // STA/STB (immediate form is illegal)
                {
                    if (mode == 0)
                        return Illegal();
                    var ea = Ea(mode, 1);
                    var r = accB ? _b : _a;
                    Logic8(r);
                    Wr(ea, r);
                    return Base8[mode] + _extra;
                }
            case 0x3: // SUBD/ADDD
                {
                    var m = Rd16(Ea(mode, 2));
                    // $83 is SUBD and $C3 is ADDD.
                    D = accB ? Add16(D, m) : Sub16(D, m);
                    return Base16[mode] + _extra;
                }
            case 0xC: // CMPX/LDD
                {
                    var m = Rd16(Ea(mode, 2));
                    if (accB)
                    {
                        D = m;
                        Logic16(m);
                    }
                    else
                    {
                        // CMPX
                        Sub16(_x, m);
                    }
                    // LDD uses load timing and CMPX uses compare timing.
                    return (accB ? BaseLd16[mode] : Base16[mode]) + _extra;
                }
            case 0xD: // BSR/JSR and STD
                {
                    if (accB)
                    { // STD (immediate form is illegal)
                        if (mode == 0)
                            return Illegal();
                        var ea = Ea(mode, 2);
                        var r = D;
                        Logic16(r);
                        Wr16(ea, r);
                        return BaseLd16[mode] + _extra;
                    }
                    if (mode == 0)
                    {
                        // $8D is BSR, with a one-byte relative displacement.
                        var d = (sbyte)Fetch8();
                        Push16S(_pc);
                        _pc = (ushort)(_pc + d);
                        return 7;
                    }
                    // immSize 0 is passed, but mode is never 0 on this path.
                    var dest = Ea(mode, 0);
                    Push16S(_pc);
                    _pc = dest;
                    return BaseJsr[mode] + _extra;
                }
            case 0xE: // LDU/LDX
                {
                    var m = Rd16(Ea(mode, 2));
                    if (accB) _u = m; else _x = m;
                    Logic16(m);
                    return BaseLd16[mode] + _extra;
                }
            default: // STU/STX (immediate form is illegal)
                {
                    if (mode == 0)
                        return Illegal();
                    var ea = Ea(mode, 2);
                    var r = accB ? _u : _x;
                    Logic16(r);
                    Wr16(ea, r);
                    return BaseLd16[mode] + _extra;
                }
        }
    }

    // Page 2/3 ($10/$11): SWI2/SWI3, long conditional branches (page 2),
    // CMPD/CMPY (page 2), CMPU/CMPS (page 3), LDY/STY and LDS/STS (page 2).
    private int ExecPrefixed(int page)
    {
        var op = Fetch8();
        // Prefix and opcode are stored together: $10 $3F becomes $103F, and page 3 gives $11xx.
        _opcode = ((0x0E + page) << 8) | op;
        var col = op & 0x0F;
        if (op == 0x3F)
        {
            _cc |= FlagE;
            PushAllS();
            _pc = Rd16(page == 3 ? VectorSwi3 : VectorSwi2);
            return 20;
        }
        // Long conditional branches (page 2 only).
        if (page == 2 && op >= 0x21 && op <= 0x2F)
        {
            // Page 2 $21-$2F are long conditionals: 6 cycles taken, 5 not taken.
            var d = (short)Fetch16();
            if (Condition(col))
            {
                _pc = (ushort)(_pc + d);
                return 6;
            }
            return 5;
        }
        if (op < 0x80)
            return Illegal();
        var mode = (op >> 4) & 3;
        if (op < 0xC0)
        { // $80-$BF
            if (col == 0x3 || col == 0xC)
            { // CMPD / CMPY on page 2, CMPU / CMPS on page 3
                var m = Rd16(Ea(mode, 2));
                var r = page == 2 ? (col == 0x3 ? D : _y) : (col == 0x3 ? _u : _s);
                Sub16(r, m);
                // Prefixed forms cost one cycle more than the matching unprefixed timing.
                return Base16[mode] + 1 + _extra;
            }
            if (page == 2 && col == 0xE) // LDY
            {
                var m = Rd16(Ea(mode, 2));
                _y = m;
                Logic16(m);
                return BaseLd16[mode] + 1 + _extra;
            }
            if (page == 2 && col == 0xF && mode != 0) // STY (no immediate form)
            {
                var ea = Ea(mode, 2);
                Logic16(_y);
                Wr16(ea, _y);
                return BaseLd16[mode] + 1 + _extra;
            }
            return Illegal();
        }
        // $C0-$FF
        if (page == 2 && col == 0xE)
        { // LDS
            var m = Rd16(Ea(mode, 2));
            // LDS arms NMI through the S property.
            S = m;
            Logic16(m);
            return BaseLd16[mode] + 1 + _extra;
        }
        if (page == 2 && col == 0xF && mode != 0)
        { // STS
            var ea = Ea(mode, 2);
            Logic16(_s);
            Wr16(ea, _s);
            return BaseLd16[mode] + 1 + _extra;
        }
        return Illegal();
    }
}
