namespace RennoRex.M6809;

// Stack push/pull helpers, RTI, and the NMI/FIRQ/IRQ/CWAI/SYNC interrupt
// machinery.

public sealed partial class M6809Cpu
{
    // S push (NMI, SWI, and the CWAI stack entry)
    private void Push8S(byte v) { _s--; Wr(_s, v); }

    /// <summary>
    /// The low byte goes first, at the higher address, so the value is big-endian in memory.
    /// Pushing $1234 with S=$0100 stores $12 at $00FE and $34 at $00FF, leaving S=$00FE.
    /// </summary>
    private void Push16S(ushort v) { _s--; Wr(_s, (byte)v); _s--; Wr(_s, (byte)(v >> 8)); }

    private byte Pop8S() { var v = Rd(_s); _s++; return v; }

    /// <summary>
    /// Reverses Push16S: the high byte comes from the lower address.
    /// </summary>
    private ushort Pop16S() { var hi = Pop8S(); var lo = Pop8S(); return (ushort)((hi << 8) | lo); }

    // Full register push onto S (SWI, NMI, IRQ and CWAI)
    private void PushAllS()
    {
        // Pushes 12 bytes with CC last, so CC sits lowest and RTI pulls it first. This order must
        // mirror Rti.
        Push16S(_pc);
        Push16S(_u);
        Push16S(_y);
        Push16S(_x);
        Push8S(_dp);
        Push8S(_b);
        Push8S(_a);
        Push8S(_cc);
    }

    // Single and pair pushes into either stack, for PSHS/PSHU
    private void PushByte(ref ushort sp, byte v) { sp--; Wr(sp, v); }

    private void PushWord(ref ushort sp, ushort v)
    { sp--; Wr(sp, (byte)v); sp--; Wr(sp, (byte)(v >> 8)); }

    private int PushRegs(int pb, bool viaS)
    {
        // Works on a copy written back at the end; other, the opposite stack pointer, is read
        // before any push.
        var stack = viaS ? _s : _u;
        var other = viaS ? _u : _s;
        var cycles = 0;
        // Push order is PC, U/S, Y, X, DP, B, A, CC; PullRegs uses the reverse.
        if ((pb & 0x80) != 0) { PushWord(ref stack, _pc); cycles += 2; }
        if ((pb & 0x40) != 0) { PushWord(ref stack, other); cycles += 2; }
        if ((pb & 0x20) != 0) { PushWord(ref stack, _y); cycles += 2; }
        if ((pb & 0x10) != 0) { PushWord(ref stack, _x); cycles += 2; }
        if ((pb & 0x08) != 0) { PushByte(ref stack, _dp); cycles++; }
        if ((pb & 0x04) != 0) { PushByte(ref stack, _b); cycles++; }
        if ((pb & 0x02) != 0) { PushByte(ref stack, _a); cycles++; }
        if ((pb & 0x01) != 0) { PushByte(ref stack, _cc); cycles++; }
        if (viaS) _s = stack; else _u = stack;
        return cycles;
    }

    private byte PullByte(ref ushort sp) => Rd(sp++);

    private ushort PullWord(ref ushort sp) { var hi = Rd(sp++); var lo = Rd(sp++); return (ushort)((hi << 8) | lo); }

    private int PullRegs(int pb, bool viaS)
    {
        var stack = viaS ? _s : _u;
        var cycles = 0;
        if ((pb & 0x01) != 0) { _cc = PullByte(ref stack); cycles++; }
        if ((pb & 0x02) != 0) { _a = PullByte(ref stack); cycles++; }
        if ((pb & 0x04) != 0) { _b = PullByte(ref stack); cycles++; }
        if ((pb & 0x08) != 0) { _dp = PullByte(ref stack); cycles++; }
        if ((pb & 0x10) != 0) { _x = PullWord(ref stack); cycles += 2; }
        if ((pb & 0x20) != 0) { _y = PullWord(ref stack); cycles += 2; }
        if ((pb & 0x40) != 0)
        {
            var other = PullWord(ref stack);
            // A pulled S goes through the property and arms NMI.
            if (viaS) _u = other; else S = other;
            cycles += 2;
        }
        if ((pb & 0x80) != 0) { _pc = PullWord(ref stack); cycles += 2; }
        if (viaS) _s = stack; else _u = stack;
        return cycles;
    }

    // RTI: pop the CC image; the E bit decides full (15) or fast (6) restore
    private int Rti()
    {
        // CC is pulled first, so the restored E decides how much more to pop.
        _cc = Pop8S();
        if ((_cc & FlagE) != 0)
        {
            _a = Pop8S();
            _b = Pop8S();
            _dp = Pop8S();
            _x = Pop16S();
            _y = Pop16S();
            _u = Pop16S();
            _pc = Pop16S();
            return 15;
        }
        _pc = Pop16S();
        return 6;
    }

    private int TakeNmi()
    {
        _nmiPending = false;
        _cc |= FlagE;
        PushAllS();
        _cc |= FlagF | FlagI;
        _pc = Rd16(VectorNmi);
        return NmiCycles;
    }

    private int TakeFirq()
    {
        _cc &= unchecked((byte)~FlagE); // short entry: RTI restores only CC and PC
        Push16S(_pc);
        Push8S(_cc);
        // The masks are set after the push, so the stacked CC holds the pre-interrupt masks.
        _cc |= FlagF | FlagI;
        _pc = Rd16(VectorFirq);
        return FirqCycles;
    }

    private int TakeIrq()
    {
        _cc |= FlagE;
        PushAllS();
        // IRQ masks only I, so FIRQ can still interrupt the handler.
        _cc |= FlagI;
        _pc = Rd16(VectorIrq);
        return IrqCycles;
    }

    // Priority NMI > FIRQ > IRQ; SYNC wakes when any line is asserted and
    // vectors only if that source is enabled. Returns 0 if nothing is taken.
    private int ServiceInterrupts()
    {
        // A pending NMI is served only once armed.
        if (_nmiPending && _nmiArmed)
            return TakeNmi();
        if (_firq && (_cc & FlagF) == 0)
            return TakeFirq();
        if (_irq && (_cc & FlagI) == 0)
            return TakeIrq();
        return 0;
    }

    // One tick of a wait state; returns the cycles charged.
    private int StepWaiting()
    {
        var nmi = _nmiPending && _nmiArmed;
        var firqGo = _firq && (_cc & FlagF) == 0;
        var irqGo = _irq && (_cc & FlagI) == 0;

        if (_wait == 1) // SYNC
        {
            // An enabled source ends SYNC and is vectored with a full entry, since SYNC stacked
            // nothing.
            if (nmi || firqGo || irqGo)
            {
                _wait = 0;
                return ServiceInterrupts();
            }
            if (_irq || _firq)
                _wait = 0; // masked source: SYNC releases without vectoring
            return WaitTickCycles;
        }

        // CWAI: the registers were pushed on entry, so only the mask is set
        // and the vector taken.
        if (nmi)
        {
            // On waking from CWAI only the vector fetch is charged: 3 cycles.
            _wait = 0;
            _nmiPending = false;
            _cc |= FlagF | FlagI;
            _pc = Rd16(VectorNmi);
            return VectorOnlyCycles;
        }
        // The CWAI frame has E set, so even a FIRQ taken here returns through the full RTI
        // restore.
        if (firqGo)
        {
            _wait = 0;
            _cc |= FlagF | FlagI;
            _pc = Rd16(VectorFirq);
            return VectorOnlyCycles;
        }
        if (irqGo)
        {
            _wait = 0;
            _cc |= FlagI;
            _pc = Rd16(VectorIrq);
            return VectorOnlyCycles;
        }
        return WaitTickCycles;
    }
}
