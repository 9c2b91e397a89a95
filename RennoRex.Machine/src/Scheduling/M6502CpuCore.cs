using System;
using RennoRex.M6502;

namespace RennoRex.Machine.Scheduling;

/// <summary>Adapts <see cref="M6502Cpu"/>. The 6502's own vectored interrupt has no bus data, so
/// the CPU can't tell us *which* source fired, only that the IRQ line was taken.
/// </summary>
public sealed class M6502CpuCore : ICpuCore
{
    private int _accepted;

    public M6502CpuCore(M6502Cpu cpu)
    {
        Cpu = cpu ?? throw new ArgumentNullException(nameof(cpu));
    }

    public M6502Cpu Cpu { get; }

    public Func<byte>? VectorSource { get; set; }

    public int AcceptedInterrupts => _accepted;

    public int Step()
    {
        M6502Cpu cpu = Cpu;
        bool wasNmi = cpu.NmiPending;
        bool irqUnmasked = cpu.Irq && !cpu.I;
        int cycles = cpu.Step();
        // Only the IRQ path counts as an acknowledge; NMI always owns vector $FFFA.
        _accepted = cycles == 7 && irqUnmasked && !wasNmi && cpu.I ? 1 : 0;
        return cycles;
    }

    public void Reset() => Cpu.Reset();

    public void SetLine(CpuLine line, bool asserted)
    {
        switch (line)
        {
            case CpuLine.Irq: Cpu.Irq = asserted; break;
            case CpuLine.Nmi: Cpu.Nmi = asserted; break;
        }
    }
}
