using System.Runtime.CompilerServices;
using RennoRex.Core;

namespace RennoRex.M6502;

/// <summary>
/// Procesor MOS 6502 (NMOS) wykonywany rozkaz po rozkazie; <see cref="Step"/>
/// zwraca liczbe cykli zegara szyny zuzytych przez rozkaz lub przerwanie.
///
/// Przerwania: <see cref="Irq"/> i <see cref="Nmi"/> to poziomy linii;
/// rdzen sprawdza je na granicy rozkazu.
/// </summary>
public sealed class M6502Cpu
{
    /// <summary>
    /// These bit masks index the live status byte, the byte pushed to the stack and the NzTab
    /// entries, so N at bit 7 lets NzTab copy a value's top bit unchanged.
    /// </summary>
    public const byte FlagC = 1 << 0; // carry
    public const byte FlagZ = 1 << 1;
    public const byte FlagI = 1 << 2; // IRQ disable
    public const byte FlagD = 1 << 3; // decimal
    /// <summary>
    /// B exists only in status bytes written to the stack: PHP and BRK set it when pushing, while
    /// the P setter, PLP and RTI mask it out when loading.
    /// </summary>
    public const byte FlagB = 1 << 4; // break — tylko na stosie
    public const byte FlagU = 1 << 5; // zawsze 1 na stosie/w rejestrze
    public const byte FlagV = 1 << 6;
    public const byte FlagN = 1 << 7;

    /// <summary>
    /// Each vector is little-endian, with the low byte at the address and the high byte at
    /// address+1, and Reset and Interrupt read it that way.
    /// </summary>
    public const ushort VectorNmi = 0xFFFA;
    public const ushort VectorReset = 0xFFFC;
    public const ushort VectorIrq = 0xFFFE;

    private readonly IMemoryBus _bus;
    /// <summary>
    /// This is fixed at construction. When false, Execute jams on every opcode whose IllTab entry
    /// is set, not only on JAM.
    /// </summary>
    private readonly bool _undocumented;

    private byte _a;
    private byte _x;
    private byte _y;
    private byte _s;   // stack pointer, wskazuje na $0100+s
    private byte _p;   // bez FlagB (rejestr), wymuszone przy I/O stosu
    private ushort _pc;

    /// <summary>
    /// The IRQ line level as last set by the host; Step tests it before every instruction and does
    /// not clear it.
    /// </summary>
    private bool _irqLine;
    private bool _nmiLine;
    /// <summary>
    /// The NMI latch is set by a rising edge of Nmi or by TriggerNmi and is cleared when the NMI is
    /// taken or on Reset, so one edge gives one NMI even if the line stays high.
    /// </summary>
    private bool _nmiPending;
    private bool _pollI;          // stan bitu I widoczny dla przerwan
    /// <summary>
    /// Execute sets this on a JAM opcode or a disabled undocumented opcode; Reset is the only
    /// member shown that clears it.
    /// </summary>
    private bool _jammed;

    public M6502Cpu(IMemoryBus bus, bool undocumentedOpcodes = true)
    {
        // The constructor reads nothing from the bus, so PC stays 0 until Reset loads the reset
        // vector or the host sets PC.
        _bus = bus;
        _undocumented = undocumentedOpcodes;
        // Stan po wlaczeniu zasilania, bez dostepu do magistrali
        // (tylko stan rejestrow).
        _s = 0xFD;
        _p = FlagI | FlagU;
        _pollI = true;
        // -1 marks that no illegal opcode has been seen yet; real opcodes are 0..255, so the value
        // cannot collide with one.
        LastIllegalOpcode = -1;
    }

    /// <summary>
    /// This sums every Step result, including the 2-cycle steps taken while jammed; Reset does not
    /// clear it.
    /// </summary>
    public long TotalCycles { get; private set; }

    /// <summary>True gdy rdzen wykonuje tez nieoficjalne opcode'y. Off =
    /// kazdy nieoficjalny opcode zawiesza procesor.</summary>
    public bool UndocumentedOpcodesEnabled => _undocumented;

    #region Rejestry

    /// <summary>Akumulator.</summary>
    public byte A { get => _a; set => _a = value; }

    /// <summary>Rejestr indeksu X.</summary>
    public byte X { get => _x; set => _x = value; }

    /// <summary>Rejestr indeksu Y.</summary>
    public byte Y { get => _y; set => _y = value; }

    /// <summary>Wskaznik stosu.</summary>
    public byte S { get => _s; set => _s = value; }

    /// <summary>Licznik rozkazow.</summary>
    public ushort PC { get => _pc; set => _pc = value; }

    /// <summary>Rejestr stanu procesora (P).</summary>
    public byte P
    {
        // The getter ORs in U, so bit 5 always reads as 1; B reads as 0 because the setter and the
        // stack pulls mask it out.
        get => unchecked((byte)(_p | FlagU));
        // The setter masks out B, forces U and updates the IRQ mask copy at once, without the
        // one-instruction delay PLP has. Example: writing 0x34 stores 0x24.
        set { _p = (byte)((value & ~FlagB) | FlagU); _pollI = (_p & FlagI) != 0; }
    }

    /// <summary>Flaga carry.</summary>
    public bool C { get => (_p & FlagC) != 0; set => SetFlag(FlagC, value); }

    /// <summary>Flaga zero.</summary>
    public bool Z { get => (_p & FlagZ) != 0; set => SetFlag(FlagZ, value); }

    /// <summary>Flaga przerwan zablokowanych (IRQ disable).</summary>
    public bool I { get => (_p & FlagI) != 0; set { SetFlag(FlagI, value); _pollI = value; } }

    /// <summary>Flaga decimal.</summary>
    public bool D { get => (_p & FlagD) != 0; set => SetFlag(FlagD, value); }

    /// <summary>Flaga overflow.</summary>
    public bool V { get => (_p & FlagV) != 0; set => SetFlag(FlagV, value); }

    /// <summary>Flaga negative.</summary>
    public bool N { get => (_p & FlagN) != 0; set => SetFlag(FlagN, value); }

    private void SetFlag(byte mask, bool on) => _p = on ? (byte)(_p | mask) : (byte)(_p & ~mask);

    /// <summary>Snapshot rejestrow; flagi w postaci architektonicznej (U=1, B=0).</summary>
    public Registers GetRegisters() => new(_a, _x, _y, _s, _pc, P);

    /// <summary>
    /// P is assigned through its property so that B is stripped and the IRQ mask copy follows the
    /// new I; interrupt lines, the NMI latch and the jam state are left alone.
    /// </summary>
    public void SetRegisters(in Registers r)
    {
        _a = r.A; _x = r.X; _y = r.Y; _s = r.S; _pc = r.PC;
        P = r.P;
    }

    #endregion

    #region Linie przerwan

    /// <summary>
    /// Linia /IRQ. Poziom trzymany przez zewnetrzny uklad; procesor
    /// sprawdza ja po kazdym rozkazie, gdy flaga I jest wyzerowana.
    /// </summary>
    public bool Irq
    {
        get => _irqLine;
        set => _irqLine = value;
    }

    /// <summary>
    /// Linia /NMI; zbocze narastajace linii ustawia oczekujacy NMI.
    /// </summary>
    public bool Nmi
    {
        get => _nmiLine;
        set
        {
            // Only a false-to-true change latches an NMI. Setting true twice in a row gives one
            // NMI, and the latch stays set even if the line drops before Step takes it.
            if (value && !_nmiLine) _nmiPending = true;
            _nmiLine = value;
        }
    }

    /// <summary>NMI wyzwalany jawnie.</summary>
    public void TriggerNmi() => _nmiPending = true;

    /// <summary>
    /// This is true from the latching edge until Step or an IRQ/BRK entry that takes the NMI vector
    /// consumes it.
    /// </summary>
    public bool NmiPending => _nmiPending;

    #endregion

    /// <summary>Wejscie SO (set overflow): ustawia bit V.</summary>
    public void SetOverflow()
    {
        // V is set directly in the status byte; CLV, ADC, SBC, BIT and ARR are the paths shown
        // that can clear it again.
        _p |= FlagV;
    }

    /// <summary>Reset sekwencyjny 6502: ustawia S=$FD oraz PC z wektora.</summary>
    public void Reset()
    {
        _s = 0xFD;
        _p = (byte)(_p | FlagI | FlagU);
        _pollI = true;
        _jammed = false;
        // The NMI latch is dropped but the line levels stay as they are, so an Nmi still held high
        // will not latch again until it falls and rises.
        _nmiPending = false;
        // PC is loaded little-endian from $FFFC/$FFFD with two bus reads.
        _pc = (ushort)(_bus.Read(VectorReset) | (_bus.Read((ushort)(VectorReset + 1)) << 8));
    }

    /// <summary>
    /// True gdy procesor jest zawieszony przez opcode JAM/KIL (np. $02)
    /// lub wylaczony nieoficjalny opcode.
    /// </summary>
    public bool Jammed => _jammed;

    /// <summary>Licznik rozkazow oznaczonych w tabeli Illegal (undocumented + JAM).</summary>
    public long IllegalOpcodeCount { get; private set; }

    /// <summary>Opcode ostatnio oznaczonego rozkazu, -1 jesli brak.</summary>
    public int LastIllegalOpcode { get; private set; }

    /// <summary>PC tego rozkazu.</summary>
    public ushort LastIllegalPc { get; private set; }

    /// <summary>Wywolywane przy kazdym oznaczonym opcode'zie.</summary>
    public event Action<ushort, byte>? IllegalOpcode;

    /// <summary>
    /// Wykonuje jeden rozkaz 6502 i zwraca liczbe cykli. Jezeli oczekuje
    /// przerwanie, obsluguje NMI lub IRQ zamiast rozkazu.
    /// </summary>
    public int Step()
    {
        int cycles;
        // While jammed, each call reports 2 cycles, touches no bus and leaves PC on the jamming
        // opcode.
        if (_jammed)
        {
            cycles = 2;
        }
        else if (_nmiPending)
        {
            _nmiPending = false;
            cycles = Interrupt(VectorNmi, software: false);
        }
        else if (_irqLine && !_pollI)
        {
            // przerwanie maskowalne sprawdzane na granicy rozkazu
            cycles = Interrupt(VectorIrq, software: false);
        }
        else
        {
            // Execute is reached only when no interrupt is taken, so an interrupt delays the
            // instruction at PC by one Step.
            cycles = Execute();
        }
        TotalCycles += cycles;
        return cycles;
    }

    /// <summary>
    /// Wykonuje co najmniej <paramref name="cycles"/> cykli (do granicy
    /// rozkazu) i zwraca wykonane cykle.
    /// </summary>
    public int Run(int cycles)
    {
        // The loop stops only at an instruction boundary, so it can overshoot. Example: a request
        // for 10 with steps of 4, 4 and 3 returns 11. A zero or negative request runs nothing and
        // returns 0.
        int executed = 0;
        while (cycles > executed)
            executed += Step();
        return executed;
    }

    #region Pamiec + rozkazy

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private byte Rd(ushort a) => _bus.Read(a);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private void Wr(ushort a, byte v) => _bus.Write(a, v);

    /// <summary>Zapis stosu: 6502 stos zawsze $0100+s.</summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private void Push(byte v)
    {
        // Push writes at $0100+S and then decrements S. S wraps as a byte, so it stays on page 1:
        // with S=$00 the write goes to $0100 and S becomes $FF.
        _bus.Write((ushort)(0x0100 | _s), v);
        _s--;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private byte Pull()
    {
        // Pull increments before reading, which mirrors Push so that it returns the byte pushed
        // last.
        _s++;
        return _bus.Read((ushort)(0x0100 | _s));
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private void SetNz(byte v) => _p = (byte)((_p & ~(FlagN | FlagZ)) | NzTab[v]);

    /// <summary>
    /// Przyjmuje IRQ/NMI/BRK: 7 cykli (stos PC, P, wektor w PC).
    /// B=1 na stosie tylko przez BRK. Oczekujacy NMI przejmuje wektor IRQ/BRK.
    /// </summary>
    private int Interrupt(ushort vector, bool software)
    {
        // The push order is PCH, PCL, then status, and RTI pulls them in reverse. For hardware
        // interrupts the pushed PC is the next instruction; for BRK, Execute has already moved it
        // past the signature byte.
        Push((byte)(_pc >> 8));
        Push((byte)_pc);
        Push((byte)(_p | FlagU | (software ? FlagB : 0)));
        _p |= FlagI;
        _pollI = true;
        // If an NMI is latched when an IRQ or BRK entry picks its vector, the NMI vector is used
        // and the latch is cleared, but the pushed B bit still reflects the original source.
        if (vector != VectorNmi && _nmiPending)
        {
            _nmiPending = false;
            vector = VectorNmi;
        }
        _pc = (ushort)(Rd(vector) | (Rd((ushort)(vector + 1)) << 8));
        // The fixed cost is 7; the BRK path ignores this value and charges CycTab's 7 instead.
        return 7;
    }

    private int Execute()
    {
        // The opcode address is kept for the illegal-opcode report and so that PC can be rewound
        // onto a jamming opcode.
        ushort instrPc = _pc;
        byte opcode = Rd(_pc++);

        Op op = (Op)OpTab[opcode];
        // Illegal opcodes are counted, recorded and raised through the event before they run,
        // including ones that then execute normally.
        if (IllTab[opcode] != 0)
        {
            IllegalOpcodeCount++;
            LastIllegalOpcode = opcode;
            LastIllegalPc = instrPc;
            IllegalOpcode?.Invoke(instrPc, opcode);
            // A jam leaves PC on the opcode and fetches no operand bytes, so every later Step
            // stays stuck until Reset.
            if (op == Op.JAM || !_undocumented)
            {
                _jammed = true;
                _pc = instrPc;
                return 2;
            }
        }
        Mode mode = (Mode)ModeTab[opcode];
        // Cycles start at the table's base cost; page crossing and taken branches add to it below.
        int cycles = CycTab[opcode];
        // ea stays 0 for the implied, accumulator and relative modes; their operations never read
        // it, and branches fetch their own offset in Branch.
        ushort ea = 0;

        // dekodowanie adresu albo operandu — wyliczenie efektywnego adresu
        // dla ALU (dla Imm — adres operandu natychmiastowego w ea)
        switch (mode)
        {
            case Mode.Imm:
                // For immediate mode, ea is the address of the operand byte, so every operation
                // reads its operand the same way through Rd(ea). Example: for LDA #$05 at $1000,
                // ea is $1001.
                ea = _pc++;
                break;

            case Mode.Zp:
                ea = Rd(_pc++);
                break;

            case Mode.ZpX:
                // The byte cast keeps the address inside zero page: operand $F0 with X=$20 gives
                // $10, not $110.
                ea = (byte)(Rd(_pc++) + _x);
                break;

            case Mode.ZpY:
                ea = (byte)(Rd(_pc++) + _y);
                break;

            case Mode.Abs:
                {
                    byte lo = Rd(_pc++);
                    int hi = Rd(_pc++);
                    ea = (ushort)(lo | (hi << 8));
                    break;
                }

            case Mode.AbsX:
                {
                    byte lo = Rd(_pc++);
                    int hi = Rd(_pc++);
                    int raw = lo | (hi << 8);
                    ea = (ushort)(raw + _x);
                    // A one-cycle penalty applies when indexing changes the high byte, for opcodes
                    // marked in PenTab. Example: raw $12FF plus X=1 gives $1300, the high bytes
                    // differ, so one cycle is added.
                    if (PenTab[opcode] != 0 && ((raw ^ ea) & 0xFF00) != 0) cycles++;
                    break;
                }

            case Mode.AbsY:
                {
                    byte lo = Rd(_pc++);
                    int hi = Rd(_pc++);
                    int raw = lo | (hi << 8);
                    ea = (ushort)(raw + _y);
                    if (PenTab[opcode] != 0 && ((raw ^ ea) & 0xFF00) != 0) cycles++;
                    break;
                }

            case Mode.Ind:
                {
                    byte lo = Rd(_pc++);
                    int hi = Rd(_pc++);
                    // The pointer's high byte is read from the same page: for pointer $30FF the
                    // low byte comes from $30FF and the high byte from $3000.
                    int ptr = lo | (hi << 8);
                    // quirk 6502: starszy bajt wektora czytany z tej samej strony
                    int ptrHigh = (ptr & 0xFF00) | ((ptr + 1) & 0x00FF);
                    ea = (ushort)(Rd((ushort)ptr) | (Rd((ushort)ptrHigh) << 8));
                    break;
                }

            case Mode.IndX: // (ind,x)
                {
                    // X is added before the pointer is read, and both pointer bytes wrap within
                    // zero page: zp=$FF reads $00FF and $0000.
                    byte zp = (byte)(Rd(_pc++) + _x);
                    ea = (ushort)(Rd(zp) | (Rd((byte)(zp + 1)) << 8));
                    break;
                }

            case Mode.IndY: // (ind),y
                {
                    byte zp = Rd(_pc++);
                    // The pointer is read unindexed from zero page (wrapping at $FF), then Y is
                    // added to the full 16-bit address, and the ushort cast wraps $FFFF+1 to
                    // $0000.
                    int raw = Rd(zp) | (Rd((byte)(zp + 1)) << 8);
                    ea = (ushort)(raw + _y);
                    if (PenTab[opcode] != 0 && ((raw ^ ea) & 0xFF00) != 0) cycles++;
                    break;
                }
        }

        bool delayIChange = false;
        bool iBefore = (_p & FlagI) != 0;

        switch (op)
        {
            case Op.LDA: _a = Rd(ea); SetNz(_a); break;
            case Op.LDX: _x = Rd(ea); SetNz(_x); break;
            case Op.LDY: _y = Rd(ea); SetNz(_y); break;

            case Op.STA: Wr(ea, _a); break;
            case Op.STX: Wr(ea, _x); break;
            case Op.STY: Wr(ea, _y); break;

            case Op.TAX: _x = _a; SetNz(_x); break;
            case Op.TAY: _y = _a; SetNz(_y); break;
            case Op.TXA: _a = _x; SetNz(_a); break;
            case Op.TYA: _a = _y; SetNz(_a); break;
            case Op.TSX: _x = _s; SetNz(_x); break;
            // TXS alone copies into S, and unlike TSX it leaves the flags alone.
            case Op.TXS: _s = _x; break;

            case Op.AND: _a &= Rd(ea); SetNz(_a); break;
            case Op.ORA: _a |= Rd(ea); SetNz(_a); break;
            case Op.EOR: _a ^= Rd(ea); SetNz(_a); break;
            case Op.ADC: Adc(Rd(ea)); break;
            case Op.SBC: Sbc(Rd(ea)); break;
            case Op.SBCU: Sbc(Rd(ea)); break;
            case Op.CMP: Compare(_a, Rd(ea)); break;
            case Op.CPX: Compare(_x, Rd(ea)); break;
            case Op.CPY: Compare(_y, Rd(ea)); break;

            // N and V are copied from bits 7 and 6 of memory, not from the AND result, and Z is
            // set when A&m is zero; A is unchanged. Example: A=$01, m=$C0 sets N, V and Z.
            case Op.BIT:
                {
                    byte m = Rd(ea);
                    _p = (byte)((_p & ~(FlagZ | FlagV | FlagN))
                        | (m & (FlagN | FlagV))
                        | ((_a & m) == 0 ? FlagZ : 0));
                    break;
                }

            case Op.INX: _x++; SetNz(_x); break;
            case Op.INY: _y++; SetNz(_y); break;
            case Op.DEX: _x--; SetNz(_x); break;
            case Op.DEY: _y--; SetNz(_y); break;

            case Op.INC:
            case Op.DEC:
                {
                    // Read-modify-write makes two bus writes, the original value and then the
                    // result, so a device that reacts to writes sees both.
                    byte m = Rd(ea);
                    Wr(ea, m);                 // 6502: RMW zapisuje najpierw oryginalna wartosc
                    m = op == Op.INC ? (byte)(m + 1) : (byte)(m - 1);
                    Wr(ea, m);
                    SetNz(m);
                    break;
                }

            case Op.ASL:
            case Op.LSR:
            case Op.ROL:
            case Op.ROR:
                {
                    // The accumulator form works only on A and makes no bus access; ea is unused
                    // here.
                    if (mode == Mode.Acc)
                    {
                        _a = op == Op.ASL ? Asl(_a) : op == Op.LSR ? Lsr(_a) : op == Op.ROL ? Rol(_a) : Ror(_a);
                    }
                    else
                    {
                        byte m = Rd(ea);
                        Wr(ea, m);              // oryginalna wartosc najpierw
                        m = op == Op.ASL ? Asl(m) : op == Op.LSR ? Lsr(m) : op == Op.ROL ? Rol(m) : Ror(m);
                        Wr(ea, m);
                    }
                    break;
                }

            case Op.CLC: _p &= unchecked((byte)~FlagC); break;
            case Op.SEC: _p |= FlagC; break;
            case Op.CLD: _p &= unchecked((byte)~FlagD); break;
            case Op.SED: _p |= FlagD; break;
            case Op.CLV: _p &= unchecked((byte)~FlagV); break;
            case Op.CLI: delayIChange = true; _p &= unchecked((byte)~FlagI); break;
            case Op.SEI: delayIChange = true; _p |= FlagI; break;

            case Op.PHA: Push(_a); break;
            case Op.PHP: Push((byte)(_p | FlagU | FlagB)); break; // PHP zawsze B=1 na stosie
            case Op.PLA: _a = Pull(); SetNz(_a); break;
            case Op.PLP: delayIChange = true; _p = (byte)(Pull() & ~FlagB | FlagU); break;

            // ea already holds the target from Abs or Ind decoding, so nothing is read from it.
            case Op.JMP: _pc = ea; break;
            case Op.JSR:
                {
                    // Example: JSR at $1000 leaves _pc at $1003 after its operands, pushes $1002,
                    // and RTS later resumes at $1003.
                    ushort ret = (ushort)(_pc - 1); // 6502 pushuje PC ostatniego bajtu rozkazu
                    Push((byte)(ret >> 8)); Push((byte)ret);
                    _pc = ea;
                    break;
                }

            case Op.RTS:
                {
                    int lo = Pull(), hi = Pull();
                    // The pulled address points at the last byte of the JSR, so one is added to
                    // reach the next instruction.
                    _pc = (ushort)((hi << 8 | lo) + 1);
                    break;
                }

            case Op.RTI:
                {
                    _p = (byte)(Pull() & ~FlagB | FlagU);
                    int lo = Pull(), hi = Pull();
                    _pc = (ushort)(hi << 8 | lo);
                    break;
                }

            case Op.BRK:
                // BRK jest 2-bajtowe (bajt sygnatury omijany)
                _pc++;
                // Interrupt's return value is ignored here; BRK's 7 cycles come from CycTab. The
                // pushed PC is the opcode address plus 2.
                Interrupt(VectorIrq, software: true);
                break;

            // Branch adds 0 when not taken, 1 when taken, and 2 when taken across a page.
            case Op.BPL: cycles += Branch((_p & FlagN) == 0); break;
            case Op.BMI: cycles += Branch((_p & FlagN) != 0); break;
            case Op.BVC: cycles += Branch((_p & FlagV) == 0); break;
            case Op.BVS: cycles += Branch((_p & FlagV) != 0); break;
            case Op.BCC: cycles += Branch((_p & FlagC) == 0); break;
            case Op.BCS: cycles += Branch((_p & FlagC) != 0); break;
            case Op.BNE: cycles += Branch((_p & FlagZ) == 0); break;
            case Op.BEQ: cycles += Branch((_p & FlagZ) != 0); break;

            // --------- rozkazy nieoficjalne -------------

            case Op.NOPU:
                // nieoficjalne NOP-y z operandem w pamieci wykonuja odczyt
                if (mode != Mode.Imp && mode != Mode.Imm) Rd(ea);
                break;

            // Both A and X receive the same byte, and N/Z are set once from it.
            case Op.LAX: _a = _x = Rd(ea); SetNz(_a); break;
            // Stores A AND X and changes no flags.
            case Op.SAX: Wr(ea, (byte)(_a & _x)); break;

            // RMW + ALU (kolejnosc zapisu/odczytu: oryginalna wartosc najpierw)
            case Op.SLO: { byte m = Rd(ea); Wr(ea, m); m = Asl(m); Wr(ea, m); _a |= m; SetNz(_a); break; }
            // These read-modify-write combinations write the original value, then the shifted or
            // stepped value, and feed the new value to the ALU; RRA and ISB go through Adc and
            // Sbc, so they honour D.
            case Op.RLA: { byte m = Rd(ea); Wr(ea, m); m = Rol(m); Wr(ea, m); _a &= m; SetNz(_a); break; }
            case Op.SRE: { byte m = Rd(ea); Wr(ea, m); m = Lsr(m); Wr(ea, m); _a ^= m; SetNz(_a); break; }
            case Op.RRA: { byte m = Rd(ea); Wr(ea, m); m = Ror(m); Wr(ea, m); Adc(m); break; }
            case Op.DCP: { byte m = Rd(ea); Wr(ea, m); m--; Wr(ea, m); Compare(_a, m); break; }
            case Op.ISB: { byte m = Rd(ea); Wr(ea, m); m++; Wr(ea, m); Sbc(m); break; }

            // C copies bit 7 of the AND result, so it always equals N here.
            case Op.ANC: _a &= Rd(ea); SetNz(_a); SetFlag(FlagC, (_a & 0x80) != 0); break;
            // AND, then shift right: C takes bit 0 of the AND result, and N/Z come from the
            // shifted value.
            case Op.ALR: _a &= Rd(ea); _a = Lsr(_a); break;
            case Op.ARR: Arr(Rd(ea)); break;
            // Subtracts with no borrow-in and sets C when no borrow occurs; V and D are ignored.
            // Example: A=$FF, X=$0F, m=$10 gives r=-1, so C is cleared and X becomes $FF.
            case Op.AXS: { int r = (_a & _x) - Rd(ea); SetFlag(FlagC, r >= 0); _x = (byte)r; SetNz(_x); break; }
            // The memory byte ANDed with S goes to A, X and S together, and flags are set from
            // that value.
            case Op.LAS: _a = _x = _s = (byte)(Rd(ea) & _s); SetNz(_a); break;
        }

        _pollI = delayIChange ? iBefore : (_p & FlagI) != 0; // CLI/SEI/PLP: zmiana I dziala dopiero po nastepnym rozkazie
        return cycles;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private int Branch(bool taken)
    {
        // The offset byte is consumed whether or not the branch is taken, and the target is
        // relative to the address after it.
        sbyte rel = (sbyte)Rd(_pc++);
        if (!taken) return 0;
        ushort dest = (ushort)(_pc + rel);
        // Example: with _pc $10FE after the operand and rel +5, dest is $1103, which is on another
        // page, so 2 is returned and a base-2 branch costs 4.
        int extra = ((dest ^ _pc) & 0xFF00) != 0 ? 2 : 1; // branch taken +1, page cross +1
        _pc = dest;
        return extra;
    }

    #endregion

    #region ALU

    private void Compare(byte reg, byte m)
    {
        // Flags are set as for a subtraction whose result is discarded: C when reg >= m unsigned,
        // N/Z from the low byte. Example: $10 vs $20 gives diff -16 → $F0, so N is set and C is
        // cleared.
        int diff = reg - m;
        _p = (byte)((_p & ~(FlagC | FlagZ | FlagN)) | NzTab[(byte)diff] | (reg >= m ? FlagC : 0));
    }

    private byte Asl(byte v)
    {
        // C receives the bit shifted out of bit 7 before the shift.
        SetFlag(FlagC, (v & 0x80) != 0);
        v = (byte)(v << 1);
        SetNz(v);
        return v;
    }

    private byte Lsr(byte v)
    {
        // C receives bit 0, and bit 7 of the result is always 0, so N ends up clear.
        SetFlag(FlagC, (v & 1) != 0);
        v = (byte)(v >> 1);
        SetNz(v);
        return v;
    }

    private byte Rol(byte v)
    {
        // FlagC is bit 0, so carryIn is 0 or 1 and ORs straight into the vacated bit 0.
        int carryIn = _p & FlagC;
        SetFlag(FlagC, (v & 0x80) != 0);
        v = (byte)((v << 1) | carryIn);
        SetNz(v);
        return v;
    }

    private byte Ror(byte v)
    {
        // The old carry is shifted up to bit 7 to fill the vacated top bit.
        int carryIn = (_p & FlagC) << 7;
        SetFlag(FlagC, (v & 1) != 0);
        v = (byte)((v >> 1) | carryIn);
        SetNz(v);
        return v;
    }

    /// <summary>
    /// ADC: binarnie jako bajt 8-bit; przy fladze D tryb BCD w stylu NMOS 6502
    /// (flagi N/V liczone z wyniku przed korekta dziesietna, Z z wyniku binarnego).
    /// </summary>
    private void Adc(byte m)
    {
        // FlagC is bit 0, so the masked value adds directly as 0 or 1.
        int carryIn = _p & FlagC;
        int a = _a;
        if ((_p & FlagD) == 0)
        {
            int sum = a + m + carryIn;
            byte result = (byte)sum;
            // V is set when both operands share a sign that the result lacks. Example: $50+$50
            // gives $A0, so V and N are set and C is cleared.
            int overflow = ((~(a ^ m) & (a ^ result) & 0x80) != 0) ? FlagV : 0;
            _a = result;
            _p = (byte)((_p & ~(FlagN | FlagZ | FlagC | FlagV)) | NzTab[result]
                | (sum > 0xFF ? FlagC : 0) | overflow);
        }
        else
        {
            // Example: $15+$27 with C=0: lo=12, adjusted to $12; hi=$10+$20+$12=$42, below $A0, so
            // A=$42 and C is clear.
            int lo = (a & 0x0F) + (m & 0x0F) + carryIn;
            if (lo >= 0x0A) lo = ((lo + 0x06) & 0x0F) + 0x10;
            int hi = (a & 0xF0) + (m & 0xF0) + lo;
            // The high nibbles are taken as signed values to derive N and V before the decimal
            // adjust, while Z comes from the plain binary sum.
            int signedSum = (sbyte)(a & 0xF0) + (sbyte)(m & 0xF0) + lo;
            int binSum = (a + m + carryIn) & 0xFF;
            int bin = 0;
            if ((signedSum & 0x80) != 0) bin |= FlagN;
            if (signedSum < -128 || signedSum > 127) bin |= FlagV;
            if (binSum == 0) bin |= FlagZ;
            // The high digit is adjusted by $60 when it reaches $A0, and C is taken from the
            // adjusted value.
            if (hi >= 0xA0) hi += 0x60;
            if (hi >= 0x100) bin |= FlagC;
            _a = (byte)hi;
            _p = (byte)((_p & ~(FlagN | FlagZ | FlagC | FlagV)) | bin);
        }
    }

    /// <summary>SBC: flagi zawsze z wyniku binarnego; przy fladze D akumulator z korekta BCD.</summary>
    private void Sbc(byte m)
    {
        int carryIn = _p & FlagC;
        int a = _a;
        // The borrow is the inverse of C: with C=1 nothing extra is subtracted, with C=0 one more
        // is.
        int diff = a - m - (1 - carryIn);
        byte raw = (byte)diff;
        // V is set when the operands differ in sign and the result's sign differs from A. Example:
        // $80-$01 with C=1 gives $7F, so V is set.
        int overflow = (((a ^ m) & (a ^ raw)) & 0x80) != 0 ? FlagV : 0;
        int bin = NzTab[raw] | (diff >= 0 ? FlagC : 0) | overflow;
        if ((_p & FlagD) == 0)
        {
            _a = raw;
        }
        else
        {
            // Example: $42-$15 with C=1: lo=-3, adjusted to -9; hi=$40-$10-9=$27, so A=$27.
            int lo = (a & 0x0F) - (m & 0x0F) + carryIn - 1;
            if (lo < 0) lo = ((lo - 6) & 0x0F) - 0x10;
            int hi = (a & 0xF0) - (m & 0xF0) + lo;
            if (hi < 0) hi -= 0x60;
            _a = (byte)hi;
        }
        // The flags come from the binary result computed above, whatever D holds.
        _p = (byte)((_p & ~(FlagN | FlagZ | FlagC | FlagV)) | bin);
    }

    /// <summary>
    /// ARR: nieoficjalny opcode (AND + ROR z odmiennymi C/V; przy D
    /// dodatkowa korekta BCD jak w NMOS 6502).
    /// </summary>
    private void Arr(byte m)
    {
        int t = _a & m;
        int carryIn = _p & FlagC;
        // The AND result is rotated right with the old carry entering bit 7.
        int result = (t >> 1) | (carryIn << 7);
        int flags = NzTab[(byte)result];
        if ((_p & FlagD) == 0)
        {
            // C is bit 6 of the result and V is bit 6 XOR bit 5. Example: t=$C0, C=0 gives $60, so
            // C is set and V is clear.
            if ((result & 0x40) != 0) flags |= FlagC;
            if ((((result >> 6) ^ (result >> 5)) & 1) != 0) flags |= FlagV;
        }
        else
        {
            // NMOS 6502 ARR przy BCD: V z bitu 6 przed i po rotacji,
            // potem korekta dziesietna kazdego polbajtu
            if (((t ^ result) & 0x40) != 0) flags |= FlagV;
            // The decimal fix-up tests the nibbles of the unrotated AND value t, not of the
            // rotated result.
            int hi = t >> 4, lo = t & 0x0F;
            if (lo + (lo & 1) > 5) result = (result & 0xF0) | ((result + 0x06) & 0x0F);
            if (hi + (hi & 1) > 5)
            {
                result = (result + 0x60) & 0xFF;
                flags |= FlagC;
            }
        }
        _a = (byte)result;
        _p = (byte)((_p & ~(FlagN | FlagZ | FlagC | FlagV)) | flags);
    }

    #endregion

    #region Tabele opcodow

    // Tabele 256 wpisow (opcode -> Op/Mode/cykle bazowe/kara page-cross);
    // niezdefiniowane opcode'y -> Op.JAM oznaczone flaga Illegal.
    private static readonly byte[] OpTab = new byte[256];
    /// <summary>
    /// Each array holds one byte per opcode, indexed directly by the fetched opcode byte.
    /// </summary>
    private static readonly byte[] ModeTab = new byte[256];
    private static readonly byte[] CycTab = new byte[256];
    private static readonly byte[] PenTab = new byte[256]; // +1 cykl przy page-cross
    private static readonly byte[] IllTab = new byte[256];
    private static readonly byte[] NzTab = new byte[256]; // N/Z dla wyniku 8-bit

    static M6502Cpu()
    {
        // Every opcode starts as an illegal 2-cycle implied JAM, and later Def calls overwrite it,
        // so any opcode never redefined jams. NzTab copies bit 7 as N and sets Z only for 0.
        for (int i = 0; i < 256; i++)
        {
            Def(i, Op.JAM, Mode.Imp, 2, illegal: true);
            NzTab[i] = (byte)((i & 0x80) | (i == 0 ? FlagZ : 0));
        }

        // ---------------- ALU grupa standardowa (8 trybow) --------------
        //                    Imm  Zp   ZpX  Abs  AbsX AbsY IndX IndY
        void Alu8(Op op, int imm, int zp, int zpx, int abs, int absx, int absy, int indx, int indy)
        {
            // -1 skips the immediate form, which STA lacks. STA's indexed forms get a fixed extra
            // cycle instead, because Def gives STA no page-cross penalty.
            if (imm >= 0) Def(imm, op, Mode.Imm, 2);
            Def(zp, op, Mode.Zp, 3);
            Def(zpx, op, Mode.ZpX, 4);
            Def(abs, op, Mode.Abs, 4);
            Def(absx, op, Mode.AbsX, op == Op.STA ? 5 : 4);
            Def(absy, op, Mode.AbsY, op == Op.STA ? 5 : 4);
            Def(indx, op, Mode.IndX, 6);
            Def(indy, op, Mode.IndY, op == Op.STA ? 6 : 5);
        }

        Alu8(Op.ADC, 0x69, 0x65, 0x75, 0x6D, 0x7D, 0x79, 0x61, 0x71);
        Alu8(Op.AND, 0x29, 0x25, 0x35, 0x2D, 0x3D, 0x39, 0x21, 0x31);
        Alu8(Op.CMP, 0xC9, 0xC5, 0xD5, 0xCD, 0xDD, 0xD9, 0xC1, 0xD1);
        Alu8(Op.EOR, 0x49, 0x45, 0x55, 0x4D, 0x5D, 0x59, 0x41, 0x51);
        Alu8(Op.LDA, 0xA9, 0xA5, 0xB5, 0xAD, 0xBD, 0xB9, 0xA1, 0xB1);
        Alu8(Op.ORA, 0x09, 0x05, 0x15, 0x0D, 0x1D, 0x19, 0x01, 0x11);
        Alu8(Op.SBC, 0xE9, 0xE5, 0xF5, 0xED, 0xFD, 0xF9, 0xE1, 0xF1);
        Alu8(Op.STA, -1, 0x85, 0x95, 0x8D, 0x9D, 0x99, 0x81, 0x91);

        // ---------------- grupa Shift / RMW standardowa -----------------------
        void Rmw5(Op op, int acc, int zp, int zpx, int abs, int absx)
        {
            // -1 skips the accumulator form for INC and DEC. The AbsX form costs a fixed 7 with no
            // page-cross penalty.
            if (acc >= 0) Def(acc, op, Mode.Acc, 2);
            Def(zp, op, Mode.Zp, 5);
            Def(zpx, op, Mode.ZpX, 6);
            Def(abs, op, Mode.Abs, 6);
            Def(absx, op, Mode.AbsX, 7);
        }

        Rmw5(Op.ASL, 0x0A, 0x06, 0x16, 0x0E, 0x1E);
        Rmw5(Op.LSR, 0x4A, 0x46, 0x56, 0x4E, 0x5E);
        Rmw5(Op.ROL, 0x2A, 0x26, 0x36, 0x2E, 0x3E);
        Rmw5(Op.ROR, 0x6A, 0x66, 0x76, 0x6E, 0x7E);
        Rmw5(Op.INC, -1, 0xE6, 0xF6, 0xEE, 0xFE);
        Rmw5(Op.DEC, -1, 0xC6, 0xD6, 0xCE, 0xDE);

        // ---------------- BIT ---------------------------------------------------
        Def(0x24, Op.BIT, Mode.Zp, 3);
        Def(0x2C, Op.BIT, Mode.Abs, 4);

        // ---------------- branche (rel, +1 za branch taken, +1 za page cross) --
        Def(0x10, Op.BPL, Mode.Rel, 2);
        Def(0x30, Op.BMI, Mode.Rel, 2);
        Def(0x50, Op.BVC, Mode.Rel, 2);
        Def(0x70, Op.BVS, Mode.Rel, 2);
        Def(0x90, Op.BCC, Mode.Rel, 2);
        Def(0xB0, Op.BCS, Mode.Rel, 2);
        Def(0xD0, Op.BNE, Mode.Rel, 2);
        Def(0xF0, Op.BEQ, Mode.Rel, 2);

        // ---------------- rozkazy systemowe / stos / flagi -----------
        Def(0x00, Op.BRK, Mode.Imp, 7);
        Def(0x18, Op.CLC, Mode.Imp, 2);
        Def(0xD8, Op.CLD, Mode.Imp, 2);
        Def(0x58, Op.CLI, Mode.Imp, 2);
        Def(0xB8, Op.CLV, Mode.Imp, 2);
        Def(0x38, Op.SEC, Mode.Imp, 2);
        Def(0xF8, Op.SED, Mode.Imp, 2);
        Def(0x78, Op.SEI, Mode.Imp, 2);

        Def(0xE0, Op.CPX, Mode.Imm, 2);
        Def(0xE4, Op.CPX, Mode.Zp, 3);
        Def(0xEC, Op.CPX, Mode.Abs, 4);
        Def(0xC0, Op.CPY, Mode.Imm, 2);
        Def(0xC4, Op.CPY, Mode.Zp, 3);
        Def(0xCC, Op.CPY, Mode.Abs, 4);

        Def(0xCA, Op.DEX, Mode.Imp, 2);
        Def(0x88, Op.DEY, Mode.Imp, 2);
        Def(0xE8, Op.INX, Mode.Imp, 2);
        Def(0xC8, Op.INY, Mode.Imp, 2);

        Def(0x4C, Op.JMP, Mode.Abs, 3);
        Def(0x6C, Op.JMP, Mode.Ind, 5);
        Def(0x20, Op.JSR, Mode.Abs, 6);

        Def(0xA2, Op.LDX, Mode.Imm, 2);
        Def(0xA6, Op.LDX, Mode.Zp, 3);
        Def(0xB6, Op.LDX, Mode.ZpY, 4);
        Def(0xAE, Op.LDX, Mode.Abs, 4);
        Def(0xBE, Op.LDX, Mode.AbsY, 4);
        Def(0xA0, Op.LDY, Mode.Imm, 2);
        Def(0xA4, Op.LDY, Mode.Zp, 3);
        Def(0xB4, Op.LDY, Mode.ZpX, 4);
        Def(0xAC, Op.LDY, Mode.Abs, 4);
        Def(0xBC, Op.LDY, Mode.AbsX, 4);

        Def(0xEA, Op.NOP, Mode.Imp, 2);

        Def(0x48, Op.PHA, Mode.Imp, 3);
        Def(0x08, Op.PHP, Mode.Imp, 3);      // wymusza B=1 na stosie
        Def(0x68, Op.PLA, Mode.Imp, 4);
        Def(0x28, Op.PLP, Mode.Imp, 4);      // czysci B, U=1

        Def(0x40, Op.RTI, Mode.Imp, 6);      // zdejmuje P i PC ze stosu
        Def(0x60, Op.RTS, Mode.Imp, 6);      // +1 do PC na powrocie

        Def(0x86, Op.STX, Mode.Zp, 3);
        Def(0x96, Op.STX, Mode.ZpY, 4);
        Def(0x8E, Op.STX, Mode.Abs, 4);
        Def(0x84, Op.STY, Mode.Zp, 3);
        Def(0x94, Op.STY, Mode.ZpX, 4);
        Def(0x8C, Op.STY, Mode.Abs, 4);

        Def(0xAA, Op.TAX, Mode.Imp, 2);
        Def(0xA8, Op.TAY, Mode.Imp, 2);
        Def(0xBA, Op.TSX, Mode.Imp, 2);
        Def(0x8A, Op.TXA, Mode.Imp, 2);
        Def(0x9A, Op.TXS, Mode.Imp, 2);
        Def(0x98, Op.TYA, Mode.Imp, 2);

        // ---------------- Illegal/undocumented -------

        void IllRmw(Op op, int zp, int zpx, int abs, int absx, int absy, int indx, int indy)
        {
            // Every form is marked illegal and has a fixed cost, because Def's penalty list
            // excludes these operations.
            Def(zp, op, Mode.Zp, 5, true);
            Def(zpx, op, Mode.ZpX, 6, true);
            Def(abs, op, Mode.Abs, 6, true);
            Def(absx, op, Mode.AbsX, 7, true);
            Def(absy, op, Mode.AbsY, 7, true);
            Def(indx, op, Mode.IndX, 8, true);
            Def(indy, op, Mode.IndY, 8, true);
        }

        // RMW + ALU (oryginalna wartosc najpierw, potem ALU)
        IllRmw(Op.SLO, 0x07, 0x17, 0x0F, 0x1F, 0x1B, 0x03, 0x13);
        IllRmw(Op.RLA, 0x27, 0x37, 0x2F, 0x3F, 0x3B, 0x23, 0x33);
        IllRmw(Op.SRE, 0x47, 0x57, 0x4F, 0x5F, 0x5B, 0x43, 0x53);
        IllRmw(Op.RRA, 0x67, 0x77, 0x6F, 0x7F, 0x7B, 0x63, 0x73);
        IllRmw(Op.DCP, 0xC7, 0xD7, 0xCF, 0xDF, 0xDB, 0xC3, 0xD3);
        IllRmw(Op.ISB, 0xE7, 0xF7, 0xEF, 0xFF, 0xFB, 0xE3, 0xF3);

        // SAX - store A AND X
        Def(0x87, Op.SAX, Mode.Zp, 3, true);
        Def(0x97, Op.SAX, Mode.ZpY, 4, true);
        Def(0x8F, Op.SAX, Mode.Abs, 4, true);
        Def(0x83, Op.SAX, Mode.IndX, 6, true);

        // LAX - LDA + LDX
        Def(0xA7, Op.LAX, Mode.Zp, 3, true);
        Def(0xB7, Op.LAX, Mode.ZpY, 4, true);
        Def(0xAF, Op.LAX, Mode.Abs, 4, true);
        Def(0xBF, Op.LAX, Mode.AbsY, 4, true);
        Def(0xA3, Op.LAX, Mode.IndX, 6, true);
        Def(0xB3, Op.LAX, Mode.IndY, 5, true);

        Def(0x0B, Op.ANC, Mode.Imm, 2, true);
        Def(0x2B, Op.ANC, Mode.Imm, 2, true);
        Def(0x4B, Op.ALR, Mode.Imm, 2, true);
        Def(0x6B, Op.ARR, Mode.Imm, 2, true);
        Def(0xCB, Op.AXS, Mode.Imm, 2, true);
        // This executes exactly like SBC immediate, but it is counted and reported as illegal.
        Def(0xEB, Op.SBCU, Mode.Imm, 2, true);
        Def(0xBB, Op.LAS, Mode.AbsY, 4, true);

        // NOP nieoficjalne
        foreach (int o in new[] { 0x1A, 0x3A, 0x5A, 0x7A, 0xDA, 0xFA })
            Def(o, Op.NOPU, Mode.Imp, 2, true);
        // The immediate NOPs consume their operand byte but make no read, since Execute excludes
        // Imm from the dummy read.
        foreach (int o in new[] { 0x80, 0x82, 0x89, 0xC2, 0xE2 })
            Def(o, Op.NOPU, Mode.Imm, 2, true);
        foreach (int o in new[] { 0x04, 0x44, 0x64 })
            Def(o, Op.NOPU, Mode.Zp, 3, true);
        foreach (int o in new[] { 0x14, 0x34, 0x54, 0x74, 0xD4, 0xF4 })
            Def(o, Op.NOPU, Mode.ZpX, 4, true);
        Def(0x0C, Op.NOPU, Mode.Abs, 4, true);
        // These AbsX NOPs read ea and, being listed in Def, get the page-cross cycle.
        foreach (int o in new[] { 0x1C, 0x3C, 0x5C, 0x7C, 0xDC, 0xFC })
            Def(o, Op.NOPU, Mode.AbsX, 4, true);
    }

    /// <summary>
    /// Def overwrites all five per-opcode tables, so for a repeated opcode the last call wins.
    /// </summary>
    private static void Def(int opcode, Op op, Mode mode, int cycles, bool illegal = false)
    {
        OpTab[opcode] = (byte)op;
        ModeTab[opcode] = (byte)mode;
        CycTab[opcode] = (byte)cycles;
        IllTab[opcode] = (byte)(illegal ? 1 : 0);

        // The penalty is given only for the indexed modes that can cross a page, and only for the
        // read operations listed; stores and read-modify-write forms keep fixed costs.
        bool pen = mode is Mode.AbsX or Mode.AbsY or Mode.IndY;
        switch (op)
        {
            case Op.ADC:
            case Op.AND:
            case Op.CMP:
            case Op.EOR:
            case Op.LDA:
            case Op.LDX:
            case Op.LDY:
            case Op.ORA:
            case Op.SBC:
            case Op.LAX:
            case Op.LAS:
            case Op.NOPU: // nieoficjalne NOP-y tez maja kare page-cross
                PenTab[opcode] = (byte)(pen ? 1 : 0);
                break;

            default:
                PenTab[opcode] = 0;
                break;
        }
    }

    /// <summary>Dlugosc rozkazu (bajty): opcode + operand.</summary>
    public static int InstructionLength(byte opcode)
    {
        // The length follows only from the mode: implied and accumulator forms take 1 byte,
        // absolute and indirect forms 3, and every other mode 2. Example: an unassigned opcode is
        // a JAM with implied mode, so 1.
        Mode mode = (Mode)ModeTab[opcode];
        return mode switch
        {
            Mode.Imp or Mode.Acc => 1,
            Mode.Abs or Mode.AbsX or Mode.AbsY or Mode.Ind => 3,
            _ => 2,
        };
    }

    /// <summary>Cykli bazowe rozkazu (bez kary page-cross / branch taken).</summary>
    public static int BaseCycles(byte opcode) => CycTab[opcode];

    /// <summary>Czy opcode jest rozkaz nieoficjalny (undocumented).</summary>
    public static bool IsUndocumented(byte opcode) => IllTab[opcode] != 0;

    /// <summary>Czy opcode zawiesza procesor (JAM/KIL).</summary>
    public static bool IsJamOpcode(byte opcode) => OpTab[opcode] == (byte)Op.JAM;

    #endregion
}
