using System;
using RennoRex.M6809;

namespace RennoRex.Machine.Scheduling;

/// <summary>Adapts <see cref="M6809Cpu"/>. IRQ is masked by the I flag and FIRQ by F -- either
/// way the pin stays asserted and the acknowledge just doesn't fire until software unmasks it,
/// so a masked active line neither loses the interrupt nor jams future ones.</summary>
public sealed class M6809CpuCore : ICpuCore
{
    /// <summary>
    /// Bit mask read by MachineCpu.Acknowledge as (CpuLine)bit: 0b001 for an IRQ acknowledge, 0b100
    /// for a FIRQ one.
    /// </summary>
    private int _accepted;

    public M6809CpuCore(M6809Cpu cpu)
    {
        Cpu = cpu ?? throw new ArgumentNullException(nameof(cpu));
    }

    public M6809Cpu Cpu { get; }

    public Func<byte>? VectorSource { get; set; }

    public int AcceptedInterrupts => _accepted;

    public int Step()
    {
        M6809Cpu cpu = Cpu;
        // FIRQ takes priority over IRQ when both are pending and both unmasked.
        bool firqUnmasked = cpu.Firq && !cpu.F;
        bool irqUnmasked = cpu.Irq && !cpu.I;
        bool nmiPending = cpu.NmiPending;
        int cycles = cpu.Step();
        // An unmasked line whose mask flag is set after the step counts as taken, unless a pending
        // NMI set the flags instead. FIRQ is tested first, so at most one bit is reported.
        _accepted = nmiPending ? 0 : firqUnmasked && cpu.F ? 0b100 : irqUnmasked && cpu.I ? 0b001 : 0;
        return cycles;
    }

    public void Reset() => Cpu.Reset();

    public void SetLine(CpuLine line, bool asserted)
    {
        switch (line)
        {
            case CpuLine.Irq: Cpu.Irq = asserted; break;
            case CpuLine.Firq: Cpu.Firq = asserted; break;
            case CpuLine.Nmi: Cpu.Nmi = asserted; break;
        }
    }
}
