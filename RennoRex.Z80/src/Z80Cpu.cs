/*
 * Emulates a Z80 processor over an injected memory bus and port bus. Each call to Step does one
 * unit of work and returns its T-state count, which is also added to TotalCycles. That unit is a
 * pending NMI, a maskable interrupt, one idle HALT cycle, or one decoded instruction. Decoding
 * runs through ExecuteOne, which handles DD/FD prefixes by pointing _hs at IX or IY, then goes to
 * the main, CB, indexed-CB or ED handlers. Those handlers share the register array, the flag byte,
 * WZ and the Q flag-tracking bytes. Tracking state such as _eiDelay, _ldAir and _q is set by one
 * Step and read by the next, so instructions must run in program order through Step.
 */
using RennoRex.Core;

namespace RennoRex.Z80;

/// <summary>
/// Zilog Z80 CPU. Documented and undocumented instructions (including the
/// IXH/IXL/IYH/IYL register access and the DDCB/FDCB result copy to a register),
/// IM 0/1/2, NMI, R register advance, WZ (MEMPTR) and undocumented X/Y flags.
/// Cycle counts are T-states per instruction; contended-memory sub-timing is not modelled.
/// </summary>
public sealed class Z80Cpu
{
    /// <summary>
    /// Flag bit masks. FXY is the pair of undocumented bits 5 and 3 that many results copy straight
    /// from a data value.
    /// </summary>
    private const int FC=0x01,FN=0x02,FPV=0x04,FX=0x08,FH=0x10,FY=0x20,FZ=0x40,FS=0x80,FXY=0x28;

    /// <summary>
    /// Register A is at index 7 and the index-register halves are at 8 to 11. Opcode register code
    /// 6 means a memory operand, and every decoder sends it to a memory path before indexing this
    /// array, so index 6 holds no register.
    /// </summary>
    private readonly byte[] _r = new byte[12]; // B C D E H L | IXH IXL IYH IYL | A F
    private byte _f;
    private ushort _af2,_bc2,_de2,_hl2;
    private ushort _sp,_pc;
    private ushort _wz;
    private byte _i;
    private byte _rr;                 // bits 0-6 advance; bit 7 kept by IncR
    private bool _iff1,_iff2;
    private int _im;
    private bool _halted;
    /// <summary>
    /// _eiDelay is set by EI and read at the start of the next Step, so an interrupt cannot be
    /// taken on the instruction right after EI. NMI is edge-triggered through _nmiPending, while
    /// _intLine is level-sensitive.
    /// </summary>
    private bool _eiDelay,_nmiPending,_nmiLine,_intLine;
    private bool _ldAir;
    private byte _q,_qPrev;           // flags written by this/last instruction (undocumented X/Y)
    private int _hs = 4;              // current HL/H/L register offset (4) or IX/IY (8/10)

    private readonly IMemoryBus _mem;
    private readonly IPortBus _io;

    /// <summary>Data bus byte used on interrupt acknowledge when no InterruptAcknowledge callback is set.</summary>
    public byte InterruptData { get; set; } = 0xFF;
    /// <summary>
    /// If this is set, it is called once for each data-bus byte the acknowledge cycle needs: one
    /// byte for IM 2 or an RST, three for an IM 0 CALL.
    /// </summary>
    public Func<byte>? InterruptAcknowledge { get; set; }

    public Z80Cpu(IMemoryBus memory, IPortBus ports)
    {
        _mem = memory ?? throw new ArgumentNullException(nameof(memory));
        _io = ports ?? throw new ArgumentNullException(nameof(ports));
        Reset();
    }

    public bool IntLine { get => _intLine; set => _intLine = value; }
    /// <summary>
    /// Only a low-to-high transition latches an NMI. Holding the line high does not retrigger it
    /// until it is lowered and raised again.
    /// </summary>
    public bool NmiLine { get => _nmiLine; set { if (value && !_nmiLine) _nmiPending = true; _nmiLine = value; } }
    public void TriggerNmi() => _nmiPending = true;
    public long TotalCycles { get; set; }
    public bool Halted => _halted;

    /// <summary>
    /// Puts AF and SP at 0xFFFF and clears every other register, both interrupt flip-flops, the
    /// interrupt mode and any pending NMI. TotalCycles is left unchanged.
    /// </summary>
    public void Reset()
    {
        Array.Clear(_r);
        // A lives in _r[7], so these two writes together make AF read as 0xFFFF.
        _f = 0xFF; _r[7] = 0xFF; // AF=0xFFFF
        _af2=_bc2=_de2=_hl2=0;
        _sp = 0xFFFF; _pc = 0; _wz = 0;
        _i = 0; _rr = 0;
        _iff1 = _iff2 = false; _im = 0;
        _halted = false; _eiDelay = false; _nmiPending = false; _ldAir = false;
        _q = _qPrev = 0; _hs = 4;
    }

    // ---- register views ----
    public byte A { get => _r[7]; set => _r[7] = value; }
    public byte F { get => _f; set => _f = value; }
    public byte B { get => _r[0]; set => _r[0] = value; }
    public byte C { get => _r[1]; set => _r[1] = value; }
    public byte D { get => _r[2]; set => _r[2] = value; }
    public byte E { get => _r[3]; set => _r[3] = value; }
    public byte H { get => _r[4]; set => _r[4] = value; }
    public byte L { get => _r[5]; set => _r[5] = value; }
    public byte IXH { get => _r[8]; set => _r[8] = value; }
    public byte IXL { get => _r[9]; set => _r[9] = value; }
    public byte IYH { get => _r[10]; set => _r[10] = value; }
    public byte IYL { get => _r[11]; set => _r[11] = value; }
    public ushort AF { get => (ushort)((_r[7] << 8) | _f); set { _r[7] = (byte)(value >> 8); _f = (byte)value; } }
    public ushort BC { get => Pair(0); set => SetPair(0, value); }
    public ushort DE { get => Pair(2); set => SetPair(2, value); }
    public ushort HL { get => Pair(4); set => SetPair(4, value); }
    public ushort IX { get => Pair(8); set => SetPair(8, value); }
    public ushort IY { get => Pair(10); set => SetPair(10, value); }
    public ushort SP { get => _sp; set => _sp = value; }
    public ushort PC { get => _pc; set => _pc = value; }
    public ushort AF2 { get => _af2; set => _af2 = value; }
    public ushort BC2 { get => _bc2; set => _bc2 = value; }
    public ushort DE2 { get => _de2; set => _de2 = value; }
    public ushort HL2 { get => _hl2; set => _hl2 = value; }
    public ushort WZ { get => _wz; set => _wz = value; }
    public byte I { get => _i; set => _i = value; }
    public byte R { get => _rr; set => _rr = value; }
    public bool IFF1 { get => _iff1; set => _iff1 = value; }
    public bool IFF2 { get => _iff2; set => _iff2 = value; }
    public int IM { get => _im; set => _im = value; }

    /// <summary>
    /// Snapshot and restore of the visible state. The EI delay, a pending NMI, the LD A,I/R marker
    /// and the Q bytes are not part of it, so they keep their values when a snapshot is restored.
    /// </summary>
    public Z80Registers Registers
    {
        get => new()
        {
            AF = AF, BC = BC, DE = DE, HL = HL, IX = IX, IY = IY, SP = _sp, PC = _pc,
            AF2 = _af2, BC2 = _bc2, DE2 = _de2, HL2 = _hl2, WZ = _wz, I = _i, R = _rr,
            IFF1 = _iff1, IFF2 = _iff2, IM = _im, Halted = _halted,
        };
        set
        {
            AF = value.AF; BC = value.BC; DE = value.DE; HL = value.HL; IX = value.IX; IY = value.IY;
            _sp = value.SP; _pc = value.PC; _af2 = value.AF2; _bc2 = value.BC2; _de2 = value.DE2;
            _hl2 = value.HL2; _wz = value.WZ; _i = value.I; _rr = value.R; _iff1 = value.IFF1;
            _iff2 = value.IFF2; _im = value.IM; _halted = value.Halted;
        }
    }

    /// <summary>
    /// hi is the array index of the high byte, and the low byte is the next index. For example,
    /// Pair(8) joins IXH and IXL into IX.
    /// </summary>
    private ushort Pair(int hi) => (ushort)((_r[hi] << 8) | _r[hi + 1]);
    private void SetPair(int hi, ushort v) { _r[hi] = (byte)(v >> 8); _r[hi + 1] = (byte)v; }
    /// <summary>
    /// Codes 4 and 5 (H, L) are redirected through _hs. Under a DD prefix _hs is 8, so code 4 reads
    /// _r[8] (IXH) and code 5 reads _r[9] (IXL). Without a prefix they read H and L.
    /// </summary>
    private byte GetR(int r) => _r[r is 4 or 5 ? _hs + r - 4 : r];
    private void SetR(int r, byte v) => _r[r is 4 or 5 ? _hs + r - 4 : r] = v;
    /// <summary>
    /// Register-pair code 2 follows _hs, so it selects HL, IX or IY depending on the prefix. Code 3
    /// is SP.
    /// </summary>
    private ushort GetRP(int p) => p switch { 0 => Pair(0), 1 => Pair(2), 2 => Pair(_hs), _ => _sp };
    private void SetRP(int p, ushort v) { switch(p){case 0:SetPair(0,v);break;case 1:SetPair(2,v);break;case 2:SetPair(_hs,v);break;default:_sp=v;break;} }
    /// <summary>
    /// Every flag write that goes through here is also recorded in _q. SCF and CCF on the next
    /// instruction use it to tell whether the previous instruction changed the flags.
    /// </summary>
    private void SetF(int v) { _f=(byte)v; _q=(byte)v; }

    private byte Rd(ushort a) => _mem.Read(a);
    private void Wr(ushort a, byte v) => _mem.Write(a, v);
    /// <summary>
    /// Little-endian: low byte at a, high byte at a+1. The address wraps from 0xFFFF to 0x0000.
    /// </summary>
    private ushort Rd16(ushort a) => (ushort)(_mem.Read(a) | (_mem.Read((ushort)(a + 1)) << 8));
    private void Wr16(ushort a, ushort v) { _mem.Write(a, (byte)v); _mem.Write((ushort)(a + 1), (byte)(v >> 8)); }
    private byte Imm8() => _mem.Read(_pc++);
    private ushort Imm16() { byte lo=_mem.Read(_pc++), hi=_mem.Read(_pc++); return (ushort)(lo | (hi << 8)); }
    /// <summary>
    /// Only the low seven bits count, and bit 7 is kept. For example, 0xFF becomes 0x80 and 0x7F
    /// becomes 0x00.
    /// </summary>
    private void IncR() => _rr = (byte)((_rr & 0x80) | (((_rr & 0x7F) + 1) & 0x7F));

    // instruction fetch: M1 cycle (PC inc, R inc)
    private byte FetchOp() { byte o = _mem.Read(_pc++); IncR(); return o; }

    /// <summary>
    /// SP is decremented before each write, high byte first, so the low byte ends up at the new SP
    /// and Pop reads the value back little-endian.
    /// </summary>
    private void Push(ushort v) { _sp--; _mem.Write(_sp, (byte)(v >> 8)); _sp--; _mem.Write(_sp, (byte)v); }
    private ushort Pop() { byte lo=_mem.Read(_sp++), hi=_mem.Read(_sp++); return (ushort)(lo | (hi << 8)); }

    // ---------------- ALU ----------------
    private static readonly byte[] Sz = new byte[256], Szp = new byte[256];
    static Z80Cpu()
    {
        for (int i=0;i<256;i++)
        {
            // 0xA8 keeps S and the undocumented Y and X bits straight from the value, and Z is
            // added for zero. Szp also sets P/V on even parity. For example, 0x00 gives 0x44 and
            // 0x81 gives 0x84.
            int s = (i & 0xA8) | (i==0?FZ:0);
            Sz[i] = (byte)s;
            Szp[i] = (byte)(s | ((System.Numerics.BitOperations.PopCount((uint)i)&1)==0 ? FPV : 0));
        }
    }

    /// <summary>
    /// c is the incoming carry, 0 or 1. Example: 0x7F+0x01 gives r=0x80, a half-carry from bit 4 of
    /// a^v^r, overflow because both operands are positive and the result is negative, and no carry,
    /// so F=0x94.
    /// </summary>
    private byte Add8(int a,int v,int c)
    {
        int r = a + v + c;
        byte res=(byte)r;
        SetF(Sz[res] | ((a^v^r)&FH) | (((a^r)&(v^r)&0x80)!=0?FPV:0) | ((r>>8)&1));
        return res;
    }
    /// <summary>
    /// When the result goes negative, r&gt;&gt;8 has bit 0 set, and that becomes C as a borrow.
    /// Overflow is set when the operands differ in sign and the result's sign differs from a.
    /// </summary>
    private byte Sub8(int a,int v,int c)
    {
        int r = a - v - c;
        byte res=(byte)r;
        SetF(Sz[res] | FN | ((a^v^r)&FH) | (((a^v)&(a^r)&0x80)!=0?FPV:0) | ((r>>8)&1));
        return res;
    }
    /// <summary>
    /// op is the three-bit ALU field from the opcode: ADD, ADC, SUB, SBC, AND, XOR, OR, CP. Every
    /// form works on A and writes the flags.
    /// </summary>
    private void Alu(int op, byte v)
    {
        int a=_r[7];
        switch(op)
        {
            case 0: _r[7]=Add8(a,v,0); break;
            case 1: _r[7]=Add8(a,v,_f&FC); break;
            case 2: _r[7]=Sub8(a,v,0); break;
            case 3: _r[7]=Sub8(a,v,_f&FC); break;
            case 4: a&=v; _r[7]=(byte)a; SetF(Szp[a] | FH); break;
            case 5: a^=v; _r[7]=(byte)a; SetF(Szp[a]); break;
            case 6: a|=v; _r[7]=(byte)a; SetF(Szp[a]); break;
            // CP keeps A unchanged and takes its result flags from the subtraction, then replaces
            // X and Y with bits 5 and 3 of the operand rather than the result.
            default: Sub8(a,v,0); SetF((_f & ~(FY|FX)) | (v & (FY|FX))); break; // CP
        }
    }
    /// <summary>
    /// C is preserved. H is set when the low nibble wraps to 0, and P/V only for 0x7F to 0x80.
    /// </summary>
    private byte Inc8(byte v)
    {
        byte r=(byte)(v+1);
        SetF((_f&FC)|Sz[r]| (((r&0x0F)==0)?FH:0) | (v==0x7F?FPV:0));
        return r;
    }
    /// <summary>
    /// C is preserved. H is set when the low nibble borrows (it becomes 0xF), and P/V only for 0x80
    /// to 0x7F.
    /// </summary>
    private byte Dec8(byte v)
    {
        byte r=(byte)(v-1);
        SetF((_f&FC)|Sz[r]|FN| (((r&0x0F)==0x0F)?FH:0) | (v==0x80?FPV:0));
        return r;
    }
    /// <summary>
    /// S, Z and P/V are preserved. H is the carry out of bit 11, seen at bit 12 of a^b^r, and X and
    /// Y come from the high byte of the result. WZ is set to the first operand plus one.
    /// </summary>
    private ushort Add16(ushort a, ushort b)
    {
        int r = a + b;
        _wz = (ushort)(a + 1);
        SetF((_f & (FS|FZ|FPV)) | ((r>>8)&FXY) | (((a^b^r)>>8)&FH) | ((r>>16)&FC));
        return (ushort)r;
    }
    private ushort Adc16(ushort a, ushort b)
    {
        int c=_f&FC;
        int r=a+b+c;
        ushort res=(ushort)r;
        _wz = (ushort)(a + 1);
        // Unlike Add16, all of S, Z and P/V are computed from the 16-bit result. Overflow uses bit
        // 15 in the same way Add8 uses bit 7.
        SetF(((r>>8)&(FS|FXY)) | (res==0?FZ:0) | (((a^b^r)>>8)&FH) | (((a^r)&(b^r)&0x8000)!=0?FPV:0) | ((r>>16)&FC));
        return res;
    }
    private ushort Sbc16(ushort a, ushort b)
    {
        int c=_f&FC;
        int r=a-b-c;
        ushort res=(ushort)r;
        _wz = (ushort)(a + 1);
        SetF(((r>>8)&(FS|FXY)) | (res==0?FZ:0) | FN | (((a^b^r)>>8)&FH) | (((a^b)&(a^r)&0x8000)!=0?FPV:0) | ((r>>16)&FC));
        return res;
    }

    // rotations/shifts (register, not A accumulate). Returns new value; flags set.
    private byte Rot(int op,byte v)
    {
        // op order: 0 RLC, 1 RRC, 2 RL, 3 RR, 4 SLA, 5 SRA (keeps bit 7), 6 shifts left and sets
        // bit 0, 7 SRL. c is the bit shifted out and becomes the new carry.
        int c; int r;
        switch(op)
        {
            case 0: c=v>>7; r=(v<<1)|c; break;
            case 1: c=v&1; r=(v>>1)|(c<<7); break;
            case 2: c=v>>7; r=(v<<1)|(_f&FC); break;
            case 3: c=v&1; r=(v>>1)|((_f&FC)<<7); break;
            case 4: c=v>>7; r=v<<1; break;
            case 5: c=v&1; r=(v>>1)|(v&0x80); break;
            case 6: c=v>>7; r=(v<<1)|1; break;
            default: c=v&1; r=v>>1; break;
        }
        byte res=(byte)r;
        SetF(Szp[res] | c);
        return res;
    }
    /// <summary>
    /// Z and P/V are both set when the tested bit is 0, and S only when bit 7 is tested and set. X
    /// and Y come from xy: the register value, the high byte of WZ for (HL), or the high byte of
    /// the address for (IX+d).
    /// </summary>
    private void Bit(int bit,byte v,int xy)
    {
        int t=v&(1<<bit);
        SetF((_f&FC) | FH | (t==0?FZ|FPV:0) | (bit==7 && t!=0?FS:0) | (xy&FXY));
    }
    private bool Cond(int cc)
    {
        int f=_f;
        bool r;
        // Each pair of condition codes tests one flag, and an odd cc means the flag is set. For
        // example, cc=5 tests P/V set (PE) and cc=2 tests C clear (NC). JR passes y-4 so that it
        // covers NZ, Z, NC and C.
        int mask = (cc>>1)switch { 0=>FZ, 1=>FC, 2=>FPV, _=>FS };
        r = (f & mask)!=0;
        return (cc&1)==0 ? !r : r;
    }

    /// <summary>
    /// Adjusts A after BCD arithmetic using the N, H and C flags. Example after an add: A=0x9A
    /// gives a correction of 0x66, so A=0x00, H is set (low nibble above 9), C is set, and F=0x55.
    /// </summary>
    private void Daa()
    {
        int a=_r[7]; int f=_f; int corr=0;
        bool carry=(f&FC)!=0;
        // A half-carry or a low digit above 9 needs 6 added to or subtracted from the low digit.
        if ((f&FH)!=0 || (a&0x0F)>9) corr|=6;
        // A carry or a value above 0x99 needs 0x60 applied to the high digit, and the result
        // always reports a carry.
        if (carry || a>0x99) { corr|=0x60; carry=true; }
        int r;
        int h;
        // After a subtraction, H is set only if a half-borrow came in and the low digit is below
        // 6. After an addition, H is set when the low digit was above 9.
        if ((f&FN)!=0) { r=a-corr; h=((f&FH)!=0 && (a&0x0F)<6)?FH:0; }
        else { r=a+corr; h=((a&0x0F)>9)?FH:0; }
        r&=0xFF;
        _r[7]=(byte)r;
        SetF(Szp[r] | (f&FN) | h | (carry?FC:0));
    }

    // ---------------- interrupts ----------------
    public int Step()
    {
        // Both markers are read here and then cleared, so each applies only to the first Step
        // after the instruction that set it. An EI or LD A,I/R that runs during this Step sets
        // them again for the next one.
        bool delayed=_eiDelay; _eiDelay=false;
        bool airAfter=_ldAir; _ldAir=false;
        _qPrev=_q; _q=0; _hs=4;

        int cycles;
        // Priority order: NMI first, then the maskable interrupt (needs IFF1 and no pending EI
        // delay), then the HALT idle cycle, and only then normal execution.
        if (_nmiPending)
        {
            _nmiPending=false;
            cycles=AcceptNmi();
        }
        else if (_intLine && _iff1 && !delayed)
            cycles=AcceptInt(airAfter);
        else if (_halted)
        {
            // HALT: 4 T-states of NOPs looping; R still advances
            IncR();
            cycles=4;
        }
        else
            cycles=ExecuteOne();

        TotalCycles += cycles;
        return cycles;
    }

    /// <summary>
    /// IFF1 is saved into IFF2 so that RETN can bring the previous enable state back. The return
    /// address pushed is the current PC, which already points past any HALT.
    /// </summary>
    private int AcceptNmi()
    {
        _halted=false;
        _iff2=_iff1; _iff1=false;
        IncR();
        Push(_pc); _pc=0x0066; _wz=_pc;
        return 11;
    }

    /// <summary>
    /// Without a callback every acknowledge byte is InterruptData. The default 0xFF is RST 38h, so
    /// IM 0 then behaves like IM 1.
    /// </summary>
    private byte BusByte() => InterruptAcknowledge!=null ? InterruptAcknowledge() : InterruptData;

    /// <summary>
    /// Both flip-flops are cleared on acceptance, so a level-held INT line is not taken again until
    /// the handler enables interrupts.
    /// </summary>
    private int AcceptInt(bool afterLdAir)
    {
        _halted=false;
        _iff1=_iff2=false;
        IncR();
        if (afterLdAir) _f &= unchecked((byte)~FPV); // NMOS LD A,I/R P/V=0 quirk
        int cycles;
        switch (_im)
        {
            case 1:
                Push(_pc); _pc=0x0038; _wz=_pc;
                cycles=13;
                break;
            case 2:
            {
                int v=BusByte();
                ushort ptr=(ushort)((_i<<8) | v);
                Push(_pc); _pc=Rd16(ptr); _wz=_pc;
                cycles=19;
                break;
            }
            default: // IM0: data bus byte executed; CALL xxxx → 19, else RST (13T)
            {
                byte opcode = BusByte();
                // In IM 0 only a CALL and the RST opcodes are executed from the bus. Any other
                // byte falls through to 0x0038.
                if (opcode==0xCD)
                {
                    int lo=BusByte();
                    int hi=BusByte();
                    ushort target=(ushort)(lo | (hi<<8));
                    Push(_pc); _pc=target; _wz=_pc;
                    cycles=19;
                }
                else
                {
                    // An opcode matching 11xxx111 is an RST, and its target is the xxx bits times
                    // 8. For example, 0xD7 jumps to 0x0010.
                    Push(_pc); _pc=(ushort)((opcode & 0xC7)==0xC7 ? opcode & 0x38 : 0x0038); _wz=_pc;
                    cycles=13;
                }
                break;
            }
        }
        return cycles;
    }

    // ---------------- main execution ----------------
    private int ExecuteOne()
    {
        // Each prefix byte is fetched as an M1 cycle, so each one also advances R, and each
        // repeated DD/FD adds 4 T-states. When several prefixes are in a row, the last one decides
        // the index register.
        byte op=FetchOp();
        int extra=0;
        // prefix loop
        while (op==0xDD || op==0xFD)
        {
            // _hs also selects the halves used by GetR and GetRP, so the prefix affects every
            // instruction that reads registers through those helpers.
            _hs = op==0xDD?8:10;
            extra+=4;
            op=FetchOp();
        }
        // ED instructions ignore a preceding DD/FD, so the redirection is turned off before
        // decoding them.
        if (op==0xED) { _hs=4; return extra + ExecED(); }
        // With an index prefix, CB goes to the displacement form, whose byte order is prefix, CB,
        // d, opcode.
        if (op==0xCB) return extra + (_hs==4?ExecCB():ExecIndexedCB());
        return extra + ExecMain(op);
    }

    private bool Indexed=> _hs!=4;

    /// <summary>
    /// Without a prefix the operand address is HL. With a prefix, a signed displacement byte is
    /// read at PC and added to IX or IY, and WZ is set to the resulting address. It must be called
    /// before reading any other immediate byte, because d always comes first.
    /// </summary>
    private ushort OperandAddr()
    {
        if (_hs==4) return Pair(4);
        sbyte d=(sbyte)Rd(_pc++);
        ushort a=(ushort)(Pair(_hs) + d);
        _wz=a;
        return a;
    }

    private int ExecMain(byte op)
    {
        // Standard x/y/z split of the opcode: x = bits 7-6 picks the group, y = bits 5-3 and z =
        // bits 2-0 pick the operands.
        int y=(op>>3)&7, z=op&7;
        int cycles;
        switch(op>>6)
        {
            case 0: cycles=ExecX0(y,z); break;
            case 1: cycles=ExecLoadReg(op,y,z); break;
            case 2:
            {
                // The memory form of ALU uses (HL) or (IX+d). Register forms use GetR, so under a
                // prefix ADD A,H becomes ADD A,IXH.
                if (z==6) { ushort a=OperandAddr(); Alu(y,Rd(a)); cycles = Indexed?15:7; }
                else { Alu(y,GetR(z)); cycles=4; }
                break;
            }
            default: cycles=ExecX3(y,z); break;
        }
        return cycles;
    }

    private int ExecLoadReg(byte op,int y,int z)
    {
        // 0x76 is the code that would be LD (HL),(HL), so it must be checked before the memory
        // forms. PC already points past it, and Step then idles until an interrupt arrives.
        if (op==0x76) { _halted=true; return 4; } // HALT
        // When one operand is memory, the other register is read or written through _r directly
        // rather than GetR. So LD (IX+d),H stores H, not IXH.
        if (y==6) { ushort a=OperandAddr(); Wr(a,_r[z]); return Indexed?15:7; }
        if (z==6) { ushort a=OperandAddr(); _r[y]=Rd(a); return Indexed?15:7; }
        SetR(y,GetR(z)); return 4;
    }

    private int ExecX0(int y,int z)
    {
        // p picks the register pair and q picks between the two forms that share a z value.
        int p=y>>1; bool q=(y&1)!=0;
        switch(z)
        {
            case 0:
            {
                switch(y)
                {
                    case 0: return 4; // NOP
                    case 1: // EX AF,AF'
                    {
                        ushort t=AF; AF=_af2; _af2=t; return 4;
                    }
                    case 2: // DJNZ
                    {
                        // B is decremented without touching the flags. The jump is taken only
                        // while B is not zero after the decrement, so B=0 at entry loops 256
                        // times.
                        sbyte d=(sbyte)Imm8(); _r[0]--;
                        if (_r[0]!=0) { _pc=(ushort)(_pc + d); _wz=_pc; return 13; }
                        return 8;
                    }
                    // The displacement is added to PC after the offset byte has been fetched, so
                    // d=-2 jumps back to the JR itself.
                    case 3: { sbyte d=(sbyte)Imm8(); _pc=(ushort)(_pc + d); _wz=_pc; return 12; }
                    default:{ sbyte d=(sbyte)Imm8(); if (Cond(y-4)) { _pc=(ushort)(_pc + d); _wz=_pc; return 12; } return 7; }
                }
            }
            case 1:
                // The LD form writes the pair selected by p. The ADD form always adds into the
                // current HL, IX or IY, and with p=2 it adds that register to itself.
                if (!q) { SetRP(p, Imm16()); return 10; }
                else { SetPair(_hs, Add16(Pair(_hs), GetRP(p))); return 11; }
            case 2:
            {
                switch(y)
                {
                    // For stores of A, WZ gets (address+1) in the low byte and A in the high byte.
                    // For example, BC=0x12FF and A=0x40 give WZ=0x4000.
                    case 0: { ushort a=Pair(0); Wr(a,_r[7]); _wz=(ushort)((a+1)&0xFF | (_r[7]<<8)); return 7; }
                    case 1: { ushort a=Pair(0); _r[7]=Rd(a); _wz=(ushort)(a+1); return 7; }
                    case 2: { ushort a=Pair(2); Wr(a,_r[7]); _wz=(ushort)((a+1)&0xFF | (_r[7]<<8)); return 7; }
                    case 3: { ushort a=Pair(2); _r[7]=Rd(a); _wz=(ushort)(a+1); return 7; }
                    case 4: // LD (NN),HL/IX/IY
                    {
                        ushort a=Imm16(); Wr16(a,Pair(_hs)); _wz=(ushort)(a+1); return 16;
                    }
                    case 5: // LD HL/IX/IY,(NN)
                    {
                        ushort a=Imm16(); SetPair(_hs,Rd16(a)); _wz=(ushort)(a+1); return 16;
                    }
                    case 6: // LD (NN),A
                    {
                        ushort a=Imm16(); Wr(a,_r[7]); _wz=(ushort)((a+1)&0xFF | (_r[7]<<8)); return 13;
                    }
                    default: // LD A,(NN)
                    {
                        ushort a=Imm16(); _r[7]=Rd(a); _wz=(ushort)(a+1); return 13;
                    }
                }
            }
            case 3:
                // 16-bit INC/DEC leave all flags unchanged and wrap at 0xFFFF to 0x0000.
                SetRP(p,(ushort)(GetRP(p) + (q?-1:1)));
                return 6;
            case 4: // INC
                if (y==6) { ushort a=OperandAddr(); Wr(a,Inc8(Rd(a))); return Indexed?19:11; }
                SetR(y,Inc8(GetR(y))); return 4;
            case 5: // DEC
                if (y==6) { ushort a=OperandAddr(); Wr(a,Dec8(Rd(a))); return Indexed?19:11; }
                SetR(y,Dec8(GetR(y))); return 4;
            case 6: // LD r,n
                // The displacement must be read before the immediate value because it comes first
                // in the instruction bytes.
                if (y==6) { ushort a=OperandAddr(); Wr(a,Imm8()); return Indexed?15:10; }
                SetR(y,Imm8()); return 7;
            default: return ExecAccumulatorOps(y);
        }
    }

    private int ExecAccumulatorOps(int y)
    {
        int a=_r[7];
        switch(y)
        {
            // The four accumulator rotates keep S, Z and P/V, clear H and N, and take X and Y from
            // the new A.
            case 0: { int c=a>>7; a=(a<<1)|c; _r[7]=(byte)a; SetF((_f&(FS|FZ|FPV)) | (a&FXY) | c); return 4; } // RLCA
            case 1: { int c=a&1; a=(a>>1)|(c<<7); _r[7]=(byte)a; SetF((_f&(FS|FZ|FPV)) | (a&FXY) | c); return 4; } // RRCA
            case 2: { int c=a>>7; a=(a<<1)|(_f&FC); _r[7]=(byte)a; SetF((_f&(FS|FZ|FPV)) | (a&FXY) | c); return 4; } // RLA
            case 3: { int c=a&1; a=(a>>1)|((_f&FC)<<7); _r[7]=(byte)a; SetF((_f&(FS|FZ|FPV)) | (a&FXY) | c); return 4; } // RRA
            case 4: Daa(); return 4;
            case 5: { a^=0xFF; _r[7]=(byte)a; SetF((_f&(FS|FZ|FPV|FC)) | FH|FN | (a&FXY)); return 4; } // CPL
            // X and Y become the bits of A when the previous instruction wrote the flags (_qPrev
            // equals F). Otherwise they become the bits of A ORed with the bits of F. For example,
            // A=0x00 and F=0x28 set by an older instruction keep X and Y set.
            case 6: SetF((_f&(FS|FZ|FPV)) | FC | ((_qPrev ^ _f | a) & FXY)); return 4; // SCF (undocumented XY)
            default: SetF((_f&(FS|FZ|FPV)) | (((_f&FC)!=0)?FH:FC) | ((_qPrev ^ _f | a) & FXY)); return 4; // CCF
        }
    }

    private int ExecX3(int y,int z)
    {
        int p=y>>1; bool q=(y&1)!=0;
        switch(z)
        {
            case 0:
                // Conditional RET takes 11 T-states when taken and 5 when not.
                if (Cond(y)) { _pc=Pop(); _wz=_pc; return 11; }
                return 5;
            case 1:
                if (!q)
                {
                    ushort v=Pop();
                    // POP AF goes through SetF, so it counts as a flag write for a following SCF
                    // or CCF.
                    if (p==3) { SetF(v & 0xFF); _r[7]=(byte)(v>>8); }
                    else SetRP(p,v);
                    return 10;
                }
                switch(p)
                {
                    case 0: _pc=Pop(); _wz=_pc; return 10;
                    case 1: // EXX
                        // EXX exchanges BC, DE and HL with their alternate copies directly, so a
                        // DD/FD prefix does not redirect it to IX or IY.
                        ushort t=Pair(0); SetPair(0,_bc2); _bc2=t;
                        t=Pair(2); SetPair(2,_de2); _de2=t;
                        t=Pair(4); SetPair(4,_hl2); _hl2=t;
                        return 4;
                    // JP (HL) loads PC from the register itself, not from memory, and does not
                    // update WZ.
                    case 2: _pc=Pair(_hs); return 4;
                    default: _sp=Pair(_hs); return 6;
                }
            case 2:
            {
                // WZ takes the target address whether or not the jump is taken.
                ushort a=Imm16(); _wz=a;
                if (Cond(y)) _pc=a;
                return 10;
            }
            case 3:
                switch(y)
                {
                    case 0: { ushort a=Imm16(); _pc=a; _wz=a; return 10; }
                    case 2: // OUT (n),A
                    {
                        int n=Imm8();
                        // A forms the high byte of the port address, so OUT (0xFE),A with A=0x12
                        // writes port 0x12FE.
                        ushort port=(ushort)((_r[7]<<8)|n);
                        _io.Out(port,_r[7]);
                        _wz=(ushort)(((n+1)&0xFF) | (_r[7]<<8));
                        return 11;
                    }
                    case 3: // IN A,(n)
                    {
                        int n=Imm8();
                        ushort port=(ushort)((_r[7]<<8)|n);
                        _r[7]=_io.In(port);
                        _wz=(ushort)(port+1);
                        return 11;
                    }
                    case 4: // EX (SP),HL/IX/IY
                    {
                        // Swaps the register with the word at SP in memory, leaving SP unchanged.
                        // WZ ends up with the value that came from the stack.
                        ushort sp=_sp; ushort reg=Pair(_hs);
                        ushort m=Rd16(sp);
                        Wr(sp,(byte)reg); Wr((ushort)(sp+1),(byte)(reg>>8));
                        SetPair(_hs,m); _wz=m;
                        return 19;
                    }
                    case 5: // EX DE,HL
                    { ushort t=Pair(2); SetPair(2,Pair(4)); SetPair(4,t); return 4; }
                    case 6: _iff1=_iff2=false; return 4; // DI
                    // Interrupts become enabled at once, but Step skips accepting them for one
                    // more instruction because of _eiDelay.
                    default: _iff1=_iff2=true; _eiDelay=true; return 4; // EI
                }
            case 4: // CALL cc,NN
            {
                ushort a=Imm16(); _wz=a;
                if (Cond(y)) { Push(_pc); _pc=a; return 17; }
                return 10;
            }
            case 5:
            {
                if (!q) // PUSH
                {
                    // PUSH code 3 means AF here, while GetRP would return SP for that code.
                    ushort v = p==3?AF:GetRP(p);
                    Push(v);
                    return 11;
                }
                else // CALL NN
                {
                    ushort a=Imm16(); _wz=a;
                    Push(_pc);
                    _pc=a;
                    return 17;
                }
            }
            case 6: // ALU A,n
            {
                byte v=Imm8(); Alu(y,v); return 7;
            }
            default: // RST
                // y*8 gives the fixed restart addresses 0x00 to 0x38.
                Push(_pc); _pc=(ushort)(y*8); _wz=_pc; return 11;
        }
    }

    // CB prefix (unprefixed HL form)
    private int ExecCB()
    {
        // x picks rotate/shift, BIT, RES or SET. y is the rotate type or the bit number, and r is
        // the register, with 6 meaning (HL).
        byte op=FetchOp();
        int x=op>>6, y=op>>3&7, r=op&7;
        if (r==6)
        {
            ushort a=Pair(4); byte v=Rd(a);
            switch(x)
            {
                case 0: Wr(a,Rot(y,v)); return 15;
                // BIT n,(HL) takes its X and Y bits from the high byte of WZ, because the
                // instruction exposes no other value there.
                case 1: Bit(y,v,(_wz)>>8); return 12;
                case 2: Wr(a,(byte)(v & ~(1<<y))); return 15;
                default: Wr(a,(byte)(v|(1<<y))); return 15;
            }
        }
        byte o=_r[r];
        switch(x)
        {
            case 0: _r[r]=Rot(y,o); break;
            // For the register form, X and Y come from the tested register itself.
            case 1: Bit(y,o,o); break;
            case 2: _r[r]=(byte)(o & ~(1<<y)); break;
            default: _r[r]=(byte)(o | (1<<y)); break;
        }
        return 8;
    }

    // DDCB/FDCB: displacement-addressed read-modify-write; the result is also
    // copied to the register operand unless it is (HL) (undocumented).
    private int ExecIndexedCB()
    {
        // The displacement comes before the opcode byte in DD CB d op, so the address is computed
        // first.
        ushort a=OperandAddr();
        // This byte is read with Rd rather than FetchOp, so it does not advance R.
        byte op=Rd(_pc++);
        int x=op>>6, y=op>>3&7, r=op&7;
        byte v=Rd(a);
        // BIT only reads. Its X and Y come from the high byte of the computed address, which
        // equals WZ at this point.
        if (x==1) { Bit(y,v,a>>8); return 16; } // BIT n,(IX+d)
        byte o;
        switch(x)
        {
            case 0: o=Rot(y,v); break;
            case 2: o=(byte)(v & ~(1<<y)); break;
            default: o=(byte)(v|(1<<y)); break;
        }
        Wr(a,o);
        // The result is also stored into the register coded in r. That writes through _r directly,
        // so code 4 stores into H, not IXH.
        if (r!=6) _r[r]=o;
        return 19;
    }

    // ED prefix
    private int ExecED()
    {
        // The ED byte and this one are both M1 fetches, so R advances twice for every ED
        // instruction.
        byte op=FetchOp();
        int g=op>>6, y=op>>3&7, z=op&7;
        int p=y>>1; bool q=(y&1)!=0;
        // Group 2 holds the block transfer, compare and I/O instructions. The rest of that group
        // executes as an 8-T-state no-op.
        if (g==2)
        {
            // block instructions for y>=4, z<4
            if (z<4 && y>=4) return ExecBlock(y,z);
            return 8;
        }
        // Groups 0 and 3 of the ED table are treated as two-byte no-ops.
        if (g!=1) return 8; // NOP for x=0, x=3

        switch(z)
        {
            case 0: // IN r,(C) ; y==6: flags only
            {
                // IN r,(C) uses the whole BC as the port address. Flags come from the value read,
                // and C is preserved.
                ushort port=Pair(0);
                byte v=_io.In(port);
                _wz=(ushort)(port+1);
                SetF((_f&FC) | Szp[v]);
                // Register code y maps straight onto _r, so y=7 loads A. With y=6 only the flags
                // are updated.
                if (y!=6) _r[y]=v;
                return 12;
            }
            case 1: // OUT (C),r ; y==6: OUT (C),0 (NMOS)
            {
                ushort port=Pair(0);
                _io.Out(port,y==6?(byte)0:_r[y]);
                _wz=(ushort)(port+1);
                return 12;
            }
            case 2: // SBC/ADC HL,rp
            {
                ushort hlv=Pair(4); ushort rpv=GetRP(p);
                // Odd y encodes ADC and even y encodes SBC. Both always operate on HL because the
                // ED path resets the index selection.
                SetPair(4, q ? Adc16(hlv,rpv) : Sbc16(hlv,rpv));
                return 15;
            }
            case 3: // LD (NN),rp / LD rp,(NN)
            {
                ushort a=Imm16();
                if (q) SetRP(p,Rd16(a)); else Wr16(a,GetRP(p));
                _wz=(ushort)(a+1);
                return 20;
            }
            case 4: // NEG
                _r[7]=Sub8(0,_r[7],0);
                return 8;
            case 5: // RETN / RETI
                _pc=Pop(); _wz=_pc;
                _iff1=_iff2;
                return 14;
            case 6: // IM 0/0/1/2 (0,0,1,2)
                // Only the low two bits of y count: 0 and 1 give IM 0, 2 gives IM 1, and 3 gives
                // IM 2. For example, ED 5E has y=3 and selects IM 2.
                _im = (y&3)==2 ? 1 : (y&3)==3 ? 2 : 0;
                return 8;
            default: // case 7: LD I,A / LD R,A / LD A,I / LD A,R / RRD / RLD
                switch(y)
                {
                    case 0: _i=_r[7]; return 9;    // LD I,A
                    case 1: _rr=_r[7]; return 9;   // LD R,A
                    case 2:
                    case 3:
                    {
                        byte v = y==2?_i:_rr;
                        _r[7]=v;
                        // P/V copies IFF2, so a program can read the interrupt enable state
                        // through this flag. C is preserved.
                        SetF((_f&FC) | Sz[v] | (_iff2?FPV:0));
                        _ldAir=true;
                        return 9;
                    }
                    case 4: // RRD
                    {
                        ushort hl=Pair(4);
                        int a=_r[7]; int m=Rd(hl);
                        // Rotates digits right through A and (HL). For example, A=0x12 and
                        // (HL)=0x34 become A=0x14 and (HL)=0x23.
                        _r[7]=(byte)((a&0xF0) | (m&0x0F));
                        Wr(hl,(byte)((a<<4) | (m>>4)));
                        SetF((_f&FC) | Szp[_r[7]]);
                        _wz=(ushort)(hl+1);
                        return 18;
                    }
                    case 5: // RLD
                    {
                        ushort hl=Pair(4);
                        int a=_r[7]; int m=Rd(hl);
                        // Rotates digits left. For example, A=0x12 and (HL)=0x34 become A=0x13 and
                        // (HL)=0x42.
                        _r[7]=(byte)((a&0xF0) | (m>>4));
                        Wr(hl,(byte)((m<<4) | (a&0x0F)));
                        SetF((_f&FC) | Szp[_r[7]]);
                        _wz=(ushort)(hl+1);
                        return 18;
                    }
                    default: return 8; // NOPD
                }
        }
    }

    private int ExecBlock(int y,int z)
    {
        // y:4 xxI,5 xxD,6 xxIR,7 xxDR ; z:0 LDx 1 CPx 2 INx 3 OUTx
        int inc = (y&1)!=0 ? -1 : 1;
        // Bit 1 of y selects the repeating forms (…IR/…DR), and bit 0 selects decrementing.
        bool repeat=(y&2)!=0;
        bool again;
        switch(z)
        {
            case 0:
            {
                ushort hl=Pair(4), de=Pair(2);
                ushort bc=(ushort)(Pair(0)-1);
                byte v=Rd(hl);
                Wr(de,v);
                SetPair(4,(ushort)(hl+inc)); SetPair(2,(ushort)(de+inc)); SetPair(0,bc);
                // S,Z,C unchanged; H,N=0; PV=(bc!=0); X/Y from bits 3,1 of (v + A)
                int n = _r[7] + v;
                // For example, A=0x10 and a transferred byte 0x0A give n=0x1A. Bit 3 sets X and
                // bit 1 is moved to bit 5 to set Y.
                SetF((_f & (FS|FZ|FC)) | (bc!=0?FPV:0) | (n&0x08) | ((n&0x02)<<4));
                again = repeat && bc!=0;
                break;
            }
            case 1: // CPI/CPD
            {
                ushort hl=Pair(4);
                ushort bc=(ushort)(Pair(0)-1);
                byte a=_r[7];
                int v=Rd(hl);
                int res=a-v;
                int h=(a^v^res)&FH;
                // The X/Y source is the compare result minus the half-borrow. For example, A=0x10
                // and v=0x01 give res=0x0F, H set, and n=0x0E.
                int n=((res & 0xFF)-(h!=0?1:0))&0xFF;
                SetPair(4,(ushort)(hl+inc)); SetPair(0,bc);
                SetF((_f & FC) | FN | (res&FS) | (((res&255)==0)?FZ:0) | h | (bc!=0?FPV:0) | (n&0x08) | ((n&0x02)<<4));
                _wz=(ushort)(_wz+inc);
                // A repeating compare stops when BC reaches zero or when a match is found (result
                // zero).
                again = repeat && bc!=0 && (res&0xFF)!=0;
                break;
            }
            case 2: // INI/IND
            {
                ushort port=Pair(0), hl=Pair(4);
                byte v=_io.In(port);
                Wr(hl,v);
                _wz=(ushort)(port+inc);
                _r[0]--;
                SetPair(4,(ushort)(hl+inc));
                // k adds the byte read to C adjusted by the step direction. A sum above 255 sets
                // both H and C. P/V is the parity of (k & 7) XOR the decremented B.
                int k=v+((_r[1]+inc)&0xFF);
                SetF(Sz[_r[0]] | ((v&0x80)!=0?FN:0) | ((k>255)?(FH|FC):0) | (Szp[(k&7)^_r[0]]&FPV));
                again = repeat && _r[0]!=0;
                break;
            }
            default: // OUTI/OUTD
            {
                ushort hl=Pair(4);
                byte v=Rd(hl);
                _r[0]--;
                ushort port=Pair(0);
                _io.Out(port,v);
                _wz=(ushort)(port+inc);
                hl=(ushort)(hl+inc); SetPair(4,hl);
                // For OUTI/OUTD, k uses the low byte of HL after it has been stepped, rather than
                // C.
                int k=v+(hl&0xFF);
                SetF(Sz[_r[0]] | ((v&0x80)!=0?FN:0) | ((k>255)?(FH|FC):0) | (Szp[(k&7)^_r[0]]&FPV));
                again = repeat && _r[0]!=0;
                break;
            }
        }
        // A block instruction that finishes, or a single one, costs 16 T-states.
        if (!again) return 16;
        // Moving PC back by two points it at the ED prefix again, so the next Step runs the
        // instruction again. Interrupts can therefore be taken between iterations.
        _pc = (ushort)(_pc - 2);
        if (z<2) _wz=(ushort)(_pc+1);
        // repeating: X/Y come from the high byte of PC
        SetF((_f & ~(FY|FX)) | ((_pc>>8) & FXY));
        // Each repeated iteration costs 21 T-states. Its X and Y bits come from the high byte of
        // the PC that was moved back.
        return 21;
    }
}
