using System;
using RennoRex.Z80;

namespace RennoRex.Machine.Scheduling;

/// <summary>
/// Adapts <see cref="Z80Cpu"/> to the scheduler.
///
/// The INT line and the NMI line are driven separately. One CPU <c>Step()</c> consumes at most
/// one <see cref="CpuLine.Irq"/> acknowledge; see <see cref="AcceptedInterrupts"/> for how we
/// detect that.
/// </summary>
public sealed class Z80CpuCore : ICpuCore
{
    /// <summary>
    /// Bit mask of lines acknowledged during the last Step. MachineCpu.Acknowledge reads bit i as
    /// (CpuLine)i.
    /// </summary>
    private int _accepted;

    public Z80CpuCore(Z80Cpu cpu)
    {
        Cpu = cpu ?? throw new ArgumentNullException(nameof(cpu));
        // The CPU itself checks its own IFF1/IM -- we only supply the byte for the acknowledge
        // cycle and note that it happened.
        cpu.InterruptAcknowledge = OnAcknowledge;
    }

    public Z80Cpu Cpu { get; }

    /// <summary>
    /// The vector supplier. Wired by <see cref="Scheduling.MachineScheduler.AddCpu"/> to the
    /// first asserted <see cref="Scheduling.InterruptLine"/>'s vector source.
    /// </summary>
    public Func<byte>? VectorSource { get; set; }

    public int AcceptedInterrupts => _accepted;

    /// <summary>
    /// Runs inside Cpu.Step, after Step has cleared _accepted, so the flag lasts until the
    /// scheduler reads AcceptedInterrupts.
    /// </summary>
    private byte OnAcknowledge()
    {
        _accepted |= 1;
        // Falls back to the CPU's own latched byte if nothing's been wired yet, preserving
        // standalone single-source behaviour.
        return VectorSource?.Invoke() ?? Cpu.InterruptData;
    }

    public int Step()
    {
        // Cleared before the CPU runs, because OnAcknowledge may set it during Cpu.Step.
        _accepted = 0;
        // Could this instruction be interrupted? Line high *and* IFF1 set before the step.
        bool ackPending = Cpu.IntLine && Cpu.IFF1;
        // Both conditions are sampled before the step, because the acknowledge itself clears IFF1.
        int cycles = Cpu.Step();
        // In IM1 no data byte is fetched, so the acknowledge is recognised from the step itself:
        // IFF1 dropped and the step took the 13 clocks of an interrupt response.
        if (ackPending && !Cpu.IFF1 && cycles == 13 && Cpu.IM == 1)
        {
            _accepted |= 1;
        }
        return cycles;
    }

    public void Reset() => Cpu.Reset();

    public void SetLine(CpuLine line, bool asserted)
    {
        switch (line)
        {
            case CpuLine.Irq:
                Cpu.IntLine = asserted;
                break;
            case CpuLine.Nmi:
                Cpu.NmiLine = asserted;
                break;
        }
    }
}
