/*
 * Emulates an Intel 8088 processor on an IBus8088 that supplies memory and I/O ports. Step is the
 * only entry point. It services a latched NMI first, then a pending INTR, then the halt state;
 * otherwise it gathers prefix bytes into shared per-instruction fields (_segOverride, _rep) and
 * hands the opcode to Execute. Execute and its helpers (Group3, Group45, StringOp) decode operands
 * through Modrm, which leaves _mod, _reg, _rm and an effective address in fields that the
 * RdE/WrE/RdG/WrG accessors read afterwards, so Modrm must run first within an instruction. Each
 * path adds its cost to _cyc, which Done clamps and adds to TotalCycles.
 */
namespace RennoRex.I8088
{
    /// <summary>
    /// Intel 8088 core. Each Step() runs one complete instruction (prefixes included)
    /// and returns the clock cycles it took.
    /// </summary>
    public sealed class I8088Cpu
    {
        /// <summary>
        /// Register indices follow the 3-bit register field of the instruction encoding, so _r can
        /// be indexed directly by _reg, _rm or the low three bits of an opcode.
        /// </summary>
        public const int AX = 0;
        public const int CX = 1;
        public const int DX = 2;
        public const int BX = 3;
        public const int SP = 4;
        public const int BP = 5;
        public const int SI = 6;
        public const int DI = 7;

        /// <summary>
        /// Segment indices follow the encoding order, so the segment push/pop opcodes index _s with
        /// op &gt;&gt; 3, e.g. 0x1E &gt;&gt; 3 = 3 = DS.
        /// </summary>
        public const int ES = 0;
        public const int CS = 1;
        public const int SS = 2;
        public const int DS = 3;

        /// <summary>
        /// Byte-register indices as Get8/Set8 use them: 0-3 are the low halves of AX..BX and 4-7
        /// the high halves, so AH is 4.
        /// </summary>
        private const int AL = 0;
        private const int CL = 1;
        private const int AH = 4;

        /// <summary>
        /// Values stored in _rep by the F2 and F3 prefixes; 0 means no repeat prefix.
        /// </summary>
        private const int RepNe = 1;
        private const int RepE = 2;

        /// <summary>
        /// Shared by all instances, built once, and indexed by the low byte of a result to set PF.
        /// </summary>
        private static readonly bool[] ParityTable = BuildParity();

        private readonly IBus8088 _bus;
        /// <summary>
        /// General registers in encoding order; 16-bit arithmetic on them wraps through the ushort
        /// element type.
        /// </summary>
        private readonly ushort[] _r = new ushort[8];
        private readonly ushort[] _s = new ushort[4];

        /// <summary>
        /// Each flag is held as its own bool, and the Flags property packs or unpacks them on
        /// demand.
        /// </summary>
        private bool _cf;
        private bool _pf;
        private bool _af;
        private bool _zf;
        private bool _sf;
        private bool _tf;
        private bool _if;
        private bool _df;
        private bool _of;

        private ushort _ip;
        /// <summary>
        /// Set by HLT; cleared only by Reset or when Step services an interrupt.
        /// </summary>
        private bool _halted;
        /// <summary>
        /// _nmiLatched remembers a rising NMI edge until Step consumes it, and _nmiLine holds the
        /// current line level so the edge can be detected.
        /// </summary>
        private bool _nmiLatched;
        private bool _nmiLine;

        /// <summary>
        /// Cost of the instruction in progress; it is zeroed at the start of each Step and read by
        /// Done.
        /// </summary>
        private int _cyc;
        /// <summary>
        /// -1 means no override; otherwise a segment index that replaces the default segment for
        /// ModR/M memory operands, direct-address forms, XLAT and string sources.
        /// </summary>
        private int _segOverride;
        private int _rep;

        /// <summary>
        /// Results of the most recent Modrm call, valid only for the instruction that decoded them;
        /// _eaOff and _eaSeg mean something only when _mod is not 3.
        /// </summary>
        private int _mod;
        private int _reg;
        private int _rm;
        private int _eaOff;
        private int _eaSeg;

        public I8088Cpu(IBus8088 bus)
        {
            // Reset runs here, so a new core starts with CS=0xFFFF and IP=0.
            _bus = bus;
            Reset();
        }

        /// <summary>
        /// The index is masked to 0-7, so out-of-range indices wrap instead of throwing.
        /// </summary>
        public ushort GetReg(int i) => _r[i & 7];

        public void SetReg(int i, ushort v) => _r[i & 7] = v;

        /// <summary>
        /// The index is masked to 0-3, the four segment registers.
        /// </summary>
        public ushort GetSeg(int i) => _s[i & 3];

        public void SetSeg(int i, ushort v) => _s[i & 3] = v;

        public ushort IP
        {
            get => _ip;
            set => _ip = value;
        }

        /// <summary>
        /// True after HLT until an interrupt is serviced or Reset runs.
        /// </summary>
        public bool Halted => _halted;

        /// <summary>
        /// Sum of every value returned by Step, including steps spent halted or spent only entering
        /// an NMI or INTR.
        /// </summary>
        public long TotalCycles { get; private set; }

        /// <summary>
        /// Counts only instructions that reached Execute; hardware interrupt entries and halted
        /// steps are not counted.
        /// </summary>
        public long Instructions { get; private set; }

        /// <summary>
        /// Incremented for opcodes Execute does not recognise and for invalid FE/FF sub-operations;
        /// these still consume their bytes and execution continues.
        /// </summary>
        public long UnknownOpcodes { get; private set; }

        public bool CF { get => _cf; set => _cf = value; }
        public bool ZF { get => _zf; set => _zf = value; }
        public bool SF { get => _sf; set => _sf = value; }
        public bool OF { get => _of; set => _of = value; }
        public bool PF { get => _pf; set => _pf = value; }
        public bool AF { get => _af; set => _af = value; }
        public bool DF { get => _df; set => _df = value; }
        public bool IF { get => _if; set => _if = value; }
        public bool TF { get => _tf; set => _tf = value; }

        public ushort Flags
        {
            get
            {
                // The 0xF002 base makes bits 1 and 12-15 always read as set; the other bits follow
                // the standard 8086 flag positions.
                return (ushort)(0xF002
                    | (_cf ? 0x0001 : 0)
                    | (_pf ? 0x0004 : 0)
                    | (_af ? 0x0010 : 0)
                    | (_zf ? 0x0040 : 0)
                    | (_sf ? 0x0080 : 0)
                    | (_tf ? 0x0100 : 0)
                    | (_if ? 0x0200 : 0)
                    | (_df ? 0x0400 : 0)
                    | (_of ? 0x0800 : 0));
            }
            // Bits outside the nine real flags are ignored, so a PUSHF/POPF round trip keeps only
            // those nine.
            set
            {
                _cf = (value & 0x0001) != 0;
                _pf = (value & 0x0004) != 0;
                _af = (value & 0x0010) != 0;
                _zf = (value & 0x0040) != 0;
                _sf = (value & 0x0080) != 0;
                _tf = (value & 0x0100) != 0;
                _if = (value & 0x0200) != 0;
                _df = (value & 0x0400) != 0;
                _of = (value & 0x0800) != 0;
            }
        }

        /// <summary>Maskable interrupt request line.</summary>
        public bool Intr { get; set; }

        /// <summary>Interrupt acknowledge: supplies the vector number when INTR is serviced.</summary>
        public System.Func<byte> InterruptVector { get; set; }

        /// <summary>Non-maskable interrupt line; a rising edge latches the request.</summary>
        public bool Nmi
        {
            get => _nmiLine;
            set
            {
                // Only a false-to-true transition latches a request; holding the line high does
                // not raise repeated NMIs, and dropping it does not cancel one already latched.
                if (value && !_nmiLine)
                {
                    _nmiLatched = true;
                }
                _nmiLine = value;
            }
        }

        public void Reset()
        {
            // Every general and segment register is cleared before CS is set to 0xFFFF, so the
            // first fetch comes from linear address 0xFFFF0.
            System.Array.Clear(_r);
            System.Array.Clear(_s);
            _s[CS] = 0xFFFF;
            _ip = 0;
            // Clears every flag, IF included, so INTR is ignored until code sets IF; Intr,
            // InterruptVector and the counters are left as they are.
            Flags = 0;
            _halted = false;
            _nmiLatched = false;
            _nmiLine = false;
        }

        // ---- bus access ----

        private static int Lin(int seg, int off)
        {
            // Forms seg*16 + off and masks the sum to 20 bits, so addresses past 1 MB wrap to the
            // bottom: seg 0xFFFF with off 0x0010 gives 0x100000, which becomes 0x00000.
            return (((seg & 0xFFFF) << 4) + (off & 0xFFFF)) & 0xFFFFF;
        }

        /// <summary>
        /// Memory accessors take a segment index rather than a segment value and read the current
        /// contents of _s when called.
        /// </summary>
        private byte Rd8(int seg, int off)
        {
            return _bus.ReadMem(Lin(_s[seg], off));
        }

        private ushort Rd16(int seg, int off)
        {
            // Low byte first, then high; off + 1 is masked by Lin, so a word at offset 0xFFFF
            // takes its high byte from offset 0 of the same segment.
            return (ushort)(Rd8(seg, off) | Rd8(seg, off + 1) << 8);
        }

        private void Wr8(int seg, int off, int v)
        {
            _bus.WriteMem(Lin(_s[seg], off), (byte)v);
        }

        private void Wr16(int seg, int off, int v)
        {
            // Writes the low byte first, then the high byte, with the same offset wrap as Rd16.
            Wr8(seg, off, v);
            Wr8(seg, off + 1, v >> 8);
        }

        /// <summary>
        /// Reads a word from a linear address with no segment translation; Interrupt uses it for
        /// the vector table at vector*4.
        /// </summary>
        private ushort Rd16Abs(int addr)
        {
            return (ushort)(_bus.ReadMem(addr) | _bus.ReadMem(addr + 1) << 8);
        }

        private byte Fetch8()
        {
            // Reads at CS:IP; IP then advances and wraps past 0xFFFF because _ip is a ushort.
            byte value = _bus.ReadMem(Lin(_s[CS], _ip));
            _ip++;
            return value;
        }

        private ushort Fetch16()
        {
            // Little-endian: the first byte fetched is the low byte.
            byte lo = Fetch8();
            int hi = Fetch8();
            return (ushort)(lo | hi << 8);
        }

        private void Push(int v)
        {
            // SP is decremented before the write, so it points at the last pushed word; it wraps
            // below 0 through the ushort element.
            _r[SP] -= 2;
            Wr16(SS, _r[SP], v);
        }

        private ushort Pop()
        {
            // Reads at the current SP before raising it, undoing Push.
            ushort value = Rd16(SS, _r[SP]);
            _r[SP] += 2;
            return value;
        }

        // ---- 8-bit register file view (AL,CL,DL,BL,AH,CH,DH,BH) ----

        private byte Get8(int i)
        {
            // Indices 4-7 select the high byte of registers 0-3, e.g. i = 7 (BH) returns _r[3] >>
            // 8.
            if (i >= 4)
            {
                return (byte)(_r[i - 4] >> 8);
            }
            return (byte)_r[i];
        }

        private void Set8(int i, int v)
        {
            if (i < 4)
            {
                // Only the addressed half changes; the other byte of the register is kept.
                _r[i] = (ushort)((_r[i] & 0xFF00) | (v & 0xFF));
                return;
            }
            _r[i - 4] = (ushort)((_r[i - 4] & 0x00FF) | (v & 0xFF) << 8);
        }

        // ---- ModR/M decoding and operand access ----

        private void Modrm()
        {
            // Splits the ModR/M byte into mod (bits 7-6), reg (5-3) and rm (2-0); for mod 3 the
            // operand is a register, so no address or cycles are computed.
            int modrm = Fetch8();
            _mod = modrm >> 6;
            _reg = modrm >> 3 & 7;
            _rm = modrm & 7;
            if (_mod == 3)
            {
                return;
            }

            // Addresses based on BP default to SS; all others default to DS.
            int defaultSeg = DS;
            int offset;
            switch (_rm)
            {
                case 0:
                    offset = _r[BX] + _r[SI];
                    _cyc += 7;
                    break;
                case 1:
                    offset = _r[BX] + _r[DI];
                    _cyc += 8;
                    break;
                case 2:
                    offset = _r[BP] + _r[SI];
                    defaultSeg = SS;
                    _cyc += 8;
                    break;
                case 3:
                    offset = _r[BP] + _r[DI];
                    defaultSeg = SS;
                    _cyc += 7;
                    break;
                case 4:
                    offset = _r[SI];
                    _cyc += 5;
                    break;
                case 5:
                    offset = _r[DI];
                    _cyc += 5;
                    break;
                case 6:
                    // With mod 0, rm 6 means a direct 16-bit address instead of [BP]; with mod 1
                    // or 2 it is BP plus a displacement.
                    if (_mod == 0)
                    {
                        offset = Fetch16();
                        _cyc += 6;
                    }
                    else
                    {
                        offset = _r[BP];
                        defaultSeg = SS;
                        _cyc += 5;
                    }
                    break;
                default:
                    offset = _r[BX];
                    _cyc += 5;
                    break;
            }

            if (_mod == 1)
            {
                // The 8-bit displacement is sign-extended, so a byte of 0xFE adds -2.
                offset += (sbyte)Fetch8();
                _cyc += 4;
            }
            else if (_mod == 2)
            {
                offset += Fetch16();
                _cyc += 4;
            }

            // The sum can exceed 16 bits (BX=0xFFFF plus SI=2 gives 0x10001) and wraps to 0x0001;
            // an active segment override replaces the default segment.
            _eaOff = offset & 0xFFFF;
            _eaSeg = _segOverride >= 0 ? _segOverride : defaultSeg;
        }

        private int RdEb()
        {
            // Reads the r/m operand decoded by the last Modrm: memory at _eaSeg:_eaOff, or byte
            // register _rm for mod 3.
            if (_mod != 3)
            {
                return Rd8(_eaSeg, _eaOff);
            }
            return Get8(_rm);
        }

        private int RdEv()
        {
            if (_mod != 3)
            {
                return Rd16(_eaSeg, _eaOff);
            }
            return _r[_rm];
        }

        private void WrEb(int v)
        {
            // Register destinations go through Set8, so only the selected byte half of the
            // register changes.
            if (_mod == 3)
            {
                Set8(_rm, v);
                return;
            }
            Wr8(_eaSeg, _eaOff, v);
        }

        private void WrEv(int v)
        {
            if (_mod == 3)
            {
                _r[_rm] = (ushort)v;
                return;
            }
            Wr16(_eaSeg, _eaOff, v);
        }

        private int RdE(bool word)
        {
            return word ? RdEv() : RdEb();
        }

        private void WrE(bool word, int v)
        {
            if (word)
            {
                WrEv(v);
                return;
            }
            WrEb(v);
        }

        private int RdG(bool word)
        {
            // The reg field selects a word register or, in byte mode, one of the eight byte
            // registers.
            return word ? _r[_reg] : Get8(_reg);
        }

        private void WrG(bool word, int v)
        {
            if (word)
            {
                _r[_reg] = (ushort)v;
                return;
            }
            Set8(_reg, v);
        }

        private void MemCost(bool word)
        {
            // Adds an extra memory-access cost only for memory operands; register forms add
            // nothing.
            if (_mod != 3)
            {
                _cyc += word ? 8 : 4;
            }
        }

        // ---- flags and arithmetic ----

        private static bool[] BuildParity()
        {
            // XOR-folds the bits of each byte so bit 0 holds the parity of all eight; PF is true
            // for an even count of 1 bits, e.g. 0x03 gives true and 0x07 gives false.
            bool[] table = new bool[256];
            for (int n = 0; n < 256; n++)
            {
                int x = n;
                x ^= x >> 4;
                x ^= x >> 2;
                x ^= x >> 1;
                table[n] = (x & 1) == 0;
            }
            return table;
        }

        private void SetSzp(int res, bool word)
        {
            // ZF and SF use the result masked to the operand width, while PF looks only at the low
            // byte, even for word results.
            res &= word ? 0xFFFF : 0xFF;
            _zf = res == 0;
            _sf = (res & (word ? 0x8000 : 0x80)) != 0;
            _pf = ParityTable[res & 0xFF];
        }

        /// <summary>ALU operations: 0 ADD, 1 OR, 2 ADC, 3 SBB, 4 AND, 5 SUB, 6 XOR, 7 CMP.</summary>
        private int Alu(int op, int a, int b, bool word)
        {
            int mask = word ? 0xFFFF : 0xFF;
            int sign = word ? 0x8000 : 0x80;
            int result;
            switch (op)
            {
                case 0:
                case 2:
                {
                    // ADC adds the incoming carry and ADD ignores it; CF is set when the unmasked
                    // sum exceeds the width, e.g. byte 0xFF + 0x01 = 0x100.
                    int carry = op == 2 && _cf ? 1 : 0;
                    result = a + b + carry;
                    _cf = result > mask;
                    // AF is the carry out of bit 3, recovered from bit 4 of a ^ b ^ result.
                    _af = ((a ^ b ^ result) & 0x10) != 0;
                    // Signed overflow is flagged when the result's sign differs from the sign of
                    // both operands, e.g. 0x7F + 0x01 = 0x80 sets OF.
                    _of = ((a ^ result) & (b ^ result) & sign) != 0;
                    break;
                }
                case 3:
                case 5:
                case 7:
                {
                    // SBB subtracts the incoming borrow; CF is set when the unmasked difference
                    // goes below zero, e.g. 0x00 - 0x01 = -1.
                    int borrow = op == 3 && _cf ? 1 : 0;
                    result = a - b - borrow;
                    _cf = result < 0;
                    _af = ((a ^ b ^ result) & 0x10) != 0;
                    // Overflow needs operands of different sign and a result whose sign differs
                    // from a, e.g. 0x80 - 0x01 = 0x7F sets OF.
                    _of = ((a ^ b) & (a ^ result) & sign) != 0;
                    break;
                }
                // OR, AND and XOR clear CF, OF and AF.
                case 1:
                    result = a | b;
                    _cf = false;
                    _of = false;
                    _af = false;
                    break;
                case 4:
                    result = a & b;
                    _cf = false;
                    _of = false;
                    _af = false;
                    break;
                default:
                    result = a ^ b;
                    _cf = false;
                    _of = false;
                    _af = false;
                    break;
            }
            // Masking after the flags are computed turns negative differences into two's
            // complement, e.g. -1 becomes 0xFF; CMP computes the same value as SUB, and callers
            // choose not to store it.
            result &= mask;
            SetSzp(result, word);
            return result;
        }

        private int IncDec(int v, bool word, int delta)
        {
            // CF is left untouched, unlike Alu; the result wraps, e.g. 0xFFFF + 1 gives 0.
            int mask = word ? 0xFFFF : 0xFF;
            int sign = word ? 0x8000 : 0x80;
            int result = (v + delta) & mask;
            // v ^ result ^ 1 recovers the carry or borrow into bit 4 for an operand of 1, e.g.
            // 0x0F + 1 = 0x10 sets AF.
            _af = ((v ^ result ^ 1) & 0x10) != 0;
            // OF is set only when incrementing onto the sign value (0x7F to 0x80) or decrementing
            // from it (0x80 to 0x7F).
            _of = delta > 0 ? result == sign : v == sign;
            SetSzp(result, word);
            return result;
        }

        /// <summary>Shift/rotate: 0 ROL, 1 ROR, 2 RCL, 3 RCR, 4 SHL, 5 SHR, 6 SAL, 7 SAR.</summary>
        private int Shift(int op, int v, int count, bool word)
        {
            int mask = word ? 0xFFFF : 0xFF;
            int sign = word ? 0x8000 : 0x80;
            // A zero count returns at once, changing no flag and adding no cycles.
            if (count == 0)
            {
                return v;
            }
            // The cost scales with count, which comes from CL and can reach 255.
            _cyc += 4 * count;
            // One bit per pass, so each pass's CF feeds the next for rotates through carry, and OF
            // is left as the last pass computed it.
            for (int i = 0; i < count; i++)
            {
                switch (op)
                {
                    case 0:
                        // ROL: the top bit leaves into CF and re-enters at bit 0.
                        _cf = (v & sign) != 0;
                        v = (v << 1 | (_cf ? 1 : 0)) & mask;
                        _of = ((v & sign) != 0) != _cf;
                        break;
                    case 1:
                        _cf = (v & 1) != 0;
                        v = v >> 1 | (_cf ? sign : 0);
                        // OF after ROR is the XOR of the two top bits of the rotated value.
                        _of = ((v & sign) != 0) != ((v & sign >> 1) != 0);
                        break;
                    case 2:
                    {
                        // RCL: CF enters bit 0 and the old top bit becomes CF, so the rotation
                        // spans width + 1 bits.
                        bool outBit = (v & sign) != 0;
                        v = (v << 1 | (_cf ? 1 : 0)) & mask;
                        _cf = outBit;
                        _of = ((v & sign) != 0) != _cf;
                        break;
                    }
                    case 3:
                    {
                        bool outBit = (v & 1) != 0;
                        v = v >> 1 | (_cf ? sign : 0);
                        _cf = outBit;
                        _of = ((v & sign) != 0) != ((v & sign >> 1) != 0);
                        break;
                    }
                    case 4:
                    case 6:
                        _cf = (v & sign) != 0;
                        v = v << 1 & mask;
                        _of = ((v & sign) != 0) != _cf;
                        break;
                    case 5:
                        // SHR: OF takes the original sign bit, and the top bit of the result
                        // becomes 0.
                        _of = (v & sign) != 0;
                        _cf = (v & 1) != 0;
                        v >>= 1;
                        break;
                    default:
                        _cf = (v & 1) != 0;
                        // SAR keeps the sign bit, e.g. byte 0x80 shifted once gives 0xC0.
                        v = v >> 1 | (v & sign);
                        _of = false;
                        break;
                }
            }
            // Only the shift operations update SF, ZF and PF and clear AF; rotates leave those
            // flags as they were.
            if (op >= 4)
            {
                SetSzp(v, word);
                _af = false;
            }
            return v;
        }

        private bool Condition(int cc)
        {
            bool result;
            // Bits 3-1 of the condition code choose the flag test and bit 0 negates it: 0x74 gives
            // cc 4 (ZF, JZ), 0x75 gives cc 5 (not ZF, JNZ), and 0x7C gives cc 12 (SF != OF, JL).
            switch (cc >> 1)
            {
                case 0:
                    result = _of;
                    break;
                case 1:
                    result = _cf;
                    break;
                case 2:
                    result = _zf;
                    break;
                case 3:
                    result = _cf || _zf;
                    break;
                case 4:
                    result = _sf;
                    break;
                case 5:
                    result = _pf;
                    break;
                case 6:
                    result = _sf != _of;
                    break;
                default:
                    result = _zf || _sf != _of;
                    break;
            }
            return (cc & 1) == 0 ? result : !result;
        }

        private void Interrupt(int vector)
        {
            // FLAGS is pushed before IF and TF are cleared, so the handler returns to the caller's
            // flag state; the push order FLAGS, CS, IP matches the pop order of IRET.
            Push(Flags);
            Push(_s[CS]);
            Push(_ip);
            _if = false;
            _tf = false;
            // The vector table entry is four bytes at vector*4, offset word first, e.g. vector 8
            // reads IP from 0x20 and CS from 0x22.
            _ip = Rd16Abs(vector * 4);
            _s[CS] = Rd16Abs(vector * 4 + 2);
            _cyc += 51;
        }

        // ---- execution ----

        public int Step()
        {
            _cyc = 0;

            // A latched NMI comes before INTR, is serviced even with IF clear, and ends a HLT.
            if (_nmiLatched)
            {
                _nmiLatched = false;
                _halted = false;
                Interrupt(2);
                return Done();
            }

            // INTR is level-sensitive: it is tested on every Step while set, and the callback is
            // called once for each interrupt serviced; with no callback, INTR is ignored.
            if (Intr && _if && InterruptVector != null)
            {
                _halted = false;
                Interrupt(InterruptVector());
                return Done();
            }

            // A halted core fetches nothing and reports a fixed small cost on each Step until an
            // interrupt arrives.
            if (_halted)
            {
                _cyc = 2;
                return Done();
            }

            // TF is sampled before the instruction, so an instruction that sets TF does not trap
            // at once, and one that clears TF suppresses the trap.
            bool trap = _tf;
            // Prefix state is reset for each instruction, so an override or repeat applies only to
            // the instruction it precedes.
            _segOverride = -1;
            _rep = 0;

            int op;
            // Prefix bytes are consumed until a non-prefix opcode arrives; repeated or mixed
            // prefixes are all accepted and the last of each kind wins, while 0xF0 has no effect.
            while (true)
            {
                op = Fetch8();
                switch (op)
                {
                    case 0x26:
                        _segOverride = ES;
                        _cyc += 2;
                        continue;
                    case 0x2E:
                        _segOverride = CS;
                        _cyc += 2;
                        continue;
                    case 0x36:
                        _segOverride = SS;
                        _cyc += 2;
                        continue;
                    case 0x3E:
                        _segOverride = DS;
                        _cyc += 2;
                        continue;
                    case 0xF0:
                        continue;
                    case 0xF2:
                        _rep = RepNe;
                        continue;
                    case 0xF3:
                        _rep = RepE;
                        continue;
                }
                break;
            }

            Execute(op);
            Instructions++;

            // The trap comes after the instruction, so the IP pushed by Interrupt points to the
            // next instruction.
            if (trap && _tf)
            {
                Interrupt(1);
            }
            return Done();
        }

        private int Done()
        {
            // Every Step reports at least one cycle, so a caller budgeting by cycles always makes
            // progress.
            if (_cyc < 1)
            {
                _cyc = 1;
            }
            TotalCycles += _cyc;
            return _cyc;
        }

        private void Jump(int rel)
        {
            // rel is added after its displacement byte has been fetched, so it is relative to the
            // next instruction; the ushort cast wraps within the code segment.
            _ip = (ushort)(_ip + rel);
            _cyc += 16;
        }

        private int DataSeg()
        {
            // Default segment for non-ModR/M memory forms (direct addresses, XLAT, string
            // sources), unless a prefix overrides it.
            return _segOverride >= 0 ? _segOverride : DS;
        }

        private void Execute(int op)
        {
            bool word;

            // Opcodes below 0x40 with low three bits 0-5 form the eight ALU rows: bits 5-3 choose
            // the operation and bits 2-0 the operand form, e.g. 0x2B is op 5 (SUB) in form 3
            // (register destination, word).
            if (op < 0x40 && (op & 7) < 6)
            {
                int aluOp = op >> 3 & 7;
                switch (op & 7)
                {
                    // Forms 0 and 1 store into the r/m operand; bit 0 selects word size.
                    case 0:
                    case 1:
                    {
                        word = (op & 1) != 0;
                        Modrm();
                        _cyc += 3;
                        MemCost(word);
                        int result = Alu(aluOp, RdE(word), RdG(word), word);
                        // CMP updates flags only.
                        if (aluOp != 7)
                        {
                            WrE(word, result);
                        }
                        break;
                    }
                    // Forms 2 and 3 reverse the direction: the reg operand is both the left
                    // operand and the destination.
                    case 2:
                    case 3:
                    {
                        word = (op & 1) != 0;
                        Modrm();
                        _cyc += 3;
                        MemCost(word);
                        int result = Alu(aluOp, RdG(word), RdE(word), word);
                        if (aluOp != 7)
                        {
                            WrG(word, result);
                        }
                        break;
                    }
                    // Forms 4 and 5 operate on AL or AX with an immediate that follows the opcode.
                    case 4:
                    {
                        _cyc += 4;
                        int result = Alu(aluOp, Get8(AL), Fetch8(), false);
                        if (aluOp != 7)
                        {
                            Set8(AL, result);
                        }
                        break;
                    }
                    default:
                    {
                        _cyc += 4;
                        int result = Alu(aluOp, _r[AX], Fetch16(), true);
                        if (aluOp != 7)
                        {
                            _r[AX] = (ushort)result;
                        }
                        break;
                    }
                }
                return;
            }

            switch (op)
            {
                case 0x06:
                case 0x0E:
                case 0x16:
                case 0x1E:
                    // op >> 3 selects the segment: 0x06 is ES, 0x0E is CS, 0x16 is SS and 0x1E is
                    // DS.
                    Push(_s[op >> 3]);
                    _cyc += 10;
                    return;

                case 0x07:
                case 0x0F:
                case 0x17:
                case 0x1F:
                    // 0x0F is accepted here as well and loads CS from the stack.
                    _s[op >> 3] = Pop();
                    _cyc += 8;
                    return;

                case 0x27:
                    Daa();
                    return;
                case 0x2F:
                    Das();
                    return;
                case 0x37:
                    Aaa();
                    return;
                case 0x3F:
                    Aas();
                    return;

                case >= 0x40 and <= 0x47:
                {
                    int reg = op & 7;
                    _r[reg] = (ushort)IncDec(_r[reg], true, 1);
                    _cyc += 3;
                    return;
                }

                case >= 0x48 and <= 0x4F:
                {
                    int reg = op & 7;
                    _r[reg] = (ushort)IncDec(_r[reg], true, -1);
                    _cyc += 3;
                    return;
                }

                case >= 0x50 and <= 0x57:
                {
                    int reg = op & 7;
                    // PUSH SP stores the value SP has after the push, e.g. SP=0x0100 stores
                    // 0x00FE.
                    Push(reg == SP ? (ushort)(_r[SP] - 2) : _r[reg]);
                    _cyc += 11;
                    return;
                }

                case >= 0x58 and <= 0x5F:
                    _r[op & 7] = Pop();
                    _cyc += 8;
                    return;

                // Only the low four bits feed Condition, so 0x60-0x6F behave like 0x70-0x7F; the
                // rel8 byte is always fetched, so IP moves past the instruction whether or not the
                // jump is taken.
                case >= 0x60 and <= 0x7F:
                {
                    int rel = (sbyte)Fetch8();
                    if (Condition(op & 15))
                    {
                        Jump(rel);
                        return;
                    }
                    _cyc += 4;
                    return;
                }

                // The reg field of ModR/M chooses the ALU operation; the immediate follows any
                // displacement, so Modrm must run before the immediate is fetched.
                case >= 0x80 and <= 0x83:
                {
                    word = (op & 1) != 0;
                    Modrm();
                    _cyc += 4;
                    MemCost(word);
                    int imm;
                    // 0x83 sign-extends an 8-bit immediate to 16 bits (0xFF becomes 0xFFFF); 0x81
                    // takes a word, and 0x80 and 0x82 take a byte.
                    if (op == 0x83)
                    {
                        imm = (ushort)(sbyte)Fetch8();
                    }
                    else if (op == 0x81)
                    {
                        imm = Fetch16();
                    }
                    else
                    {
                        imm = Fetch8();
                    }
                    if (!word)
                    {
                        imm &= 0xFF;
                    }
                    int result = Alu(_reg, RdE(word), imm, word);
                    if (_reg != 7)
                    {
                        WrE(word, result);
                    }
                    return;
                }

                case 0x84:
                case 0x85:
                    word = (op & 1) != 0;
                    Modrm();
                    _cyc += 3;
                    MemCost(word);
                    // TEST is an AND that only sets flags.
                    Alu(4, RdE(word), RdG(word), word);
                    return;

                case 0x86:
                case 0x87:
                {
                    word = (op & 1) != 0;
                    Modrm();
                    _cyc += 4;
                    MemCost(word);
                    // Both operands are read before either is written, so the two values swap.
                    int e = RdE(word);
                    int g = RdG(word);
                    WrE(word, g);
                    WrG(word, e);
                    return;
                }

                case 0x88:
                case 0x89:
                    word = (op & 1) != 0;
                    Modrm();
                    _cyc += 2;
                    MemCost(word);
                    WrE(word, RdG(word));
                    return;

                case 0x8A:
                case 0x8B:
                    word = (op & 1) != 0;
                    Modrm();
                    _cyc += 2;
                    MemCost(word);
                    WrG(word, RdE(word));
                    return;

                case 0x8C:
                    Modrm();
                    _cyc += 2;
                    MemCost(true);
                    // _reg & 3 keeps reg values 4-7 within the four segment registers.
                    WrEv(_s[_reg & 3]);
                    return;

                case 0x8D:
                    Modrm();
                    _cyc += 2;
                    // LEA stores the computed offset itself, with no memory access and no segment;
                    // the register form leaves the register unchanged.
                    if (_mod != 3)
                    {
                        _r[_reg] = (ushort)_eaOff;
                    }
                    return;

                case 0x8E:
                    Modrm();
                    _cyc += 2;
                    MemCost(true);
                    _s[_reg & 3] = (ushort)RdEv();
                    return;

                case 0x8F:
                {
                    // Modrm fixes the effective address before Pop changes SP.
                    Modrm();
                    _cyc += 8;
                    MemCost(true);
                    WrEv(Pop());
                    return;
                }

                case 0x90:
                    _cyc += 3;
                    return;

                case >= 0x91 and <= 0x97:
                {
                    int reg = op & 7;
                    ushort tmp = _r[AX];
                    _r[AX] = _r[reg];
                    _r[reg] = tmp;
                    _cyc += 3;
                    return;
                }

                case 0x98:
                    // Sign-extends AL into AX, e.g. 0x80 becomes 0xFF80.
                    _r[AX] = (ushort)(sbyte)(byte)_r[AX];
                    _cyc += 2;
                    return;

                case 0x99:
                    // DX becomes 0xFFFF or 0 from the sign bit of AX.
                    _r[DX] = (_r[AX] & 0x8000) != 0 ? (ushort)0xFFFF : (ushort)0;
                    _cyc += 5;
                    return;

                case 0x9A:
                {
                    ushort offset = Fetch16();
                    ushort segment = Fetch16();
                    // CS is pushed before IP, and IP already points past the 4-byte operand, so a
                    // far return pops IP and then CS.
                    Push(_s[CS]);
                    Push(_ip);
                    _ip = offset;
                    _s[CS] = segment;
                    _cyc += 28;
                    return;
                }

                // Treated as a no-op with a fixed cost.
                case 0x9B:
                    _cyc += 4;
                    return;

                case 0x9C:
                    Push(Flags);
                    _cyc += 10;
                    return;

                case 0x9D:
                    Flags = Pop();
                    _cyc += 8;
                    return;

                case 0x9E:
                {
                    // Loads SF, ZF, AF, PF and CF from AH; OF, DF, IF and TF are unchanged.
                    int ah = _r[AX] >> 8;
                    _sf = (ah & 0x80) != 0;
                    _zf = (ah & 0x40) != 0;
                    _af = (ah & 0x10) != 0;
                    _pf = (ah & 0x04) != 0;
                    _cf = (ah & 0x01) != 0;
                    _cyc += 4;
                    return;
                }

                case 0x9F:
                    // AH receives the low byte of Flags, including bit 1, which is always set.
                    Set8(AH, Flags & 0xFF);
                    _cyc += 4;
                    return;

                case 0xA0:
                {
                    // The 16-bit address is an offset in DS unless a prefix overrides it.
                    int addr = Fetch16();
                    Set8(AL, Rd8(DataSeg(), addr));
                    _cyc += 14;
                    return;
                }

                case 0xA1:
                {
                    int addr = Fetch16();
                    _r[AX] = Rd16(DataSeg(), addr);
                    _cyc += 18;
                    return;
                }

                case 0xA2:
                {
                    int addr = Fetch16();
                    Wr8(DataSeg(), addr, Get8(AL));
                    _cyc += 14;
                    return;
                }

                case 0xA3:
                {
                    int addr = Fetch16();
                    Wr16(DataSeg(), addr, _r[AX]);
                    _cyc += 18;
                    return;
                }

                case >= 0xA4 and <= 0xA7:
                case >= 0xAA and <= 0xAF:
                    StringOp(op);
                    return;

                case 0xA8:
                    _cyc += 4;
                    Alu(4, Get8(AL), Fetch8(), false);
                    return;

                case 0xA9:
                    _cyc += 4;
                    Alu(4, _r[AX], Fetch16(), true);
                    return;

                case >= 0xB0 and <= 0xB7:
                    // op & 7 indexes the byte registers, so 0xB4 loads AH.
                    Set8(op & 7, Fetch8());
                    _cyc += 4;
                    return;

                case >= 0xB8 and <= 0xBF:
                    _r[op & 7] = Fetch16();
                    _cyc += 4;
                    return;

                case 0xC0:
                case 0xC2:
                {
                    // Near return that then discards release bytes of arguments, e.g. an operand
                    // of 4 pops IP and adds 4 to SP.
                    ushort release = Fetch16();
                    _ip = Pop();
                    _r[SP] += release;
                    _cyc += 24;
                    return;
                }

                case 0xC1:
                case 0xC3:
                    _ip = Pop();
                    _cyc += 20;
                    return;

                case 0xC4:
                case 0xC5:
                {
                    // Loads a 32-bit far pointer: the offset word goes into the reg register and
                    // the following word into ES (C4) or DS (C5); register forms only fetch and
                    // add cycles.
                    Modrm();
                    _cyc += 16;
                    if (_mod == 3)
                    {
                        return;
                    }
                    _r[_reg] = Rd16(_eaSeg, _eaOff);
                    ushort segment = Rd16(_eaSeg, _eaOff + 2);
                    if (op == 0xC4)
                    {
                        _s[ES] = segment;
                        return;
                    }
                    _s[DS] = segment;
                    return;
                }

                case 0xC6:
                case 0xC7:
                {
                    word = (op & 1) != 0;
                    // Modrm runs first so the immediate is read after any displacement.
                    Modrm();
                    _cyc += 4;
                    MemCost(word);
                    int imm = word ? Fetch16() : Fetch8();
                    WrE(word, imm);
                    return;
                }

                case 0xC8:
                case 0xCA:
                {
                    // Pops IP and then CS before discarding release bytes, the reverse of the
                    // far-call push order.
                    ushort release = Fetch16();
                    _ip = Pop();
                    _s[CS] = Pop();
                    _r[SP] += release;
                    _cyc += 33;
                    return;
                }

                case 0xC9:
                case 0xCB:
                    _ip = Pop();
                    _s[CS] = Pop();
                    _cyc += 34;
                    return;

                case 0xCC:
                    Interrupt(3);
                    return;

                case 0xCD:
                    // The vector comes from the byte after the opcode, so IP is already past the
                    // instruction when it is pushed.
                    Interrupt(Fetch8());
                    return;

                case 0xCE:
                    // Raises vector 4 only when OF is set; otherwise it costs a few cycles and
                    // continues.
                    if (_of)
                    {
                        Interrupt(4);
                        return;
                    }
                    _cyc += 4;
                    return;

                case 0xCF:
                    // Pops in the reverse order of Interrupt's pushes and restores every flag, IF
                    // and TF included.
                    _ip = Pop();
                    _s[CS] = Pop();
                    Flags = Pop();
                    _cyc += 32;
                    return;

                case >= 0xD0 and <= 0xD3:
                {
                    word = (op & 1) != 0;
                    Modrm();
                    _cyc += 2;
                    MemCost(word);
                    // D0/D1 shift by 1 and D2/D3 by CL; the reg field picks the operation, and
                    // with CL = 0 the unchanged value is written back.
                    int count = op >= 0xD2 ? Get8(CL) : 1;
                    int result = Shift(_reg, RdE(word), count, word);
                    WrE(word, result);
                    return;
                }

                case 0xD4:
                {
                    // Splits AL in the immediate base: AH gets the quotient and AL the remainder,
                    // e.g. AL=0x2F (47) in base 10 gives AH=4 and AL=7; a zero base raises vector
                    // 0 and leaves AX unchanged.
                    int divisor = Fetch8();
                    if (divisor == 0)
                    {
                        Interrupt(0);
                        return;
                    }
                    int al = Get8(AL);
                    Set8(AH, al / divisor);
                    Set8(AL, al % divisor);
                    SetSzp(Get8(AL), false);
                    _cf = _of = _af = false;
                    _cyc += 83;
                    return;
                }

                case 0xD5:
                {
                    int factor = Fetch8();
                    // Merges AH:AL in the immediate base into AL and clears AH, e.g. AH=4, AL=7 in
                    // base 10 gives AL=0x2F (47).
                    int result = (Get8(AL) + Get8(AH) * factor) & 0xFF;
                    Set8(AL, result);
                    Set8(AH, 0);
                    SetSzp(result, false);
                    _cf = _of = _af = false;
                    _cyc += 60;
                    return;
                }

                case 0xD6:
                    // AL becomes 0xFF when CF is set, otherwise 0; flags are unchanged.
                    Set8(AL, _cf ? 0xFF : 0);
                    _cyc += 4;
                    return;

                case 0xD7:
                    // Reads the byte at BX + AL in DS or the override segment; the offset wraps
                    // within the segment through Lin.
                    Set8(AL, Rd8(DataSeg(), _r[BX] + Get8(AL)));
                    _cyc += 11;
                    return;

                case >= 0xD8 and <= 0xDF:
                    // coprocessor escape: decode and skip the operand
                    Modrm();
                    _cyc += 2;
                    return;

                case 0xE0:
                {
                    int rel = (sbyte)Fetch8();
                    // CX is decremented first without touching flags; the jump needs CX nonzero
                    // afterwards and ZF clear, so a starting CX of 0 becomes 0xFFFF and keeps
                    // looping.
                    _r[CX]--;
                    if (_r[CX] != 0 && !_zf)
                    {
                        Jump(rel);
                        return;
                    }
                    _cyc += 5;
                    return;
                }

                case 0xE1:
                {
                    int rel = (sbyte)Fetch8();
                    // The same as 0xE0, except the jump needs ZF set.
                    _r[CX]--;
                    if (_r[CX] != 0 && _zf)
                    {
                        Jump(rel);
                        return;
                    }
                    _cyc += 6;
                    return;
                }

                case 0xE2:
                {
                    int rel = (sbyte)Fetch8();
                    // Decrements CX and jumps while it stays nonzero, so CX=1 becomes 0 and falls
                    // through.
                    _r[CX]--;
                    if (_r[CX] != 0)
                    {
                        Jump(rel);
                        return;
                    }
                    _cyc += 5;
                    return;
                }

                case 0xE3:
                {
                    int rel = (sbyte)Fetch8();
                    // Tests CX without changing it or any flag.
                    if (_r[CX] == 0)
                    {
                        Jump(rel);
                        return;
                    }
                    _cyc += 6;
                    return;
                }

                case 0xE4:
                    // The port number is the immediate byte, limiting this form to ports 0-255.
                    Set8(AL, _bus.ReadPort(Fetch8()));
                    _cyc += 14;
                    return;

                case 0xE5:
                {
                    int port = Fetch8();
                    // A word input reads two consecutive byte ports: the low byte from port and
                    // the high byte from port + 1.
                    _r[AX] = (ushort)(_bus.ReadPort(port) | _bus.ReadPort(port + 1) << 8);
                    _cyc += 18;
                    return;
                }

                case 0xE6:
                {
                    int port = Fetch8();
                    _bus.WritePort(port, Get8(AL));
                    _cyc += 14;
                    return;
                }

                case 0xE7:
                {
                    int port = Fetch8();
                    // Writes AL to port and then AH to port + 1.
                    _bus.WritePort(port, Get8(AL));
                    _bus.WritePort(port + 1, Get8(AH));
                    _cyc += 18;
                    return;
                }

                case 0xE8:
                {
                    // The pushed return address is IP after the displacement, and the target is
                    // that IP plus the signed displacement, wrapping within 64 KB.
                    short rel = (short)Fetch16();
                    Push(_ip);
                    _ip = (ushort)(_ip + rel);
                    _cyc += 19;
                    return;
                }

                case 0xE9:
                {
                    short rel = (short)Fetch16();
                    _ip = (ushort)(_ip + rel);
                    _cyc += 15;
                    return;
                }

                case 0xEA:
                {
                    // Loads both IP and CS from the 4-byte operand, with the offset first.
                    ushort offset = Fetch16();
                    ushort segment = Fetch16();
                    _ip = offset;
                    _s[CS] = segment;
                    _cyc += 15;
                    return;
                }

                case 0xEB:
                {
                    int rel = (sbyte)Fetch8();
                    _ip = (ushort)(_ip + rel);
                    _cyc += 15;
                    return;
                }

                case 0xEC:
                    // The port number comes from DX, so this form reaches ports 0-0xFFFF.
                    Set8(AL, _bus.ReadPort(_r[DX]));
                    _cyc += 12;
                    return;

                case 0xED:
                    _r[AX] = (ushort)(_bus.ReadPort(_r[DX]) | _bus.ReadPort(_r[DX] + 1) << 8);
                    _cyc += 16;
                    return;

                case 0xEE:
                    _bus.WritePort(_r[DX], Get8(AL));
                    _cyc += 12;
                    return;

                case 0xEF:
                    _bus.WritePort(_r[DX], Get8(AL));
                    _bus.WritePort(_r[DX] + 1, Get8(AH));
                    _cyc += 16;
                    return;

                case 0xF4:
                    // The next Step idles until an NMI arrives or INTR is raised with IF set.
                    _halted = true;
                    _cyc += 2;
                    return;

                case 0xF5:
                    // CMC inverts CF.
                    _cf = !_cf;
                    _cyc += 2;
                    return;

                case 0xF6:
                case 0xF7:
                    Group3((op & 1) != 0);
                    return;

                case 0xF8:
                    _cf = false;
                    _cyc += 2;
                    return;

                case 0xF9:
                    _cf = true;
                    _cyc += 2;
                    return;

                case 0xFA:
                    _if = false;
                    _cyc += 2;
                    return;

                case 0xFB:
                    _if = true;
                    _cyc += 2;
                    return;

                case 0xFC:
                    _df = false;
                    _cyc += 2;
                    return;

                case 0xFD:
                    _df = true;
                    _cyc += 2;
                    return;

                case 0xFE:
                case 0xFF:
                    Group45(op);
                    return;

                default:
                    // An unknown opcode counts as a one-byte no-op, so any bytes that follow are
                    // decoded as the next instruction.
                    UnknownOpcodes++;
                    _cyc += 2;
                    return;
            }
        }

        /// <summary>F6/F7: TEST, NOT, NEG, MUL, IMUL, DIV, IDIV.</summary>
        private void Group3(bool word)
        {
            // Modrm and the operand read happen before the sub-operation is chosen, so every form,
            // NOT and NEG included, reads its operand once.
            Modrm();
            _cyc += 3;
            MemCost(word);
            int value = RdE(word);
            int mask = word ? 0xFFFF : 0xFF;

            switch (_reg)
            {
                case 0:
                case 1:
                {
                    // reg values 0 and 1 both decode as TEST; the immediate follows the ModR/M
                    // displacement.
                    int imm = word ? Fetch16() : Fetch8();
                    Alu(4, value, imm, word);
                    return;
                }

                case 2:
                    // NOT changes no flags.
                    WrE(word, ~value & mask);
                    return;

                case 3:
                {
                    // NEG is computed as 0 - value through SUB, so CF is set for any nonzero
                    // operand and OF for the most negative value, e.g. byte 0x80 negates to 0x80
                    // with OF set.
                    WrE(word, Alu(5, 0, value, word));
                    return;
                }

                case 4:
                {
                    // Unsigned multiply by AL or AX: word products go to DX:AX and byte products
                    // fill all of AX; CF and OF are set when the upper half is nonzero (AL=0x10
                    // times 0x10 gives AX=0x0100 with CF set), and SF, ZF, PF and AF are not
                    // updated.
                    _cyc += word ? 120 : 70;
                    if (word)
                    {
                        uint product = (uint)(_r[AX] * value);
                        _r[AX] = (ushort)product;
                        _r[DX] = (ushort)(product >> 16);
                        _cf = _of = product >> 16 != 0;
                        return;
                    }
                    int product8 = Get8(AL) * value;
                    _r[AX] = (ushort)product8;
                    _cf = _of = product8 >> 8 != 0;
                    return;
                }

                case 5:
                {
                    // Signed multiply: CF and OF are set when the product does not fit the signed
                    // lower half, e.g. byte -1 * -1 = 1 clears them, while 64 * 2 = 128 sets them.
                    _cyc += word ? 130 : 80;
                    if (word)
                    {
                        int product = (short)_r[AX] * (short)value;
                        _r[AX] = (ushort)product;
                        _r[DX] = (ushort)(product >> 16);
                        _cf = _of = product != (short)product;
                        return;
                    }
                    int product8 = (sbyte)Get8(AL) * (sbyte)value;
                    _r[AX] = (ushort)product8;
                    _cf = _of = product8 != (sbyte)product8;
                    return;
                }

                case 6:
                {
                    // Unsigned divide of DX:AX or AX; a zero divisor or a quotient too large for
                    // AX or AL raises vector 0 with the registers unchanged (AX=0x0200 divided by
                    // 2 gives 0x100, too large for AL), and flags are not updated.
                    _cyc += word ? 150 : 80;
                    if (word)
                    {
                        uint dividend = (uint)_r[DX] << 16 | _r[AX];
                        if (value == 0 || dividend / (uint)value > 0xFFFF)
                        {
                            Interrupt(0);
                            return;
                        }
                        _r[AX] = (ushort)(dividend / (uint)value);
                        _r[DX] = (ushort)(dividend % (uint)value);
                        return;
                    }
                    int dividend16 = _r[AX];
                    if (value == 0 || dividend16 / value > 0xFF)
                    {
                        Interrupt(0);
                        return;
                    }
                    Set8(AL, dividend16 / value);
                    Set8(AH, dividend16 % value);
                    return;
                }

                default:
                {
                    // Signed divide that truncates toward zero, with the remainder taking the
                    // dividend's sign, e.g. -7 / 2 gives AL=0xFD (-3) and AH=0xFF (-1); the
                    // divisor is checked for zero before the division.
                    _cyc += word ? 170 : 100;
                    if (word)
                    {
                        // DX:AX is assembled as a signed 32-bit dividend, and the long division
                        // keeps it within range.
                        int dividend = _r[DX] << 16 | _r[AX];
                        int divisor = (short)value;
                        if (divisor == 0)
                        {
                            Interrupt(0);
                            return;
                        }
                        long quotient = (long)dividend / divisor;
                        // Quotients outside -32767..32767 (or -127..127 in byte mode) raise vector
                        // 0 and leave the registers unchanged.
                        if (quotient > 32767 || quotient < -32767)
                        {
                            Interrupt(0);
                            return;
                        }
                        _r[AX] = (ushort)quotient;
                        _r[DX] = (ushort)(dividend % divisor);
                        return;
                    }
                    int dividend16 = (short)_r[AX];
                    int divisor8 = (sbyte)value;
                    if (divisor8 == 0)
                    {
                        Interrupt(0);
                        return;
                    }
                    int quotient8 = dividend16 / divisor8;
                    if (quotient8 > 127 || quotient8 < -127)
                    {
                        Interrupt(0);
                        return;
                    }
                    Set8(AL, quotient8);
                    Set8(AH, dividend16 % divisor8);
                    return;
                }
            }
        }

        /// <summary>FE/FF: INC, DEC, CALL, CALL FAR, JMP, JMP FAR, PUSH.</summary>
        private void Group45(int op)
        {
            // Modrm and the memory cost run before the check, so invalid sub-operations still
            // consume their operand bytes.
            bool word = (op & 1) != 0;
            Modrm();
            _cyc += 3;
            MemCost(word);

            // FE defines only INC and DEC; other reg values are counted as unknown and do nothing
            // else.
            if (!word && _reg > 1)
            {
                UnknownOpcodes++;
                return;
            }

            switch (_reg)
            {
                case 0:
                    // INC and DEC go through IncDec, so CF keeps its value.
                    WrE(word, IncDec(RdE(word), word, 1));
                    return;

                case 1:
                    WrE(word, IncDec(RdE(word), word, -1));
                    return;

                case 2:
                {
                    // The target is read before the push, and the pushed IP already points past
                    // the whole instruction.
                    int target = RdEv();
                    Push(_ip);
                    _ip = (ushort)target;
                    _cyc += 16;
                    return;
                }

                case 3:
                {
                    // Needs a memory operand holding the offset and then the segment; the register
                    // form does nothing further.
                    if (_mod == 3)
                    {
                        return;
                    }
                    ushort offset = Rd16(_eaSeg, _eaOff);
                    ushort segment = Rd16(_eaSeg, _eaOff + 2);
                    Push(_s[CS]);
                    Push(_ip);
                    _ip = offset;
                    _s[CS] = segment;
                    _cyc += 37;
                    return;
                }

                case 4:
                    // Near indirect jump; only IP changes.
                    _ip = (ushort)RdEv();
                    _cyc += 11;
                    return;

                case 5:
                {
                    // Far indirect jump reads the offset and then the segment from memory; the
                    // register form does nothing further.
                    if (_mod == 3)
                    {
                        return;
                    }
                    ushort offset = Rd16(_eaSeg, _eaOff);
                    ushort segment = Rd16(_eaSeg, _eaOff + 2);
                    _ip = offset;
                    _s[CS] = segment;
                    _cyc += 24;
                    return;
                }

                case 6:
                {
                    // The operand is read before Push lowers SP.
                    Push(RdEv());
                    _cyc += 16;
                    return;
                }

                default:
                    UnknownOpcodes++;
                    return;
            }
        }

        private void StringOp(int op)
        {
            bool word = (op & 1) != 0;
            // The signed per-element advance: +1 or +2 with DF clear, -1 or -2 with DF set.
            int step = (_df ? -1 : 1) * (word ? 2 : 1);
            // Only the SI source side honours a segment override; destinations at DI always use
            // ES.
            int srcSeg = DataSeg();
            bool compares = op == 0xA6 || op == 0xA7 || op == 0xAE || op == 0xAF;

            // Without a repeat prefix the operation runs once, whatever CX holds.
            if (_rep == 0)
            {
                StringOnce(op, word, step, srcSeg);
                _cyc += 18;
                return;
            }

            // CX is tested before each element, so CX=0 performs none; the whole loop runs inside
            // one Step, so no interrupt is taken partway through.
            while (_r[CX] != 0)
            {
                StringOnce(op, word, step, srcSeg);
                _r[CX]--;
                _cyc += 17;
                // For CMPS and SCAS only, REPE stops when ZF clears and REPNE when ZF sets, after
                // CX has already been decremented for that element; MOVS, STOS and LODS ignore the
                // prefix kind.
                if (compares && ((_rep == RepE && !_zf) || (_rep == RepNe && _zf)))
                {
                    break;
                }
            }
            _cyc += 9;
        }

        private void StringOnce(int op, bool word, int step, int src)
        {
            // op & 0xFE merges byte and word forms; the default branch is SCAS (0xAE/0xAF).
            switch (op & 0xFE)
            {
                case 0xA4:
                    if (word)
                    {
                        Wr16(ES, _r[DI], Rd16(src, _r[SI]));
                    }
                    else
                    {
                        Wr8(ES, _r[DI], Rd8(src, _r[SI]));
                    }
                    _r[SI] = (ushort)(_r[SI] + step);
                    _r[DI] = (ushort)(_r[DI] + step);
                    return;

                case 0xA6:
                {
                    int source = word ? Rd16(src, _r[SI]) : Rd8(src, _r[SI]);
                    int dest = word ? Rd16(ES, _r[DI]) : Rd8(ES, _r[DI]);
                    // Flags reflect source minus destination, that is [SI] - ES:[DI].
                    Alu(7, source, dest, word);
                    _r[SI] = (ushort)(_r[SI] + step);
                    _r[DI] = (ushort)(_r[DI] + step);
                    return;
                }

                case 0xAA:
                    if (word)
                    {
                        Wr16(ES, _r[DI], _r[AX]);
                    }
                    else
                    {
                        Wr8(ES, _r[DI], Get8(AL));
                    }
                    _r[DI] = (ushort)(_r[DI] + step);
                    return;

                case 0xAC:
                    if (word)
                    {
                        _r[AX] = Rd16(src, _r[SI]);
                    }
                    else
                    {
                        Set8(AL, Rd8(src, _r[SI]));
                    }
                    _r[SI] = (ushort)(_r[SI] + step);
                    return;

                default:
                {
                    int dest = word ? Rd16(ES, _r[DI]) : Rd8(ES, _r[DI]);
                    // SCAS compares AL or AX minus ES:[DI] and advances only DI.
                    Alu(7, word ? _r[AX] : Get8(AL), dest, word);
                    _r[DI] = (ushort)(_r[DI] + step);
                    return;
                }
            }
        }

        // ---- BCD adjust ----

        private void Daa()
        {
            // Adjusts AL after a packed BCD addition; the high test uses the original AL and CF,
            // e.g. AL=0x9A: nibble 0xA > 9 adds 6 (0xA0, AF set), then 0x9A > 0x99 adds 0x60,
            // giving 0x100, which is stored as 0x00 with CF set.
            int al = Get8(AL);
            int oldAl = al;
            bool oldCf = _cf;
            if ((al & 0x0F) > 9 || _af)
            {
                al += 6;
                _af = true;
            }
            else
            {
                _af = false;
            }
            if (oldAl > 0x99 || oldCf)
            {
                al += 0x60;
                _cf = true;
            }
            else
            {
                _cf = false;
            }
            Set8(AL, al);
            SetSzp(Get8(AL), false);
            _cyc += 4;
        }

        private void Das()
        {
            // Mirror of Daa for subtraction, e.g. AL=0x1B: nibble 0xB > 9 subtracts 6 to give 0x15
            // with AF set, and since 0x1B is not above 0x99 and CF was clear, CF is cleared.
            int al = Get8(AL);
            int oldAl = al;
            bool oldCf = _cf;
            if ((al & 0x0F) > 9 || _af)
            {
                al -= 6;
                _af = true;
            }
            else
            {
                _af = false;
            }
            if (oldAl > 0x99 || oldCf)
            {
                al -= 0x60;
                _cf = true;
            }
            else
            {
                _cf = false;
            }
            Set8(AL, al);
            SetSzp(Get8(AL), false);
            _cyc += 4;
        }

        private void Aaa()
        {
            // After an unpacked BCD addition, adding 0x106 to AX adds 6 to AL and 1 to AH in one
            // step, e.g. AX=0x000F becomes 0x0115 and masking AL leaves 0x0105; SF, ZF, PF and OF
            // are not updated.
            if ((Get8(AL) & 0x0F) > 9 || _af)
            {
                _r[AX] = (ushort)(_r[AX] + 0x106);
                _af = true;
                _cf = true;
            }
            else
            {
                _af = false;
                _cf = false;
            }
            Set8(AL, Get8(AL) & 0x0F);
            _cyc += 8;
        }

        private void Aas()
        {
            // Subtracts 6 from AX with any borrow reaching AH, then 1 more from AH, e.g. AX=0x020F
            // becomes 0x0209, AH drops to 0x01, and masking leaves 0x0109.
            if ((Get8(AL) & 0x0F) > 9 || _af)
            {
                _r[AX] = (ushort)(_r[AX] - 6);
                Set8(AH, Get8(AH) - 1);
                _af = true;
                _cf = true;
            }
            else
            {
                _af = false;
                _cf = false;
            }
            Set8(AL, Get8(AL) & 0x0F);
            _cyc += 8;
        }
    }
}
