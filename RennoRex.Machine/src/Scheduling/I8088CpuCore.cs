using System;
using RennoRex.I8088;

namespace RennoRex.Machine.Scheduling;

/// <summary>
/// Adapts <see cref="I8088Cpu"/>. Unlike the 8-bit cores, this one fetches its own acknowledge
/// byte (through <see cref="I8088Cpu.InterruptVector"/>), so the vector is resolved inside the
/// CPU at acknowledge time rather than afterwards from the scheduler's line table.
/// </summary>
public sealed class I8088CpuCore : ICpuCore
{
    public I8088CpuCore(I8088Cpu cpu)
    {
        Cpu = cpu ?? throw new ArgumentNullException(nameof(cpu));
        // Runs during the CPU's own acknowledge, so the vector comes from whichever source is
        // asserted at that moment. It is 0xFF when no vector source is wired.
        cpu.InterruptVector = () =>
        {
            _accepted |= 1;
            return VectorSource?.Invoke() ?? 0xFF;
        };
    }

    public I8088Cpu Cpu { get; }

    public Func<byte>? VectorSource { get; set; }

    private int _accepted;

    /// <summary>Interrupts acknowledged during the last step; the vector was already delivered on the CPU's INTA cycle itself.</summary>
    public int AcceptedInterrupts => _accepted;

    public int Step()
    {
        _accepted = 0;
        return Cpu.Step();
    }
    public void Reset() => Cpu.Reset();

    public void SetLine(CpuLine line, bool asserted)
    {
        switch (line)
        {
            case CpuLine.Irq: Cpu.Intr = asserted; break;
            case CpuLine.Nmi: Cpu.Nmi = asserted; break;
        }
    }
}
